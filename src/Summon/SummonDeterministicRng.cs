/*
 * Derives reproducible Summon results and owned-unit IDs from SHA-256 hashes of length-prefixed
 * inputs. Select hashes the algorithm tag, profile, banner ID and revision, stream seed and
 * sequence into a 64-bit seed. It then asks a SplitMix64 seeded with that value for
 * NextInt(TotalWeight) and maps that bucket onto the banner's cumulative weights. OperationId and
 * DeriveOwnedUnitId turn a sequence into a stable operation ID and that ID into a unit ID.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.Progression;

namespace IxlaLix.Tactics.Summon;

/// <summary>SHA-256 keyed by exact banner revision, isolated stream seed and monotonic ordinal.</summary>
public static class SummonDeterministicRng
{
    public static ulong DeriveSeed(string algorithmId, string profileId, string bannerId, int revision, ulong streamSeed, long sequence)
    {
        // Only the policy algorithm tag is accepted, and sequence must be at least 1, as
        // OperationId and receipts also require.
        if (!StringComparer.Ordinal.Equals(algorithmId, M7SummonPolicy.AlgorithmId))
            throw new ArgumentException("Unsupported Summon RNG algorithm.", nameof(algorithmId));
        SummonBannerDefinition.RequireText(profileId, nameof(profileId));
        SummonBannerDefinition.RequireText(bannerId, nameof(bannerId));
        if (revision <= 0) throw new ArgumentOutOfRangeException(nameof(revision));
        if (sequence <= 0) throw new ArgumentOutOfRangeException(nameof(sequence));
        using var stream = new MemoryStream();
        // A fixed leading tag, distinct from the one in DeriveOwnedUnitId, separates the two hash
        // inputs. Every text field is length-prefixed so field boundaries stay unambiguous.
        WriteText(stream, "IxlaLix.M7.Summon.v1");
        WriteText(stream, algorithmId);
        WriteText(stream, profileId);
        WriteText(stream, bannerId);
        WriteNumber(stream, checked((uint)revision), 4);
        WriteNumber(stream, streamSeed, 8);
        WriteNumber(stream, checked((ulong)sequence), 8);
        using var digest = SHA256.Create();
        byte[] bytes = digest.ComputeHash(stream.ToArray());
        ulong result = 0;
        // The first eight digest bytes are read big-endian, so bytes 01 02 through 08 give
        // 0x0102030405060708.
        for (int index = 0; index < sizeof(ulong); index++) result = (result << 8) | bytes[index];
        return result;
    }

    public static CharacterDefinitionId Select(SummonBannerDefinition banner, ulong streamSeed, string profileId, long sequence)
    {
        if (banner is null) throw new ArgumentNullException(nameof(banner));
        ulong seed = DeriveSeed(M7SummonPolicy.AlgorithmId, profileId, banner.Id, banner.Revision, streamSeed, sequence);
        return SelectBucket(banner, new SplitMix64(seed).NextInt(banner.TotalWeight));
    }

    public static CharacterDefinitionId SelectBucket(SummonBannerDefinition banner, int bucket)
    {
        if (banner is null) throw new ArgumentNullException(nameof(banner));
        // Walks the sorted entries, accumulating weight, and returns the first entry whose running
        // total exceeds the bucket. With weights 30, 30, 10, 30, bucket 65 passes totals 30 and 60
        // and stops at 70, which is the third entry.
        if (bucket < 0 || bucket >= banner.TotalWeight) throw new ArgumentOutOfRangeException(nameof(bucket));
        int cumulative = 0;
        foreach (SummonBannerEntry entry in banner.Entries)
        {
            cumulative = checked(cumulative + entry.Weight);
            if (bucket < cumulative) return entry.DefinitionId;
        }
        throw new InvalidOperationException("Banner weights do not cover the requested bucket.");
    }

    public static string OperationId(long sequence)
    {
        if (sequence <= 0) throw new ArgumentOutOfRangeException(nameof(sequence));
        // Sequence 3 gives "m7.summon.3", and the invariant culture keeps the digits independent
        // of the current locale.
        return "m7.summon." + sequence.ToString(CultureInfo.InvariantCulture);
    }

    public static OwnedUnitId DeriveOwnedUnitId(string profileId, string operationId)
    {
        SummonBannerDefinition.RequireText(profileId, nameof(profileId));
        SummonBannerDefinition.RequireText(operationId, nameof(operationId));
        using var stream = new MemoryStream();
        WriteText(stream, "IxlaLix.M7.OwnedUnit.v1");
        WriteText(stream, profileId);
        WriteText(stream, operationId);
        using var digest = SHA256.Create();
        byte[] bytes = digest.ComputeHash(stream.ToArray());
        var builder = new StringBuilder(64);
        // The 32 digest bytes become 64 lowercase hex characters after the prefix, so the same
        // profile and operation ID always give the same unit ID.
        foreach (byte value in bytes) builder.Append(value.ToString("x2", CultureInfo.InvariantCulture));
        return new OwnedUnitId("owned.m7." + builder);
    }

    private static void WriteText(Stream stream, string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        // A 4-byte big-endian length precedes the UTF-8 bytes, so "ab" followed by "c" hashes
        // differently from "a" followed by "bc".
        WriteNumber(stream, checked((uint)bytes.Length), 4);
        stream.Write(bytes, 0, bytes.Length);
    }

    private static void WriteNumber(Stream stream, ulong value, int count)
    {
        // Writes the low count bytes, most significant first, so value 1 with count 4 writes 00 00
        // 00 01.
        for (int shift = (count - 1) * 8; shift >= 0; shift -= 8) stream.WriteByte(unchecked((byte)(value >> shift)));
    }
}
