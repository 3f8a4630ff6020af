/*
 * Turns a combat state into a fixed-order binary snapshot of at most 262144 bytes, and defines an
 * authored encounter floor. EncodeKernelState gives each unit a synthetic GUID based on its
 * position in an ordinal sort of unit ids, writes that id table, then embeds the output of Encode
 * behind a length prefix. Encode checks the state profile and the entity map, then writes flags,
 * units, statuses, gauges, turn order and results. Units, statuses and id lists are sorted by
 * their GUID text, so their order in the output does not depend on the order of the source
 * collections. AlphaWindFloor builds a 12x12 grid with five NPCs and rejects bad deployments when
 * it is constructed.
 */
namespace IxlaLix.Tactics.Characters.CombatKits;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxlaLix.Tactics.Characters;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.Progression;

public static class AlphaKitReplaySnapshot
{
    /// <summary>
    /// Encode writes this header first. The kernel wrapper writes its own, different header ahead
    /// of the embedded bytes.
    /// </summary>
    public const string Schema = "DALVEREX/ALPHA/KIT-STATE/1";
    /// <summary>
    /// Each buffer is capped separately. The kernel wrapper holds the whole Encode output plus the
    /// id table, so both together must also fit under this limit.
    /// </summary>
    public const int MaximumBytes = 262144;
    /// <summary>
    /// All three write paths go through Check before any bytes are stored, so BinaryWriter cannot
    /// get past the cap through any overload.
    /// </summary>
    private sealed class BoundedBuffer : MemoryStream
    {
        private void Check(int count)
        {
            // The check runs before the write. For example, at Position 262100, writing 100 bytes
            // throws and nothing from that write is stored.
            if (count < 0 || Position + count > MaximumBytes) throw new InvalidDataException("Kit state exceeds its fixed budget.");
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            Check(count); base.Write(buffer, offset, count);
        }
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            Check(buffer.Length); base.Write(buffer);
        }
        public override void WriteByte(byte value)
        {
            Check(1); base.WriteByte(value);
        }
    }

    public static byte[] EncodeKernelState(CombatState state)
    {
        if (state is null) throw new ArgumentNullException(nameof(state));
        // Sorting ordinally makes the GUID assignment independent of the order of state.Units. A
        // duplicate unit id makes map.Add throw.
        var ids = state.Units.Select(u => u.Id).OrderBy(x => x, StringComparer.Ordinal).ToArray();
        var map = new Dictionary<string, Guid>(StringComparer.Ordinal);
        using var output = new BoundedBuffer();
        using var writer = new BinaryWriter(output, Utf8, true);
        Text(writer, "DALVEREX/ALPHA/KIT-KERNEL-STATE/1");
        writer.Write(ids.Length);
        // Index 0 becomes 00000001-0000-0000-0000-000000000001 and index 9 becomes
        // 0000000a-…-000000000001. The trailing 1 means no GUID is ever empty, and lowercase hex
        // keeps GUID text order the same as the id order.
        for (var i = 0; i < ids.Length; i++) { Text(writer, ids[i]); map.Add(ids[i], new Guid((i + 1).ToString("x8") + "-0000-0000-0000-000000000001")); }
        var kit = Encode(state, map);
        // BinaryWriter.Write(byte[]) writes raw bytes with no prefix, so the length is written by
        // hand. Flush must run before ToArray, or buffered bytes would be missing.
        writer.Write(kit.Length); writer.Write(kit); writer.Flush();
        return output.ToArray();
    }

    public static byte[] Encode(CombatState state, IReadOnlyDictionary<string, Guid> entities)
    {
        // Dynamic initiative and periodic statuses must be on, elemental affinity off, and there
        // must be 2 to 10 units. The map size must equal the unit count.
        if (state is null || entities is null || !state.UsesDynamicInitiative || !state.UsesPeriodicStatuses || state.UsesElementalAffinity || state.Units.Count < 2 || state.Units.Count > 10 || entities.Count != state.Units.Count) throw new ArgumentException("An exact kit-profile state and entity map are required.");
        var seen = new HashSet<Guid>();
        // Together with the count check above, this makes the map an exact one-to-one match. A
        // repeated unit id gets the same GUID twice, so seen.Add fails.
        foreach (var unit in state.Units) if (!entities.TryGetValue(unit.Id, out var value) || value == Guid.Empty || !seen.Add(value)) throw new ArgumentException("Entity identities must be complete, distinct and nonzero.");
        using var output = new BoundedBuffer();
        using (var writer = new BinaryWriter(output, Utf8, true))
        {
        Text(writer, Schema);
        writer.Write(state.UsesDynamicInitiative); writer.Write(state.UsesPeriodicStatuses); writer.Write(state.UsesElementalAffinity);
        // Every optional value is a presence bool followed by the value only when it is present.
        OptionalId(writer, entities, state.ActiveUnitId); OptionalLong(writer, state.ActiveActivationId); OptionalLong(writer, state.CurrentActionTime); writer.Write(state.HasActiveUnitMoved); writer.Write(state.CanAct); writer.Write(state.IsCompleted);
        // Units are ordered by GUID text, not by their string ids.
        var units = state.Units.OrderBy(u => entities[u.Id].ToString("D"), StringComparer.Ordinal).ToArray();
        writer.Write(units.Length);
        foreach (var unit in units)
        {
            // The field order is fixed, and a reader must follow it exactly. Team and Facing are
            // written as ints.
            Id(writer, entities, unit.Id); writer.Write((int)unit.Team); writer.Write(unit.Coordinate.X); writer.Write(unit.Coordinate.Z); writer.Write((int)unit.Facing); writer.Write(unit.CurrentHP); writer.Write(unit.CurrentMP); writer.Write(unit.IsAlive);
            var s = unit.Stats; writer.Write(s.MaxHP); writer.Write(s.MaxMP); writer.Write(s.PhysicalAttack); writer.Write(s.MagicAttack); writer.Write(s.PhysicalDefense); writer.Write(s.MagicDefense); writer.Write(s.AGI); writer.Write(s.Movement);
            writer.Write(unit.AbilityIds.Count); foreach (var ability in unit.AbilityIds) Text(writer, ability);
            // Root, silence, sleep and healing suppression each write a presence bool, then their
            // fields only if present.
            var root = state.GetRootStatus(unit.Id); writer.Write(root is not null); if (root is not null) Status(writer, entities, root.Id, root.SourceUnitId, root.SourceAbilityId, root.TargetId, root.RemainingOwnActivations);
            var silence = state.GetSilenceStatus(unit.Id); writer.Write(silence is not null); if (silence is not null) Status(writer, entities, silence.Id, silence.SourceUnitId, silence.SourceAbilityId, silence.TargetId, silence.RemainingOwnActivations);
            var sleep = state.GetSleepStatus(unit.Id); writer.Write(sleep is not null); if (sleep is not null) Status(writer, entities, sleep.Id, sleep.SourceUnitId, sleep.SourceAbilityId, sleep.TargetId, sleep.RemainingOwnActivations);
            var suppression = state.GetHealingSuppressionDuration(unit.Id); writer.Write(suppression is not null); if (suppression is not null) { Id(writer, entities, suppression.AffectedUnitId); writer.Write(suppression.RemainingActivations); }
        }
        // Ordering is by target GUID, then by Kind. A target missing from the map makes the
        // indexer throw before Id gets to check it.
        var statuses = state.GetStatuses().OrderBy(s => entities[s.TargetId].ToString("D"), StringComparer.Ordinal).ThenBy(s => (int)s.Kind).ToArray();
        writer.Write(statuses.Length);
        foreach (var status in statuses)
        {
            Text(writer, status.Id); writer.Write((int)status.Kind); Id(writer, entities, status.TargetId); writer.Write(status.Stacks); writer.Write(status.RemainingOwnActivations); Id(writer, entities, status.LastAppliedBy); OptionalLong(writer, status.ExemptActivationId); WriteIds(writer, entities, status.SourceUnitIds);
        }
        var gauges = state.GetInitiativeGauges(); writer.Write(gauges.Count);
        // Gauges are written in the order GetInitiativeGauges returns them, with no extra sorting.
        foreach (var gauge in gauges) { Id(writer, entities, gauge.UnitId); writer.Write(gauge.ChargeNumerator); writer.Write(gauge.ChargeDenominator); writer.Write(gauge.Threshold); writer.Write(gauge.RawRateNumerator); writer.Write(gauge.EffectiveRateNumerator); writer.Write(gauge.RateDenominator); writer.Write(gauge.IsReady); OptionalLong(writer, gauge.ReadyAtTick); writer.Write(gauge.ModifierPercent); writer.Write(gauge.RemainingOwnActivations); }
        var turns = state.GetTurnOrder(); writer.Write(turns.Count);
        // Turn order keeps the sequence from GetTurnOrder, because that sequence is part of the
        // state.
        foreach (var turn in turns) { Id(writer, entities, turn.UnitId); writer.Write(turn.ActionDelay); writer.Write(turn.NextActionTime); }
        var last = state.LastActivationStatusResult; writer.Write(last is not null);
        if (last is not null)
        {
            Id(writer, entities, last.ActorId); writer.Write(last.EndedActivationId); writer.Write(last.Ticks.Count);
            // Ticks are written in their stored order. Each one mixes its kind, target GUID,
            // amounts and defeat flag.
            foreach (var t in last.Ticks) { writer.Write((int)t.Kind); Id(writer, entities, t.TargetId); writer.Write(t.Stacks); writer.Write(t.ActualDamage); writer.Write(t.ActualHealing); writer.Write(t.HealingBlocked); writer.Write(t.TargetRemainingHP); writer.Write(t.TargetDefeated); }
            Result(writer, entities, last.BattleResult);
        }
        // The flush happens inside the writer block so every buffered byte passes the size check
        // before ToArray.
        Result(writer, entities, state.Result); writer.Flush(); return output.ToArray();
        }
    }

    /// <summary>
    /// A null result is just a false flag. Otherwise it writes the winning team, then the surviving
    /// and defeated ids, each list sorted.
    /// </summary>
    private static void Result(BinaryWriter w, IReadOnlyDictionary<string, Guid> map, BattleResult? result)
    {
        w.Write(result is not null); if (result is null) return; w.Write((int)result.WinningTeam); WriteIds(w, map, result.SurvivingUnitIds); WriteIds(w, map, result.DefeatedUnitIds);
    }
    /// <summary>
    /// The status id and ability are length-prefixed text, while source and target are fixed-width
    /// GUIDs.
    /// </summary>
    private static void Status(BinaryWriter w, IReadOnlyDictionary<string, Guid> map, string id, string source, string ability, string target, int duration)
    {
        Text(w, id); Id(w, map, source); Text(w, ability); Id(w, map, target); w.Write(duration);
    }
    private static void WriteIds(BinaryWriter w, IReadOnlyDictionary<string, Guid> map, IReadOnlyList<string> ids)
    {
        // The count comes first, then the ids in ordinal order of their GUID text.
        w.Write(ids.Count); foreach (var id in ids.OrderBy(x => map[x].ToString("D"), StringComparer.Ordinal)) Id(w, map, id);
    }
    private static void OptionalLong(BinaryWriter w, long? value)
    {
        w.Write(value is not null); if (value is not null) w.Write(value.Value);
    }
    private static void OptionalId(BinaryWriter w, IReadOnlyDictionary<string, Guid> map, string? id)
    {
        w.Write(id is not null); if (id is not null) Id(w, map, id);
    }
    private static void Id(BinaryWriter w, IReadOnlyDictionary<string, Guid> map, string key)
    {
        // Writes exactly 36 bytes of GUID text with no length prefix, so a reader takes a fixed 36
        // bytes.
        if (!map.TryGetValue(key, out var value) || value == Guid.Empty) throw new ArgumentException("Unknown entity."); w.Write(Utf8.GetBytes(value.ToString("D")));
    }
    private static void Text(BinaryWriter w, string value)
    {
        // The 192 limit counts UTF-16 chars, not bytes. The byte count follows as a four-byte int
        // before the bytes themselves.
        if (string.IsNullOrEmpty(value) || value.Length > 192) throw new ArgumentException("Invalid snapshot identity."); var bytes = Utf8.GetBytes(value); w.Write(bytes.Length); w.Write(bytes);
    }
    /// <summary>
    /// No byte-order mark is emitted, and invalid text such as a lone surrogate throws instead of
    /// being replaced.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Utf8 = new(false, true);
}

/// <summary>
/// Holds one authored floor. NPCs, optional display names and the grid are fixed when it is
/// constructed.
/// </summary>
public sealed class AlphaWindFloor
{
    /// <summary>
    /// Matches Npcs by index, so name i belongs to Npcs[i].
    /// </summary>
    private readonly IReadOnlyList<string>? npcNames;

    public int Number { get; }
    public string Id { get; }
    public string Name { get; }
    public string Description { get; }
    public string Sha256 { get; }
    public int SuggestedLevel { get; }
    public int Gold { get; }
    public int UnitXp { get; }
    public CombatGrid Grid { get; }
    public IReadOnlyList<EncounterUnitSnapshot> PlayerSlots => AlphaKitProfileData.PlayerPlacements;
    public IReadOnlyList<EncounterUnitSnapshot> Npcs { get; }
    public string ElementId { get; }
    /// <summary>
    /// Maps any positive Number into 1 to 10. For example, 15 gives (14 % 10) + 1 = 5, and 20 gives
    /// 10.
    /// </summary>
    public int FloorNumber => (Number - 1) % 10 + 1;
    public AbilitySpec? SignatureAbility { get; }

    /// <summary>
    /// Finds the first NPC whose id matches, then returns the name at that same index. If there are
    /// no names or no match, it returns the fallback.
    /// </summary>
    public string NpcName(string actor, string fallback)
    {
        for (var i = 0; i < Npcs.Count; i++) if (Npcs[i].Id == actor) return npcNames is null ? fallback : npcNames[i];
        return fallback;
    }
    public bool IsMiniboss => FloorNumber == 5;
    public bool IsBoss => FloorNumber == 10;
    public int EnemyLevel => SuggestedLevel;
    internal AlphaWindFloor(int number, string name, string description, string sha, int level, int gold, int xp, IEnumerable<GridCell> cells, IEnumerable<EncounterUnitSnapshot> npcs, string element = "Wind", AbilitySpec? signature = null, IEnumerable<string>? names = null)
    {
        // The Id uses FloorNumber, not Number. Number 15 with element Wind gives
        // encounter.alpha.wind.floor-5.v1.
        Number = number; ElementId = element; SignatureAbility = signature; npcNames = names is null ? null : Array.AsReadOnly(names.ToArray()); Id = $"encounter.alpha.{element.ToLowerInvariant()}.floor-{FloorNumber}.v1"; Name = name; Description = description;
        Sha256 = sha; SuggestedLevel = level; Gold = gold; UnitXp = xp; Grid = new(12, 12, cells);
        Npcs = Array.AsReadOnly(npcs.ToArray());
        // Requires exactly five NPCs with distinct ordinal ids, and five names when names are
        // given. Every player slot and NPC must also start on a walkable cell.
        if ((npcNames is not null && npcNames.Count != 5) || Npcs.Count != 5 || Npcs.Select(n => n.Id).Distinct(StringComparer.Ordinal).Count() != 5 || PlayerSlots.Concat(Npcs).Any(n => !Grid.GetCell(n.StartingCoordinate).Walkable)) throw new ArgumentException("Invalid authored Wind deployment.");
    }
}
