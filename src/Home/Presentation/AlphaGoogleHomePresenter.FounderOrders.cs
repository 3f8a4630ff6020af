/*
 * Drives the founder-package purchase screen, the play guide and the scroll summoning screen of
 * the public Home. Order data is rendered into status and receipt text by
 * ShowCommercialFounderOrder, and RefreshFounderPixButtons then derives each button's enabled
 * state from shared fields such as the busy flag, the pending request, the snapshot and the order
 * offset. The conditions panel and the scroll panel are each built once, start hidden and are
 * shown later by ShowFounderConditions and OpenScrolls. Every guide action first checks
 * GuideOwnerCurrent, so nothing runs for an account that is no longer the loaded public profile.
 */
using System;
using System.Globalization;
using System.Linq;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Home;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.Items.Presentation;
using IxlaLix.Tactics.SceneNavigation;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.Session;
using IxlaLix.Tactics.UI.Presentation;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxlaLix.Tactics.Home.Presentation
{
    public sealed partial class AlphaGoogleHomePresenter
    {
        private void ShowCommercialFounderOrder(AlphaFounderPackageOrder order, AlphaFounderPackageOffer offer)
        {
            // A QR code is only kept for a Pending order, so the QR of an earlier pending order is
            // cleared for every other state; the Pending case sets a new one below.
            if (order.State != "Pending")
                founderPixQr?.Clear();
            // The header holds the local creation time and the first six hex digits of the order
            // id. The "N" format has no hyphens, so the prefix is pure hex. A missing CreatedAt
            // leaves the time part empty.
            string time = "Pedido " + order.CreatedAt?.ToLocalTime().ToString("dd/MM HH:mm") + " · " +
                order.OrderId.ToString("N")[..6] + "\n";
            // Each known state gets its own status and receipt text. Any state not listed, such as
            // one the client does not yet know, falls to the default "checking" message.
            switch (order.State)
            {
                case "Delivered":
                    founderPixStatus.text = "COMPRA ENTREGUE";
                    founderPixReceipt.text = time + "6 equipamentos · " + offer.ElementalFive + " elemental de 5 estrelas\n" +
                        offer.LightDark + " Luz/Trevas · " + offer.Gold + " Ouro · " + offer.Essence + " essências\n" +
                        "Entrega salva, sem duplicar ao reabrir.";
                    break;
                case "PendingInventorySpace":
                    founderPixStatus.text = "PAGAMENTO CONFIRMADO";
                    founderPixReceipt.text = time + "Libere 6 espaços no inventário.\n" +
                        "A entrega será retomada automaticamente.\nNão pague novamente.";
                    break;
                case "PendingAccountReview":
                // Accounts under review and reversed payments share one message, because the
                // player can do nothing in the game for either.
                case "Reversed":
                    founderPixStatus.text = "COMPRA EM CONFERÊNCIA";
                    founderPixReceipt.text = time + "Fale com o suporte da Alpha.\nO pedido e o recibo permanecem preservados.";
                    break;
                case "Closed":
                    founderPixStatus.text = "PEDIDO ENCERRADO";
                    founderPixReceipt.text = time + "O registro permanece salvo.\nConfira antes de iniciar outra compra.";
                    break;
                case "Pending":
                    founderPixStatus.text = "AGUARDANDO PAGAMENTO PIX";
                    // A missing ExpiresAt leaves the validity text empty, and the null-conditional
                    // call keeps this line from throwing.
                    founderPixReceipt.text = time + "Use o código deste pedido.\nValidade: " +
                        order.ExpiresAt?.ToLocalTime().ToString("dd/MM HH:mm") + "\nSe já pagou, confira a compra; não pague de novo.";
                    founderPixCode.text = order.CopyAndPaste ?? "";
                    // The payment code stays visible only when a QR view exists and accepts the
                    // payment. Otherwise the code text is blanked, so the copy button below turns
                    // off on the next refresh. The label uses whole currency units from integer
                    // division; for example, 15000 minor units shows as R$ 150.
                    if (founderPixQr == null || !founderPixQr.SetPayment(
                        founderPixCode.text, order.ExpiresAt, "PACOTE R$ " + (offer.AmountMinor / 100) + " · Pedido " + order.OrderId.ToString("N")[..6]))
                        founderPixCode.text = "";
                    break;
                default:
                    founderPixStatus.text = "CONFERINDO SEU PEDIDO";
                    founderPixReceipt.text = time + "Aguarde a confirmação do servidor.\nVocê pode fechar o jogo e voltar a esta tela.";
                    break;
            }
        }

        private void RefreshFounderPixButtons()
        {
            // Starting a purchase needs no pending request, no running or unconfirmed operation,
            // permission to create, and the consent toggle switched on. A missing consent toggle
            // counts as no consent.
            if (founderPixCreate != null) founderPixCreate.interactable = founderPixPending == null && !founderPixBusy && !founderPixUnconfirmed && CanCreateFounder && founderPixConsent != null && founderPixConsent.isOn;
            if (founderPixMode != null) founderPixMode.interactable = !founderPixBusy && founderPixPending == null;
            // Only orders for the selected offer's product are used for paging. The result is null
            // when there is no snapshot.
            AlphaFounderPackageOrder[] commercialOrders = founderPixSnapshot?.Orders.Where(
                o => o.ProductId == SelectedFounderOffer?.ProductId).ToArray();
            // "Recent" moves toward newer orders. It is enabled when the view is past the first
            // order on this page or past the first history page. It applies in commercial mode
            // only.
            if (founderPixRecent != null) founderPixRecent.interactable = founderPixCommercial && !founderPixBusy && founderPixPending == null &&
                founderPixSnapshot != null && (founderPixOrderOffset > 0 || founderPixSnapshot.HistoryPage > 0);
            // The snapshot null check comes before commercialOrders.Length and short-circuits it,
            // so the null array is never read. "Older" is enabled while another order remains on
            // this page, or the server reports more pages.
            if (founderPixOlder != null) founderPixOlder.interactable = founderPixCommercial && !founderPixBusy && founderPixPending == null &&
                founderPixSnapshot != null && (founderPixOrderOffset + 1 < commercialOrders.Length || founderPixSnapshot.HasMore);
            if (founderPixCreate != null)
            {
                // The caption is the first child text, inactive children included, that is not
                // empty. Empty icon or spacer texts are skipped.
                TMP_Text label = founderPixCreate.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t => !string.IsNullOrEmpty(t.text));
                if (label != null)
                    label.text = founderPixCommercial
                        ? CanCreateFounder ? "COMPRAR R$ " + (SelectedFounderOffer.AmountMinor / 100) : "COMPRAS BLOQUEADAS"
                        : "INICIAR TESTE PIX";
            }
            if (founderPixRefresh != null)
            {
                // Refresh is disabled only while busy. It is also disabled when a retryable
                // pending request exists and consent is off, because "resume" would resend the
                // request.
                founderPixRefresh.interactable = !founderPixBusy && (founderPixPending == null || !founderPixCanRetry || (founderPixConsent != null && founderPixConsent.isOn));
                TMP_Text label = founderPixRefresh.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t => !string.IsNullOrEmpty(t.text));
                if (label != null) label.text = founderPixPending == null ? "CONFERIR COMPRA" : founderPixCanRetry ? "RETOMAR PEDIDO" : "CONFERIR SOLICITAÇÃO";
            }
            if (founderPixCopy != null) founderPixCopy.interactable = !founderPixBusy && founderPixCode != null && !string.IsNullOrEmpty(founderPixCode.text);
            // Offer buttons are locked while busy, while a request is pending, or before the first
            // snapshot arrives. The selected offer is tinted gold and the others are reset to
            // white.
            for (int i = 0; i < founderPixOffers.Length; i++)
                if (founderPixOffers[i] != null)
                {
                    founderPixOffers[i].interactable = !founderPixBusy && founderPixPending == null && founderPixSnapshot != null;
                    ColorBlock offerColors = founderPixOffers[i].colors;
                    offerColors.normalColor = i == founderPixSelected ? new Color32(220, 175, 85, 255) : Color.white;
                    founderPixOffers[i].colors = offerColors;
                }
        }

        private void ShowFounderConditions()
        {
            // The text is reset to the base terms first, so the appended section can never pile up
            // across repeated openings.
            founderConditionsText.text = FounderShopTerms;
            // This uses the same product filter and offset as the paging buttons, so it inspects
            // the order the player is currently viewing.
            AlphaFounderPackageOrder deliveredCondition = founderPixSnapshot?.Orders.Where(
                o => o.ProductId == SelectedFounderOffer?.ProductId).Skip(founderPixOrderOffset).FirstOrDefault();
            // The historical block is appended only when the viewed order was placed under this
            // one fixed policy id. Orders under any other policy show just the current terms.
            if (deliveredCondition != null && deliveredCondition.PolicyId == new Guid("c3580000-0000-4000-8000-000000000038"))
                founderConditionsText.text += "\n\nREGISTRO HISTÓRICO — CONDIÇÕES ORIGINAIS DO PEDIDO ANTERIOR\n" +
                    "O texto abaixo é preservado para consulta do pedido original e não instrui um novo pagamento manual. Novas compras usam o Pix gerado no jogo.\n\n" +
                    "Compras, dúvidas e sugestões: suporte@jogo.example. Você também pode falar com Bruno pelo mesmo canal do convite.\n\n\n\n" +
                    "Catálogo informativo. Esta tela não cria pedidos, recebe pagamentos ou entrega itens. Confirme com Bruno a disponibilidade e os prazos antes de pagar.\n\n\n\n" +
                    "Valores de ouro e materiais provisórios para a Alpha; o balanceamento pode mudar no Beta.\n\n\n\n" +
                    "Os itens e invocações dependem da liberação dos respectivos sistemas online. Auras, asas, título e emblema serão entregues na primeira atualização de conteúdo após a jornada da Alpha.\n\n\n\n" +
                    "Cada compra de pacote é independente, pelo valor integral, e concede todos os benefícios novamente. Equipamentos, Ouro, essências, pergaminhos, asas e auras são cumulativos, sem limite de compras. Não há abatimento pelo pacote anterior. Título, emblema e registro de Fundador permanecem como direitos da conta.\n\n\n\n" +
                    "Após o reset, consumíveis pagos serão concedidos uma vez novamente e o conjunto será sorteado uma vez com valor equivalente. As unidades sorteadas podem mudar; os direitos permanentes serão preservados.\n\n\n\n" +
                    "Cada cópia equipa uma unidade por vez e pode ser transferida gratuitamente fora da batalha. Asas: humanoides compatíveis de 4 ou 5 estrelas. Aparências de pacotes anteriores são mantidas.";
            // A normalized position of 1 is the top of the scroll content, so every opening starts
            // at the beginning of the text.
            founderConditions.GetComponentInChildren<ScrollRect>(true).verticalNormalizedPosition = 1f;
            founderConditions.gameObject.SetActive(true);
        }

        private void CreateFounderConditions()
        {
            // The panel covers the whole founder view. Its opaque, raycast-blocking background
            // stops clicks from reaching the purchase controls beneath it.
            founderConditions = Place(founderPixView, "Founder Conditions", 0f, 0f, 1f, 1f);
            FantasyUiTheme.AddPanel(founderConditions, new Color32(12, 23, 33, 255)).raycastTarget = true;
            RectTransform top = Place(founderConditions, "Conditions Back", 0.035f, 1f, 0.2f, 1f);
            // With the top edge anchored at 1, these offsets give a strip 50 px tall that starts
            // 14 px below the panel top. The other two buttons use the same strip.
            top.offsetMin = new Vector2(0, -64);
            top.offsetMax = new Vector2(0, -14);
            PixButton(top, "Conditions Back", "VOLTAR", () => founderConditions.gameObject.SetActive(false));
            RectTransform middle = Place(founderConditions, "Conditions Copy", 0.24f, 1f, 0.57f, 1f);
            middle.offsetMin = new Vector2(0, -64);
            middle.offsetMax = new Vector2(0, -14);
            PixButton(middle, "Conditions Copy", "COPIAR CONDIÇÕES", () => {
                // Copying and opening support are both gated on CanUsePublicCastle, so a stale
                // panel cannot act after the castle becomes unusable.
                if (CanUsePublicCastle()) GUIUtility.systemCopyBuffer = founderConditionsText.text;
            });
            RectTransform right = Place(founderConditions, "Conditions Support", 0.61f, 1f, 0.96f, 1f);
            right.offsetMin = new Vector2(0, -64);
            right.offsetMax = new Vector2(0, -14);
            PixButton(right, "Conditions Support", "SUPORTE / CANCELAMENTO", () => {
                if (CanUsePublicCastle()) Application.OpenURL("mailto:suporte@jogo.example?subject=Alpha%20-%20Compra%20ou%20cancelamento");
            });
            RectTransform slot = Place(founderConditions, "Conditions Scroll", 0.04f, 0.04f, 0.96f, 1f);
            // The scroll area stops 80 px below the top, which leaves room for the 64 px button
            // row above it.
            slot.offsetMax = new Vector2(0, -80);
            FantasyUiTheme.AddPanel(slot, Color.clear).raycastTarget = true;
            slot.gameObject.AddComponent<RectMask2D>();
            TextMeshProUGUI text = FantasyUiTheme.CreateText(slot, "Conditions Text", FounderShopTerms, 18f, FantasyUiTheme.Ivory, TextAlignmentOptions.TopLeft);
            // Rich text is off, so the terms are shown literally. With overflow enabled, the text
            // is never truncated and the content size fitter alone decides its height.
            founderConditionsText = text; text.richText = false; text.overflowMode = TextOverflowModes.Overflow;
            text.rectTransform.anchorMin = new Vector2(0, 1); text.rectTransform.anchorMax = Vector2.one;
            // The pivot sits at the top and the rect stretches across the width. As the fitter
            // grows the height, the text extends downward from the top edge, which the scroll rect
            // needs to scroll from top to bottom.
            text.rectTransform.pivot = new Vector2(0.5f, 1f); text.rectTransform.offsetMin = text.rectTransform.offsetMax = Vector2.zero;
            text.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            ScrollRect scroll = slot.gameObject.AddComponent<ScrollRect>();
            // The slot itself is the viewport, and its RectMask2D clips the text. Scrolling is
            // vertical only and clamped, so it cannot be dragged past either end.
            scroll.viewport = slot; scroll.content = text.rectTransform; scroll.horizontal = false; scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped; scroll.scrollSensitivity = 40f;
            founderConditions.gameObject.SetActive(false);
        }

        /// <summary>
        /// Wraps a compact navigation button and stretches it to fill the given slot exactly. The
        /// slot's anchors and offsets therefore decide the button's size.
        /// </summary>
        private static Button PixButton(RectTransform slot, string name, string text, Action callback)
        {
            FantasyNavigationButton button = FantasyNavigationButton.Create(slot, name, text, string.Empty, callback);
            button.SetCompact(true);
            RectTransform rt = (RectTransform)button.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero;
            return button.Button;
        }
        private bool GuideOwnerCurrent()
        {
            // The guide belongs to the account that is loaded now. Quitting, a missing session or
            // account, a roster for another account, an unavailable profile or a missing battle
            // service all count as "not current".
            if (quitting || session == null || accountId == Guid.Empty || rosterPage?.AccountId != accountId || publicProfileUnavailable || economicBattle == null) return false;
            // An InvalidOperationException from the profile check is read as "not current" rather
            // than passed on, so guide callbacks do not throw.
            try { return economicBattle.IsCurrentPublicProfile(session, rosterPage); } catch (InvalidOperationException) { return false; }
        }

        private void CreatePlayGuide(RectTransform canvas)
        {
            // The view gets the check as a delegate, so it can ask again later. The "seen"
            // callback checks again too, so the mark is never saved for an account that changed
            // while the guide was open.
            playGuide = AlphaPlayGuideView.Create(transform, GuideOwnerCurrent, () => {
                if (GuideOwnerCurrent()) guideMarkSeen(accountId);
            });
        }

        private void OpenPlayGuide(int page = 0)
        {
            if (GuideOwnerCurrent()) playGuide?.ShowPage(page);
        }

        private void MaybeShowFirstGuide()
        {
            // The automatic guide appears only on the visible castle, outside battle, with no
            // operation running. It is offered at most once per account until ReleasePlayGuide
            // clears the marker.
            if (playGuide == null || !publicCastleVisible || battleVisible || operation != null ||
                !GuideOwnerCurrent() || guideIntroducedAccount == accountId) return;
            // The account is marked as introduced before the seen check. A guide that was already
            // seen is therefore not checked again for this account.
            guideIntroducedAccount = accountId;
            if (!guideSeen(accountId)) OpenPlayGuide(0);
        }
        private void HidePlayGuide() => playGuide?.Hide();
        private void ReleasePlayGuide()
        {
            // Clearing guideIntroducedAccount along with the view lets a newly created guide
            // introduce itself again.
            if (playGuide != null) Destroy(playGuide.gameObject);
            playGuide = null; guideIntroducedAccount = Guid.Empty;
        }
        private bool ScrollsOpen => scrollRoot != null && scrollRoot.gameObject.activeSelf;
        internal void ConfigurePublicScrolls(Func<AlphaGoogleQaSession, AlphaGoogleQaSession.ScrollsAccess> factory, AlphaScrollCatalog catalog)
        {
            // Configuration is allowed exactly once, before any session exists, and only on a Home
            // with public transport. Any later or partial call throws, and the current setup stays
            // unchanged.
            if (session != null || createScrolls != null || publicHome == null || economicBattle?.UsesPublicTransport != true || factory == null || catalog == null)
                throw new InvalidOperationException("Scrolls require an explicitly composed public Home.");
            createScrolls = factory;
            scrollDisplayCatalog = catalog;
        }
        private string PublicCollectedUnitName(string id, int revision)
            => PublicDefinitionName(scrollDisplayCatalog?.Find(id, revision)?.DisplayName);
        /// <summary>
        /// Only the English element suffix is translated, and the rest of the name is kept. A null
        /// name stays null.
        /// </summary>
        private static string PublicDefinitionName(string name) => name?
            .Replace(" — Fire", " — Fogo").Replace(" — Water", " — Água")
            .Replace(" — Wind", " — Vento").Replace(" — Light", " — Luz")
            .Replace(" — Dark", " — Trevas");
        private string PublicCollectedUnitDetails(string id, int revision, long xp)
        {
            // Experience outside 0..240100 inclusive never reaches the level table; it is reported
            // as unavailable instead.
            if (xp < 0 || xp > 240100L)
                return "Progressão indisponível";
            int level = M3InitialLevelProgression.Create().GetLevelForTotalExperience(xp);
            AlphaScrollDefinition definition = scrollDisplayCatalog?.Find(id, revision);
            // An unknown id or revision still shows the level, just without rarity or element.
            if (definition == null)
                return "Nv. " + level.ToString(CultureInfo.InvariantCulture);
            // Fire, Water, Wind and Light are mapped by name. Any other value, Dark included, is
            // shown as Trevas.
            string element = definition.Element == "Fire" ? "Fogo" : definition.Element == "Water" ? "Água" :
                definition.Element == "Wind" ? "Vento" : definition.Element == "Light" ? "Luz" : "Trevas";
            return definition.Rarity.ToString(CultureInfo.InvariantCulture) + " estrelas · " + element + " · Nv. " +
                level.ToString(CultureInfo.InvariantCulture);
        }

        private void CreateScrollUi(RectTransform canvas)
        {
            // Without a configured factory no UI is built. scrollRoot stays null, so ScrollsOpen
            // stays false and OpenScrolls returns at once.
            if (createScrolls == null) return;

            scrollRoot = Place(canvas, "Alpha Scrolls", 0.035f, 0.035f, 0.965f, 0.965f);
            scrollRoot.gameObject.SetActive(false);
            FantasyUiTheme.AddPanel(scrollRoot, FantasyUiTheme.Midnight).raycastTarget = true;
            Label(scrollRoot, "Scroll Title", "INVOCAÇÃO", .04f, .87f, .96f, .97f, 28, FantasyUiTheme.Gold);
            Label(scrollRoot, "Scroll Intro", "Use um pergaminho para receber uma unidade na sua coleção.", .06f, .79f, .94f, .86f, 17, FantasyUiTheme.Ivory);
            // The cards are laid out by anchors rather than creation order: common on the left,
            // five-star elemental in the middle, light/dark on the right.
            RectTransform elemental = Card("Elemental Card", 0.36f, 0.41f, 0.655f, 0.77f, new Color32(109, 77, 31, 255));
            RectTransform lightDark = Card("Light Dark Card", 0.675f, 0.41f, 0.97f, 0.77f, new Color32(87, 66, 125, 255));
            RectTransform common = Card("Common Elemental Card", 0.03f, 0.41f, 0.34f, 0.77f, new Color32(28, 83, 83, 255));
            Label(common, "Common Elemental Title", "ELEMENTAL · 3–5 ESTRELAS", .04f, .71f, .96f, .96f, 20, FantasyUiTheme.Gold);
            scrollCommon = Label(common, "Common Elemental Balance", "Consultando saldo…", .05f, .46f, .95f, .69f, 18, FantasyUiTheme.Ivory);
            Label(common, "Common Elemental Rules", "3 estrelas: 91% · 4 estrelas: 8%\n5 estrelas: 1% · Fogo, Água ou Vento\n20% de chance por vitória nas masmorras", .04f, .18f, .96f, .46f, 15, FantasyUiTheme.Ivory);
            // Each card selects its scroll by a fixed catalog id. The selected scroll is the one
            // that the confirm button's Use action works on.
            scrollSelectCommon = Button(common, "Select Common Elemental", "Escolher 3–5 estrelas", .08f, .02f, .92f, .18f, () => SelectScroll("scroll.alpha.elemental-3-5"));
            Label(elemental, "Elemental Title", "ELEMENTAL · 5 ESTRELAS", .04f, .71f, .96f, .96f, 20, FantasyUiTheme.Gold);
            scrollElemental = Label(elemental, "Elemental Balance", "Consultando saldo…", .05f, .46f, .95f, .69f, 18, FantasyUiTheme.Ivory);
            Label(elemental, "Elemental Rules", "Fogo, Água ou Vento\nUma unidade de 5 estrelas garantida", .05f, .18f, .95f, .46f, 15, FantasyUiTheme.Ivory);
            scrollSelectElemental = Button(elemental, "Select Elemental", "Escolher elemental", .08f, .02f, .92f, .18f, () => SelectScroll("scroll.alpha.elemental-five"));
            Label(lightDark, "Light Dark Title", "LUZ / TREVAS", .04f, .71f, .96f, .96f, 20, FantasyUiTheme.Gold);
            scrollLightDark = Label(lightDark, "Light Dark Balance", "Consultando saldo…", .05f, .46f, .95f, .69f, 18, FantasyUiTheme.Ivory);
            Label(lightDark, "Light Dark Rules", "3 estrelas: 85% · 4 estrelas: 14%\n5 estrelas: 1% · garantia na 100ª tentativa", .05f, .18f, .95f, .46f, 15, FantasyUiTheme.Ivory);
            scrollSelectLightDark = Button(lightDark, "Select Light Dark", "Escolher Luz/Trevas", .08f, .02f, .92f, .18f, () => SelectScroll("scroll.alpha.light-dark-3-5"));
            scrollPity = Label(scrollRoot, "Scroll Pity", "", .06f, .33f, .94f, .40f, 16, FantasyUiTheme.Gold);
            scrollStatus = Label(scrollRoot, "Scroll Status", "", .06f, .15f, .94f, .32f, 18, FantasyUiTheme.Ivory);
            scrollConfirm = Button(scrollRoot, "Scroll Confirm", "Invocar 1 unidade", .04f, .035f, .31f, .13f, () => RunScrolls(ScrollAction.Use));
            scrollRecover = Button(scrollRoot, "Scroll Recover", "Recuperar envio", .32f, .035f, .58f, .13f, () => RunScrolls(ScrollAction.Recover));
            scrollRefresh = Button(scrollRoot, "Scroll Refresh", "Atualizar", .59f, .035f, .77f, .13f, () => RunScrolls(ScrollAction.Refresh));
            scrollBack = Button(scrollRoot, "Scroll Back", "Castelo", .78f, .035f, .96f, .13f, () => {
                // Going back is ignored while an operation is running, so an in-flight scroll
                // request is never left without its screen.
                if (operation == null && ScrollsOpen) { HideScrolls(); ShowPublicCastle(); }
            });
            RectTransform Card(string name, float l, float d, float r, float t, Color color)
            {
                RectTransform rt = Place(scrollRoot, name, l, d, r, t);
                FantasyUiTheme.AddPanel(rt, color).raycastTarget = false;
                return rt;
            }
            TextMeshProUGUI Label(RectTransform parent, string name, string text, float l, float g, float r, float t, float size, Color color)
            {
                // Every label gets its own placed region. Auto-sizing then shrinks the text
                // between 11 pt and the requested size to fit that region.
                TextMeshProUGUI label = FantasyUiTheme.CreateText(Place(parent, name + " Region", l, g, r, t), name, text, size, color, TextAlignmentOptions.Center);
                label.richText = false; label.raycastTarget = false;
                label.enableAutoSizing = true; label.fontSizeMin = 11f; label.fontSizeMax = size; return label;
            }
            FantasyNavigationButton Button(RectTransform parent, string name, string text, float l, float k, float r, float t, Action action)
            {
                FantasyNavigationButton button = FantasyNavigationButton.Create(
                    Place(parent, name + " Region", l, k, r, t), name, text, string.Empty, action);
                button.SetCompact(true);
                RectTransform rt = (RectTransform)button.transform;
                rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
                rt.offsetMin = rt.offsetMax = Vector2.zero;
                return button;
            }
        }
        private void OpenScrolls()
        {
            // createScrolls cannot be null here, because scrollRoot exists only when
            // CreateScrollUi found a factory.
            if (!CanUsePublicCastle() || scrollRoot == null || ScrollsOpen) return;
            AlphaGoogleQaSession.ScrollsAccess opened;
            // A null access object counts as a failure. Any exception leaves the castle as it was
            // and shows a message that no scroll was sent.
            try { opened = createScrolls(session) ?? throw new InvalidOperationException(); }
            catch (Exception) { profile.SetStatus("Não foi possível abrir a invocação. Nenhum pergaminho foi enviado."); return; }
            // The castle and profile are hidden only after access has succeeded. The panel is then
            // shown and refreshed so the balances replace the "consulting" placeholders.
            HidePublicCastle(); scrolls = opened; profile.SetVisible(false);
            scrollRoot.gameObject.SetActive(true);
            RunScrolls(ScrollAction.Refresh);
        }
    }
}
