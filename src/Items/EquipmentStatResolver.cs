/*
 * Computes a unit's final combat stats from its base stats plus everything it has equipped. For
 * each loadout entry, Resolve finds the owned instance and its catalog definition. It adds the
 * definition's base modifier and the instance's affixes to long-valued running totals, and counts
 * equipped pieces per set. Sets are then visited in ordinal ID order, and each bonus whose
 * threshold is met adds its modifiers. The totals are narrowed to int with overflow checks and
 * passed to CombatStats together with the unchanged base Movement. Most bad data becomes a failure
 * reason, while an entry missing from inventory throws.
 */
using System;
using System.Collections.Generic;
using CombatStats = IxlaLix.Tactics.Combat.CombatStats;

namespace IxlaLix.Tactics.Items;

public static class EquipmentStatResolver
{
    public static EquipmentStatResolutionResult Resolve(
        CombatStats baseStats,
        Progression.OwnedRoster roster,
        Progression.OwnedUnitId targetUnitId,
        OwnedEquipmentState equipmentState,
        EquipmentCatalog equipmentCatalog,
        EquipmentSetCatalog setCatalog)
    {
        // Null arguments throw, while an invalid or unowned unit ID returns a failure result
        // instead.
        if (baseStats == null)
        {
            throw new ArgumentNullException(nameof(baseStats));
        }

        if (roster == null)
        {
            throw new ArgumentNullException(nameof(roster));
        }

        if (equipmentState == null)
        {
            throw new ArgumentNullException(nameof(equipmentState));
        }

        if (equipmentCatalog == null)
        {
            throw new ArgumentNullException(nameof(equipmentCatalog));
        }

        if (setCatalog == null)
        {
            throw new ArgumentNullException(nameof(setCatalog));
        }

        if (!targetUnitId.IsValid)
        {
            return EquipmentStatResolutionResult.Failure(
                EquipmentStatResolutionFailureReason.InvalidUnitId
            );
        }

        if (!roster.Contains(targetUnitId))
        {
            return EquipmentStatResolutionResult.Failure(
                EquipmentStatResolutionFailureReason.UnitNotOwned
            );
        }

        // The running totals start from the base stats; each equipment and set modifier is added
        // on top.
        var accumulator = new StatAccumulator(baseStats);

        // Maps each set ID to the number of equipped items whose definition belongs to that set.
        var equippedSetCounts = new Dictionary<EquipmentSetId, int>(
        );

        try
        {
            // A unit with no loadout adds nothing and has no set counts, so its stats go straight
            // to the narrowing step unchanged.
            if (equipmentState.TryGetLoadout(targetUnitId, out var loadout))
            {
                foreach (var entry in loadout.Entries)
                {
                    // Every equipped ID is expected to exist in inventory; a miss means the state
                    // is inconsistent, so it throws instead of returning a failure. This
                    // InvalidOperationException is not caught below.
                    if (!equipmentState.Inventory.TryGet(
                            entry.EquipmentId,
                            out var owned))
                    {
                        throw new InvalidOperationException(
                            "OwnedEquipmentState contained an assignment absent from inventory."
                        );
                    }

                    if (!equipmentCatalog.TryGet(
                            owned.DefinitionId,
                            out var definition))
                    {
                        return EquipmentStatResolutionResult.Failure(
                            EquipmentStatResolutionFailureReason.EquipmentDefinitionMissing
                        );
                    }

                    // The slot recorded in the loadout must match the slot the catalog definition
                    // declares.
                    if (entry.Slot != definition.Slot)
                    {
                        return EquipmentStatResolutionResult.Failure(
                            EquipmentStatResolutionFailureReason.EquipmentSlotMismatch
                        );
                    }

                    accumulator.Add(definition.BaseModifier);

                    foreach (var affix in owned.GeneratedAffixes)
                    {
                        accumulator.Add(affix);
                    }

                    if (definition.SetId.HasValue)
                    {
                        var setId = definition.SetId.Value;
                        // TryGetValue leaves count at 0 for a set not seen yet, so the first item
                        // of a set stores 1.
                        equippedSetCounts.TryGetValue(setId, out var count);
                        equippedSetCounts[setId] = checked(count + 1);
                    }
                }
            }

            // Sorting by ordinal ID fixes the order in which sets are visited, independent of the
            // dictionary's enumeration order.
            var orderedSetIds = new List<EquipmentSetId>(equippedSetCounts.Keys);
            orderedSetIds.Sort(
                static (left, right) =>
                    StringComparer.Ordinal.Compare(left.Value, right.Value)
            );

            foreach (var setId in orderedSetIds)
            {
                if (!setCatalog.TryGet(setId, out var setDefinition))
                {
                    return EquipmentStatResolutionResult.Failure(
                        EquipmentStatResolutionFailureReason.EquipmentSetDefinitionMissing
                    );
                }

                var equippedCount = equippedSetCounts[setId];

                // Bonuses are ascending by threshold, and every bonus at or below the count
                // applies, so bonuses stack; with 3 equipped pieces, a bonus whose threshold value
                // is 2 applies and one at 4 is skipped.
                foreach (var bonus in setDefinition.Bonuses)
                {
                    if (equippedCount < ((int)bonus.Threshold))
                    {
                        continue;
                    }

                    foreach (var modifier in bonus.Modifiers)
                    {
                        accumulator.Add(modifier);
                    }
                }
            }

            // A total outside the int range throws OverflowException here, which the outer catch
            // maps to ArithmeticOverflow.
            var resolvedMaxHp = checked((int)accumulator.MaxHP);
            var resolvedMaxMp = checked((int)accumulator.MaxMP);
            var resolvedPhysicalAttack =
                checked((int)accumulator.PhysicalAttack);
            var resolvedMagicAttack =
                checked((int)accumulator.MagicAttack);
            var resolvedPhysicalDefense =
                checked((int)accumulator.PhysicalDefense);
            var resolvedMagicDefense =
                checked((int)accumulator.MagicDefense);
            var resolvedAgi = checked((int)accumulator.AGI);

            // Only ArgumentOutOfRangeException thrown inside this inner block, such as by the
            // CombatStats constructor, is mapped to InvalidResolvedStats.
            try
            {
                return EquipmentStatResolutionResult.Success(
                    new CombatStats(
                        resolvedMaxHp,
                        resolvedMaxMp,
                        resolvedPhysicalAttack,
                        resolvedMagicAttack,
                        resolvedPhysicalDefense,
                        resolvedMagicDefense,
                        resolvedAgi,
                        baseStats.Movement
                    )
                );
            }
            catch (ArgumentOutOfRangeException)
            {
                return EquipmentStatResolutionResult.Failure(
                    EquipmentStatResolutionFailureReason.InvalidResolvedStats
                );
            }
        }
        catch (OverflowException)
        {
            // This single catch covers overflow from the set-count increment, from any accumulator
            // addition, and from the narrowing casts.
            return EquipmentStatResolutionResult.Failure(
                EquipmentStatResolutionFailureReason.ArithmeticOverflow
            );
        }
    }

    /// <summary>
    /// Holds running totals per stat as long, so sums of many int modifiers can exceed the int
    /// range before the final checked narrowing decides the result.
    /// </summary>
    private sealed class StatAccumulator
    {
        public long MaxHP { get; private set; }

        public long MaxMP { get; private set; }

        public long PhysicalAttack { get; private set; }

        public long MagicAttack { get; private set; }

        public long PhysicalDefense { get; private set; }

        public long MagicDefense { get; private set; }

        public long AGI { get; private set; }

        public StatAccumulator(CombatStats stats)
        {
            MaxHP = stats.MaxHP;
            MaxMP = stats.MaxMP;
            PhysicalAttack = stats.PhysicalAttack;
            MagicAttack = stats.MagicAttack;
            PhysicalDefense = stats.PhysicalDefense;
            MagicDefense = stats.MagicDefense;
            AGI = stats.AGI;
        }

        /// <summary>
        /// Routes the modifier to its stat's total with checked addition. An unmatched stat throws
        /// ArgumentOutOfRangeException, which Resolve's catches do not map, so it propagates to the
        /// caller.
        /// </summary>
        public void Add(EquipmentStatModifier modifier)
        {
            switch (modifier.Stat)
            {
                case EquipmentStat.MaxHP:
                    MaxHP = checked(MaxHP + modifier.Value);
                    break;

                case EquipmentStat.MaxMP:
                    MaxMP = checked(MaxMP + modifier.Value);
                    break;

                case EquipmentStat.PhysicalAttack:
                    PhysicalAttack = checked(
                        PhysicalAttack + modifier.Value
                    );
                    break;

                case EquipmentStat.MagicAttack:
                    MagicAttack = checked(
                        MagicAttack + modifier.Value
                    );
                    break;

                case EquipmentStat.PhysicalDefense:
                    PhysicalDefense = checked(
                        PhysicalDefense + modifier.Value
                    );
                    break;

                case EquipmentStat.MagicDefense:
                    MagicDefense = checked(
                        MagicDefense + modifier.Value
                    );
                    break;

                case EquipmentStat.AGI:
                    AGI = checked(AGI + modifier.Value);
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(modifier));
            }
        }
    }
}
