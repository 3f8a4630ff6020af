/*
 * Wraps a string as a typed equipment definition identifier, with ordinal equality and a hash that
 * is the same in every process. The constructor rejects null, empty and whitespace-containing
 * text, so only default(EquipmentDefinitionId) has a null value, which IsValid reports as false
 * and ToString shows as "<invalid>".
 */
using System;

namespace IxlaLix.Tactics.Items
{
    public readonly struct EquipmentDefinitionId : IEquatable<EquipmentDefinitionId>
    {
        private readonly string? value;

        public string? Value => value;
        public bool IsValid => value is not null;

        public EquipmentDefinitionId(string? value)
        {
            Validate(value);
            this.value = value;
        }

        /// <summary>
        /// The comparison is ordinal, so IDs that differ only in case are distinct; two default IDs
        /// are equal because both values are null.
        /// </summary>
        public bool Equals(EquipmentDefinitionId other)
        {
            return StringComparer.Ordinal.Equals(value, other.value);
        }

        public override bool Equals(object? obj)
        {
            return obj is EquipmentDefinitionId other && Equals(other);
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
            EquipmentDefinitionId left,
            EquipmentDefinitionId right) => left.Equals(right);

        public static bool operator !=(
            EquipmentDefinitionId left,
            EquipmentDefinitionId right) => !left.Equals(right);

        private static void Validate(string? value)
        {
            if (value is null)
                throw new ArgumentNullException(nameof(value));
            if (value.Length == 0)
                throw new ArgumentException(
                    "Equipment definition ID cannot be empty.",
                    nameof(value));

            for (int i = 0; i < value.Length; i++)
            {
                if (char.IsWhiteSpace(value[i]))
                    throw new ArgumentException(
                        "Equipment definition ID cannot contain whitespace.",
                        nameof(value));
            }
        }

        /// <summary>
        /// Each char is XORed into a uint accumulator, which is then multiplied with wraparound;
        /// the result depends only on the characters, unlike string.GetHashCode, and a default ID
        /// hashes to 0.
        /// </summary>
        private static int StableOrdinalHash(string? text)
        {
            if (text is null)
                return 0;

            // Stable across Domain Reload and process restarts.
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
