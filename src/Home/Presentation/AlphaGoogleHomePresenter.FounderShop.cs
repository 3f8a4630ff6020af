/*
 * Builds and drives the founder shop and the audio-and-display settings screen, two full-screen
 * overlays that open over the public castle home, along with the rules for when the castle and its
 * buttons may be used. CreateFounderShop assembles the shop once from nested layout groups and
 * reusable card, row, label and icon helpers. ConfigurePublicAudio runs after it and places the
 * settings panel on the same parent. Every open, back and copy action first passes
 * CanUsePublicCastle. RefreshPublicCastleActions recomputes which castle buttons are enabled and
 * closes overlays once the profile, battle or quit state no longer allows them.
 */
using System;
using System.Security.Cryptography;
using System.Threading;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.Characters.CombatKits;
using IxlaLix.Tactics.UI.Presentation;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using NativeRect = UnityEngine.Rect;
namespace IxlaLix.Tactics.Home.Presentation
{
    public sealed partial class AlphaGoogleHomePresenter : MonoBehaviour, IPrivateQaUiFontOwner
    {
        void OpenPublicAudioSettings()
        {
            // Opening bails out silently until ConfigurePublicAudio has succeeded, because
            // publicAudioPanel is only assigned at the end of that setup.
            if (publicAudioPanel == null) return;
            if (!CanUsePublicCastle()) return;
            // HidePublicCastle also hides the founder shop, the other panels and this panel, so
            // only one overlay is ever left open; the panel is then shown and its controls
            // reloaded from the current preferences.
            HidePublicCastle();
            profile.SetVisible(false);
            publicAudioPanel.gameObject.SetActive(true);
            publicAudioSettings.Refresh();
        }
        void HidePublicAudioSettings()
        {
            if (publicAudioPanel != null) publicAudioPanel.gameObject.SetActive(false);
        }
        void OpenFounderShop()
        {
            if (founderShop == null) return;
            if (!CanUsePublicCastle()) return;
            HidePublicCastle();
            profile.SetVisible(false);
            founderShop.gameObject.SetActive(true);
            // The content height comes from a ContentSizeFitter, so the canvases are rebuilt
            // before scrolling; a normalized position of 1 then puts the list at its top instead
            // of keeping the last scroll offset.
            Canvas.ForceUpdateCanvases();
            founderShopScroll.verticalNormalizedPosition = 1f;
        }
        void HideFounderShop()
        {
            // The Pix view is closed first so it cannot stay visible over the castle after the
            // shop itself is hidden.
            HideFounderPix();
            if (founderShop != null) founderShop.gameObject.SetActive(false);
        }
        void CreateFounderShop(RectTransform safeCanvas)
        {
            founderShop = Place(safeCanvas, "Alpha Founder Shop", 0f, 0f, 1f, 1f);
            // The shop is built hidden and is only shown by OpenFounderShop; its opaque panel
            // takes raycasts so clicks do not reach the castle underneath.
            founderShop.gameObject.SetActive(false);
            FantasyUiTheme.AddPanel(founderShop, new Color32(12, 17, 27, 255)).raycastTarget = true;
            var heading = Place(founderShop, "Founder Heading", .24f, 1f, .70f, 1f);
            var entry = Place(founderShop, "Pix Entry", .72f, 1f, .955f, 1f);
            // The top offsets give the Pix button a 50-unit strip from 14 to 64 units below the
            // top edge; the heading uses 14 to 68 and the back button uses 14 to 64.
            entry.offsetMin = new Vector2(0f, -64f);
            entry.offsetMax = new Vector2(0f, -14f);
            FounderButton(entry, "Pix Entry", "PIX / COMPRAS", OpenFounderPix);
            heading.offsetMin = new Vector2(0f, -68f);
            heading.offsetMax = new Vector2(0f, -14f);
            FantasyUiTheme.CreateText(heading, "Founder Title", "Pacotes Fundador", 30f, FantasyUiTheme.Gold,
                TMPro.TextAlignmentOptions.Left).fontStyle = TMPro.FontStyles.Bold;
            var viewport = Place(founderShop, "Founder Scroll", .045f, 0f, .955f, 1f);
            // The scroll area starts 78 units below the top, 10 units under the 68-unit header,
            // and ends 72 units above the bottom, 10 units over the copy status strip that reaches
            // 62.
            viewport.offsetMin = new Vector2(0f, 72f); viewport.offsetMax = new Vector2(0f, -78f);
            var window = Place(viewport, "Founder Viewport", 0f, 0f, 1f, 1f);
            FantasyUiTheme.AddPanel(window, Color.clear).raycastTarget = true;
            // RectMask2D clips the scrolled content to this window, so rows scrolled out of view
            // are not drawn over the header or the status line.
            window.gameObject.AddComponent<RectMask2D>();
            var content = Place(window, "Founder Contents", 0f, 1f, 1f, 1f);
            // With a top pivot, the height the fitter sets makes the content grow downward from
            // the top of the window, which is what scrolling to position 1 relies on.
            content.pivot = new Vector2(.5f, 1f);
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 16f; layout.padding = new RectOffset(3, 3, 3, 16);
            // The layout controls child heights without forcing them to expand, so each row takes
            // its preferred height and the fitter sums those heights into the scroll length.
            layout.childControlWidth = layout.childControlHeight = true; layout.childForceExpandHeight = false;
            FounderLabel(content, "Founder Payment Notice",
                "Pagamento por Pix gerado no jogo · consulte PIX / COMPRAS", 19f, FantasyUiTheme.Ivory);
            var contactRow = FounderOfferRow(content);
            FounderContact(contactRow, "Contato", "Compras, dúvidas e sugestões", FounderEmail, "Copiar e-mail",
                FounderEmail);
            FounderContact(contactRow, "Estúdio Exemplo", "00.000.000 Titular Exemplo",
                "CNPJ 00.000.000/0001-00", "Copiar identificação",
                "Estúdio Exemplo — 00.000.000 Titular Exemplo · CNPJ 00.000.000/0001-00");
            FounderLabel(content, "Founder Catalogue Label", "ESCOLHA SEU PACOTE", 16f, FantasyUiTheme.Gold);
            var first = FounderOfferRow(content);
            // Arguments after the color are elemental scrolls, light/dark scrolls, gold, essence,
            // auras and wings; FounderOffer turns them into benefit lines.
            FounderOffer(first, "R$ 50", new Color32(216, 164, 114, 255), 1, 1, "750", "20", 1, 1);
            FounderOffer(first, "R$ 150", new Color32(138, 206, 237, 255), 1, 3, "1.500", "40", 1, 1);
            var second = FounderOfferRow(content);
            FounderOffer(second, "R$ 250", new Color32(195, 163, 241, 255), 2, 5, "2.250", "60", 2, 1);
            FounderOffer(second, "R$ 500", new Color32(255, 215, 127, 255), 3, 10, "3.750", "100", 3, 2);
            FounderLabel(content, "Founder Shared Benefits",
                "Todos incluem 1 conjunto normal de 6 equipamentos, título, emblema e registro permanente de Fundador. Skins pagas não estão incluídas.",
                18f, FantasyUiTheme.Ivory);
            FounderLabel(content, "Founder Concepts Title", "Um primeiro olhar nos cosméticos", 24f, FantasyUiTheme.Gold);
            FounderLabel(content, "Founder Concepts Notice",
                "CONCEITO VISUAL · exemplos para a loja e o inventário. Aparências finais em definição; entrega futura conforme as condições abaixo.",
                17f, FantasyUiTheme.Ivory);
            var concepts = FounderOfferRow(content);
            FounderConcept(concepts, "Aura · exemplo", "FounderAura-r1",
                "Luz suave em espiral e pequenas partículas. Ideia de efeito, sem bônus de combate.");
            FounderConcept(concepts, "Asas · exemplo", "FounderWings-r1",
                "Penas marfim, detalhes dourados e cristal azul. Proposta visual, sem modelo final.");
            FounderLabel(content, "Founder Terms Title", "Contato e condições", 24f, FantasyUiTheme.Gold);
            FounderLabel(content, "Founder Terms", FounderShopTerms, 18f, FantasyUiTheme.Ivory);
            // The ScrollRect is added only after all rows exist; it scrolls vertically only and is
            // clamped so the list cannot be dragged past its ends.
            founderShopScroll = viewport.gameObject.AddComponent<ScrollRect>();
            founderShopScroll.horizontal = false; founderShopScroll.movementType = ScrollRect.MovementType.Clamped;
            founderShopScroll.scrollSensitivity = 40f; founderShopScroll.viewport = window; founderShopScroll.content = content;
            var back = Place(founderShop, "Founder Back Slot", .035f, 1f, .20f, 1f);
            back.offsetMin = new Vector2(0f, -64f); back.offsetMax = new Vector2(0f, -14f);
            FounderButton(back, "Founder Back", "VOLTAR", BackToPublicCastle);
            var readback = Place(founderShop, "Founder Copy Status Slot", .43f, 0f, .955f, 0f);
            readback.offsetMin = new Vector2(0f, 12f); readback.offsetMax = new Vector2(0f, 62f);
            // This text is kept in founderCopyStatus so the copy buttons can replace it with a
            // confirmation message.
            founderCopyStatus = FantasyUiTheme.CreateText(readback, "Founder Copy Status",
                "Pix pelo pedido · suporte: suporte@jogo.example", 15f, FantasyUiTheme.Ivory,
                TMPro.TextAlignmentOptions.Right);
        }
        static TMPro.TextMeshProUGUI FounderLabel(RectTransform parent, string name, string text, float size, Color color)
        {
            var label = FantasyUiTheme.CreateText(parent, name, text, size, color, TMPro.TextAlignmentOptions.Left);
            // Overflow mode keeps long texts from being cut off; the parent layout reads the
            // preferred height and gives the label room for every wrapped line.
            label.overflowMode = TMPro.TextOverflowModes.Overflow;
            return label;
        }
        static RectTransform FounderOfferRow(RectTransform parent)
        {
            var row = Place(parent, "Founder Offer Row", 0f, 0f, 1f, 1f);
            var layout = row.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 14f; layout.childControlWidth = layout.childControlHeight = true;
            // Children are forced to expand in both directions, so the cards in a row share its
            // width and all take the height of the tallest card.
            layout.childForceExpandWidth = layout.childForceExpandHeight = true;
            return row;
        }
        static RectTransform FounderCard(RectTransform parent, string name, Color border, float minimum)
        {
            var frame = Place(parent, name, 0f, 0f, 1f, 1f);
            FantasyUiTheme.AddPanel(frame, border).raycastTarget = false;
            var size = frame.gameObject.AddComponent<LayoutElement>();
            // A zero preferred width plus flexibleWidth 1 makes sibling cards split the row width
            // equally whatever their text length; minimum sets a floor on the card height (150 for
            // contacts, 300 for concepts, 390 for offers).
            size.minWidth = size.preferredWidth = 0f; size.flexibleWidth = 1f; size.minHeight = minimum;
            var interior = Place(frame, "Card Interior", 0f, 0f, 1f, 1f);
            // The interior is inset by 1 unit on every side over the border-colored frame, which
            // leaves a 1-unit colored outline around the darker fill.
            interior.offsetMin = new Vector2(1f, 1f); interior.offsetMax = new Vector2(-1f, -1f);
            FantasyUiTheme.AddPanel(interior, new Color32(23, 34, 51, 255)).raycastTarget = false;
            // ignoreLayout keeps this background out of the frame's VerticalLayoutGroup, so it is
            // not stacked as a row and still fills the card behind the labels.
            interior.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            var box = frame.gameObject.AddComponent<VerticalLayoutGroup>();
            box.padding = new RectOffset(14, 14, 12, 14); box.spacing = 8f;
            box.childControlWidth = box.childControlHeight = true; box.childForceExpandWidth = true;
            box.childForceExpandHeight = false;
            return frame;
        }
        void FounderContact(RectTransform row, string title, string detail, string extra, string action, string value)
        {
            var card = FounderCard(row, "Founder Contact " + title, new Color32(62, 82, 103, 255), 150f);
            FounderLabel(card, "Contact Title", title, 20f, FantasyUiTheme.Gold).fontStyle = TMPro.FontStyles.Bold;
            FounderLabel(card, "Contact Detail", detail, 16f, FantasyUiTheme.Ivory);
            FounderLabel(card, "Contact Value", extra, 15f, FantasyUiTheme.Ivory);
            var button = Place(card, "Contact Copy Slot", 0f, 0f, 1f, 1f);
            button.gameObject.AddComponent<LayoutElement>().preferredHeight = 36f;
            FounderButton(button, action, action, delegate
            {
                // The state is checked again at click time, because a click can arrive after the
                // session, battle or visibility has changed since the card was built.
                if (!CanUsePublicCastle() || founderShop == null || !founderShop.gameObject.activeInHierarchy) return;
                GUIUtility.systemCopyBuffer = value;
                // value is captured when the card is built; the message depends only on whether it
                // equals FounderEmail, so every other value reports that the identification was
                // copied.
                founderCopyStatus.text = value == FounderEmail ? "E-mail copiado." : "Identificação copiada.";
            });
        }
        static void FounderButton(RectTransform slot, string name, string text, Action action)
        {
            var button = FantasyNavigationButton.Create(slot, name, text, "", action);
            button.SetCompact(true);
            var rect = (RectTransform)button.transform;
            // Zero offsets with full anchors stretch the button to fill its slot exactly, so the
            // slot's layout alone decides the button's size.
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero;
        }
        static void FounderOffer(RectTransform row, string price, Color border, int elemental, int lightDark,
            string gold, string essence, int aura, int wings)
        {
            var card = FounderCard(row, "Founder Offer " + price, border, 390f);
            FounderLabel(card, "Price", price, 30f, border).fontStyle = TMPro.FontStyles.Bold;
            // Plural forms are picked from the count: 1 gives "1 pergaminho elemental", while 3
            // gives "3 pergaminhos elementais".
            FounderBenefit(card, "FounderElemental-r1",
                elemental + " pergaminho" + (elemental == 1 ? "" : "s") + (elemental == 1 ? " elemental" : " elementais")
                + "\n5 estrelas em cada", null);
            FounderBenefit(card, "FounderLightDark-r1",
                lightDark + " pergaminho" + (lightDark == 1 ? "" : "s") + " Luz/Trevas\n3 a 5 estrelas", null);
            FounderBenefit(card, "FounderGold-r1", gold + " ouro · " + essence + " essências", "FounderEssence-r1");
            // For the R$ 500 offer, aura 3 and wings 2 give "3 auras · 2 asas", with the wings
            // icon drawn over the aura icon.
            FounderBenefit(card, "FounderAura-r1",
                aura + " aura" + (aura == 1 ? "" : "s") + " · " + wings + " asa" + (wings == 1 ? "" : "s")
                + "\nEntrega futura", "FounderWings-r1");
        }
        static void FounderBenefit(RectTransform parent, string icon, string text, string secondIcon)
        {
            var row = Place(parent, "Founder Benefit", 0f, 0f, 1f, 1f);
            var layout = row.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 8f; layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = false; layout.childForceExpandHeight = false;
            // Each benefit row is at least 70 units tall, which covers the 64-unit icon box even
            // when the text is a single line.
            row.gameObject.AddComponent<LayoutElement>().minHeight = 70f;
            var pictures = Place(row, "Benefit Icons", 0f, 0f, 1f, 1f);
            var slot = pictures.gameObject.AddComponent<LayoutElement>();
            slot.minWidth = slot.preferredWidth = 50f; slot.minHeight = slot.preferredHeight = 64f;
            if (secondIcon == null) FounderIcon(pictures, icon, 0f, 0f, 1f, 1f);
            else
            {
                // With two icons, the first fills the upper 60% of the 50 by 64 box and the second
                // covers the lower-right part, so they overlap in a stacked look.
                FounderIcon(pictures, icon, 0f, .4f, 1f, 1f);
                FounderIcon(pictures, secondIcon, .25f, 0f, 1f, .65f);
            }
            var lines = FounderLabel(row, "Benefit Description", text, 17f, FantasyUiTheme.Ivory);
            var stretch = lines.gameObject.AddComponent<LayoutElement>();
            // A zero minimum width and flexibleWidth 1 let the description take the width left
            // next to the icon box and wrap there instead of widening the card.
            stretch.minWidth = 0f; stretch.flexibleWidth = 1f;
        }
        static void FounderIcon(RectTransform parent, string resource, float left, float bottom, float right, float top)
        {
            var rect = Place(parent, resource, left, bottom, right, top);
            var image = rect.gameObject.AddComponent<Image>();
            image.sprite = UnityEngine.Resources.Load<Sprite>(resource);
            // Resources.Load returns null for an unknown path, so a missing sprite throws here and
            // stops CreateFounderShop partway through, rather than showing a blank image.
            if (image.sprite == null)
                throw new InvalidOperationException("Missing Founder presentation icon: " + resource);
            image.preserveAspect = true; image.raycastTarget = false;
        }
        static void FounderConcept(RectTransform row, string title, string icon, string description)
        {
            // Concept cards use the same card frame as the offers, with a 158-unit preview image
            // between the title and the description.
            var card = FounderCard(row, "Founder Concept " + title, new Color32(80, 108, 126, 255), 300f);
            FounderLabel(card, "Concept Title", title, 21f, FantasyUiTheme.Gold).fontStyle = TMPro.FontStyles.Bold;
            var preview = Place(card, "Concept Preview", 0f, 0f, 1f, 1f);
            preview.gameObject.AddComponent<LayoutElement>().preferredHeight = 158f;
            FounderIcon(preview, icon, 0f, 0f, 1f, 1f);
            FounderLabel(card, "Concept Description", description, 17f, FantasyUiTheme.Ivory);
        }
        bool CanUsePublicCastle()
        {
            // All conditions must hold: the home exists, this component is active, nothing is
            // quitting, no battle is shown and no operation is pending, the profile is neither
            // unavailable nor left unconfirmed, and the loaded roster page belongs to the
            // signed-in, non-empty account that the economic battle reports as current.
            return publicHome != null && isActiveAndEnabled && !quitting && !battleVisible &&
                operation == null && !publicProfileUnavailable && !publicCastleDrainUnconfirmed &&
                accountId != Guid.Empty && rosterPage?.AccountId == accountId &&
                economicBattle.IsCurrentPublicProfile(session, rosterPage);
        }
        void BackToPublicCastle()
        {
            if (!CanUsePublicCastle()) return;
            // Back buttons go through the same gate as the open actions, so going back is ignored
            // while an operation or battle makes the castle unusable.
            ShowPublicCastle();
        }
        void ShowPublicCollection()
        {
            HidePublicCastle();
            profile.SetVisible(true);
        }
        void ShowPublicCastle()
        {
            // The overlays are hidden before publicCastleVisible is set, and the flag is set
            // before RefreshPublicCastleActions, because that method enables castle buttons only
            // while the flag is true.
            HidePublicUnits();
            HideScrolls();
            HideEquipment();
            HideFounderShop();
            HidePublicAudioSettings();
            publicCastleVisible = true;
            profile.SetVisible(false);
            publicHome.ShowPublicOnlineProfile(rosterPage.DisplayName, rosterPage.ProfileXp);
            publicHome.SetPublicOnlineVisible(true);
            RefreshPublicCastleActions();
            // The recovery refresh value is reset to zero right before RefreshCastleBattleRecovery
            // is called, as the castle is shown again.
            nextCastleRecoveryRefresh = 0f;
            RefreshCastleBattleRecovery();
        }
        void HidePublicCastle()
        {
            // Unlike ShowPublicCastle, hiding also closes the play guide; the castle buttons are
            // turned off before the castle view is hidden.
            HidePlayGuide();
            HidePublicUnits();
            HideScrolls();
            HideEquipment();
            HideFounderShop();
            HidePublicAudioSettings();
            publicCastleVisible = false;
            if (publicHome != null)
            {
                publicHome.SetPublicOnlineActions(false, false, false);
                publicHome.SetPublicOnlineVisible(false);
            }
        }
        bool RefreshPublicCastleActions()
        {
            // Without a home there are no buttons to update, and the method reports true.
            if (publicHome == null) return true;
            var currentProfile = !quitting && accountId != Guid.Empty &&
                rosterPage?.AccountId == accountId;
            var idle = operation == null && !battleVisible;
            // This branch runs only when the profile looks current and idle but the economic
            // battle no longer accepts it; publicProfileUnavailable latches true and is not
            // cleared in this file, so the teardown runs once and the status message stays until
            // the player signs in again.
            if (currentProfile && idle && !publicProfileUnavailable &&
                !economicBattle.IsCurrentPublicProfile(session, rosterPage))
            {
                publicProfileUnavailable = true;
                HideTraining(); HideScrolls(); HideEquipment(); HidePublicCastle(); formationPanel?.SetVisible(false);
                profile.Clear();
                profile.SetControls(false, false, true);
                profile.SetPublicCollectionActions(false);
                profile.SetStatus("Sessão indisponível. Saia da conta e entre novamente.");
                profile.SetVisible(true);
            }
            var activeProfile = currentProfile && !publicProfileUnavailable && !publicCastleDrainUnconfirmed;
            // Overlays that need a live profile are closed as soon as the profile becomes inactive
            // or a battle or quit begins, even when the castle itself is not visible.
            if (!activeProfile || battleVisible || quitting)
            { CloseDungeonRewards(); HideScrolls(); HideEquipment(); HideFounderShop(); HidePublicAudioSettings(); }
            var action = activeProfile && idle;
            var aliveCastle = action && publicCastleVisible;
            // Castle actions need an active, idle profile and a visible castle: an idle active
            // profile with the castle hidden behind an overlay still gets the profile's castle
            // back action, but no castle buttons; the third flag is always false here.
            publicHome.SetPublicOnlineActions(aliveCastle, aliveCastle, false);
            // The audio button stays off until ConfigurePublicAudio has created
            // publicAudioSettings, and the scroll and equipment buttons each need their factory
            // and root.
            publicHome.SetPublicAudioAvailable(aliveCastle && publicAudioSettings != null);
            publicHome.SetPublicScrollsAvailable(aliveCastle && createScrolls != null && scrollRoot != null);
            publicHome.SetPublicEquipmentAvailable(aliveCastle && createEquipment != null && equipmentRoot != null);
            profile.SetPublicCastleBack(action);
            if (publicCastleDrainUnconfirmed) profile.SetPublicCollectionActions(false);
            // The return value says whether the profile is usable; the first-time guide is only
            // offered when the castle itself is live.
            if (!activeProfile) { HidePlayGuide(); return activeProfile; }
            if (aliveCastle) MaybeShowFirstGuide();
            return activeProfile;
        }
        internal bool AcceptPrivateBattle(IxlaLix.Tactics.OnlinePve02.Presentation.GoogleQaHomeBattleOffer offer)
        {
            if (snapshotOffer != null) return false;
            // A new offer is refused while an economic battle or another offer exists, during
            // quit, or when a start for the same account is already pending, so there is at most
            // one pending start per account.
            if (economicBattle != null || offer == null || battleOffer != null || quitting || pendingStarts.ContainsKey(offer.AccountId)) return false;
            // One token source is created on first use and shared by every pending start handed
            // out here.
            if (pendingStartLifetime == null) pendingStartLifetime = new CancellationTokenSource();
            if (!offer.TryOwnRecovery(
                pendingStartLifetime.Token,
                pending => pendingStarts[pending.AccountId] = pending)) return false;
            battleOffer = offer;
            // Binding waits until an account is known; when accountId is still empty the offer is
            // only stored.
            if (accountId != Guid.Empty) BindBattleToProfile();
            // The result is true only if battleOffer still refers to this offer after the binding
            // step, so an offer dropped during binding reports false.
            return ReferenceEquals(offer, battleOffer);
        }
        void BindBattleToProfile()
        {
            // The snapshot offer is bound even when private battles are disabled; only the private
            // battle offer depends on privateBattleEnabled.
            if (snapshotOffer != null && !snapshotOffer.BindProfile(session, accountId)) RetireBattle();
            if (!privateBattleEnabled || battleOffer == null) return;
            if (!battleOffer.BindProfile(session, accountId)) RetireBattle();
            RefreshBattleButtons();
        }
        internal void ConfigurePublicAudio(PresentationAudioRuntime audio)
        {
            if (audio == null) throw new ArgumentNullException(nameof(audio));
            // Setup may run only once and only after the public home, profile and founder shop
            // exist, because the panel is placed on the founder shop's parent.
            if (publicHome == null || profile == null || founderShop == null || publicAudioSettings != null)
                throw new InvalidOperationException("Public audio requires one initialized public Home.");
            scrollAudio = audio;
            var settings = Place(founderShop.parent, "Alpha Audio Settings", 0f, 0f, 1f, 1f);
            // The panel starts hidden and is only shown through OpenPublicAudioSettings.
            settings.gameObject.SetActive(false);
            try
            {
                FantasyUiTheme.AddPanel(settings, new Color32(12, 17, 27, 255)).raycastTarget = true;
                FantasyUiTheme.CreateText(Place(settings, "Audio Title Area", .09f, .77f, .91f, .92f),
                    "Audio Title", "Som e tela", 32f, FantasyUiTheme.Gold,
                    TMPro.TextAlignmentOptions.Left);
                var displayButton = FantasyNavigationButton.Create(
                    Place(settings, "Display Toggle Slot", .09f, .66f, .70f, .74f), "Display Toggle",
                    "Tela cheia / Janela · F11", "", AlphaWindowDisplay.Toggle);
                displayButton.SetCompact(true);
                var displayRect = (RectTransform)displayButton.transform;
                displayRect.anchorMin = Vector2.zero; displayRect.anchorMax = Vector2.one;
                displayRect.offsetMin = displayRect.offsetMax = Vector2.zero;
                // Preferences and the saved flag are read through delegates on each use, so the
                // controls reflect the audio runtime's values at that moment rather than a copy
                // made now.
                publicAudioSettings = new HomeAudioSettings(settings, () => audio.Preferences,
                    audio.TrySetPreferences, () => audio.PreferencesSaved);
                var back = FantasyNavigationButton.Create(Place(settings, "Audio Back Slot", .09f, .12f, .32f, .23f),
                    "Audio Back", "VOLTAR", "", BackToPublicCastle);
                var backRect = (RectTransform)back.transform;
                backRect.anchorMin = Vector2.zero; backRect.anchorMax = Vector2.one;
                backRect.offsetMin = backRect.offsetMax = Vector2.zero;
                EButton(settings, "Audio logout", "Sair da conta", .60f, .12f, .91f, .23f, Logout);
                EButton(settings, "Settings play guide", "COMO JOGAR", .73f, .66f, .91f, .74f,
                    () => OpenPlayGuide(0));
                // publicAudioPanel is assigned only after every control was built, so a failed
                // setup never leaves a half-built panel that can be opened.
                publicAudioPanel = settings;
                // The refresh turns on the castle's audio button now that publicAudioSettings
                // exists.
                RefreshPublicCastleActions();
            }
            catch
            {
                // On any failure the partial setup is undone by disposing the settings controller,
                // clearing both fields and destroying the panel, and the exception is rethrown to
                // the caller.
                publicAudioSettings?.Dispose(); publicAudioSettings = null; publicAudioPanel = null;
                Destroy(settings.gameObject); throw;
            }
        }
    }
}
