/*
 * Builds one owned item from an equipment definition by drawing its affixes from an injected
 * random source. It resolves the definition's sorted legal affix IDs against the supplied affix
 * definitions and confirms the pool holds enough distinct stats. Then, for each roll, it picks a
 * pool entry, draws a value in that affix's inclusive range, and drops every pool entry that
 * shares the chosen stat. Draws happen in a fixed order, two per roll, over a pool in ordinal ID
 * order, so the same sequence of returned values yields the same item.
 */
using System;
using System.Collections.Generic;

namespace IxlaLix.Tactics.Items
{
    public static class EquipmentGenerator
    {
        public static OwnedEquipment Generate(
            OwnedEquipmentId ownedId,
            EquipmentDefinition definition,
            IEnumerable<EquipmentAffixDefinition> affixDefinitions,
            IDeterministicRandomSource random)
        {
            if (!ownedId.IsValid)
                throw new ArgumentException(
                    "Owned equipment ID must be valid.",
                    nameof(ownedId));
            if (definition is null)
                throw new ArgumentNullException(nameof(definition));
            if (affixDefinitions is null)
                throw new ArgumentNullException(nameof(affixDefinitions));
            if (random is null)
                throw new ArgumentNullException(nameof(random));

            // Affix definitions that the legal pool does not name are indexed but otherwise
            // ignored.
            Dictionary<EquipmentAffixDefinitionId, EquipmentAffixDefinition>
                affixById = IndexDefinitions(affixDefinitions);

            List<EquipmentAffixDefinition> pool = new(
                definition.LegalAffixDefinitionIds.Count);
            foreach (EquipmentAffixDefinitionId legalId in definition.LegalAffixDefinitionIds)
            {
                if (!affixById.TryGetValue(legalId, out EquipmentAffixDefinition affix))
                    throw new ArgumentException(
                        $"Missing equipment affix definition '{legalId.Value}'.",
                        nameof(affixDefinitions));

                pool.Add(affix);
            }

            if (definition.AffixRollCount > pool.Count)
                throw new ArgumentException(
                    "Affix roll count exceeds the resolved legal affix pool.",
                    nameof(definition));

            // One item must not contain duplicate affix lines for a stat.
            HashSet<EquipmentStat> distinctStats = new();
            foreach (EquipmentAffixDefinition affix in pool)
                distinctStats.Add(affix.Stat);

            // Each roll removes all entries with its stat, so before roll n (counting from 0) at
            // least distinctStats - n stats remain, and this check keeps the pool from being empty
            // when DrawChecked asks for an index. For example, pool stats A, A, B allow at most 2
            // rolls.
            if (definition.AffixRollCount > distinctStats.Count)
                throw new ArgumentException(
                    "Affix roll count exceeds the distinct-stat capacity of the legal affix pool.",
                    nameof(definition));

            List<EquipmentStatModifier> rolled = new(definition.AffixRollCount);
            for (int rollIndex = 0; rollIndex < definition.AffixRollCount;
                rollIndex++)
            {
                // The range is proven to be Int32-compatible when the Affix
                // Definition is constructed. The helper transports the drawn
                // value without unchecked conversion or overflow.
                int selectedIndex = DrawChecked(random, pool.Count);
                EquipmentAffixDefinition selected = pool[selectedIndex];

                // The range is inclusive: MinValue 3 and MaxValue 7 give a range of 5, an offset
                // in 0..4 and a value in 3..7.
                long range = (long)selected.MaxValue - selected.MinValue + 1;
                int valueOffset = DrawChecked(random, checked((int)range));
                int rolledValue = checked((int)(
                    (long)selected.MinValue + valueOffset));

                rolled.Add(new EquipmentStatModifier(selected.Stat, rolledValue));
                // Removing by stat, rather than only the chosen entry, also drops other affixes on
                // that stat, so later index draws cover only stats not yet rolled.
                pool.RemoveAll(candidate => candidate.Stat == selected.Stat);
            }

            return new OwnedEquipment(ownedId, definition.Id, rolled);
        }

        private static Dictionary<EquipmentAffixDefinitionId, EquipmentAffixDefinition>
            IndexDefinitions(IEnumerable<EquipmentAffixDefinition> definitions)
        {
            Dictionary<EquipmentAffixDefinitionId,
                EquipmentAffixDefinition> byId = new();
            foreach (EquipmentAffixDefinition definition in definitions)
            {
                if (definition is null)
                    throw new ArgumentException(
                        "Affix definitions cannot contain null entries.",
                        nameof(definitions));
                // A duplicate affix ID in the input throws even when neither copy is in the legal
                // pool.
                if (!byId.TryAdd(definition.Id, definition))
                    throw new ArgumentException(
                        $"Duplicate equipment affix definition ID '{definition.Id.Value}'.",
                        nameof(definitions));
            }

            return byId;
        }

        /// <summary>
        /// Guards against a random source that ignores its bound; an out-of-range value would
        /// otherwise index past the pool or push a rolled value outside MinValue..MaxValue.
        /// </summary>
        private static int DrawChecked(
            IDeterministicRandomSource random,
            int exclusiveUpperBound)
        {
            int value = random.NextInt(exclusiveUpperBound);
            if (value < 0 || value >= exclusiveUpperBound)
                throw new InvalidOperationException(
                    "The deterministic random source returned a value outside its requested bounds.");

            return value;
        }
    }
}
