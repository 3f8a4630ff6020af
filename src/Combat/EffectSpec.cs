/*
 * Describes an ability's effect as one of three allowed kinds (physical damage, magic damage or
 * heal) plus a power of zero or more, both enforced by the constructor; Copy rebuilds through that
 * constructor.
 */
using System;

namespace IxlaLix.Tactics.Combat
{
    public sealed class EffectSpec
    {
        public AbilityEffectKind Kind { get; }
        public int Power { get; }

        public EffectSpec(AbilityEffectKind kind, int power)
        {
            if (kind != AbilityEffectKind.PhysicalDamage &&
                kind != AbilityEffectKind.MagicDamage &&
                kind != AbilityEffectKind.Heal)
            {
                throw new ArgumentOutOfRangeException(nameof(kind));
            }
            if (power < 0) throw new ArgumentOutOfRangeException(nameof(power), "Effect power cannot be negative.");
            Kind = kind;
            Power = power;
        }

        internal EffectSpec Copy() => new EffectSpec(Kind, Power);
    }
}
