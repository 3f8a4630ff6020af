/*
 * Wraps a string as a typed affix definition identifier, with ordinal equality and a hash that is
 * the same in every process. The constructor rejects null, empty and whitespace-containing text,
 * so only default(EquipmentAffixDefinitionId) has a null value, which IsValid reports as false and
 * ToString shows as "<invalid>".
 */
using System;

namespace IxlaLix.Tactics.Items
{
    public readonly struct EquipmentAffixDefinitionId : IEquatable<EquipmentAffixDefinitionId>
    {
        private readonly string? value;

        public string? Value => value;
        public bool IsValid => value is not null;

        public EquipmentAffixDefinitionId(string? value)
        {
            Validate(value);
            this.value = value;
        }

        /// <summary>
        /// Two default IDs compare equal because both values are null.
        /// </summary>
        public bool Equals(EquipmentAffixDefinitionId other)
        {
            return StringComparer.Ordinal.Equals(value, other.value);
        }

        public override bool Equals(object? obj)
        {
            return obj is EquipmentAffixDefinitionId other && Equals(other);
        }

        public override int GetHashCode()
        {
            return StableOrdinalHash(value);
        }

        public override string ToString()
        {
            return value ?? "<invalid>";
        }

        public static bool operator ==(
            EquipmentAffixDefinitionId left,
            EquipmentAffixDefinitionId right) => left.Equals(right);

        public static bool operator !=(
            EquipmentAffixDefinitionId left,
            EquipmentAffixDefinitionId right) => !left.Equals(right);

        private static void Validate(string? value)
        {
            if (value is null)
                throw new ArgumentNullException(nameof(value));
            if (value.Length == 0)
                throw new ArgumentException(
                    "Equipment affix definition ID cannot be empty.",
                    nameof(value));

            for (int i = 0; i < value.Length; i++)
            {
                if (char.IsWhiteSpace(value[i]))
                    throw new ArgumentException(
                        "Equipment affix definition ID cannot contain whitespace.",
                        nameof(value));
            }
        }

        /// <summary>
        /// XORs each UTF-16 char into a uint accumulator and then multiplies it, wrapping on
        /// overflow, so the result depends only on the text, unlike string.GetHashCode, which .NET
        /// randomizes per process; a default ID hashes to 0.
        /// </summary>
        private static int StableOrdinalHash(string? text)
        {
            if (text is null)
                return 0;

            uint hash = 2166136261;
            for (int i = 0; i < text.Length; i++)
            {
                hash ^= text[i];
                hash *= 16777619;
            }

            return unchecked((int)hash);
        }
    }
}
