/*
 * Builds the home screen's equipment page and the overlay for choosing a victory reward, and runs
 * their server requests. The projection text, the item cards and the staging methods read shared
 * fields: the selected item, the unit, the draft action and the last inventory read. Staging only
 * sets a draft and a confirmation message. RunEquipment performs one request at a time and then
 * reads the inventory again. While a send's outcome is unknown, only Recover or Retry may run. The
 * victory overlay keeps the session, roster page and shell it was opened with, and
 * VictoryChoiceCurrent checks that these are still the live ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.SceneNavigation;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Characters.CombatKits;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.Items.Presentation;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.UI.Presentation;
using IxlaLix.Tactics.Session;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace IxlaLix.Tactics.Home.Presentation
{
    public sealed partial class AlphaGoogleHomePresenter : MonoBehaviour, IPrivateQaUiFontOwner
    {
    /// <summary>
    /// Builds an eight-line comparison of the selected unit's stats with its current gear and with
    /// the proposed gear. It returns an empty string when no roster is loaded, when the inventory
    /// belongs to another account, or when the unit or its definition cannot be found. Both sides
    /// go through the same pipeline: growth projected at the unit's level, then equipment, then the
    /// kit passive when one exists.
    /// </summary>
    private string EquipmentUnitProjectionText(AlphaEquipmentOwnedItem selected, IReadOnlyList<AlphaEquipmentItem> proposed)
    {
        // An inventory read for a different account than the roster never feeds the preview.
        if (rosterPage == null || equipmentInventory?.AccountId != rosterPage.AccountId) return "";
        // When no public library is set, a library built from fixed arguments is used instead.
        var library = publicUnitLibrary ?? new AlphaKitProfileLibrary("EA33BF4408844206F71C2E5F9E6A226A2AE02BF1C0BAED8779596125B0C9D8A6", "ADB2BA66BA1761D4B3119998527D05B782250728AC0B427FA570E6A98532B258");
        // SingleOrDefault throws if two owned units share this instance id. When no unit matches,
        // the result is null and the method returns no text.
        var owned = rosterPage.OwnedUnits.SingleOrDefault(x => x.InstanceId == equipmentUnitId);
        if (owned == null) return "";
        // Both id and revision must match, so a unit whose revision is missing from the library
        // gets no preview.
        var definition = library.Definitions.SingleOrDefault(d => d.Id == owned.DefinitionId && d.Revision == owned.DefinitionRevision);
        if (definition == null) return "";
        var level = M3InitialLevelProgression.Create().GetLevelForTotalExperience(owned.Xp);
        // The preview always uses ascension rank A0, whatever rank the unit may have.
        var current = CombatStatProjection.Project(AlphaBattleBalance.GrowthFor(definition.Id, definition.Revision, definition.SourceSha256), level, AscensionRank.A0, M3InitialAscensionModifiers.Create());
        // Only pieces that are available and equipped on this unit count as its current gear.
        var currentItems = equipmentInventory.Items.Where(x => x.Available && x.EquippedUnitId == equipmentUnitId).Select(x => x.Item).ToArray();
        var before = AlphaBattleBalance.ResolveEquipment(current, currentItems);
        var after = AlphaBattleBalance.ResolveEquipment(current, proposed);
        var kitDefinition = AlphaCharacterKitCatalog.All.SingleOrDefault(k => k.DefinitionId == owned.DefinitionId && k.DefinitionRevision == owned.DefinitionRevision);
        // The passive is applied to both sides, so the arrows compare like with like.
        if (kitDefinition != null) { before = kitDefinition.Passive.ProjectBase(before); after = kitDefinition.Passive.ProjectBase(after); }
        // These two arrays and the labels below are parallel. Index i pairs a label with its
        // before and after value, so their order must stay in step.
        var values = new[] { before.MaxHP, before.MaxMP, before.PhysicalAttack, before.MagicAttack, before.PhysicalDefense, before.MagicDefense, before.AGI, before.Movement };
        var proposedValues = new[] { after.MaxHP, after.MaxMP, after.PhysicalAttack, after.MagicAttack, after.PhysicalDefense, after.MagicDefense, after.AGI, after.Movement };
        var labels = new[] { "Vida", "PM", "Ataque físico", "Ataque mágico", "Defesa física", "Defesa mágica", "Agilidade", "Movimento" };
        var text = "\n\n<color=#E4BF74>UNIDADE · ATUAL → COM A TROCA</color>\nNível " + level + " · equipamentos e passiva considerados";
        for (var i = 0; i < values.Length; i++) text += "\n" + labels[i] + ": " + values[i] + " → " + proposedValues[i];
        return text + "\nPrévia para a próxima batalha. O dano depende da habilidade e do alvo.";
    }

    /// <summary>
    /// Adds a plus sign only to positive values. For example, 3 with "%" gives "+3%", -2 gives "-2"
    /// and 0 gives "0".
    /// </summary>
    private static string SignedEquipmentDifference(int value, string suffix) => (value > 0 ? "+" : "") + value + suffix;

    private Sprite EquipmentIcon(AlphaEquipmentDefinition definition)
    {
        // An artwork entry is used only if its slot and rarity also match the definition. A
        // mismatched entry gives a null icon, and the card then hides its image.
        if (equipmentArtwork != null && equipmentArtwork.TryGetValue(definition.Id,
                out var entry) &&
            entry.Slot == definition.Slot && entry.Rarity == definition.Rarity)
                return entry.Icon;
        return null;
    }

    /// <summary>
    /// Indexes by the enum's integer value, so only values 0 to 4 have a name; any other value
    /// throws.
    /// </summary>
    private static string RarityName(EquipmentRarity rarity) => new[] { "Comum", "Incomum", "Raro", "Épico", "Lendário" }[(int)rarity];

    /// <summary>
    /// Lays cards out in a grid of three columns, each 0.32 wide on a 0.34 step, and rows half the
    /// area tall. For example, index 4 is column 1 and row 1, which spans x 0.34 to 0.66 and y
    /// 0.025 to 0.5.
    /// </summary>
    private void DrawEquipmentCard(AlphaEquipmentOwnedItem piece, int index, bool idle)
    {
        var definition = AlphaEquipmentCatalog.Get(piece.Item.DefinitionId);
        var column = index % 3; var row = index / 3;
        var button = EButton(equipmentRows, "Item " + piece.Item.Id, "",
            column * 0.34f, 1 - (row + 1) * 0.5f + 0.025f, column * 0.34f + 0.32f, 1 - row * 0.5f,
            () =>
            {
                // Picking a piece clears any staged draft, so a confirmation never applies to a
                // different piece.
                if (!CanUsePublicCastle()) return;
                equipmentSelected = piece.Item.Id; equipmentDraft = null;
                RefreshEquipmentUi();
            });
        button.SetAvailable(idle, ""); button.SetSelected(piece.Item.Id == equipmentSelected);
        var area = (RectTransform)button.transform;
        var tier = EquipmentRarityStyle.For(definition.Rarity); var rarityColor = tier.Color;
        // Decorations and labels turn off raycasts so clicks reach the card's button.
        FantasyUiTheme.AddPanel(Place(area, "Item Rarity Border", 0.025f, 0.94f, 0.975f, 0.98f), rarityColor)
            .raycastTarget = false;
        var icon = Place(area, "Item Artwork Well", 0.045f, 0.29f, 0.43f, 0.91f);
        FantasyUiTheme.AddPanel(icon, new Color32(15, 29, 41, 255)).raycastTarget = false;
        var spriteImage = Place(icon, "Item Icon", 0.05f, 0.05f, 0.95f, 0.95f)
            .gameObject.AddComponent<Image>();
        spriteImage.sprite = EquipmentIcon(definition);
        spriteImage.preserveAspect = true;
        spriteImage.raycastTarget = false;
        // An Image with no sprite draws as a plain rectangle, so the image is hidden when there is
        // no icon.
        spriteImage.enabled = spriteImage.sprite != null;
        ELabel(area, "Item Level", "+" + piece.Item.Level, 0.66f, 0.67f, 0.94f, 0.92f, 22, FantasyUiTheme.Gold);
        ELabel(area, "Item Rarity", RarityName(definition.Rarity), 0.44f, 0.46f, 0.95f, 0.67f, 13, rarityColor);
        ELabel(area, "Item Equipped", piece.EquippedUnitId == null ? "LIVRE" : "EQUIPADO", 0.44f, 0.29f, 0.95f, 0.46f, 11, FantasyUiTheme.Ivory);
        ELabel(area, "Item Name", EquipmentName(definition), 0.05f, 0.025f, 0.95f, 0.29f, 15, FantasyUiTheme.Ivory).fontStyle = FontStyles.Bold;
    }

        /// <summary>
        /// Creates a centered label with rich text off. Its font auto-sizes between 11 and the
        /// requested size.
        /// </summary>
        private TextMeshProUGUI ELabel(RectTransform parent, string name, string text, float l, float b, float r, float t, float size, Color color)
        {
            var label = FantasyUiTheme.CreateText(Place(parent, name + " area", l, b, r, t), name, text, size, color, TextAlignmentOptions.Center);
            label.richText = false; label.raycastTarget = false; label.enableAutoSizing = true; label.fontSizeMin = 11; label.fontSizeMax = size; return label; }
        /// <summary>
        /// Creates a compact button inside a placed slot, then stretches the button to fill that
        /// slot exactly.
        /// </summary>
        private FantasyNavigationButton EButton(RectTransform parent, string name, string text, float l, float b, float r, float t, Action action = null)
        {
            var button = FantasyNavigationButton.Create(Place(parent, name + " slot", l, b, r, t), name, text, "", action);
            button.SetCompact(true);
            var area = (RectTransform)button.transform;
            area.anchorMin = Vector2.zero;
            area.anchorMax = Vector2.one;
            area.offsetMin = area.offsetMax = Vector2.zero;
            return button;
        }
        private void OpenEquipment() => OpenEquipmentForVictory(null);

        /// <summary>
        /// Does nothing when the castle is unavailable, the UI is missing or the screen is already
        /// open. If creating the access throws, only a status message is shown and the castle stays
        /// visible. After that it clears the last inventory and victory data, so nothing stale is
        /// shown before the refresh. The unit defaults to the castle's selected unit.
        /// </summary>
        private void OpenEquipmentForVictory(Guid? battle)
        {
            if (!CanUsePublicCastle() || equipmentRoot == null ||
                EquipmentOpen) return;
            AlphaGoogleQaSession.EquipmentAccess access;
            try
            {
                access = createEquipment(session);
            }
            catch (Exception)
            {
                profile.SetStatus("Inventário indisponível. Nenhum envio foi feito.");
                return;
            }
            HidePublicCastle();
            equipmentAccess = access;
            equipmentInventory = null; equipmentVictories = null;
            equipmentVictoryGoal = battle; equipmentVictoryDraft = null;
            profile.SetVisible(false); equipmentRoot.gameObject.SetActive(true);
            equipmentPage = 0; equipmentUnitId = selectedPublicUnit;
            // "Refresh" matches no change branch in RunEquipment, so it only reads the inventory.
            RunEquipment("Refresh");
        }
        /// <summary>
        /// Returns null when no inventory has been read or when no item has the selected id, for
        /// example after the selection falls back to Guid.Empty.
        /// </summary>
        private AlphaEquipmentOwnedItem SelectedEquipment() => equipmentInventory?.Items.FirstOrDefault(x => x.Item.Id == equipmentSelected);
        /// <summary>
        /// Stages a victory claim only for a battle listed in the last victory read, and only while
        /// no request is pending or unknown. It sends nothing; it sets the draft and shows a
        /// confirmation message.
        /// </summary>
        private void StageVictoryEquipment(Guid battle)
        {
            if (!CanUsePublicCastle() || !EquipmentOpen || equipmentPending || equipmentUnknown ||
                equipmentVictories == null ||
                !equipmentVictories.BattleIds.Contains(battle)) return;
            equipmentVictoryDraft = battle; equipmentDraft = "Victory";
            equipmentStatus.text = "Confirme para receber 1 equipamento desta vitória. Não custa Ouro. O resgate é único e pode ser recuperado se a conexão cair.";
            RefreshEquipmentUi();
        }
        private void StageEquipment(string action)
        {
            if (!CanUsePublicCastle() || equipmentPending || equipmentUnknown || SelectedEquipment() == null) return;
            var item = SelectedEquipment().Item;
            // Level 12 is the enhancement cap, so nothing is staged for a piece already at that
            // level. For example, a piece at level 5 asks to confirm +6 for NextCost(5).
            if (action == "Enhance" && item.Level >= 12) return;
            equipmentDraft = action;
            equipmentStatus.text = action == "Enhance" ? "Confirmar melhoria para +" + (item.Level + 1) + " por " + AlphaEquipmentRules.NextCost(item.Level) + " Ouro. Sucesso garantido." :
                action == "Equip" ? "Confirme para equipar na unidade escolhida. Vale na próxima batalha." : "Confirme para retirar esta peça da unidade. Vale na próxima batalha.";
            RefreshEquipmentUi();
        }
        /// <summary>
        /// Async void, so every exception must be handled here. The finally block always releases
        /// equipmentPending, whichever path ends the request.
        /// </summary>
        private async void RunEquipment(string action)
        {
            // Only one request runs at a time. While the last outcome is unknown, only recovering
            // or repeating that original send runs.
            if (!EquipmentOpen || equipmentPending || equipmentUnknown && action != "Recover" && action != "Retry") return;
            // The draft is cleared and the UI redrawn before the first await, so the controls show
            // the pending state right away.
            equipmentPending = true; equipmentDraft = null; RefreshEquipmentUi();
            try
            {
                // Every change answers with a receipt; the inventory is then read again.
                var owner = rosterPage; var token = CancellationToken.None; AlphaEquipmentReceipt result = null;
                var selected = SelectedEquipment();
                // An action that needs a selection but has none fails here and is handled by the
                // catch blocks below.
                if ((action == "Equip" || action == "Unequip" || action == "Enhance") && selected == null) throw new InvalidOperationException();
                // Equip and Unequip pass the revision of the last inventory read. Enhance passes
                // the item's revision and the cost the client expects. Unequip is keyed by unit
                // and slot, not by item id.
                if (action == "Equip") result = await equipmentAccess.EquipAsync(owner, selected.Item.Id, equipmentUnitId, equipmentInventory.Revision, token);
                else if (action == "Unequip") result = await equipmentAccess.UnequipAsync(owner, selected.EquippedUnitId.Value, (int)AlphaEquipmentCatalog.Get(selected.Item.DefinitionId).Slot, equipmentInventory.Revision, token);
                else if (action == "Enhance") result = await equipmentAccess.EnhanceAsync(owner, selected.Item.Id, selected.Item.Revision, AlphaEquipmentRules.NextCost(selected.Item.Level), token);
                else if (action == "Code") result = await equipmentAccess.RedeemAsync(owner, equipmentCode.text.Trim(), token);
                else if (action == "Recover") result = await equipmentAccess.RecoverAsync(owner, token);
                else if (action == "Retry") result = await equipmentAccess.RetryOriginalAsync(owner, token);
                // The inventory is read again after every action, including a plain refresh.
                equipmentInventory = await equipmentAccess.ReadAsync(owner, token);
                // If the selected piece is no longer equipped on this unit after an equip change,
                // the selection falls back to the first available item equipped on it, or to
                // none.
                if ((action == "Equip" || action == "Unequip") && !equipmentInventory.Items.Any(x => x.Item.Id == equipmentSelected && x.Available && x.EquippedUnitId == equipmentUnitId))
                    equipmentSelected = equipmentInventory.Items.FirstOrDefault(x => x.Available && x.EquippedUnitId == equipmentUnitId)?.Item.Id ?? Guid.Empty;
                // Only a completed read clears the unknown state and returns to the first page.
                equipmentPage = 0; equipmentUnknown = false;
                equipmentStatus.text = action == "Equip" ? "Peça equipada na unidade escolhida." : action == "Unequip" ? "Peça retirada da unidade." :
                    action == "Enhance" ? "Refino concluído: sucesso garantido, sem quebra." : "Inventário atualizado uma vez.";
                // A receipt that changed nothing says why. It is set after the redraw.
                RefreshEquipmentUi(); if (result != null && result.Outcome != "Applied") equipmentStatus.text = "Nada foi alterado: " + EquipmentOutcome(result.Outcome);
            }
            catch (Exception) when (equipmentAccess.HasPending(rosterPage)) { equipmentUnknown = true; equipmentDraft = null; equipmentStatus.text = "Confirme este equipamento antes de continuar. O envio pode ter sido concluído; use Recuperar envio.";
                RefreshEquipmentUi(); }
            catch (InvalidDataException) { equipmentUnknown = false; equipmentDraft = null; equipmentStatus.text = "Resposta inválida. Confirme o inventário para montar o estado completo."; RefreshEquipmentUi(); }
            catch (Exception) { equipmentUnknown = false; if (SelectedEquipment()?.Item.Level < 12 && equipmentInventory.Gold < AlphaEquipmentRules.NextCost(SelectedEquipment().Item.Level)) equipmentStatus.text = "Ouro insuficiente agora. Confirme o inventário completo antes de reconsiderar."; else equipmentStatus.text = "Resposta incompleta. Confirme o inventário antes de continuar.";
                RefreshEquipmentUi(); }
            finally { equipmentPending = false; }
        }
        /// <summary>
        /// The overlay counts as current only while it is shown, the app is not quitting and a
        /// battle id is set. It also needs the session, roster page and shell it was opened with to
        /// be the same instances as now. A recovered choice instead needs a confirmed battle
        /// result, while a live one needs an undisposed shell. The account and the equipment
        /// profile must also still match.
        /// </summary>
        private bool VictoryChoiceCurrent() =>
            victoryChoiceRoot != null && victoryChoiceRoot.gameObject.activeSelf &&
            !quitting &&
            (battleVisible || victoryChoiceRecovered) &&
            victoryChoiceBattle != Guid.Empty &&
            ReferenceEquals(session, victoryChoiceOwner) &&
            ReferenceEquals(rosterPage, victoryChoiceProfile) &&
            ReferenceEquals(economicShell, victoryChoiceShell) &&
            (victoryChoiceRecovered
                ? economicBattle.HasConfirmedBattleResult(session, rosterPage,
                    victoryChoiceBattle)
                : economicShell != null && !economicShell.IsDisposed) &&
            accountId == victoryChoiceProfile.AccountId &&
            session.IsCurrentEquipmentProfile(victoryChoiceProfile);
        /// <summary>
        /// The price rises by 10 per rarity step: rarity index 0 gives 10 and index 4 gives 50.
        /// </summary>
        private static int VictorySalePrice(AlphaEquipmentItem item) =>
            10 * ((int)AlphaEquipmentCatalog.Get(item.DefinitionId).Rarity + 1);
        private void CreateVictoryChoiceUi(RectTransform canvas)
        {
            // The overlay is placed using the given canvas, then moved under the presenter's
            // transform, keeping its local layout.
            victoryChoiceRoot = Place(canvas, "Victory equipment choice",
                0, 0, 1, 1);
            victoryChoiceRoot.SetParent(transform, false);
            var rootCanvas = victoryChoiceRoot.gameObject.AddComponent<Canvas>();
            // Its own overlay canvas uses the highest sorting order, so it draws above other
            // canvases. It scales from a 1280 by 720 reference, matching width and height equally.
            rootCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            rootCanvas.overrideSorting = true;
            rootCanvas.sortingOrder = 32767;
            var scaler = victoryChoiceRoot.gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1280, 720);
            scaler.matchWidthOrHeight = 0.5f;
            victoryChoiceRoot.gameObject.AddComponent<GraphicRaycaster>();
            // A full-screen panel that accepts raycasts stops clicks from reaching anything behind
            // the overlay.
            FantasyUiTheme.AddPanel(victoryChoiceRoot,
                new Color32(5, 12, 21, 246)).raycastTarget = true;
            var card = Place(victoryChoiceRoot, "Victory equipment card",
                0.10f, 0.10f, 0.90f, 0.90f);
            victoryCardBorder = FantasyUiTheme.AddOutline(FantasyUiTheme.AddPanel(card,
                FantasyUiTheme.DeepBlue), FantasyUiTheme.GoldDark, 3);
            ELabel(card, "Equipment reward heading", "ESPÓLIO DA VITÓRIA",
                0.045f, 0.86f, 0.955f, 0.97f, 26, FantasyUiTheme.Gold);
            var icon = Place(card, "Reward icon well",
                0.045f, 0.36f, 0.31f, 0.81f);
            victoryIconBorder = FantasyUiTheme.AddOutline(
                FantasyUiTheme.AddPanel(icon, new Color32(12, 24, 35, 255)),
                FantasyUiTheme.GoldDark, 3);
            var rarityArea = Place(card, "Reward rarity badge",
                0.35f, 0.640f, 0.955f, 0.715f);
            victoryRarityPlate = FantasyUiTheme.AddPanel(rarityArea,
                new Color32(21, 33, 45, 255));
            victoryRarityPlate.raycastTarget = false;
            victoryRarityBorder = FantasyUiTheme.AddOutline(
                victoryRarityPlate, FantasyUiTheme.GoldDark, 2);
            victoryRarityName = ELabel(rarityArea, "Reward rarity name",
                "RARIDADE", 0.035f, 0.05f, 0.965f, 0.95f, 26,
                FantasyUiTheme.Ivory);
            victoryRarityName.fontStyle = FontStyles.Bold;
            victoryRarityName.alignment = TextAlignmentOptions.Left;
            victoryRarityTier = ELabel(card, "Reward rarity tier", "",
                0.350f, 0.585f, 0.955f, 0.635f, 14, FantasyUiTheme.Ivory);
            victoryRarityTier.alignment = TextAlignmentOptions.Left;
            // Five pips match the five tiers shown as "GRAU n / 5".
            for (var index = 0; index < 5; index++)
            {
                var pip = FantasyUiTheme.AddPanel(Place(card,
                    "Reward rarity pip " + (index + 1),
                    0.045f + index * 0.054f, 0.825f,
                    0.089f + index * 0.054f, 0.845f), FantasyUiTheme.GoldDark);
                pip.raycastTarget = false;
                victoryRarityPips.Add(pip);
            }
            victoryChoiceIcon = Place(icon, "Reward item icon",
                0.06f, 0.06f, 0.94f, 0.94f).gameObject.AddComponent<Image>();
            victoryChoiceIcon.preserveAspect = true;
            victoryChoiceIcon.raycastTarget = false;
            victoryChoiceName = ELabel(card, "Reward item name",
                "Consultando equipamento…", 0.350f, 0.720f, 0.955f, 0.840f, 23,
                FantasyUiTheme.Gold);
            victoryChoiceName.alignment = TextAlignmentOptions.Left;
            victoryChoiceName.enableAutoSizing = true;
            victoryChoiceName.fontSizeMin = 16;
            victoryChoiceName.fontSizeMax = 23;
            var statsViewport = Place(card, "Reward stats viewport",
                0.35f, 0.34f, 0.955f, 0.575f);
            // The mask clips the stats text. A nearly transparent panel that accepts raycasts lets
            // the scroll view receive drags over empty space.
            statsViewport.gameObject.AddComponent<RectMask2D>();
            FantasyUiTheme.AddPanel(statsViewport,
                new Color(0, 0, 0, 0.01f)).raycastTarget = true;
            victoryChoiceStats = ELabel(statsViewport, "Reward item stats", "",
                0, 0, 1, 1, 16, FantasyUiTheme.Ivory);
            victoryChoiceStats.alignment =
                TextAlignmentOptions.TopLeft;
            victoryChoiceStats.richText = false;
            var statsRect = (RectTransform)victoryChoiceStats.transform;
            // The text is anchored to the top with a top pivot, and its height follows its
            // preferred size. Longer stats therefore grow downward and scroll vertically, clamped
            // at the ends.
            statsRect.anchorMin = new Vector2(0, 1);
            statsRect.anchorMax = Vector2.one;
            statsRect.pivot = new Vector2(0.5f, 1);
            statsRect.offsetMin = statsRect.offsetMax = Vector2.zero;
            statsRect.gameObject.AddComponent<ContentSizeFitter>()
                .verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var victoryScroll = statsViewport.gameObject
                .AddComponent<ScrollRect>();
            victoryScroll.viewport = statsViewport; victoryScroll.content = statsRect;
            victoryScroll.horizontal = false; victoryScroll.vertical = true;
            victoryScroll.movementType = ScrollRect.MovementType.Clamped;
            victoryScroll.scrollSensitivity = 24;
            victoryChoiceStatus = ELabel(card, "Reward choice status", "",
                0.045f, 0.21f, 0.955f, 0.32f, 15, FantasyUiTheme.Ivory);
            // The sell, consult, recover and retry buttons all use the same rectangle on the
            // right.
            victoryReceive = EButton(card, "Receive victory item", "RECEBER",
                0.045f, 0.065f, 0.48f, 0.19f, CompleteVictoryChoice);
            victorySell = EButton(card, "Sell victory item", "VENDER",
                0.52f, 0.065f, 0.955f, 0.19f, () => RunVictoryChoice("Sell"));
            victoryConsult = EButton(card, "Consult victory item",
                "Consultar equipamento", 0.52f, 0.065f, 0.955f, 0.19f,
                () => RunVictoryChoice("Preview"));
            victoryRecover = EButton(card, "Recover reward choice", "RECUPERAR",
                0.52f, 0.065f, 0.955f, 0.19f,
                () => RunVictoryChoice("Recover"));
            victoryRetry = EButton(card, "Retry original reward choice",
                "Repetir envio original", 0.52f, 0.065f, 0.955f, 0.19f,
                () => RunVictoryChoice("Retry"));
            // The overlay is built hidden.
            victoryChoiceRoot.gameObject.SetActive(false);
        }
        private void CompleteVictoryChoice()
        {
            // Ignored when the choice is stale, another operation is running or a choice request
            // is pending.
            if (!VictoryChoiceCurrent() || operation != null || victoryChoicePending) return;
            // These flags are read before HideVictoryChoice resets them. An unresolved choice only
            // closes the overlay, without navigating.
            var resolved = victoryChoiceSold || victoryChoiceItem != null;
            var recovered = victoryChoiceRecovered;
            HideVictoryChoice();
            if (resolved)
            {
                if (recovered) ShowPublicCastle();
                else ReturnToPublicCastle();
            }
        }
        private void ShowVictoryRarity(EquipmentRarity? rarity)
        {
            // A null rarity shows a waiting state. The Common style then only supplies defaults,
            // the borders use GoldDark and every pip stays dim.
            var hasRarity = rarity.HasValue;
            var tier = EquipmentRarityStyle.For(rarity ?? EquipmentRarity.Common);
            var color = hasRarity ? tier.Color : FantasyUiTheme.GoldDark;
            victoryCardBorder.effectColor = color;
            victoryIconBorder.effectColor = color;
            victoryRarityBorder.effectColor = color;
            // The plate is tinted 22% of the way from dark blue toward the rarity color.
            victoryRarityPlate.color = Color.Lerp(
                new Color32(12, 24, 35, 255), color, 0.22f);
            victoryRarityName.text = hasRarity
                ? "RARIDADE · " + RarityName(rarity.Value).ToUpperInvariant()
                : "RARIDADE · AGUARDANDO";
            victoryRarityName.color = Color.Lerp(color,
                FantasyUiTheme.Ivory, 0.65f);
            victoryRarityTier.text = hasRarity
                ? "GRAU " + tier.Pips + " / 5 · " + RarityName(rarity.Value).ToUpperInvariant()
                : "A raridade será exibida após a confirmação do servidor.";
            for (var index = 0; index < victoryRarityPips.Count; index++)
                victoryRarityPips[index].color = hasRarity && index < tier.Pips ?
                    color : new Color32(31, 51, 61, 255);
        }

        /// <summary>
        /// Clears every captured reference and flag, so VictoryChoiceCurrent is false until a new
        /// choice is opened.
        /// </summary>
        private void HideVictoryChoice()
        {
            if (victoryChoiceRoot != null) victoryChoiceRoot.gameObject.SetActive(false);
            victoryChoiceOwner = null; victoryChoiceProfile = null;
            victoryChoiceShell = null;
            victoryChoiceAccess = null; victoryChoiceItem = null;
            victoryChoiceBattle = Guid.Empty;
            victoryChoicePending = victoryChoiceRetry = victoryChoiceSold =
                victoryChoiceRecovered = false;
        }
    }
}
