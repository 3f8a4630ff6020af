/*
 * Builds the client's outgoing PvE request values and their JSON bodies. Each public factory
 * checks its arguments, writes the value with the same writer the Encode methods use, and passes
 * the bytes to F02ClientJson.Read for the matching wire kind before constructing the object, so
 * every instance has already gone through that reader once. EncodeStartBody and EncodeCommandBody
 * write the bytes again from the stored fields and run the same read before returning them. All
 * writing goes through an F02JsonOutput created with the caller's F02ParseBudget.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using IxlaLix.Tactics.Combat;

namespace IxlaLix.Tactics.OnlinePve02.Client;

/// <summary>Closed typed intent contract. String ability IDs are not entity IDs.</summary>
public sealed class F02Intent
{
    /// <summary>
    /// The constructor is private and only the four factories call Create, so Kind is "Move",
    /// "BasicAttack", "UseAbility" or "EndTurn"; each kind sets only its own fields and leaves the
    /// others null.
    /// </summary>
    public string Kind { get; }
    public int? X { get; } public int? Z { get; }
    public Guid? TargetEntityId { get; }
    public string? AbilityId { get; }
    public Facing? Facing { get; }
    private F02Intent(string kind, int? x, int? z, Guid? target, string? ability, Facing? facing)
    { Kind = kind; X = x; Z = z; TargetEntityId = target; AbilityId = ability; Facing = facing; }
    /// <summary>
    /// Writes and reads back first, then constructs; if the writer or F02ClientJson.Read throws, no
    /// intent is returned.
    /// </summary>
    private static F02Intent Create(string kind, int? x, int? z, Guid? target, string? ability, Facing? facing, F02ParseBudget budget)
    { F02ParseBudget.Require(budget);
        F02ClientJson.Read(F02ClientCommands.IntentBytes(kind, x, z, target, ability, facing, budget), F02WireKind.ClientIntent, budget);
        return new F02Intent(kind, x, z, target, ability, facing); }
    public static F02Intent Move(int x, int z, F02ParseBudget budget) => Create("Move", x, z, null, null, null, budget);
    public static F02Intent BasicAttack(Guid targetEntityId, F02ParseBudget budget) => Create("BasicAttack", null, null, targetEntityId, null, null, budget);
    public static F02Intent UseAbility(string abilityId, Guid targetEntityId, F02ParseBudget budget)
    { F02ParseBudget.Require(budget);
        if (abilityId == null) throw new ArgumentNullException(nameof(abilityId));
        // The cap is the smaller of the budget's string limit and 4096, counted in UTF-8 bytes:
        // with a limit of 100, a 120-byte ID fails; with a limit of 10000 the cap stays 4096; "é"
        // counts as 2 bytes.
        F02ClientJson.Need(F02ClientJson.Utf8.GetByteCount(abilityId) <= Math.Min(budget.MaximumStringUtf8Bytes, 4096));
        return Create("UseAbility", null, null, targetEntityId, abilityId, null, budget); }
    public static F02Intent EndTurn(IxlaLix.Tactics.Combat.Facing facing, F02ParseBudget budget) => Create("EndTurn", null, null, null, null, facing, budget);
}

/// <summary>Pure, bounded request values; no network or clock access.</summary>
public sealed class F02StartRequest
{
    /// <summary>
    /// Fixed at 3, matching the literal that StartBytes writes.
    /// </summary>
    public int ProtocolVersion => 3;
    public string StageId { get; }
    public int StageRevision { get; }
    public string DefinitionSha256 { get; }
    public IReadOnlyList<Guid> UnitInstanceIds { get; }
    public string Locale { get; }
    /// <summary>
    /// Units are copied through F02Copy.List from the fresh two-element array built in Create.
    /// </summary>
    private F02StartRequest(F02ClientProfile profile, Guid[] units, string locale)
    { StageId = profile.StageId; StageRevision = profile.StageRevision; DefinitionSha256 = profile.DefinitionSha256; UnitInstanceIds = F02Copy.List(units); Locale = locale; }
    public static F02StartRequest Create(F02ClientProfile profile, IReadOnlyList<Guid> orderedTwoOwnedIds, string locale, F02ParseBudget budget)
    { F02ParseBudget.Require(budget);
      if (profile == null) throw new ArgumentNullException(nameof(profile));
      F02ClientCommands.ValidateLocale(locale);
      if (orderedTwoOwnedIds == null) throw new ArgumentNullException(nameof(orderedTwoOwnedIds));
      // Order is kept: index 0 is written first in unitInstanceIds.
      if (orderedTwoOwnedIds.Count != 2) throw new ArgumentException("Exactly two ordered IDs required.", nameof(orderedTwoOwnedIds));
      var first = orderedTwoOwnedIds[0]; var second = orderedTwoOwnedIds[1];
      // Neither ID may be the empty GUID, and the two must differ.
      if (first == Guid.Empty || second == Guid.Empty || first == second) throw new ArgumentException("Distinct nonzero IDs required.", nameof(orderedTwoOwnedIds));
      F02ClientJson.Read(F02ClientCommands.StartBytes(profile.StageId, profile.StageRevision, profile.DefinitionSha256, first, second, locale, budget), F02WireKind.Start, budget);
      return new F02StartRequest(profile, new[] { first, second }, locale); }
}

public sealed class F02CommandRequest
{
    public Guid CommandId { get; }
    public long ExpectedStateVersion { get; }
    public long ExpectedActivationVersion { get; }
    public Guid ActorEntityId { get; }
    public F02Intent Intent { get; }
    /// <summary>
    /// ActivationVersion has a value here because Create rejects snapshots without one.
    /// </summary>
    private F02CommandRequest(F02Snapshot snapshot, Guid commandId, Guid actor, F02Intent intent)
    { CommandId = commandId; ExpectedStateVersion = snapshot.StateVersion; ExpectedActivationVersion = snapshot.ActivationVersion!.Value; ActorEntityId = actor; Intent = intent; }
    /// <summary>
    /// Takes the snapshot's StateVersion and ActivationVersion as the expected versions; a snapshot
    /// whose projection has no Profile, or that has no ActivationVersion, is refused.
    /// </summary>
    public static F02CommandRequest Create(F02Snapshot expected, Guid commandId, Guid actorEntityId, F02Intent intent, F02ParseBudget budget)
    { F02ParseBudget.Require(budget);
      if (expected == null) throw new ArgumentNullException(nameof(expected)); if (intent == null) throw new ArgumentNullException(nameof(intent));
      if (expected.Projection.Profile == null || !expected.ActivationVersion.HasValue) throw new ArgumentException("An admitted activation snapshot is required.", nameof(expected));
      F02ClientJson.Read(F02ClientCommands.CommandBytes(commandId, expected.StateVersion, expected.ActivationVersion!.Value, actorEntityId, intent, budget), F02WireKind.Command, budget);
      return new F02CommandRequest(expected, commandId, actorEntityId, intent); }
}

public static class F02ClientCommands
{
    /// <summary>
    /// Invariant culture keeps digits and the minus sign independent of the current culture, so -5
    /// is always written as "-5".
    /// </summary>
    private static string Number(long value) => value.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Exact, case-sensitive match: "pt-br" or "en-US" fail.
    /// </summary>
    internal static void ValidateLocale(string locale) => F02ClientJson.Need(locale == "pt-BR" || locale == "en" || locale == "zh-CN");
    /// <summary>
    /// Writes the kind first, then only that kind's fields; an unknown kind throws
    /// InvalidDataException, and the null-forgiving reads rely on the factories setting the
    /// matching fields.
    /// </summary>
    private static void WriteIntent(F02JsonOutput w, string kind, int? x, int? z, Guid? target, string? ability, IxlaLix.Tactics.Combat.Facing? facing)
    { w.Text("{\"kind\":"); w.String(kind);
      // For example, Move(3, -1) writes the kind followed by ,"x":3,"z":-1 and the closing brace.
      if (kind == "Move") { w.Text(",\"x\":"); w.Text(Number(x!.Value)); w.Text(",\"z\":"); w.Text(Number(z!.Value)); }
      else if (kind == "BasicAttack" || kind == "UseAbility") { if (kind == "UseAbility") { w.Text(",\"abilityId\":"); w.String(ability!); } w.Text(",\"targetEntityId\":"); w.String(target!.Value.ToString("D")); }
      else if (kind == "EndTurn") { w.Text(",\"facing\":"); w.String(facing!.Value.ToString()); }
      else throw new InvalidDataException("Invalid F02 intent.");
      w.Text("}"); }
    internal static byte[] IntentBytes(string kind, int? x, int? z, Guid? target, string? ability, IxlaLix.Tactics.Combat.Facing? facing, F02ParseBudget budget)
    { using var w = new F02JsonOutput(budget); WriteIntent(w, kind, x, z, target, ability, facing); return w.Finish(); }
    /// <summary>
    /// Field order: protocolVersion, stageId, stageRevision, definitionSha256, a two-element
    /// unitInstanceIds array, then locale.
    /// </summary>
    internal static byte[] StartBytes(string stage, int revision, string definition, Guid first, Guid second, string locale, F02ParseBudget budget)
    { F02ParseBudget.Require(budget); ValidateLocale(locale); using var w = new F02JsonOutput(budget);
      w.Text("{\"protocolVersion\":3,\"stageId\":"); w.String(stage); w.Text(",\"stageRevision\":"); w.Text(Number(revision));
      w.Text(",\"definitionSha256\":"); w.String(definition); w.Text(",\"unitInstanceIds\":["); w.String(first.ToString("D")); w.Text(","); w.String(second.ToString("D"));
      w.Text("],\"locale\":"); w.String(locale); w.Text("}"); return w.Finish(); }
    /// <summary>
    /// Field order: commandId, expectedStateVersion, expectedActivationVersion, actorEntityId, then
    /// the intent nested through WriteIntent on the same writer.
    /// </summary>
    internal static byte[] CommandBytes(Guid command, long state, long activation, Guid actor, F02Intent intent, F02ParseBudget budget)
    { using var w = new F02JsonOutput(budget); w.Text("{\"commandId\":"); w.String(command.ToString("D")); w.Text(",\"expectedStateVersion\":"); w.Text(Number(state));
      w.Text(",\"expectedActivationVersion\":"); w.String(Number(activation)); w.Text(",\"actorEntityId\":"); w.String(actor.ToString("D")); w.Text(",\"intent\":"); WriteIntent(w, intent.Kind, intent.X, intent.Z, intent.TargetEntityId, intent.AbilityId, intent.Facing); w.Text("}"); return w.Finish(); }
    public static byte[] EncodeStartBody(F02StartRequest request, F02ParseBudget budget)
    { F02ParseBudget.Require(budget); if (request == null) throw new ArgumentNullException(nameof(request));
      // The freshly written body is read again as a Start body before it is returned.
      var result = StartBytes(request.StageId, request.StageRevision, request.DefinitionSha256, request.UnitInstanceIds[0], request.UnitInstanceIds[1], request.Locale, budget); F02ClientJson.Read(result, F02WireKind.Start, budget); return result; }
    public static byte[] EncodeCommandBody(F02CommandRequest request, F02ParseBudget budget)
    { F02ParseBudget.Require(budget); if (request == null) throw new ArgumentNullException(nameof(request));
      // The freshly written body is read again as a Command body before it is returned.
      var result = CommandBytes(request.CommandId, request.ExpectedStateVersion, request.ExpectedActivationVersion, request.ActorEntityId, request.Intent, budget); F02ClientJson.Read(result, F02WireKind.Command, budget); return result; }
}
