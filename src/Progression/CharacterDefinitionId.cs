using System;

namespace IxlaLix.Tactics.Progression
{
    /// <summary>
    /// Stable ordinal identifier for an authored Character Definition.
    /// </summary>
    public readonly struct CharacterDefinitionId : IEquatable<CharacterDefinitionId>
    {
        /// <summary>
        /// Null only in default(CharacterDefinitionId), which is the case IsValid reports. The
        /// constructor never stores null, empty or whitespace text.
        /// </summary>
        private readonly string value;

        /// <summary>
        /// Stable identifier text.
        /// </summary>
        public string Value => this.value;

        /// <summary>
        /// Whether this identifier contains valid non-whitespace identity text.
        /// </summary>
        public bool IsValid => this.value != null;

        /// <summary>
        /// Creates a character-definition identifier.
        /// </summary>
        public CharacterDefinitionId(string value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException(
                    "Character definition ID cannot be empty or whitespace-only.",
                    nameof(value));
            }

            this.value = value;
        }

        /// <summary>
        /// Uses stable ordinal string equality.
        /// </summary>
        public bool Equals(CharacterDefinitionId other)
        {
            // Exact UTF-16 comparison with no culture or case folding, so "Hero" and "hero"
            // differ. Two default ids compare equal.
            return StringComparer.Ordinal.Equals(this.value, other.value);
        }

        /// <summary>
        /// Whether another object is an equal identifier.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is CharacterDefinitionId id && this.Equals(id);
        }

        /// <summary>
        /// Deterministic ordinal hash.
        /// </summary>
        public override int GetHashCode()
        {
            // Must agree with Equals: equal ordinal text always gives equal hashes.
            return StableOrdinalHash(this.value);
        }

        /// <summary>
        /// Stable identifier string for diagnostics and stored references.
        /// </summary>
        public override string ToString()
        {
            // A default id prints "<invalid>" instead of returning null.
            return this.value ?? "<invalid>";
        }

        /// <summary>
        /// Ordinal identifier equality.
        /// </summary>
        public static bool operator ==(CharacterDefinitionId left, CharacterDefinitionId right)
        {
            return left.Equals(right);
        }

        /// <summary>
        /// Ordinal identifier inequality.
        /// </summary>
        public static bool operator !=(CharacterDefinitionId left, CharacterDefinitionId right)
        {
            return !left.Equals(right);
        }

        /// <summary>
        /// 32-bit FNV-1a over UTF-16 code units. Unlike string.GetHashCode, which is randomized per
        /// process on .NET Core, this gives the same result on every run.
        /// </summary>
        private static int StableOrdinalHash(string text)
        {
            if (text == null)
            {
                // Null comes only from default ids, which all share this hash.
                return 0;
            }

            // The multiply is meant to wrap modulo 2^32.
            unchecked
            {
                uint hash = 2166136261u;
                for (int index = 0; index < text.Length; index++)
                {
                    hash ^= text[index];
                    hash *= 16777619u;
                }

                // Reinterprets the bits, so results above int.MaxValue come out negative.
                return (int)hash;
            }
        }
    }
}
