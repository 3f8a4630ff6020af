/*
 * Parses the F02 online client's JSON wire messages into stage, projection, snapshot, receipt,
 * event-page, result, error and fact objects, and admits them only if they agree with a client
 * profile's trusted stage data. Every parser first hands the raw UTF-8 bytes to F02ClientJson.Read
 * with a wire kind and a parse budget, then builds records whose unordered lists are sorted
 * ordinally so that equal content yields equal objects. Admit, ValidateTimeline and ValidateFact
 * hold the rules between bindings, units, gauges, roots and results, and every check is a
 * condition handed to Need. Snapshots carry a SHA-256 of their projection, which is recomputed
 * here by re-encoding the projection in a fixed big-endian binary layout with P1Writer. Because
 * that layout has no field tags, the order of writes in the encoders is the format, and any
 * reordering changes every projection hash.
 */
using IxlaLix.Tactics.Combat;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace IxlaLix.Tactics.OnlinePve02.Client;

public static class F02ClientProjection
{
    private static void Need(bool value) => F02ClientJson.Need(value);
    private static F02ClientProfile Profile(F02ClientProfile value) => value ?? throw new ArgumentNullException(nameof(value));
    private static Guid Id(F02JsonValue n) => F02ClientWire.Id(n);
    private static int Int(F02JsonValue n) => F02ClientWire.Int(n);
    private static long Dec(F02JsonValue n) => F02ClientWire.DecimalValue(n);
    /// <summary>
    /// Materializes the converted items through F02Copy.List, so the returned list does not depend
    /// on the lazy Select afterwards.
    /// </summary>
    private static IReadOnlyList<T> List<T>(F02JsonValue n, Func<F02JsonValue, T> convert)
        => F02Copy.List(n.Items.Select(convert));
    /// <summary>
    /// Ordinal ordering keeps the sort independent of the current culture, so parse and encode
    /// agree on element order everywhere.
    /// </summary>
    private static IEnumerable<T> Sorted<T>(IEnumerable<T> values, Func<T, string> key)
        => values.OrderBy(key, StringComparer.Ordinal);
    /// <summary>
    /// The "D" form (lower-case hex with hyphens) is the sort key for entity ids, so units, gauges
    /// and result ids are ordered by their text form and not by Guid.CompareTo.
    /// </summary>
    private static string Key(Guid id) => id.ToString("D");
    /// <summary>
    /// A JSON null root becomes a null F02Root, which the encoder later writes as an absent-prefix
    /// byte.
    /// </summary>
    private static F02Root Root(F02JsonValue n) => n.IsNull ? null : new F02Root(
        n["id"].Text, Id(n["sourceEntityId"]), n["sourceAbilityId"].Text,
        Id(n["targetEntityId"]), Int(n["remainingOwnActivations"]));
    internal static F02Binding Binding(F02JsonValue n) => new(
        Id(n["entityId"]), F02ClientWire.NullableId(n["ownedUnitInstanceId"]),
        n["kernelUnitId"].Text, F02ClientWire.Team(n["team"]), n["controller"].Text);
    private static F02Coordinate Coordinate(F02JsonValue n) => new(Int(n["x"]), Int(n["z"]));
    /// <summary>
    /// Ability ids are sorted here and sorted again when written, so the order on the wire never
    /// reaches the encoded bytes.
    /// </summary>
    private static F02Unit Unit(F02JsonValue n) => new(
        Id(n["entityId"]), F02ClientWire.Team(n["team"]), Int(n["x"]), Int(n["z"]),
        F02ClientWire.FacingValue(n["facing"]), Int(n["hp"]), Int(n["maxHp"]),
        Int(n["mp"]), Int(n["maxMp"]), n["isAlive"].Boolean,
        Sorted(n["abilityIds"].Items.Select(v => v.Text), v => v).ToArray(), Root(n["root"]));
    private static F02Gauge Gauge(F02JsonValue n) => new(
        Id(n["entityId"]), Dec(n["chargeNumerator"]), Int(n["chargeDenominator"]), Int(n["threshold"]),
        Dec(n["rawRateNumerator"]), Dec(n["effectiveRateNumerator"]), Int(n["rateDenominator"]),
        n["isReady"].Boolean, F02ClientWire.NullableDecimal(n["readyAtTick"]), Int(n["modifierPercent"]), Int(n["remainingOwnActivations"]));
    private static F02Turn Turn(F02JsonValue n) => new(Id(n["entityId"]), Dec(n["actionDelay"]), Dec(n["nextActionTime"]));
    private static F02CombatResult CombatResult(F02JsonValue n) => n.IsNull ? null : new(
        F02ClientWire.Team(n["winningTeam"]),
        Sorted(n["survivingEntityIds"].Items.Select(Id), Key).ToArray(),
        Sorted(n["defeatedEntityIds"].Items.Select(Id), Key).ToArray());
    /// <summary>
    /// Units and gauges are sorted by entity id, but the turn order is kept exactly as received
    /// because its order is meaningful. kitSnapshot is decoded from the whole state node only when
    /// that field is present; otherwise KitSnapshot stays null.
    /// </summary>
    internal static F02State State(F02JsonValue n) => new(
        n["usesDynamicInitiative"].Boolean, n["usesPeriodicStatuses"].Boolean,
        n["usesElementalAffinity"].Boolean, F02ClientWire.NullableId(n["activeEntityId"]),
        F02ClientWire.NullableDecimal(n["activeActivationVersion"]),
        F02ClientWire.NullableDecimal(n["currentActionTime"]),
        n["hasActiveUnitMoved"].Boolean, n["canAct"].Boolean, n["completed"].Boolean,
        Sorted(n["units"].Items.Select(Unit), v => Key(v.EntityId)).ToArray(),
        Sorted(n["gauges"].Items.Select(Gauge), v => Key(v.EntityId)).ToArray(),
        List(n["turnOrder"], Turn), CombatResult(n["result"]),
        n.Fields.ContainsKey("kitSnapshot") ? CrossroadsD1KitStateWire.Decode(n) : null);
    /// <summary>
    /// Parses a state without any profile, so nothing about it is admitted; only the format is
    /// read.
    /// </summary>
    internal static F02State ParseStateFormat(byte[
        ] utf8, F02ParseBudget budget) =>
        State(F02ClientJson.Read(utf8, F02WireKind.State, budget));
    /// <summary>
    /// Bindings are ordered by KernelUnitId; BindingsEqual later compares them position by
    /// position, which depends on both sides using this same order.
    /// </summary>
    private static F02Projection Projection(F02JsonValue n, F02ClientProfile profile) => new(
        n["domain"].Text, Int(n["protocolVersion"]), Id(n["sessionId"]),
        n["definitionSha256"].Text, n["stateVersion"].Number,
        Sorted(n["bindings"].Items.Select(Binding), v => v.KernelUnitId).ToArray(),
        State(n["state"]), profile);
    private static F02ClientCapabilities Capabilities(F02JsonValue n) => new(
        Int(n["definitionVersion"]), n["definitionSha256"].Text,
        n["dynamicInitiative"].Boolean, n["periodicStatuses"].Boolean,
        n["elementalAffinity"].Boolean, n["cooldownsSupported"].Boolean,
        Sorted(n["enabledCommands"].Items.Select(v => v.Text), v => v).ToArray(),
        Sorted(n["enabledAbilityIds"].Items.Select(v => v.Text), v => v).ToArray(),
        Sorted(n["enabledStatusIds"].Items.Select(v => v.Text), v => v).ToArray());
    private static F02Stage Stage(F02JsonValue n) => new(
        n["id"].Text, Int(n["revision"]), Int(n["protocolVersion"]), n["rulesetVersion"].Text,
        Capabilities(n["capabilities"]), n["available"].Boolean);

    /// <summary>
    /// Every stage must name the profile's stage id and that id may occur only once, so an accepted
    /// list holds at most one stage. For example, two items with the profile's id fail on the
    /// second seen.Add.
    /// </summary>
    public static IReadOnlyList<F02Stage> ParseStages(
        byte[] utf8, F02ClientProfile profile, F02ParseBudget budget)
    {
        Profile(profile);
        var value = F02ClientJson.Read(utf8, F02WireKind.Stages, budget);
        var stages = new List<F02Stage>();
        // Tracks ids already seen so that a repeated stage id fails the check below.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in value.Items)
        {
            var stage = Stage(item);
            // Protocol version 3 is the only accepted value; it must match the check in Admit.
            Need(seen.Add(stage.Id) && stage.Id == profile.StageId
                && stage.Revision == profile.StageRevision && stage.ProtocolVersion == 3
                && stage.RulesetVersion == profile.RulesetVersion);
            var c = stage.Capabilities;
            // The stage must enable dynamic initiative and disable periodic statuses, elemental
            // affinity and cooldowns, which mirrors the state flags Admit requires. Equal compares
            // as sets, so the order and repeats in the command, ability and status lists are not
            // checked.
            Need(c.DefinitionVersion == profile.DefinitionVersion
                && c.DefinitionSha256 == profile.DefinitionSha256
                && c.DynamicInitiative && !c.PeriodicStatuses && !c.ElementalAffinity && !c.CooldownsSupported
                && Equal(c.EnabledCommands, profile.Trusted.Capabilities.EnabledCommands)
                && Equal(c.EnabledAbilityIds, profile.Trusted.Snapshot.AbilityCatalog.Abilities.Select(v => v.Id))
                && Equal(c.EnabledStatusIds, profile.Trusted.Capabilities.EnabledStatusIds));
            stages.Add(stage);
        }
        return F02Copy.List(stages);
    }
    /// <summary>
    /// Unlike ParseProjectionFormat, this path passes the profile into the projection and runs
    /// Admit before returning, so the result is usable with EncodePublicProjection.
    /// </summary>
    public static F02Projection ParseProjection(
        byte[] utf8, F02ClientProfile profile, F02ParseBudget budget)
    {
        Profile(profile);
        var projection = Projection(
            F02ClientJson.Read(utf8, F02WireKind.Projection, budget), profile);
        Admit(projection, profile);
        return projection;
    }
    /// <summary>
    /// Builds a projection with a null profile; EncodePublicProjection refuses such a value because
    /// it was never admitted.
    /// </summary>
    internal static F02Projection ParseProjectionFormat(
        byte[] utf8, F02ParseBudget budget) =>
        Projection(F02ClientJson.Read(utf8, F02WireKind.Projection, budget), null);
    /// <summary>
    /// The embedded projection is admitted first, so the cross-checks below compare against a
    /// projection that already fits the profile.
    /// </summary>
    internal static F02Snapshot Snapshot(
        F02JsonValue n, F02ClientProfile profile, F02ParseBudget budget)
    {
        var projection = Projection(n["projection"], profile);
        Admit(projection, profile);
        var s = new F02Snapshot(
            Id(n["sessionId"]), Int(n["protocolVersion"]), n["stageId"].Text,
            Int(n["stageRevision"]), n["definitionSha256"].Text, n["stateVersion"].Number,
            F02ClientWire.NullableDecimal(n["activationVersion"]),
            Sorted(n["bindings"].Items.Select(Binding), b => b.KernelUnitId).ToArray(),
            projection, n["projectionCodec"].Text, n["projectionSha256"].Text,
            n["transcriptSha256"].Text, n["expiresAt"].Text, n["expired"].Boolean);
        // Each top-level snapshot field must repeat its projection's value, and the stated
        // projection hash must equal the uppercase hex SHA-256 of the re-encoded projection. The
        // string comparison is ordinal, so a lower-case hash on the wire does not match.
        Need(s.SessionId == projection.SessionId
            && s.ProtocolVersion == projection.ProtocolVersion
            && s.StageId == profile.StageId && s.StageRevision == profile.StageRevision
            && s.DefinitionSha256 == projection.DefinitionSha256
            && s.StateVersion == projection.StateVersion
            && s.ActivationVersion == projection.State.ActiveActivationVersion
            && s.ProjectionCodec == projection.Domain
            && BindingsEqual(s.Bindings, projection.Bindings)
            && s.ProjectionSha256 == Hash(EncodeProjectionFormat(projection, budget)));
        return s;
    }
    public static F02Snapshot ParseSnapshot(
        byte[] utf8, F02ClientProfile profile, F02ParseBudget budget)
    {
        Profile(profile);
        return Snapshot(F02ClientJson.Read(utf8, F02WireKind.Snapshot, budget), profile, budget);
    }
    /// <summary>
    /// A null result node yields null, which Receipt uses to tell an ongoing battle from a
    /// completed one.
    /// </summary>
    private static F02Result Result(F02JsonValue n) => n.IsNull ? null : new(
        Id(n["sessionId"]), n["outcome"].Text, Id(n["resultOperationId"]), null,
        Int(n["goldGranted"]), Int(n["profileXpGranted"]),
        Int(n["unitXpGranted"]), n["simulated"].Boolean, n["canonicalCombatIntegrated"].Boolean);
    public static F02Result ParseResult(byte[] utf8, F02ClientProfile profile, F02ParseBudget budget)
    { Profile(profile); return Result(F02ClientJson.Read(utf8, F02WireKind.Result, budget)); }
    /// <summary>
    /// Needs no profile, so an error body can be read before any stage data is known; a null
    /// canonicalReason stays null.
    /// </summary>
    public static F02Error ParseError(byte[] utf8, F02ParseBudget budget)
    {
        var n = F02ClientJson.Read(utf8, F02WireKind.Error, budget);
        return new(n["code"].Text, n["traceId"].Text, n["canonicalReason"].IsNull ? null : n["canonicalReason"].Text);
    }

    /// <summary>
    /// Chooses the fact record by the exact, case-sensitive kind text; any other kind throws
    /// InvalidDataException. Entity id lists in BattleCompleted are sorted like those in a combat
    /// result.
    /// </summary>
    internal static F02Fact Fact(F02JsonValue n) => n["kind"].Text switch
    {
        "Moved" => new F02MovedFact(Id(n["entityId"]), List(n["path"], Coordinate), Int(n["totalCost"])),
        "FacingChanged" => new F02FacingChangedFact(Id(n["entityId"]), F02ClientWire.FacingValue(n["before"]), F02ClientWire.FacingValue(n["after"])),
        "HpChanged" => new F02HpChangedFact(Id(n["entityId"]), Int(n["before"]), Int(n["after"])),
        "MpChanged" => new F02MpChangedFact(Id(n["entityId"]), Int(n["before"]), Int(n["after"])),
        "RootChanged" => new F02RootChangedFact(Id(n["entityId"]), Root(n["before"]), Root(n["after"])),
        "ActivationChanged" => new F02ActivationChangedFact(
            F02ClientWire.NullableId(n["beforeEntityId"]), F02ClientWire.NullableId(n["afterEntityId"]),
            F02ClientWire.NullableDecimal(n["beforeActivationVersion"]),
            F02ClientWire.NullableDecimal(n["afterActivationVersion"])),
        "AttackResolved" => new F02AttackResolvedFact(
            Id(n["actorEntityId"]), Id(n["targetEntityId"]), Int(n["damage"]),
            Int(n["targetRemainingHp"]), n["targetDefeated"].Boolean),
        "AbilityResolved" => new F02AbilityResolvedFact(
            Id(n["actorEntityId"]), Id(n["targetEntityId"]), n["abilityId"].Text,
            Int(n["mpSpent"]), Int(n["damage"]), Int(n["healing"]),
            Int(n["targetRemainingHp"]), n["targetDefeated"].Boolean),
        "BattleCompleted" => new F02BattleCompletedFact(
            F02ClientWire.Team(n["winningTeam"]),
            Sorted(n["survivingEntityIds"].Items.Select(Id), Key).ToArray(),
            Sorted(n["defeatedEntityIds"].Items.Select(Id), Key).ToArray()),
        _ => throw new InvalidDataException("Invalid F02 fact.")
    };
    internal static F02Fact ParseFactFormat(byte[] utf8, F02ParseBudget budget) =>
        Fact(F02ClientJson.Read(utf8, F02WireKind.Fact, budget));
    /// <summary>
    /// Validates a command receipt: its snapshot, then each event in order against that snapshot,
    /// then the optional battle result. Facts are checked against the snapshot's state after the
    /// command, not against any intermediate state.
    /// </summary>
    private static F02Receipt Receipt(F02JsonValue n, F02ClientProfile profile, F02ParseBudget budget)
    {
        var snapshot = Snapshot(n["snapshot"], profile, budget);
        var events = new List<F02Event>();
        // Both indices start at -1, so the opening event satisfies the second branch below only
        // with rootIndex 0 and factIndex 0.
        int lastRoot = -1, lastFact = -1;
        foreach (var item in n["events"].Items)
        {
            var e = new F02Event(item["stateVersion"].Number, Int(item["rootIndex"]),
                Int(item["factIndex"]), Id(item["actorEntityId"]), item["origin"].Text, Fact(item["payload"]));
            // Events must share the receipt's state version and advance either to the next fact of
            // the same root or to fact 0 of the next root. For example, (0,0), (0,1), (1,0)
            // passes, while (0,0) followed by (0,2) or (2,0) does not.
            Need(e.StateVersion == n["stateVersion"].Number && e.StateVersion == snapshot.StateVersion
                && ((e.RootIndex == lastRoot && e.FactIndex == lastFact + 1)
                    || (e.RootIndex == lastRoot + 1 && e.FactIndex == 0)));
            var actor = Find(snapshot.Projection, e.ActorEntityId);
            // An actor bound to an "Account" controller must carry origin "PlayerCommand"; any
            // other controller must carry "ServerNpcRoot". Find throws for an actor id that has no
            // binding.
            Need(e.Origin == (actor.Controller == "Account" ? "PlayerCommand" : "ServerNpcRoot"));
            ValidateFact(e.Payload, snapshot.Projection, profile);
            events.Add(e);
            lastRoot = e.RootIndex; lastFact = e.FactIndex;
        }
        var result = Result(n["result"]);
        // A result is required exactly when the snapshot's battle is completed, and its outcome
        // text must be "Won" for a player win and "Lost" otherwise.
        Need((result is not null) == snapshot.Projection.State.Completed);
        if (result is not null) Need(result.SessionId == snapshot.SessionId
            && result.Outcome == (snapshot.Projection.State.Result!.WinningTeam == CombatTeam.Player ? "Won" : "Lost"));
        Need(n["stateVersion"].Number == snapshot.StateVersion);
        return new(Id(n["commandId"]), n["stateVersion"].Number, snapshot, events, result);
    }
    public static F02Receipt ParseReceipt(byte[] utf8, F02ClientProfile profile, F02ParseBudget budget)
    { Profile(profile); return Receipt(F02ClientJson.Read(utf8, F02WireKind.Receipt, budget), profile, budget); }
    /// <summary>
    /// Receipts in a page must belong to the page's session and have consecutive state versions;
    /// checked throws on overflow instead of wrapping.
    /// </summary>
    public static F02EventPage ParseEventPage(byte[] utf8, F02ClientProfile profile, F02ParseBudget budget)
    {
        Profile(profile);
        var n = F02ClientJson.Read(utf8, F02WireKind.EventPage, budget);
        var receipts = new List<F02Receipt>();
        var session = Id(n["sessionId"]);
        long next = -1;
        foreach (var item in n["items"].Items)
        {
            var receipt = Receipt(item, profile, budget);
            // next stays -1 until the first receipt, so the first receipt may start at any
            // version.
            Need(receipt.Snapshot.SessionId == session && (next < 0 || receipt.StateVersion == checked(next + 1)));
            next = receipt.StateVersion; receipts.Add(receipt);
        }
        var cursor = F02ClientWire.NullableNumber(n["nextStateVersion"]);
        // hasMore requires a cursor. When receipts exist, the cursor must equal the last receipt's
        // version; for example, versions 7, 8, 9 require nextStateVersion 9.
        Need(!n["hasMore"].Boolean || cursor is not null);
        if (cursor is not null && receipts.Count != 0) Need(cursor.Value == next);
        return new(session, receipts, cursor, n["hasMore"].Boolean);
    }
    /// <summary>
    /// Set comparison ignores order and duplicates, so callers that need equal counts check them
    /// separately, as ValidateTimeline and ResultProfile do.
    /// </summary>
    private static bool Equal<T>(IEnumerable<T> left, IEnumerable<T> right)
        => new HashSet<T>(left).SetEquals(right);
    /// <summary>
    /// Compares bindings field by field at the same index, so both lists must already be sorted by
    /// KernelUnitId.
    /// </summary>
    private static bool BindingsEqual(IReadOnlyList<F02Binding> left, IReadOnlyList<F02Binding> right)
    {
        if (left.Count != right.Count) return false;
        for (var i = 0; i < left.Count; i++)
            if (left[i].EntityId != right[i].EntityId || left[i].OwnedUnitInstanceId != right[i].OwnedUnitInstanceId
                || left[i].KernelUnitId != right[i].KernelUnitId || left[i].Team != right[i].Team
                || left[i].Controller != right[i].Controller) return false;
        return true;
    }
    internal static F02Binding Find(F02Projection p, Guid id)
        => p.Bindings.FirstOrDefault(b => b.EntityId == id) ?? throw new InvalidDataException("Unknown F02 entity.");
    private static F02Unit FindUnit(F02State state, Guid id)
        => state.Units.FirstOrDefault(v => v.EntityId == id) ?? throw new InvalidDataException("Unknown F02 unit.");
    /// <summary>
    /// Width bounds x and Depth bounds z, both half-open; for a width of 8, x = 7 is accepted and x
    /// = 8 is not.
    /// </summary>
    private static void Position(F02ClientProfile profile, int x, int z)
        => Need(x >= 0 && z >= 0 && x < profile.Trusted.Snapshot.Grid.Width && z < profile.Trusted.Snapshot.Grid.Depth);
    /// <summary>
    /// A null root passes. Otherwise it must be the "status.root" status aimed at this unit with at
    /// least one activation left, and both its source and target must have bindings.
    /// </summary>
    private static void RootProfile(F02Root? root, Guid target, F02Projection projection, F02ClientProfile profile)
    {
        if (root is null) return;
        Need(root.Id == "status.root" && root.TargetEntityId == target && root.RemainingOwnActivations > 0);
        var source = Find(projection, root.SourceEntityId);
        Find(projection, target);
        // The source unit's profile must list the ability that applied the root, and that catalog
        // ability must define a root whose duration is at least the remaining count.
        Need(profile.Unit(source.KernelUnitId).AbilityIds.Contains(root.SourceAbilityId, StringComparer.Ordinal));
        var ability = profile.Trusted.Snapshot.AbilityCatalog.Abilities.FirstOrDefault(v => v.Id == root.SourceAbilityId);
        Need(ability?.Root is not null && root.RemainingOwnActivations <= ability.Root.DurationActivations);
    }
    /// <summary>
    /// Admits a projection against the profile: domain and protocol, bindings against the profile's
    /// units, then each unit's stats, position and root, and finally the timeline. The unit-count
    /// checks also make each profile unit appear exactly once, because kernel ids must be unique.
    /// </summary>
    internal static void Admit(F02Projection p, F02ClientProfile profile)
    {
        // The binding count must equal the profile's unit count and the state's unit count, so a
        // projection can neither add nor drop combatants.
        Need(p.Domain == "F02/PUBLIC-PROJECTION/1" && p.ProtocolVersion == 3
            && p.DefinitionSha256 == profile.DefinitionSha256
            && p.Bindings.Count == profile.Trusted.Snapshot.Units.Count
            && p.State.Units.Count == p.Bindings.Count);
        var ids = new HashSet<Guid>();
        var ownedIds = new HashSet<Guid>();
        var kernelIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var binding in p.Bindings)
        {
            var unit = profile.Unit(binding.KernelUnitId);
            // Entity ids and kernel ids must both be unique and the entity id non-empty; the team
            // comes from the profile, not from the wire.
            Need(ids.Add(binding.EntityId) && binding.EntityId != Guid.Empty
                && kernelIds.Add(binding.KernelUnitId) && binding.Team == unit.Team);
            // Player units must be account-controlled and carry a unique, non-empty owned instance
            // id; every other team must be "ServerNpc" with no owned instance.
            if (unit.Team == CombatTeam.Player)
                Need(binding.Controller == "Account" && binding.OwnedUnitInstanceId.HasValue
                    && binding.OwnedUnitInstanceId.Value != Guid.Empty && ownedIds.Add(binding.OwnedUnitInstanceId.Value));
            else Need(binding.Controller == "ServerNpc" && binding.OwnedUnitInstanceId is null);
        }
        var s = p.State;
        Need(s.UsesDynamicInitiative && !s.UsesPeriodicStatuses && !s.UsesElementalAffinity);
        var stateIds = new HashSet<Guid>();
        var positions = new HashSet<string>(StringComparer.Ordinal);
        foreach (var unit in s.Units)
        {
            var binding = Find(p, unit.EntityId);
            var record = profile.Unit(binding.KernelUnitId);
            // Max HP and MP and the ability set come from the profile record. A unit counts as
            // alive exactly when HP is above 0; HP 0 with isAlive true is rejected.
            Need(stateIds.Add(unit.EntityId) && unit.Team == binding.Team
                && unit.MaxHP == record.Stats.MaxHP && unit.MaxMP == record.Stats.MaxMP
                && unit.HP >= 0 && unit.HP <= unit.MaxHP && unit.MP >= 0 && unit.MP <= unit.MaxMP
                && unit.IsAlive == unit.HP > 0 && Equal(unit.AbilityIds, record.AbilityIds));
            Position(profile, unit.X, unit.Z);
            // Only living units reserve a cell, keyed as "x:z" in invariant culture, so two living
            // units may not share a cell while a defeated unit may remain on one.
            if (unit.IsAlive) Need(positions.Add(unit.X.ToString(CultureInfo.InvariantCulture) + ":" + unit.Z.ToString(CultureInfo.InvariantCulture)));
            // Since && binds tighter than ||, a unit may hold a root only while it is alive and
            // the battle is not completed.
            Need(unit.IsAlive && !s.Completed || unit.Root is null);
            RootProfile(unit.Root, unit.EntityId, p, profile);
        }
        // Together with the count check above, this makes the state's units and the bindings the
        // same set of entities.
        Need(Equal(stateIds, ids));
        ValidateTimeline(s);
    }
    /// <summary>
    /// allowVerifiedKitModifiers lets gauges carry modified rates, a modifier percent and remaining
    /// activations; Admit always calls this with the default false.
    /// </summary>
    internal static void ValidateTimeline(F02State state, bool allowVerifiedKitModifiers = false)
    {
        var survived = state.Units.Where(v => v.IsAlive).Select(v => v.EntityId).ToArray();
        if (state.Completed)
        {
            Need(state.ActiveEntityId is null && state.ActiveActivationVersion is null
                && state.CurrentActionTime is null && !state.CanAct && state.Result is not null
                && state.Gauges.Count == 0 && state.TurnOrder.Count == 0);
            ResultProfile(state.Result!.WinningTeam, state.Result.SurvivingEntityIds, state.Result.DefeatedEntityIds, state);
        }
        else
        {
            // An ongoing battle needs an active entity that is alive, and exactly one gauge and
            // one turn-order entry per living unit; the set check plus the count check rule out
            // duplicates.
            Need(state.ActiveEntityId is Guid activeEntityId && state.ActiveActivationVersion is not null
                && state.CurrentActionTime is not null && state.Result is null
                && survived.Contains(activeEntityId)
                && Equal(state.Gauges.Select(g => g.EntityId), survived) && state.Gauges.Count == survived.Length
                && Equal(state.TurnOrder.Select(t => t.EntityId), survived) && state.TurnOrder.Count == survived.Length);
        }
        foreach (var gauge in state.Gauges)
        {
            // Gauges use fixed scales: a charge denominator of 100000, a threshold of 100 and a
            // rate denominator of 100, with both rates positive. isReady must hold exactly when
            // readyAtTick is present.
            Need(gauge.ChargeDenominator == 100000 && gauge.Threshold == 100 && gauge.RateDenominator == 100
                && gauge.RawRateNumerator > 0 && gauge.EffectiveRateNumerator > 0
                && gauge.RemainingOwnActivations >= 0 && (allowVerifiedKitModifiers || (gauge.RawRateNumerator == gauge.EffectiveRateNumerator
                    && gauge.ModifierPercent == 0
                    && gauge.RemainingOwnActivations == 0))
                && gauge.IsReady == (gauge.ReadyAtTick is not null));
        }
    }
    /// <summary>
    /// Survivors must be exactly the living units and the defeated exactly the dead ones, counting
    /// each once. All survivors must be on the winning team, and at least one unit must survive.
    /// </summary>
    private static void ResultProfile(CombatTeam winning, IReadOnlyList<Guid> survived, IReadOnlyList<Guid> defeated, F02State state)
        => Need(Equal(survived, state.Units.Where(u => u.IsAlive).Select(u => u.EntityId))
            && Equal(defeated, state.Units.Where(u => !u.IsAlive).Select(u => u.EntityId))
            && survived.Count == state.Units.Count(u => u.IsAlive)
            && defeated.Count == state.Units.Count(u => !u.IsAlive)
            && state.Units.Where(u => u.IsAlive).All(u => u.Team == winning)
            && survived.Count > 0);
    /// <summary>
    /// Binds the general validator to this profile and projection; the ability lookup returns null
    /// unless the actor's profile unit lists the ability, which makes the ability check fail.
    /// </summary>
    private static void ValidateFact(F02Fact fact, F02Projection p, F02ClientProfile profile) => ValidateFact(fact, p.State, (x, z) => Position(profile, x, z), (root, target) => RootProfile(root, target, p, profile), (actor, abilityId) => profile.Unit(Find(p, actor).KernelUnitId).AbilityIds.Contains(abilityId, StringComparer.Ordinal) ? profile.Trusted.Snapshot.AbilityCatalog.Abilities.FirstOrDefault(a => a.Id == abilityId) : null);

    /// <summary>
    /// Checks one fact against a state through injected callbacks, so the same rules can run with
    /// other position, root and ability sources. Kinds without a branch here pass unchecked.
    /// </summary>
    internal static void ValidateFact(F02Fact fact, F02State state,
        Action<int, int> position,
        Action<F02Root?, Guid> validateRoot,
        Func<Guid, string, AbilitySpec?> ownedAbility)
    {
        if (fact is F02MovedFact m)
        {
            // FindUnit throws InvalidDataException for an unknown entity; each path cell must lie
            // on the grid.
            FindUnit(state, m.EntityId);
            foreach (var c in m.Path) position(c.X, c.Z);
        }
        if (fact is F02FacingChangedFact f) FindUnit(state, f.EntityId);
        if (fact is F02HpChangedFact h)
        {
            var unit = FindUnit(state, h.EntityId);
            // Only the upper bound is checked, against the unit's max HP in the given state.
            Need(h.Before <= unit.MaxHP && h.After <= unit.MaxHP);
        }
        if (fact is F02MpChangedFact mp)
        {
            var unit = FindUnit(state, mp.EntityId);
            Need(mp.Before <= unit.MaxMP && mp.After <= unit.MaxMP);
        }
        if (fact is F02RootChangedFact rf)
        {
            FindUnit(state, rf.EntityId);
            validateRoot(rf.Before, rf.EntityId);
            validateRoot(rf.After, rf.EntityId);
            // A root may only be applied to a unit that is alive in an ongoing battle; removing
            // one has no such requirement.
            if (rf.After is not null) Need(!state.Completed && FindUnit(state, rf.EntityId).IsAlive);
        }
        if (fact is F02ActivationChangedFact ac)
        {
            // Entity and activation version come in pairs: each side has either both or neither.
            Need((ac.BeforeEntityId is not null) == (ac.BeforeActivationVersion is not null)
                && (ac.AfterEntityId is not null) == (ac.AfterActivationVersion is not null));
            if (ac.BeforeEntityId is Guid beforeId) FindUnit(state, beforeId);
            if (ac.AfterEntityId is Guid afterId) FindUnit(state, afterId);
            // When both versions are present, the activation version must strictly increase.
            if (ac.BeforeActivationVersion is long before && ac.AfterActivationVersion is long after)
                Need(after > before);
        }
        if (fact is F02AttackResolvedFact a)
        {
            FindUnit(state, a.ActorEntityId);
            var target = FindUnit(state, a.TargetEntityId);
            Need(a.TargetRemainingHP <= target.MaxHP
                && a.TargetDefeated == (a.TargetRemainingHP == 0));
        }
        if (fact is F02AbilityResolvedFact ab)
        {
            var target = FindUnit(state, ab.TargetEntityId);
            var spec = ownedAbility(ab.ActorEntityId, ab.AbilityId);
            // The MP spent must equal the ability's catalog cost, and a target counts as defeated
            // exactly when its remaining HP is 0.
            Need(spec is not null && ab.MPSpent == spec.MPCost && ab.TargetRemainingHP <= target.MaxHP
                && ab.TargetDefeated == (ab.TargetRemainingHP == 0));
        }
        if (fact is F02BattleCompletedFact bc)
        {
            Need(state.Completed);
            ResultProfile(bc.WinningTeam, bc.SurvivingEntityIds, bc.DefeatedEntityIds, state);
        }
    }
    /// <summary>
    /// Returns the 64-character uppercase hex digest, since BitConverter separates bytes with
    /// hyphens that are removed here.
    /// </summary>
    private static string Hash(byte[] data)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
    }
    /// <summary>
    /// Admits the projection against its own profile before encoding, so only profile-backed
    /// projections can be encoded or hashed this way.
    /// </summary>
    public static byte[] EncodePublicProjection(F02Projection projection, F02ParseBudget budget)
    {
        F02ParseBudget.Require(budget);
        if (projection is null) throw new ArgumentNullException(nameof(projection));
        if (projection.Profile is null)
            throw new ArgumentException("Representation-only value has no profile admission.", nameof(projection));
        Admit(projection, projection.Profile);
        return EncodeProjectionFormat(projection, budget);
    }
    public static string ComputePublicProjectionSha256(F02Projection projection, F02ParseBudget budget)
        => Hash(EncodePublicProjection(projection, budget));
    /// <summary>
    /// Encodes without admission; Snapshot relies on this after its own Admit call. Depths step by
    /// one per nesting level, starting with the root object at 1.
    /// </summary>
    internal static byte[] EncodeProjectionFormat(F02Projection projection, F02ParseBudget budget)
    {
        if (projection is null) throw new ArgumentNullException(nameof(projection));
        using var w = new P1Writer(budget);
        w.Object(1); w.String(projection.Domain, 2); w.Int(projection.ProtocolVersion, 2);
        w.Id(projection.SessionId, 2); w.Hash(projection.DefinitionSha256, 2);
        w.Long(projection.StateVersion, 2); w.Array(projection.Bindings.Count, 2);
        // Bindings are re-sorted here so the bytes are the same whatever list order the projection
        // holds.
        foreach (var b in Sorted(projection.Bindings, v => v.KernelUnitId)) WriteBinding(w, b, 3);
        WriteState(w, projection.State, 2);
        return w.Finish();
    }
    internal static void WriteBinding(P1Writer w, F02Binding b, int depth)
    { w.Object(depth); w.Id(b.EntityId, depth + 1); w.NullableId(b.OwnedUnitInstanceId, depth + 1);
        w.String(b.KernelUnitId, depth + 1); w.String(b.Team.ToString(), depth + 1); w.String(b.Controller, depth + 1); }
    /// <summary>
    /// When a kit snapshot is present, its bytes are returned as an array instead of encoding the
    /// display fields.
    /// </summary>
    internal static byte[] EncodeStateFormat(F02State state, F02ParseBudget budget) =>
        state?.KitSnapshot is not null ? state.KitSnapshot.ToArray()
            : EncodeDisplayStateFormat(state, budget);
    internal static byte[] EncodeDisplayStateFormat(F02State state, F02ParseBudget budget)
    {
        if (state is null) throw new ArgumentNullException(nameof(state));
        using var w = new P1Writer(budget); WriteState(w, state, 1); return w.Finish();
    }
    /// <summary>
    /// Writes the state fields in a fixed order; units and gauges are sorted by id, while the turn
    /// order keeps its list order.
    /// </summary>
    private static void WriteState(P1Writer w, F02State s, int depth)
    {
        w.Object(depth); w.Bool(s.UsesDynamicInitiative, depth + 1); w.Bool(s.UsesPeriodicStatuses, depth + 1);
        w.Bool(s.UsesElementalAffinity, depth + 1); w.NullableId(s.ActiveEntityId, depth + 1);
        w.NullableLong(s.ActiveActivationVersion, depth + 1); w.NullableLong(s.CurrentActionTime, depth + 1);
        w.Bool(s.HasActiveUnitMoved, depth + 1); w.Bool(s.CanAct, depth + 1); w.Bool(s.Completed, depth + 1);
        w.Array(s.Units.Count, depth + 1);
        foreach (var u in Sorted(s.Units, v => Key(v.EntityId)))
        {
            w.Object(depth + 2); w.Id(u.EntityId, depth + 3); w.String(u.Team.ToString(), depth + 3);
            w.Int(u.X, depth + 3); w.Int(u.Z, depth + 3); w.String(u.Facing.ToString(), depth + 3);
            w.Int(u.HP, depth + 3); w.Int(u.MaxHP, depth + 3); w.Int(u.MP, depth + 3); w.Int(u.MaxMP, depth + 3);
            w.Bool(u.IsAlive, depth + 3); w.Array(u.AbilityIds.Count, depth + 3);
            foreach (var id in Sorted(u.AbilityIds, v => v)) w.String(id, depth + 4);
            w.Root(u.Root, depth + 3);
        }
        w.Array(s.Gauges.Count, depth + 1);
        foreach (var g in Sorted(s.Gauges, v => Key(v.EntityId)))
        {
            w.Object(depth + 2); w.Id(g.EntityId, depth + 3); w.Long(g.ChargeNumerator, depth + 3);
            w.Int(g.ChargeDenominator, depth + 3); w.Int(g.Threshold, depth + 3); w.Long(g.RawRateNumerator, depth + 3);
            w.Long(g.EffectiveRateNumerator, depth + 3); w.Int(g.RateDenominator, depth + 3); w.Bool(g.IsReady, depth + 3);
            w.NullableLong(g.ReadyAtTick, depth + 3); w.Int(g.ModifierPercent, depth + 3); w.Int(g.RemainingOwnActivations, depth + 3);
        }
        w.Array(s.TurnOrder.Count, depth + 1);
        // The turn order is encoded as it stands, so reordering it changes the projection hash.
        foreach (var t in s.TurnOrder)
        {
            w.Object(depth + 2); w.Id(t.EntityId, depth + 3); w.Long(t.ActionDelay, depth + 3);
            w.Long(t.NextActionTime, depth + 3);
        }
        // A presence byte precedes the result, so absent and present results encode differently
        // even before any value is written.
        w.Prefix(s.Result is not null);
        if (s.Result is null) { w.Null(depth + 1); return; }
        w.Object(depth + 1); w.String(s.Result.WinningTeam.ToString(), depth + 2);
        w.Array(s.Result.SurvivingEntityIds.Count, depth + 2);
        foreach (var id in Sorted(s.Result.SurvivingEntityIds, Key)) w.Id(id, depth + 3);
        w.Array(s.Result.DefeatedEntityIds.Count, depth + 2);
        foreach (var id in Sorted(s.Result.DefeatedEntityIds, Key)) w.Id(id, depth + 3);
    }
    /// <summary>
    /// Writes a tagless big-endian binary form and enforces the parse budget while writing. Depth
    /// and the total value count are checked per value, and the output size is capped at the
    /// smaller of the budget and 1 MiB.
    /// </summary>
    internal sealed class P1Writer : IDisposable
    {
        private readonly F02ParseBudget budget;
        private int values;
        private readonly MemoryStream stream = new();
        internal P1Writer(F02ParseBudget value) => budget = F02ParseBudget.Require(value);
        /// <summary>
        /// Each object, null or scalar counts as one value; the check runs before the increment, so
        /// exactly MaximumTotalValues values fit.
        /// </summary>
        private void Value(int depth)
        {
            Need(depth <= budget.MaximumDepth && values < budget.MaximumTotalValues);
            checked { ++values; }
        }
        private void Bytes(byte[] value)
        {
            // Subtracting on the right instead of adding to the length keeps the comparison from
            // overflowing for large inputs.
            Need(stream.Length <= Math.Min(budget.MaximumOutputBytes, 1024 * 1024) - value.Length);
            stream.Write(value, 0, value.Length);
        }
        /// <summary>
        /// Big-endian order: 258 becomes 00 00 01 02.
        /// </summary>
        private void RawInt(int value) => Bytes(new byte[]
        { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });
        internal void Object(int depth) => Value(depth);
        internal void Null(int depth) => Value(depth);
        /// <summary>
        /// A presence byte is raw output and does not count as a value, unlike Bool, which counts
        /// one and then writes the same byte.
        /// </summary>
        internal void Prefix(bool present) => Bytes(new[] { present ? (byte)1 : (byte)0 });
        /// <summary>
        /// The count is written as a 4-byte prefix and capped at the smaller of the budget and
        /// 65536 items.
        /// </summary>
        internal void Array(int count, int depth)
        { Value(depth); Need(count >= 0 && count <= Math.Min(budget.MaximumArrayItems, 65536)); RawInt(count); }
        internal void Int(int value, int depth) { Value(depth); RawInt(value); }
        internal void Long(long value, int depth)
        {
            Value(depth); var bytes = new byte[8];
            for (var i = 0; i < 8; i++) bytes[i] = (byte)(value >> (56 - i * 8));
            Bytes(bytes);
        }
        internal void Bool(bool value, int depth) { Value(depth); Prefix(value); }
        internal void String(string value, int depth)
        {
            // Strings are limited to the smaller of the budget and 4096 UTF-8 bytes and written as
            // a 4-byte length followed by the bytes.
            Value(depth); var n = F02ClientJson.Utf8.GetByteCount(value);
            Need(n <= Math.Min(budget.MaximumStringUtf8Bytes, 4096));
            Need(stream.Length <= Math.Min(budget.MaximumOutputBytes, 1024 * 1024) - n - 4);
            RawInt(n); Bytes(F02ClientJson.Utf8.GetBytes(value));
        }
        /// <summary>
        /// The "N" form yields 32 hex digits, written as 16 bytes in text order rather than the
        /// order Guid.ToByteArray uses.
        /// </summary>
        internal void Id(Guid value, int depth) { Value(depth); Bytes(Hex(value.ToString("N"))); }
        internal void Hash(string value, int depth) { Value(depth); Bytes(Hex(value)); }
        /// <summary>
        /// Each pair of hex digits becomes one byte, so "0aff" yields 0x0A, 0xFF; hash strings are
        /// written this way with no length prefix.
        /// </summary>
        private static byte[] Hex(string value)
        {
            var result = new byte[value.Length / 2];
            for (var i = 0; i < result.Length; i++) result[i] =
                byte.Parse(value.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return result;
        }
        /// <summary>
        /// A presence byte comes first; an absent value still counts as one value but writes no
        /// further bytes.
        /// </summary>
        internal void NullableId(Guid? value, int depth)
        { Prefix(value is not null); if (value is Guid id) Id(id, depth); else Null(depth); }
        internal void NullableLong(long? value, int depth)
        { Prefix(value is not null); if (value is long x) Long(x, depth); else Null(depth); }
        internal void Root(F02Root? root, int depth)
        {
            Prefix(root is not null);
            if (root is null) { Null(depth); return; }
            Object(depth); String(root.Id, depth + 1); Id(root.SourceEntityId, depth + 1);
            String(root.SourceAbilityId, depth + 1); Id(root.TargetEntityId, depth + 1);
            Int(root.RemainingOwnActivations, depth + 1);
        }
        /// <summary>
        /// Returns a copy of everything written so far; call it only after the last write.
        /// </summary>
        internal byte[] Finish() => stream.ToArray();
        public void Dispose() => stream.Dispose();
    }
}
