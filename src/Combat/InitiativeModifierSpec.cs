/*
 * An initiative modifier of either -25 or +25 percent that always lasts two activations. Only the
 * positive form applies to the actor, and any other percent throws.
 */
using System;

namespace IxlaLix.Tactics.Combat
{
    public sealed class InitiativeModifierSpec
    {
        public int ModifierPercent { get; }
        public int DurationActivations => 2;
        public bool AppliesToActor => ModifierPercent > 0;

        public InitiativeModifierSpec(int modifierPercent)
        {
            if (modifierPercent != -25 && modifierPercent != 25)
            {
                throw new ArgumentOutOfRangeException(nameof(modifierPercent));
            }
            ModifierPercent = modifierPercent;
        }
    }
}
