/*
 * Builds and runs a modal picker overlay on the equipment screen that serves five kinds of choice:
 * kind 0 filters by slot, 1 by set, 2 by rarity, 3 picks the target unit from the current roster
 * page, and 4 picks an eligible victory whose equipment reward is then staged. OpenEquipmentPicker
 * records the session and roster page it was opened for, and every later step checks
 * EquipmentPickerCurrent, so the picker closes once either reference changes.
 * RefreshEquipmentPicker rebuilds up to six option buttons per page. ChooseEquipmentOption writes
 * the choice back into the equipment screen state and redraws it. The remaining methods filter the
 * inventory and build the comparison text for a selected piece.
 */
using System;
using System.Linq;
using TMPro;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.UI.Presentation;
using UnityEngine;
using UnityEngine.UI;

namespace IxlaLix.Tactics.Home.Presentation
{
    public sealed partial class AlphaGoogleHomePresenter
    {
        /// <summary>
        /// Builds the overlay once, hidden. It must run before any open or refresh call, because
        /// those methods dereference the stored picker fields.
        /// </summary>
        private void CreateEquipmentPicker()
        {
            equipmentPickerRoot = Place(equipmentRoot, "Equipment Selection Overlay", 0, 0, 1, 1);
            // The dimmed full-screen panel takes raycasts, so clicks cannot reach the equipment
            // screen behind the card while the picker is shown.
            FantasyUiTheme.AddPanel(equipmentPickerRoot, new Color(0, 0, 0, 0.8f)).raycastTarget = true;
            var panel = Place(equipmentPickerRoot, "Equipment Selection Card", 0.08f, 0.1f, 0.92f, 0.9f);
            FantasyUiTheme.AddOutline(FantasyUiTheme.AddPanel(panel, FantasyUiTheme.DeepBlue), FantasyUiTheme.GoldDark, 2);
            equipmentPickerTitle = ELabel(panel, "Selection title", "", 0.045f, 0.87f, 0.955f, 0.97f, 24, FantasyUiTheme.Gold);
            equipmentPickerHint = ELabel(panel, "Selection hint", "", 0.045f, 0.77f, 0.955f, 0.87f, 14, FantasyUiTheme.Ivory);
            equipmentPickerOptions = Place(panel, "Selection options", 0.045f, 0.19f, 0.955f, 0.76f);
            // The paging handlers check EquipmentPickerCurrent before changing the page, so a
            // click on a stale picker does not move the page. RefreshEquipmentPicker clamps the
            // page afterwards.
            equipmentPickerPrevious = EButton(panel, "Selection previous", "Anterior", 0.045f, 0.045f, 0.23f, 0.15f, () => { if (EquipmentPickerCurrent()) { equipmentPickerPage--; RefreshEquipmentPicker(); } });
            equipmentPickerNext = EButton(panel, "Selection next", "Próxima", 0.245f, 0.045f, 0.43f, 0.15f, () => { if (EquipmentPickerCurrent()) { equipmentPickerPage++; RefreshEquipmentPicker(); } });
            equipmentPickerCount = ELabel(panel, "Selection page", "", 0.44f, 0.045f, 0.69f, 0.15f, 14, FantasyUiTheme.Ivory);
            EButton(panel, "Selection close", "Voltar", 0.72f, 0.045f, 0.955f, 0.15f, HideEquipmentPicker);
            equipmentPickerRoot.gameObject.SetActive(false);
        }
        /// <summary>
        /// The owner and roster are compared as object references, so the picker counts as current
        /// only for the exact session and roster page objects captured when it opened.
        /// </summary>
        private bool EquipmentPickerCurrent() => EquipmentOpen && equipmentPickerRoot != null && equipmentPickerRoot.gameObject.activeSelf && CanUsePublicCastle() &&
            (object)equipmentPickerOwner == session && (object)equipmentPickerRoster == rosterPage;
        /// <summary>
        /// Opens the picker for a kind from 0 to 4. It does nothing while the inventory is missing,
        /// a request is pending or its state is unknown. It also does nothing when a unit picker
        /// would have no units, or a victory picker no battles.
        /// </summary>
        private void OpenEquipmentPicker(int kind)
        {
            if (!CanUsePublicCastle() || !EquipmentOpen || equipmentInventory == null || equipmentPending || equipmentUnknown || kind is < 0 or > 4) return;
            if (kind == 3 && rosterPage.OwnedUnits.Count == 0) return;
            if (kind == 4 && (equipmentVictories == null || equipmentVictories.BattleIds.Count == 0)) return;
            equipmentPickerKind = kind; equipmentPickerPage = 0; equipmentPickerOwner = session; equipmentPickerRoster = rosterPage;
            // Portraits are loaded lazily on the first unit picker. A missing catalog leaves the
            // index null, and unit buttons then show no portrait.
            if (kind == 3 && equipmentUnitPortraits == null) equipmentUnitPortraits = Resources.Load<BattlePortraitCatalog>("BattlePortraits")?.CreateIndex();
            // SetAsLastSibling draws the overlay above every other child of the equipment root.
            equipmentPickerRoot.gameObject.SetActive(true); equipmentPickerRoot.SetAsLastSibling(); RefreshEquipmentPicker();
        }
        /// <summary>
        /// Clearing the owner and roster makes EquipmentPickerCurrent false, so a click already in
        /// flight on an old button is ignored.
        /// </summary>
        private void HideEquipmentPicker() { if (equipmentPickerRoot != null) equipmentPickerRoot.gameObject.SetActive(false); equipmentPickerOwner = null; equipmentPickerRoster = null; }
        private void RefreshEquipmentPicker()
        {
            if (!EquipmentPickerCurrent()) { HideEquipmentPicker(); return; }
            // Destroy only takes effect at the end of the frame, so children are deactivated first
            // to stop them showing next to the new buttons.
            foreach (Transform child in equipmentPickerOptions) { child.gameObject.SetActive(false); Destroy(child.gameObject); }
            var units = equipmentPickerKind == 3; var victories = equipmentPickerKind == 4;
            // Kinds 3 and 4 also receive the rarity labels, but they never read them: their count
            // and captions come from the roster or the victories.
            var labels = equipmentPickerKind == 0 ? new[] {"Todos os slots", "Arma", "Cabeça", "Armadura", "Luvas", "Botas", "Acessório"} : equipmentPickerKind == 1 ? new[] {"Todos os conjuntos", "Vanguarda", "Arcanista"} : new[] {"Todas as raridades", "Comum", "Incomum", "Raro", "Épico", "Lendário"};
            var total = victories ? equipmentVictories.BattleIds.Count : units ? equipmentPickerRoster.OwnedUnits.Count : labels.Length;
            // Clamps the page to the range 0 to (total - 1) / 6. With 7 options the last page is
            // 1. With 0 options, -1 / 6 truncates to 0.
            equipmentPickerPage = Math.Max(0, Math.Min(equipmentPickerPage, Math.Max(0, (total - 1) / 6)));
            equipmentPickerTitle.text = victories ? "Equipamentos por vitória" : units ? "Selecionar unidade" : equipmentPickerKind == 0 ? "Filtrar por slot" : equipmentPickerKind == 1 ? "Filtrar por conjunto" : "Filtrar por raridade";
            equipmentPickerHint.text = victories ? "1 peça por vitória elegível. Selecione uma batalha e confirme o resgate. Atributos sorteados no servidor; a mesma batalha não concede outra peça." : units ? (equipmentPickerRoster.NextCursor.HasValue ? "Unidades da página atual da coleção. Outras unidades estão nas próximas páginas da coleção." : "Escolha quem receberá a peça. A troca só acontece depois de Equipar e Confirmar.") : "Os filtros só organizam o inventário. Nenhum item será consumido ou alterado.";
            for (var i = equipmentPickerPage * 6; i < Math.Min(total, equipmentPickerPage * 6 + 6); i++)
            {
                // Options are laid out as two columns by three rows. For example, i = 9 on page 1
                // gives slot 3, column 1, row 1. That button spans x 0.51 to 1.0 and y about 0.358
                // to 0.667.
                var captured = i; var slot = i - equipmentPickerPage * 6; var column = slot % 2; var row = slot / 2;
                // A victory caption shows its 1-based position and the first 8 characters of the
                // battle id in D format. Unit buttons get no caption text because name and details
                // are added as separate labels.
                var button = EButton(equipmentPickerOptions, "Selection option " + i, victories ? "Vitória " + (i + 1) + " · " + equipmentVictories.BattleIds[i].ToString("D").Substring(0, 8) : units ? "" : labels[i], column * 0.51f, 1 - (row + 1) / 3f + 0.025f, column * 0.51f + 0.49f, 1 - row / 3f, () => ChooseEquipmentOption(captured));
                if (units)
                {
                    // Highlights the unit that is already chosen as the equipment target.
                    var unit = equipmentPickerRoster.OwnedUnits[i]; var root = (RectTransform)button.transform; button.SetSelected(unit.InstanceId == equipmentUnitId);
                    var portrait = Place(root, "Unit Selection Portrait", 0.035f, 0.08f, 0.29f, 0.92f).gameObject.AddComponent<Image>();
                    if (equipmentUnitPortraits != null && equipmentUnitPortraits.TryGetValue(unit.DefinitionId, out var sprite)) portrait.sprite = sprite;
                    portrait.enabled = portrait.sprite != null; portrait.preserveAspect = true; portrait.raycastTarget = false;
                    ELabel(root, "Unit Selection Name", PublicCollectedUnitName(unit.DefinitionId, unit.DefinitionRevision) ?? "Unidade " + (i + 1), 0.32f, 0.47f, 0.96f, 0.94f, 16, FantasyUiTheme.Ivory);
                    // Counts the available pieces that this unit currently wears.
                    var equipped = equipmentInventory.Items.Count(x => x.Available && x.EquippedUnitId == unit.InstanceId);
                    ELabel(root, "Unit Selection Details", "XP " + unit.Xp + " · " + equipped + "/6 peças\nUnidade " + (i + 1), 0.32f, 0.06f, 0.96f, 0.47f, 13, FantasyUiTheme.Gold);
                }
                else if (!victories)
                {
                    var selected = equipmentPickerKind == 0 ? equipmentSlotFilter : equipmentPickerKind == 1 ? equipmentSetFilter : equipmentRarityFilter;
                    // Option 0 is the "all" entry, and a filter of -1 means no filter, so option i
                    // matches filter i - 1.
                    button.SetSelected(i == selected + 1);
                }
            }
            equipmentPickerPrevious.SetAvailable(equipmentPickerPage > 0, ""); equipmentPickerNext.SetAvailable((equipmentPickerPage + 1) * 6 < total, "");
            // The page counter shows "0 / 1" when there are no options. With 7 options on page 1
            // it shows "2 / 2".
            equipmentPickerCount.text = (total == 0 ? 0 : equipmentPickerPage + 1) + " / " + Math.Max(1, (total + 5) / 6);
        }
        /// <summary>
        /// Applies the option at the given absolute index. Indices outside the list are ignored.
        /// </summary>
        private void ChooseEquipmentOption(int index)
        {
            if (!EquipmentPickerCurrent()) { HideEquipmentPicker(); return; }
            if (equipmentPickerKind == 4)
            {
                if (equipmentVictories == null || index < 0 || index >= equipmentVictories.BattleIds.Count) return;
                // The picker is hidden before StageVictoryEquipment runs, so the chosen battle id
                // is read first.
                var id = equipmentVictories.BattleIds[index]; HideEquipmentPicker(); StageVictoryEquipment(id); return;
            }
            if (equipmentPickerKind == 3)
            {
                if (index < 0 || index >= equipmentPickerRoster.OwnedUnits.Count) return;
                equipmentUnitId = equipmentPickerRoster.OwnedUnits[index].InstanceId;
            }
            else
            {
                // Each maximum equals the label count minus one (7, 3 or 6 labels). Index 0
                // therefore maps to filter -1, which means all.
                var maximum = equipmentPickerKind == 0 ? 6 : equipmentPickerKind == 1 ? 2 : 5; if (index < 0 || index > maximum) return;
                if (equipmentPickerKind == 0) equipmentSlotFilter = index - 1; else if (equipmentPickerKind == 1) equipmentSetFilter = index - 1; else equipmentRarityFilter = index - 1;
                // A filter change empties the list page and the selected piece, because they may
                // no longer match the filtered list.
                equipmentPage = 0; equipmentSelected = Guid.Empty;
            }
            // Any choice other than a victory discards the pending draft before the screen is
            // redrawn.
            equipmentDraft = null; HideEquipmentPicker(); RefreshEquipmentUi();
        }
        private void ResetEquipmentFilters()
        {
            if (!CanUsePublicCastle() || !EquipmentOpen) return;
            // Sets all three filters to -1, which means no filter. It also resets the list page,
            // the selection and the draft.
            equipmentSlotFilter = equipmentSetFilter = equipmentRarityFilter = -1; equipmentPage = 0; equipmentSelected = Guid.Empty; equipmentDraft = null; RefreshEquipmentUi();
        }
        /// <summary>
        /// Keeps only available items that pass every active filter. The slot and rarity filters
        /// compare the catalog enum's integer value to the filter. Set filter 0 matches
        /// "set.vanguard" and 1 matches "set.arcanist".
        /// </summary>
        private AlphaEquipmentOwnedItem[] FilteredEquipmentItems() => equipmentInventory == null ? Array.Empty<AlphaEquipmentOwnedItem>() : equipmentInventory.Items.Where(x => x.Available && (equipmentSlotFilter < 0 || (int)AlphaEquipmentCatalog.Get(x.Item.DefinitionId).Slot == equipmentSlotFilter) && (equipmentSetFilter < 0 || AlphaEquipmentCatalog.Get(x.Item.DefinitionId).SetId == (equipmentSetFilter == 0 ? "set.vanguard" : "set.arcanist")) && (equipmentRarityFilter < 0 || (int)AlphaEquipmentCatalog.Get(x.Item.DefinitionId).Rarity == equipmentRarityFilter)).ToArray();
        /// <summary>
        /// Changes the text of a button's child named "Label" if it has a TMP_Text. Otherwise
        /// nothing happens.
        /// </summary>
        private static void EquipmentButtonText(FantasyNavigationButton button, string text) { var label = button.transform.Find("Label")?.GetComponent<TMP_Text>(); if (label != null) label.text = text; }
        private void ShowEquipmentComparison(bool comparison)
        {
            // After the redraw, the detail scroll is reset to a normalized position of 1, which is
            // the top of a Unity ScrollRect.
            if (!EquipmentOpen || equipmentInventory == null) return; equipmentCompare = comparison; RefreshEquipmentUi(); if (equipmentDetailScroll != null) equipmentDetailScroll.verticalNormalizedPosition = 1;
        }
        /// <summary>
        /// Builds rich text that compares the selected piece against the piece the target unit
        /// wears in the same slot. It covers stat changes, set bonuses before and after the swap,
        /// and a projection.
        /// </summary>
        private string EquipmentComparisonText(AlphaEquipmentOwnedItem selected)
        {
            if (equipmentInventory == null || selected == null) return "Selecione uma peça para comparar.";
            if (equipmentUnitId == Guid.Empty) return "Escolha uma unidade para comparar o equipamento deste slot.";
            var candidate = AlphaEquipmentCatalog.Get(selected.Item.DefinitionId);
            var equipped = equipmentInventory.Items.Where(x => x.Available && x.EquippedUnitId == equipmentUnitId).Select(x => x.Item).ToArray();
            var sameSlot = equipped.Where(x => AlphaEquipmentCatalog.Get(x.DefinitionId).Slot == candidate.Slot).ToArray();
            // More than one equipped piece in one slot means the local inventory is inconsistent,
            // so no comparison is shown.
            if (sameSlot.Length > 1) return "Comparação indisponível. Atualize o inventário antes de continuar.";
            var current = sameSlot.FirstOrDefault();
            var text = "<color=#E4BF74>MESMO SLOT · " + SlotName(candidate.Slot).ToUpperInvariant() + "</color>\n";
            text += current == null ? "Nenhuma peça equipada neste slot." : "Atual: " + EquipmentName(AlphaEquipmentCatalog.Get(current.DefinitionId)) + " +" + current.Level;
            if (!selected.Available) return text + "\n\nPeça indisponível. Não há comparação de troca.";
            var selectedAlreadyEquipped = current?.Id == selected.Item.Id;
            var comparison = selectedAlreadyEquipped ? "\n\nEsta peça já está equipada nesta unidade." : "\n\n<color=#E4BF74>DIFERENÇA DA PEÇA AO EQUIPAR</color>";
            var hasStatDifference = false;
            // Walks the seven stat values 0 to 6. The main-stat value counts as the fixed part,
            // and secondary stats count as basis points.
            if (!selectedAlreadyEquipped)
                for (var statIndex = 0; statIndex < 7; statIndex++)
                {
                    var stat = (EquipmentStat)statIndex;
                    var fixedPart = current != null && AlphaEquipmentCatalog.Get(current.DefinitionId).MainStat == stat ? AlphaEquipmentRules.MainValue(current) : 0;
                    var fixedDifference = (candidate.MainStat == stat ? AlphaEquipmentRules.MainValue(selected.Item) : 0) - fixedPart;
                    // Basis points are divided by 100 to give percentage points. For example, 1200
                    // against 700 gives 500, which is shown as 5 p.p.
                    var percentageDifference = selected.Item.SecondaryBasisPoints(stat) - (current?.SecondaryBasisPoints(stat) ?? 0);
                    if (fixedDifference != 0 || percentageDifference != 0) { hasStatDifference = true; comparison += "\n" + StatName(stat) + ": " + (fixedDifference != 0 ? SignedEquipmentDifference(fixedDifference, " fixo") : "") + (fixedDifference != 0 && percentageDifference != 0 ? " · " : "") + (percentageDifference != 0 ? SignedEquipmentDifference(percentageDifference / 100, " p.p.") : ""); }
                }
            if (!selectedAlreadyEquipped && !hasStatDifference) comparison += "\nSem diferença nos atributos da peça.";
            comparison += "\n\np.p. = pontos percentuais. Valores fixos e percentuais são separados; esta leitura não é o atributo final nem o dano da batalha.";
            // Warns when the piece would be taken from a different unit.
            if (selected.EquippedUnitId.HasValue && selected.EquippedUnitId != equipmentUnitId) comparison += "\n\nA peça está em outra unidade. Ao confirmar a troca, ela sairá do portador atual, que poderá perder bônus de conjunto.";
            // The predicted loadout drops whatever occupies the candidate's slot and adds the
            // candidate. An already equipped piece is therefore counted only once.
            var afterEquipment = equipped.Where(x => AlphaEquipmentCatalog.Get(x.DefinitionId).Slot != candidate.Slot).Concat(new[] { selected.Item }).ToArray();
            comparison += "\n\n<color=#E4BF74>CONJUNTOS NESTA UNIDADE</color>";
            foreach (var set in AlphaEquipmentCatalog.Sets)
            {
                var beforeCount = equipped.Count(x => AlphaEquipmentCatalog.Get(x.DefinitionId).SetId == set.Id);
                var afterCount = afterEquipment.Count(x => AlphaEquipmentCatalog.Get(x.DefinitionId).SetId == set.Id);
                // Sets that this unit has no pieces from, before or after the swap, are left out.
                if (beforeCount == 0 && afterCount == 0) continue;
                comparison += "\n\n<b>" + (set.Id == "set.vanguard" ? "Vanguarda" : "Arcanista") + " " + beforeCount + "/6 → " + afterCount + "/6</b>";
                foreach (var bonus in set.Bonuses)
                {
                    var before = beforeCount >= bonus.Count; var after = afterCount >= bonus.Count;
                    // Example: a 2-piece bonus with 2 pieces before and 1 after shows "PERDE AO
                    // EQUIPAR". With 1 before and 2 after it shows "ATIVA AO EQUIPAR".
                    var status = before ? after ? "ATIVO" : "PERDE AO EQUIPAR" : after ? "ATIVA AO EQUIPAR" : "INATIVO";
                    comparison += "\n" + bonus.Count + " peças · " + string.Join(" · ", bonus.Modifiers.Select(v => StatName(v.Stat) + " +" + v.Value)) + " · " + status;
                }
            }
            // Appends the unit projection for the predicted loadout before the closing notes.
            comparison += EquipmentUnitProjectionText(selected, afterEquipment);
            return text + comparison + "\n\nA troca depende de confirmação. Vale na próxima batalha; a batalha aberta mantém sua captura original. Na R26, os percentuais secundários (exceto Agilidade) têm peso de 80% no cálculo, com arredondamento final. Os valores e reforços originais da peça são preservados.";
        }
    }
}
