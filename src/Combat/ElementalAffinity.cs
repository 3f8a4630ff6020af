/*
 * Scales damage by a whole-number percentage chosen from the attacking and target elements, as
 * Numerator over the fixed Denominator of 100. Fire, Water and Wind each give 150 against one
 * element and 75 against another. Light gives 150 against Dark, and any other attack element gives
 * 150 against Light. Every other pairing stays at 100. Both elements must be defined enum values
 * or ArgumentOutOfRangeException is thrown.
 */
using System;

namespace IxlaLix.Tactics.Combat
{
    public static class ElementalAffinity
    {
        public const int Denominator = 100;

        public static int Numerator(
            CombatElement attackElement,
            CombatElement targetElement)
        {
            ValidateElement(attackElement, nameof(attackElement));
            ValidateElement(targetElement, nameof(targetElement));

            switch (attackElement)
            {
                case CombatElement.Fire:
                    switch (targetElement)
                    {
                        case CombatElement.Wind: return 75;
                        case CombatElement.Water: return 150;
                        default: return Denominator;
                    }
                case CombatElement.Water:
                    if (targetElement == CombatElement.Wind) return 150;
                    return targetElement == CombatElement.Fire
                        ? 75 : Denominator;
                case CombatElement.Wind:
                    switch (targetElement)
                    {
                        case CombatElement.Water: return 75;
                        case CombatElement.Fire: return 150;
                        default: return Denominator;
                    }
                case CombatElement.Light:
                    return targetElement == CombatElement.Dark
                        ? 150 : Denominator;
                // This branch covers every defined attack element not handled by the cases above.
                default:
                    return targetElement == CombatElement.Light
                        ? 150 : Denominator;
            }
        }

        public static int ApplyToDamage(
            int damage,
            CombatElement attackElement,
            CombatElement targetElement)
        {
            if (damage < 0) throw new ArgumentOutOfRangeException(nameof(damage), "Damage cannot be negative.");
            int numerator = Numerator(attackElement, targetElement);
            // Multiplying in long avoids an intermediate overflow, and integer division truncates.
            // 40 Fire damage on Water gives 40*150/100 = 60, on Wind 40*75/100 = 30, and 3 on Wind
            // gives 225/100 = 2. A result above int.MaxValue throws OverflowException through
            // checked.
            return checked((int)((long)damage * numerator / Denominator));
        }

        private static void ValidateElement(CombatElement element, string parameterName)
        {
            if (!Enum.IsDefined(typeof(CombatElement), element))
            {
                throw new ArgumentOutOfRangeException(parameterName, "Element must be defined.");
            }
        }
    }
}
