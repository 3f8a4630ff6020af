/*
 * Checks a single-line ASCII admission frame against the values the caller expects and returns its
 * operation, account, optional battle id and expiry. Parse, ParseSnapshot and ParseCommand all
 * pass into ParseAction and differ only in the action token and whether a battle id field is
 * present. Any failed check throws the same InvalidDataException, so callers cannot tell which
 * check failed.
 */
using System;
using System.IO;
using System.Text;
using IxlaLix.Tactics.Bootstrap;

namespace Dalverex.C22.PrivateQa;

sealed class GoogleQaStartFrame
{
    /// <summary>
    /// The limit includes the trailing line feed.
    /// </summary>
    internal const int MaximumBytes = 512;
    /// <summary>
    /// Read on every access, so a change to the current origin affects both parsing and
    /// ServiceOrigin.
    /// </summary>
    internal static string Origin => AlphaServiceOrigin.Current?.AbsoluteUri;
    internal const string Pilot = "45BF81FEACB6747A822A760AF7F2D8A84D343B430C36393BDC219BFA89B8DD52";
    internal Guid OperationId { get; }
    internal Guid AccountId { get; }
    internal Guid BattleId { get; }
    internal DateTimeOffset ExpiresAt { get; }
    internal Uri ServiceOrigin => new(Origin);
    /// <summary>
    /// Exposes the constant that field 8 of every accepted frame must match exactly.
    /// </summary>
    internal string ProfileSha256 => Pilot;
    private GoogleQaStartFrame(Guid operation, Guid account, Guid battle, DateTimeOffset expires)
    {
        OperationId = operation; AccountId = account; BattleId = battle; ExpiresAt = expires;
    }
    internal static GoogleQaStartFrame Parse(
        byte[] frame,
        Guid expectedOperationId,
        string expectedPlanSha256,
        string expectedPlayerHead,
        string expectedBootManifestSha256,
        string expectedPackageReportSha256,
        DateTimeOffset now)
    {
        return ParseAction(frame, expectedOperationId, expectedPlanSha256, expectedPlayerHead, expectedBootManifestSha256, expectedPackageReportSha256, null, "Start", now);
    }

    internal static GoogleQaStartFrame ParseSnapshot(
        byte[] frame,
        Guid expectedOperationId,
        string expectedPlanSha256,
        string expectedPlayerHead,
        string expectedBootManifestSha256,
        string expectedPackageReportSha256,
        Guid expectedBattleId,
        DateTimeOffset now)
    {
        // Rejected up front because CanonicalGuid never accepts the empty Guid, so such a frame
        // could never match anyway.
        if (expectedBattleId == Guid.Empty) throw Invalid();
        return ParseAction(frame, expectedOperationId, expectedPlanSha256, expectedPlayerHead, expectedBootManifestSha256, expectedPackageReportSha256, expectedBattleId, "Snapshot", now);
    }

    internal static GoogleQaStartFrame ParseCommand(
        byte[] frame,
        Guid expectedOperationId,
        string expectedPlanSha256,
        string expectedPlayerHead,
        string expectedBootManifestSha256,
        string expectedPackageReportSha256,
        Guid expectedBattleId,
        DateTimeOffset now)
    {
        if (expectedBattleId == Guid.Empty) throw Invalid();
        return ParseAction(frame, expectedOperationId, expectedPlanSha256, expectedPlayerHead, expectedBootManifestSha256, expectedPackageReportSha256, expectedBattleId, "Command", now);
    }

    private static GoogleQaStartFrame ParseAction(
        byte[] frame,
        Guid expectedOperationId,
        string expectedPlanSha256,
        string expectedPlayerHead,
        string expectedBootManifestSha256,
        string expectedPackageReportSha256,
        Guid? expectedBattleId,
        string expectedAction,
        DateTimeOffset now)
    {
        // The frame must end in a line feed (byte 10), and the minimum of 2 bytes leaves at least
        // one content byte before it.
        if (frame == null || frame.Length < 2 || frame.Length > MaximumBytes || frame[frame.Length - 1] != 10)
            throw Invalid();
        // Allowing only printable ASCII before the newline rules out tabs, carriage returns and
        // non-ASCII bytes, so the ASCII decode below is lossless.
        for (var index = 0; index < frame.Length - 1; index++)
        {
            if (frame[index] < 0x20 || frame[index] > 0x7E) throw Invalid();
        }
        // Splitting on single spaces means a doubled space yields an empty field, which fails the
        // count or a later check.
        var fields = Encoding.ASCII.GetString(frame, 0, frame.Length - 1).Split(' ');
        // A Start frame has 11 fields: tag, operation, plan, player head, boot manifest, package
        // report, origin, account, pilot, action, expiry. Snapshot and Command frames insert the
        // battle id at index 10, for 12. The plan and both report hashes use uppercase hex, and
        // the 40-character head uses lowercase.
        if (fields.Length != (expectedBattleId == null ? 11 : 12)
            || fields[0] != "DALVEREX-C22-GOOGLE-1"
            || !CanonicalGuid(fields[1], out var operation)
            || operation != expectedOperationId
            || !IsHex(fields[2], 64, true)
            || fields[2] != expectedPlanSha256
            || !IsHex(fields[3], 40, false)
            || fields[3] != expectedPlayerHead
            || !IsHex(fields[4], 64, true)
            || fields[4] != expectedBootManifestSha256
            || !IsHex(fields[5], 64, true)
            || fields[5] != expectedPackageReportSha256
            || fields[6] != Origin
            || !CanonicalGuid(fields[7], out var account)
            || fields[8] != Pilot
            || fields[9] != expectedAction)
            throw Invalid();
        if (expectedBattleId != null)
        {
            if (!CanonicalGuid(fields[10], out var battle) || battle != expectedBattleId.Value)
                throw Invalid();
        }
        // Expiry is always the last field, index 10 or 11.
        var expiresFieldIndex = fields.Length - 1;
        var expiresText = fields[expiresFieldIndex];
        // NumberStyles.None accepts digits only, and the round-trip rejects leading zeros: "0170"
        // parses to 170, which prints as "170". Expiry must be strictly after now and no later
        // than 253402300799, the largest value FromUnixTimeSeconds accepts.
        if (!long.TryParse(expiresText,
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out var expiresSeconds)
            || expiresSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture) != expiresText
            || expiresSeconds <= now.ToUnixTimeSeconds()
            || expiresSeconds > 253402300799)
            throw Invalid();
        // Start frames report Guid.Empty as BattleId.
        return new GoogleQaStartFrame(
            operation,
            account,
            expectedBattleId ?? Guid.Empty,
            DateTimeOffset.FromUnixTimeSeconds(expiresSeconds));
    }
    /// <summary>
    /// Requires the hyphenated "D" form, a non-empty value and an exact match with the lowercase
    /// rendering, so uppercase or braced text fails.
    /// </summary>
    private static bool CanonicalGuid(string text, out Guid guid)
        => Guid.TryParseExact(text, "D", out guid) && guid != Guid.Empty && text == guid.ToString("D");
    /// <summary>
    /// The upper flag picks which letter case is allowed; digits are always allowed.
    /// </summary>
    private static bool IsHex(string text, int length, bool upper)
    {
        if (text.Length != length) return false;
        foreach (var character in text)
            if (!(character >= '0' && character <= '9' || (upper
                    ? character >= 'A' && character <= 'F'
                    : character >= 'a' && character <= 'f')))
                return false;
        return true;
    }
    private static InvalidDataException Invalid()
        => new InvalidDataException("Google QA admission frame rejected.");
}
