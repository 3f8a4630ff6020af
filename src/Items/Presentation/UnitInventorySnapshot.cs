/*
 * Builds an immutable, read-only picture of an equipment screen from a game session: unit cards
 * with stats, the item list, the selected unit's slots, and a before/after stat comparison for one
 * previewed equip or unequip. CreateOnlineInspection only wraps a validated page of unit views and
 * leaves every other list empty. Create turns each inventory item into an item view with set name,
 * owner and icon, and each roster unit into a unit view with skills, artwork and resonance. It
 * then sorts the units, filters and sorts the items, maps the selected unit's loadout onto slots,
 * and resolves stats twice to fill the comparison.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Characters.Composition;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.Items.Authoring;
using IxlaLix.Tactics.Session;
using UnityEngine;

namespace IxlaLix.Tactics.Items.Presentation
{
    /// <summary>
    /// Instances come only from the two static factories, because the constructor is private.
    /// </summary>
    public sealed class UnitInventorySnapshot
    {
        /// <summary>
        /// Each list is copied from the sequence passed in and wrapped read-only, so later changes
        /// to a caller's collection never show through the snapshot.
        /// </summary>
        private readonly ReadOnlyCollection<UnitInventoryUnitView> units;
        private readonly ReadOnlyCollection<UnitInventorySlotView> slots;
        private readonly ReadOnlyCollection<UnitInventoryItemView> items;
        private readonly ReadOnlyCollection<UnitInventoryComparisonView> comparison;
        private readonly ReadOnlyCollection<OwnedUnitId> teamOwnedUnitIds;

        /// <summary>
        /// Building each List enumerates its sequence here, once, so lazy iterators such as
        /// Compare, Sort and the filtered item query run at this point rather than when a property
        /// is read.
        /// </summary>
        private UnitInventorySnapshot(
            UnitInventoryUnitView selectedUnit,
            System.Collections.Generic.IEnumerable<UnitInventoryUnitView> units,
            System.Collections.Generic.IEnumerable<UnitInventorySlotView> slots,
            System.Collections.Generic.IEnumerable<UnitInventoryItemView> items,
            UnitInventoryItemView selectedItem,
            System.Collections.Generic.IEnumerable<UnitInventoryComparisonView> comparison,
            string actionLabel,
            System.Collections.Generic.IEnumerable<OwnedUnitId> teamOwnedUnitIds,
            int availableCharacterCount)
        {
            SelectedUnit = selectedUnit; this.units = new System.Collections.Generic.List<UnitInventoryUnitView>(units).AsReadOnly();
            this.slots = new System.Collections.Generic.List<UnitInventorySlotView>(slots).AsReadOnly();
            this.items = new System.Collections.Generic.List<UnitInventoryItemView>(items).AsReadOnly();
            SelectedItem = selectedItem; this.comparison = new System.Collections.Generic.List<UnitInventoryComparisonView>(comparison).AsReadOnly();
            ActionLabel = actionLabel; this.teamOwnedUnitIds = new System.Collections.Generic.List<OwnedUnitId>(teamOwnedUnitIds).AsReadOnly(); AvailableCharacterCount = availableCharacterCount;
        }

        public UnitInventoryUnitView SelectedUnit { get; }
        public System.Collections.Generic.IReadOnlyList<UnitInventoryUnitView> Units => units;
        public System.Collections.Generic.IReadOnlyList<UnitInventorySlotView> Slots => slots;
        public System.Collections.Generic.IReadOnlyList<UnitInventoryItemView> Items => items;
        public UnitInventoryItemView SelectedItem { get; }
        public System.Collections.Generic.IReadOnlyList<UnitInventoryComparisonView> Comparison => comparison;
        public string ActionLabel { get; }
        public System.Collections.Generic.IReadOnlyList<OwnedUnitId> TeamOwnedUnitIds => teamOwnedUnitIds;
        public int AvailableCharacterCount { get; }
        /// <summary>
        /// Makes a units-only snapshot: no slots, items, comparison or team ids, a null selected
        /// item, an empty action label, and AvailableCharacterCount set to the page size.
        /// </summary>
        public static UnitInventorySnapshot CreateOnlineInspection(System.Collections.Generic.IReadOnlyList<UnitInventoryUnitView> units, OwnedUnitId selected)
        {
            // The page must be non-empty and hold no null entries, no invalid ids and no repeated
            // ids; for example, three views where two share an id give a distinct count of 2
            // against 3 and throw.
            if (units == null || units.Count == 0 || System.Linq.Enumerable.Any(units, u => u == null || !u.Id.IsValid) || System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(units, static u => u.Id)).Count() != units.Count) throw new System.ArgumentException("A bounded distinct owned page is required.");
            // Distinct ids leave at most one match, so SingleOrDefault yields the selected view or
            // null, and null throws.
            return new UnitInventorySnapshot(System.Linq.Enumerable.SingleOrDefault(units, u => u.Id == selected) ?? throw new System.ArgumentException("Select an owned instance from this page."), units, System.Array.Empty<UnitInventorySlotView>(), System.Array.Empty<UnitInventoryItemView>(), null, System.Array.Empty<UnitInventoryComparisonView>(), string.Empty, System.Array.Empty<OwnedUnitId>(), units.Count);
        }
        /// <summary>
        /// A null favorites or locks set marks no item as favorite or locked, while a null session
        /// or content throws.
        /// </summary>
        public static UnitInventorySnapshot Create(M3ApplicationSession session, EquipmentContentAsset content, OwnedUnitId selectedUnitId, OwnedEquipmentId? selectedItemId, EquipmentLabFilter filter, EquipmentLabSort sort, System.Collections.Generic.ISet<OwnedEquipmentId> favorites, System.Collections.Generic.ISet<OwnedEquipmentId> locks)
        {
            if (session == null) throw new System.ArgumentNullException(nameof(session)); if (content == null) throw new System.ArgumentNullException(nameof(content));
            if (!selectedUnitId.IsValid || !session.Roster.TryGet(selectedUnitId, out OwnedUnit selectedUnit)) throw new System.ArgumentException("Selected unit must exist in the session roster.", nameof(selectedUnitId));
            // ToDictionary throws if two definitions share an Id or two kit bindings share a
            // CombatKitId, the kit ids being compared ordinally.
            var definitions = System.Linq.Enumerable.ToDictionary(session.CharacterDefinitions, value => value.Id);
            var kits = System.Linq.Enumerable.ToDictionary(session.CombatKitBindings, value => value.CombatKitId, StringComparer.Ordinal);
            // When the icon catalog asset cannot be loaded, illustrated stays null and every item
            // keeps its authored icon, which may itself be null.
            var iconCatalog = Resources.Load<IllustratedEquipmentIconCatalog>("IllustratedEquipmentIcons");
            var illustrated = iconCatalog != null ? iconCatalog.CreateIndex() : null;
            var allItems = new System.Collections.Generic.List<UnitInventoryItemView>();
            foreach (var item in session.EquipmentState.Inventory.Items)
            {
                // A missing definition stops the whole build instead of skipping the item.
                if (!session.EquipmentCatalog.TryGet(item.DefinitionId, out EquipmentDefinition definition)) throw new System.InvalidOperationException("Equipment definition '" + item.DefinitionId.Value + "' is missing.");
                OwnedUnitId owner = default;
                // optionalOwner is null for an unequipped item, and then its owner name is an
                // empty string.
                OwnedUnitId? optionalOwner = session.EquipmentState.TryGetEquippedUnit(item.Id, out owner) ? owner : (System.Nullable<OwnedUnitId>)null;
                // Falls back to "No Set" when the definition has no set id or the set catalog has
                // no entry for it.
                string set = "No Set"; if (definition.SetId.HasValue && session.EquipmentSetCatalog.TryGet(definition.SetId.Value, out EquipmentSetDefinition setDefinition)) set = setDefinition.DisplayName;
                var authored = content.FindDefinitionAsset(definition.Id); Sprite icon = authored == null ? null : authored.Icon;
                // Illustrated artwork replaces the authored icon, but only when its slot and
                // rarity equal the definition's; any mismatch throws rather than showing a wrong
                // icon.
                if (illustrated != null && illustrated.TryGetValue(definition.Id.Value, out var artwork)) { if (artwork.Slot != definition.Slot || artwork.Rarity != definition.Rarity) throw new System.InvalidOperationException("Illustrated item icon disagrees with authoritative slot/rarity: " + definition.Id.Value); icon = artwork.Icon; }
                allItems.Add(new UnitInventoryItemView(item, definition, set, optionalOwner, optionalOwner.HasValue ? OwnerName(optionalOwner.Value) : string.Empty, icon, favorites != null && favorites.Contains(item.Id), locks != null && locks.Contains(item.Id)));
                // The roster lookup's result is ignored, so the owner is assumed to be in the
                // roster and its character definition in the dictionary.
                string OwnerName(OwnedUnitId id) { session.Roster.TryGet(id, out OwnedUnit owned); return definitions[owned.CharacterDefinitionId].DisplayName; }
            }
            var collection = new M7CollectionSnapshot(session); var resonance = System.Linq.Enumerable.ToDictionary(collection.Units, static value => value.OwnedUnitId, static value => value.Resonance, StringComparer.Ordinal);
            var allUnits = new System.Collections.Generic.List<UnitInventoryUnitView>();
            var alphaArtwork = new AlphaRosterArtwork();
            foreach (var unit in session.Roster.Units) {
                // natural is the unit's level and ascension stats alone; resolvedUnit adds the
                // current equipment, and both feed the unit's stat rows.
                var definition=definitions[unit.CharacterDefinitionId];var natural=CombatStatProjection.Project(definition.Growth,unit.Level,unit.AscensionRank,session.AscensionModifierTable);var resolvedUnit=Resolve(session,unit,session.EquipmentState);
                // A unit whose kit id has no binding gets an empty skill list.
                var skills=new System.Collections.Generic.List<UnitInventorySkillView>();if(kits.TryGetValue(definition.CombatKitId,out CombatKitBinding kit))skills.AddRange(System.Linq.Enumerable.Select(kit.Abilities,static value=>new UnitInventorySkillView(value.Id,value.MPCost,value.TargetRelation.ToString(),value.Effect.Kind.ToString(),value.Effect.Power)));
                // Defaults are the content portrait, a white frame and no avatar; alpha artwork
                // found for the character replaces all three together.
                var portrait=content.FindPortrait(unit.OwnedUnitId.Value);var frame=UnityEngine.Color.white;Sprite avatar=null;
                if(alphaArtwork.TryGet(definition.Id.Value,out var alphaPortrait,out var alphaFrame,out var alphaAvatar)){portrait=alphaPortrait;frame=alphaFrame;avatar=alphaAvatar;}
                allUnits.Add(new UnitInventoryUnitView(unit.OwnedUnitId,definition.DisplayName,unit.Level,(int)definition.NativeRarity,alphaArtwork.GetArchetype(definition.Id.Value,definition.Family.ToString()),definition.Element.ToString(),portrait,skills,CompareStats(natural,resolvedUnit),resonance[unit.OwnedUnitId.Value],frame,avatar,definition.Id.Value,unit.TotalExperience,unit.AscensionRank));
            }
            // Sorting by ordinal id makes unit order independent of roster order.
            allUnits.Sort(static (left,right)=>System.StringComparer.Ordinal.Compare(left.Id.Value,right.Id.Value));
            var selected = System.Linq.Enumerable.First(allUnits,value => value.Id == selectedUnitId);
            // An item id not found in the inventory gives a null selection, so no preview happens
            // and the comparison shows no change.
            UnitInventoryItemView selectedItem = selectedItemId.HasValue ? System.Linq.Enumerable.FirstOrDefault(allItems, value => value.Item.Id == selectedItemId.Value) : null;
            // A null filter field places no restriction, and the All equipped filter accepts both
            // states.
            var visibleItems = Sort(System.Linq.Enumerable.Where(allItems, item => (filter.Slot == null || item.Definition.Slot == filter.Slot.Value) && (filter.Rarity == null || item.Definition.Rarity == filter.Rarity.Value) && (filter.SetId == null || item.Definition.SetId == filter.SetId) && (filter.Equipped == EquipmentEquippedFilter.All || (filter.Equipped == EquipmentEquippedFilter.Equipped && item.Equipped) || (filter.Equipped == EquipmentEquippedFilter.Unequipped && !item.Equipped))), sort);
            // The TryGetLoadout result is ignored; a null loadout leaves every slot empty below.
            session.EquipmentState.TryGetLoadout(selectedUnitId, out EquipmentLoadout loadout);
            // One slot view per EquipmentSlot value, in ascending order of the underlying values;
            // empty slots carry a null item, and First throws if a loadout points at an item not
            // in the inventory.
            var slots = new System.Collections.Generic.List<UnitInventorySlotView>(); foreach (EquipmentSlot slot in System.Enum.GetValues(typeof(EquipmentSlot))) { UnitInventoryItemView item=null; OwnedEquipmentId id=default; if(loadout!=null&&loadout.TryGet(slot,out id))item=System.Linq.Enumerable.First(allItems,value=>value.Item.Id==id); slots.Add(new UnitInventorySlotView(slot,item)); }
            // An item the selected unit already wears previews an unequip of its slot, and any
            // other item, including one worn by another unit, previews an equip. If the preview is
            // rejected, after stays equal to before and the action stays empty. For example, an
            // accepted equip that raises PHYS ATK from 40 to 55 yields the row ("PHYS ATK", 40,
            // 55) and the label "EQUIP".
            var before = Resolve(session, selectedUnit, session.EquipmentState); var after = before; var action = string.Empty; if (selectedItem != null) { EquipmentChangeResult preview = selectedItem.Owner == selectedUnitId ? EquipmentTransactions.Unequip(session.EquipmentState, selectedUnitId, selectedItem.Definition.Slot) : EquipmentTransactions.Equip(session.EquipmentState, session.Roster, selectedUnitId, selectedItem.Item.Id, session.EquipmentCatalog); if (preview.Accepted) { after = Resolve(session, selectedUnit, preview.State); action = selectedItem.Owner == selectedUnitId ? "UNEQUIP" : "EQUIP"; } }
            // AvailableCharacterCount here counts character definitions, not owned units, unlike
            // the inspection factory.
            return new UnitInventorySnapshot(selected, allUnits, slots, visibleItems, selectedItem, Compare(before, after), action, session.SelectedOwnedUnitIds, session.CharacterDefinitions.Count);
        }
        /// <summary>
        /// Recomputes natural stats and applies the given equipment state, so the same unit can be
        /// resolved against the live state or a preview state. First throws if the unit's
        /// definition is missing, and a failed resolution throws with its reason.
        /// </summary>
        private static CombatStats Resolve(M3ApplicationSession session, OwnedUnit unit, OwnedEquipmentState state)
        {
            var natural=CombatStatProjection.Project(System.Linq.Enumerable.First(session.CharacterDefinitions,value=>value.Id==unit.CharacterDefinitionId).Growth,unit.Level,unit.AscensionRank,session.AscensionModifierTable);
            var resolution=EquipmentStatResolver.Resolve(natural,session.Roster,unit.OwnedUnitId,state,session.EquipmentCatalog,session.EquipmentSetCatalog);if(!resolution.Succeeded)throw new System.InvalidOperationException("Equipment comparison failed: "+resolution.FailureReason+".");return resolution.Stats;
        }
        /// <summary>
        /// Eight rows pairing natural and equipped values, always in this fixed order with these
        /// labels.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<UnitInventoryStatView> CompareStats(CombatStats natural,CombatStats equipped)
        {
            yield return new UnitInventoryStatView("MAX HP",natural.MaxHP,equipped.MaxHP);
            yield return new UnitInventoryStatView("MAX MP",natural.MaxMP,equipped.MaxMP);
            yield return new UnitInventoryStatView("PHYS ATK",natural.PhysicalAttack,equipped.PhysicalAttack);
            yield return new UnitInventoryStatView("MAG ATK",natural.MagicAttack,equipped.MagicAttack);
            yield return new UnitInventoryStatView("PHYS DEF",natural.PhysicalDefense,equipped.PhysicalDefense);
            yield return new UnitInventoryStatView("MAG DEF",natural.MagicDefense,equipped.MagicDefense);
            yield return new UnitInventoryStatView("AGI",natural.AGI,equipped.AGI);
            yield return new UnitInventoryStatView("MOVEMENT",natural.Movement,equipped.Movement);
        }
        /// <summary>
        /// The same eight labels in the same order as CompareStats, pairing the current values with
        /// the previewed ones.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<UnitInventoryComparisonView> Compare(CombatStats before, CombatStats after) { yield return new UnitInventoryComparisonView("MAX HP", before.MaxHP, after.MaxHP); yield return new UnitInventoryComparisonView("MAX MP", before.MaxMP, after.MaxMP); yield return new UnitInventoryComparisonView("PHYS ATK", before.PhysicalAttack, after.PhysicalAttack); yield return new UnitInventoryComparisonView("MAG ATK", before.MagicAttack, after.MagicAttack); yield return new UnitInventoryComparisonView("PHYS DEF", before.PhysicalDefense, after.PhysicalDefense); yield return new UnitInventoryComparisonView("MAG DEF", before.MagicDefense, after.MagicDefense); yield return new UnitInventoryComparisonView("AGI", before.AGI, after.AGI); yield return new UnitInventoryComparisonView("MOVEMENT", before.Movement, after.Movement); }
        /// <summary>
        /// Every ordering ends with an ordinal tie-break on item id, so equal keys still come out
        /// in a stable, repeatable order.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<UnitInventoryItemView> Sort(System.Collections.Generic.IEnumerable<UnitInventoryItemView> items, EquipmentLabSort sort)
        {
            // Rarity puts the highest rarity first, then orders by name. Slot orders by slot, then
            // highest rarity. EquippedState lists equipped items first, since true sorts above
            // false when descending, then orders by owner name. The switch runs on the call, so
            // any other sort value throws at once rather than on enumeration.
            switch(sort){case EquipmentLabSort.Rarity:return System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.OrderByDescending(items,value=>value.Definition.Rarity),value=>value.Definition.DisplayName,StringComparer.Ordinal),value=>value.Item.Id.Value,StringComparer.Ordinal);case EquipmentLabSort.Slot:return System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.ThenByDescending(System.Linq.Enumerable.OrderBy(items,value=>value.Definition.Slot),value=>value.Definition.Rarity),value=>value.Item.Id.Value,StringComparer.Ordinal);case EquipmentLabSort.Name:return System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.OrderBy(items,value=>value.Definition.DisplayName,StringComparer.Ordinal),value=>value.Item.Id.Value,StringComparer.Ordinal);case EquipmentLabSort.EquippedState:return System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.OrderByDescending(items,value=>value.Equipped),value=>value.OwnerName,StringComparer.Ordinal),value=>value.Item.Id.Value,StringComparer.Ordinal);}throw new System.ArgumentOutOfRangeException(nameof(sort));
        }
    }
}
