/*
 * Wraps the string ID of one owned equipment instance, with ordinal equality and a hash that is
 * the same in every process. A default instance holds null and reports IsValid as false. The
 * constructor admits only strings that are non-empty and contain no whitespace.
 */
using System;

namespace IxlaLix.Tactics.Items;

public readonly struct OwnedEquipmentId : IEquatable<OwnedEquipmentId>
{
    private readonly string? value;

    /// <summary>
    /// The null-forgiving operator means a default instance returns null here, so callers should
    /// check IsValid first.
    /// </summary>
    public string Value => value!;

    public bool IsValid => value is not null;

    public OwnedEquipmentId(string value)
    {
        Validate(value);
        this.value = value;
    }

    /// <summary>
    /// Uses ordinal comparison; two default instances compare equal because both hold null.
    /// </summary>
    public bool Equals(OwnedEquipmentId other) =>
        StringComparer.Ordinal.Equals(value, other.value);

    public override bool Equals(object? obj) =>
        obj is OwnedEquipmentId other && Equals(other);

    /// <summary>
    /// The hash comes from the characters rather than from string.GetHashCode, which .NET
    /// randomizes per process, so it is the same in every run.
    /// </summary>
    public override int GetHashCode() => StableOrdinalHash(value);

    public override string ToString() => value ?? "<invalid>";

    public static bool operator ==(
        OwnedEquipmentId left,
        OwnedEquipmentId right) => left.Equals(right);

    public static bool operator !=(
        OwnedEquipmentId left,
        OwnedEquipmentId right) => !left.Equals(right);

    private static void Validate(string value)
    {
        if (value is null)
        {
            throw new ArgumentNullException(nameof(value));
        }

        if (value.Length == 0)
        {
            throw new ArgumentException(
                "Owned equipment ID cannot be empty.",
                nameof(value)
            );
        }

        for (var index = 0; index < value.Length; index++)
        {
            if (char.IsWhiteSpace(value[index]))
            {
                throw new ArgumentException(
                    "Owned equipment ID cannot contain whitespace.",
                    nameof(value)
                );
            }
        }
    }

    /// <summary>
    /// 32-bit FNV-1a over UTF-16 code units: each character is XORed into the hash, then the hash
    /// is multiplied by the prime with uint wraparound. A null string hashes to 0.
    /// </summary>
    private static int StableOrdinalHash(string? text)
    {
        if (text is null)
        {
            return 0;
        }

        const uint offsetBasis = 2166136261;
        const uint prime = 16777619;

        var hash = offsetBasis;

        for (var index = 0; index < text.Length; index++)
        {
            hash ^= text[index];
            hash *= prime;
        }

        // The unchecked cast keeps the bit pattern, so a hash above int.MaxValue becomes a
        // negative int instead of throwing.
        return unchecked((int)hash);
    }
}
