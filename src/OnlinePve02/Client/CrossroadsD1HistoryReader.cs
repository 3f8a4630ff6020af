/*
 * Reads pages of Crossroads D1 history and advances a verified command head, one receipt at a
 * time, until a target head is reached. Readers are immutable. The constructor or CreateAnchored
 * checks the starting head and limits, and each ReadPage call validates one page, replays its
 * bundles through CommandHead.InspectHistory and returns a new reader with the advanced head and
 * last receipt digest. Callers keep calling ReadPage on the returned reader while HasMore is true,
 * and CompletedHead is set once a page ends at the target. ValidateShape is a separate static
 * check of a page's field layout and wire kinds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxlaLix.Tactics.OnlinePve02;

namespace IxlaLix.Tactics.OnlinePve02.Client;

/// <summary>
/// Fail-closed client state for reading D1 history pages. It reparses every
/// receipt against the verified head and validates every target facet before
/// exposing the completed head.
/// </summary>
internal sealed partial class CrossroadsD1HistoryReader
{
    /// <summary>
    /// This is 2^53 − 1, the largest integer an IEEE double holds exactly; the target version may
    /// not exceed it.
    /// </summary>
    const long MaximumVersion = 9007199254740991L;
    /// <summary>
    /// This 1 MiB value caps both the page size ReadPage accepts and the decoded size of any
    /// receipt.
    /// </summary>
    const int RepresentationBytes = 1048576;
    const string Schema = "DALVEREX/CROSSROADS-D1/HISTORY/1";

    readonly CrossroadsD1StartReader.CommandHead head;
    readonly long targetVersion;
    readonly string targetState, targetTip;
    readonly string? targetReceipt;
    readonly string? verifiedReceipt;
    readonly F02ParseBudget pageBudget;
    readonly int maximumBundles;
    readonly int maximumReceiptBytes;
    internal bool HasMore { get; private set; } = true;

    /// <summary>
    /// The start head must belong to the same battle and context, and the target may not lie behind
    /// it. maximumBundles is bounded by the budget's array limit and by 65536. The context and
    /// target digests must be 64 uppercase hex characters.
    /// </summary>
    internal CrossroadsD1HistoryReader(
        CrossroadsD1StartReader.CommandHead prior, Guid battle, string context, long targetVersion,
        string targetStateSha256, string targetTranscriptSha256,
        F02ParseBudget pageBudget, int maximumBundles, int maximumReceiptBytes)
    {
        this.pageBudget = F02ParseBudget.Require(pageBudget);
        Need(prior is not null && battle != Guid.Empty && prior.Battle == battle &&
            IsDigest(context) && prior.ContextSha256 == context && targetVersion >= prior.Version &&
            targetVersion <= MaximumVersion && IsDigest(targetStateSha256) && IsDigest(targetTranscriptSha256) &&
            maximumBundles > 0 &&
            maximumBundles <= Math.Min(pageBudget.MaximumArrayItems, 65536) &&
            maximumReceiptBytes > 0 &&
            maximumReceiptBytes <= RepresentationBytes);
        head = prior!; this.targetVersion = targetVersion; targetState = targetStateSha256;
        targetTip = targetTranscriptSha256; this.maximumBundles = maximumBundles;
        this.maximumReceiptBytes = maximumReceiptBytes;
    }

    /// <summary>
    /// Use H<sup>E</sup> from the final envelope's <c>battleReceiptSha256</c>
    /// when the page may include the terminal receipt. Do not copy the JSON
    /// page’s <c>targetHead.stateSha256</c> into either digest field: terminal
    /// H<sup>E</sup> is receipt-bound rather than H<sup>R</sup>.
    /// </summary>
    internal static CrossroadsD1HistoryReader CreateAnchored(
        CrossroadsD1StartReader.CommandHead prior, Guid battle, string context, long targetVersion,
        string targetStateSha256, string targetTranscriptSha256, string targetReceiptSha256,
        string knownPriorReceiptSha256,
        F02ParseBudget pageBudget, int maximumBundles, int maximumReceiptBytes)
    {
        // Anchoring adds two digests. The first is the prior receipt already verified, which
        // serves as the last receipt until a bundle replaces it. The second is the receipt that
        // the final page must end on.
        Need(IsDigest(targetReceiptSha256) && IsDigest(knownPriorReceiptSha256));
        return new(
            prior, battle, context, targetVersion, targetStateSha256, targetTranscriptSha256,
            pageBudget, maximumBundles, maximumReceiptBytes, targetReceiptSha256, knownPriorReceiptSha256);
    }

    CrossroadsD1HistoryReader(
        CrossroadsD1StartReader.CommandHead prior, Guid battle, string context, long targetVersion,
        string targetStateSha256, string targetTranscriptSha256,
        F02ParseBudget pageBudget, int maximumBundles, int maximumReceiptBytes,
        string targetReceiptSha256, string knownPriorReceiptSha256)
        : this(prior, battle, context, targetVersion, targetStateSha256, targetTranscriptSha256,
            pageBudget, maximumBundles, maximumReceiptBytes)
    { targetReceipt = targetReceiptSha256; verifiedReceipt = knownPriorReceiptSha256; }

    /// <summary>
    /// ReadPage uses this to continue: targets and limits carry over unchanged, and CompletedHead
    /// is set only on the page that clears HasMore.
    /// </summary>
    CrossroadsD1HistoryReader(
        CrossroadsD1HistoryReader prior, CrossroadsD1StartReader.CommandHead verified,
        string lastReceipt, bool hasMore)
    {
        head = verified; targetVersion = prior.targetVersion; targetState = prior.targetState;
        targetTip = prior.targetTip; targetReceipt = prior.targetReceipt; verifiedReceipt = lastReceipt;
        pageBudget = prior.pageBudget; maximumBundles = prior.maximumBundles;
        maximumReceiptBytes = prior.maximumReceiptBytes; HasMore = hasMore;
        CompletedHead = hasMore ? null : verified;
    }

    internal long NextStateVersion => head.Version;
    internal CrossroadsD1StartReader.CommandHead? CompletedHead { get; }

    internal CrossroadsD1HistoryReader ReadPage(byte[] utf8)
    {
        int limit = Math.Min(pageBudget.MaximumInputBytes, RepresentationBytes);
        Need(HasMore && utf8 is { Length: > 0 } && utf8.Length <= limit);
        // This is the longest base64 text for maximumReceiptBytes: four characters per started
        // group of three bytes. Example: 100 bytes give 4 × (102 / 3) = 136 characters, then the
        // page limit bounds it.
        long calculated = 4L * ((maximumReceiptBytes + 2) / 3);
        int receiptLimit = (int)Math.Min(limit, calculated);
        F02JsonValue page = F02ClientJson.ReadD1History(
            utf8, pageBudget, maximumBundles, receiptLimit);
        F02JsonValue target = page["targetHead"];
        // The page must continue exactly from this reader's head and name the same target. A page
        // for another battle, another position or another target is rejected.
        Need(F02ClientWire.Id(page["battleId"]) == head.Battle &&
            page["contextSha256"].Text == head.ContextSha256 &&
            page["afterStateVersion"].Number == head.Version &&
            target["stateVersion"].Number == targetVersion &&
            target["stateSha256"].Text == targetState &&
            target["transcriptSha256"].Text == targetTip);
        List<F02JsonValue> bundles = page["bundles"].Items;
        long next = page["nextStateVersion"].Number;
        bool more = page["hasMore"].Boolean;
        // Each bundle advances the version by one, so the bundle count must equal the distance
        // covered. hasMore must hold exactly when the page stops short of the target, and a page
        // promising more must carry a bundle so reading cannot stall. Example: head 10, target 15
        // and three bundles give next 13 with hasMore true.
        Need(next >= head.Version && next <= targetVersion && next - head.Version == bundles.Count &&
            more == next < targetVersion && (!more || bundles.Count > 0));
        // One applied command yields one atomic D1 bundle; never guess by bytes.
        CrossroadsD1StartReader.CommandHead current = head;
        string? lastReceipt = verifiedReceipt;
        foreach (F02JsonValue bundle in bundles)
        {
            // Bundles must be contiguous. The next head comes from current.InspectHistory over the
            // receipt bytes and their stated digest.
            Need(bundle["stateVersion"].Number == current.Version + 1L);
            byte[] bytes = DecodeReceipt(bundle["receiptBase64"]);
            string receipt = bundle["receiptSha256"].Text;
            current = current.InspectHistory(bytes, receipt);
            lastReceipt = receipt;
        }
        // Only the last page is compared with the full target. Anchored readers also require the
        // last receipt digest to equal the anchor.
        if (!more)
            Need(current.Version == targetVersion && current.StateSha256 == targetState && current.Tip == targetTip &&
                (targetReceipt is null || lastReceipt == targetReceipt));
        return new(this, current, lastReceipt!, more);
    }

    /// <summary>
    /// The exact decoded size is computed before decoding. Example: an 8-character text ending in
    /// two '=' gives 8 / 4 × 3 − 2 = 4 bytes, which must be within maximumReceiptBytes.
    /// </summary>
    byte[] DecodeReceipt(F02JsonValue node)
    {
        string text = node.Text;
        int length = text.Length;
        Need(length >= 4 && length % 4 == 0 && node.Length == length + 2);
        int padding = text[length - 1] == '=' ? (text[length - 2] == '=' ? 2 : 1) : 0;
        long exact = length / 4L * 3L - padding;
        Need(exact > 0 && exact <= maximumReceiptBytes);
        // Only base64 alphabet characters may precede the padding. This refuses whitespace that
        // Convert.FromBase64String would skip, and any '=' in the middle.
        for (int i = 0; i < length - padding; i++)
        {
            char ch = text[i];
            Need(ch is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '+' or '/');
        }
        byte[] decoded = Convert.FromBase64String(text);
        // The text must re-encode to itself, which rejects encodings whose unused trailing bits
        // are not zero.
        Need(decoded.Length == exact && Convert.ToBase64String(decoded) == text);
        return decoded;
    }

    /// <summary>
    /// The page, its target head and every bundle are checked against their field names and wire
    /// kinds. receiptBase64 only has to be a string here, because ReadPage decodes it.
    /// </summary>
    internal static void ValidateShape(F02JsonValue page)
    {
        Fields(page, "schema", "battleId", "contextSha256", "afterStateVersion",
            "targetHead", "bundles", "nextStateVersion", "hasMore");
        Need(page["schema"].Kind == F02JsonKind.String && page["schema"].Lexical == Schema);
        F02ClientWire.Validate(page["battleId"], F02WireKind.Uuid);
        F02ClientWire.Validate(page["contextSha256"], F02WireKind.Sha256);
        Version(page["afterStateVersion"]);
        Version(page["nextStateVersion"]);
        Need(page["hasMore"].Kind == F02JsonKind.Boolean);
        F02JsonValue target = page["targetHead"];
        Fields(target, "stateVersion", "stateSha256", "transcriptSha256");
        Version(target["stateVersion"]);
        F02ClientWire.Validate(target["stateSha256"], F02WireKind.Sha256);
        F02ClientWire.Validate(target["transcriptSha256"], F02WireKind.Sha256);
        Need(page["bundles"].Kind == F02JsonKind.Array);
        foreach (F02JsonValue bundle in page["bundles"].Items)
        {
            Fields(bundle, "stateVersion", "receiptSha256", "receiptBase64");
            Version(bundle["stateVersion"]);
            F02ClientWire.Validate(bundle["receiptSha256"], F02WireKind.Sha256);
            Need(bundle["receiptBase64"].Kind == F02JsonKind.String);
        }
    }

    /// <summary>
    /// Versions must pass the wire Version check and must not begin with '-', so negative values
    /// are refused.
    /// </summary>
    static void Version(F02JsonValue value)
    {
        F02ClientWire.Validate(value, F02WireKind.Version);
        Need(value.Lexical[0] != '-');
    }
    /// <summary>
    /// Only uppercase hex passes, the form CrossroadsD1Frames.Digest produces.
    /// </summary>
    static bool IsDigest(string? value) => value is { Length: 64 } &&
        value.All(ch => ch is >= '0' and <= '9' or >= 'A' and <= 'F');
    static void Need(bool condition) => F02ClientJson.Need(condition);
    static void Fields(F02JsonValue n, params string[] names) => F02ClientWire.Object(n, names);
}
