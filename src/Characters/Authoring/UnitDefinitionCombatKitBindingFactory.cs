/*
 * Converts an authored UnitDefinition into a CombatKitBinding that pairs the unit's Id with one
 * AbilitySpec per authored ability, after first running the unit's stat creation.
 */
using System;
using System.Collections.Generic;
using IxlaLix.Tactics.Characters.Composition;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Combat.Authoring;

namespace IxlaLix.Tactics.Characters.Authoring
{
    public static class UnitDefinitionCombatKitBindingFactory
    {
        public static CombatKitBinding Create(UnitDefinition unitDefinition)
        {
            if (unitDefinition == null)
            {
                throw new ArgumentNullException(nameof(unitDefinition));
            }

            // Kit validation is deliberately done by UnitDefinition before pairing occurs.
            unitDefinition.CreateCombatStats();
            // Specs keep the same order and count as the authored ability list; an empty list
            // yields a binding with no specs.
            IReadOnlyList<AbilityDefinition> definitions = unitDefinition.Abilities;
            AbilitySpec[] specs = new AbilitySpec[definitions.Count];
            for (int index = 0; index < definitions.Count; index++)
            {
                AbilityDefinition definition = definitions[index];
                // A null ability slot aborts the whole binding, and the message names the unit Id
                // and the slot index, for example index 2 for the third entry.
                if (definition == null)
                {
                    throw new InvalidOperationException(
                        $"UnitDefinition '{unitDefinition.Id}' ability reference at index {index} is null.");
                }
                specs[index] = definition.CreateSpec();
            }
            return new CombatKitBinding(unitDefinition.Id, specs);
        }
    }
}
