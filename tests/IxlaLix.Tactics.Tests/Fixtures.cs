/*
 * Supplies the shared building blocks for the tests: boards, stats and units for combat, plus a
 * small but complete content set for a session (characters, kits, equipment, activities, rewards
 * and a summon banner). Fight plays a combat state to its end with a simple player rule and the
 * enemy policy. NewSession wires the content into an M3ApplicationSession, with optional
 * overrides. DataDir and Player support end-to-end tests: DataDir owns a throwaway data folder,
 * and Player runs the real player process over redirected standard streams.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using IxlaLix.Tactics.Characters.Composition;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.Session;
using IxlaLix.Tactics.Summon;
using Xunit;

namespace IxlaLix.Tactics.Tests;

/// <summary>Shared battle boards and the canonical M3/M6/M7 session content used across areas.</summary>
internal static class Fixtures
{
    public static GridCoordinate At(int x, int z) => new(x, z);

    public static CombatStats Stats(int hp, int mp, int atk, int matk, int def, int mdef, int agi, int mov) =>
        new(hp, mp, atk, matk, def, mdef, agi, mov);

    /// <summary>Flat walkable cost-1 grid; each override replaces the cell at its coordinate.</summary>
    public static CombatGrid Grid(int width, int depth, params GridCell[] overrides)
    {
        // Cells are added row by row, with z outer and x inner. A cell from overrides is used when
        // its coordinate matches, and the first match wins when two overrides share a coordinate.
        // An override outside the width and depth is never picked up.
        var cells = new List<GridCell>();
        for (int z = 0; z < depth; z++)
            for (int x = 0; x < width; x++)
                cells.Add(overrides.FirstOrDefault(c => c.Coordinate == At(x, z)) ?? new GridCell(At(x, z), 0, true, 1));
        return new CombatGrid(width, depth, cells);
    }

    /// <summary>
    /// Players face East and enemies face West, and BasicAttack is always added last to whatever
    /// abilities are passed.
    /// </summary>
    public static EncounterUnitSnapshot Unit(string id, CombatTeam team, int x, int z, CombatStats stats, params string[] abilities) =>
        new(id, team, At(x, z), team == CombatTeam.Player ? Facing.East : Facing.West, stats, abilities.Append("BasicAttack"));

    /// <summary>
    /// The canonical BasicAttack is always added, so even Catalog() with no arguments holds one
    /// ability.
    /// </summary>
    public static AbilityCatalog Catalog(params AbilitySpec[] extra) => new(extra.Append(AbilitySpec.CreateBasicAttack()));

    public static CombatState Battle(CombatGrid grid, bool dynamic, AbilitySpec[] abilities, params EncounterUnitSnapshot[] units)
    {
        var snapshot = new EncounterSnapshot(grid, units, Catalog(abilities));
        // With dynamic set, the state uses DynamicInitiativeOptions.QaV1; otherwise it uses the
        // constructor's default turn order.
        return dynamic ? new CombatState(snapshot, DynamicInitiativeOptions.QaV1) : new CombatState(snapshot);
    }

    /// <summary>Players BasicAttack an adjacent enemy (else wait); enemies play by the game's own policy.</summary>
    public static BattleResult Fight(CombatState state, int maxActivations = 200)
    {
        // Each pass handles one activation, and maxActivations caps the loop so a battle that
        // never ends still returns. If the cap is reached first, whatever Result holds at that
        // point is returned.
        for (int step = 0; step < maxActivations && !state.IsCompleted; step++)
        {
            CombatUnit actor = state.GetUnit(state.ActiveUnitId);
            // Enemy turns are left entirely to EnemyResponsePolicy, and its outcome is ignored.
            if (actor.Team == CombatTeam.Enemy) { EnemyResponsePolicy.TryResolve(state, out _); continue; }
            // The target is the first living enemy in unit order that the actor can BasicAttack
            // from where it stands, so players never move.
            CombatUnit target = state.Units.FirstOrDefault(u => u.IsAlive && u.Team == CombatTeam.Enemy && state.CanBasicAttack(actor.Id, u.Id));
            if (target != null) state.BasicAttack(actor.Id, target.Id);
            // The attack may itself complete the battle or pass the turn, so EndTurn is called
            // only when the actor is still active.
            if (!state.IsCompleted && state.ActiveUnitId == actor.Id) state.EndTurn(actor.Id);
        }
        return state.Result;
    }

    // ---- Session content shaped like the canonical M3/M6/M7 content ----

    public const string CasterId = "character.m3.caster-support";
    public const string MeleeId = "character.m3.player-melee";
    public const string HealerId = "character.m7.light-healer";
    public const string WindId = "character.m7.wind-warrior";
    public const string ProfileId = "profile.test";
    public static readonly OwnedUnitId A = new("owned.a");
    public static readonly OwnedUnitId B = new("owned.b");

    public static readonly AbilitySpec Heal = new("Heal", 3, 0, 3, AbilityTargetRelation.AllyIncludingSelf, 1, new EffectSpec(AbilityEffectKind.Heal, 2), 0);
    public static readonly AbilitySpec MagicBolt = new("MagicBolt", 3, 1, 3, AbilityTargetRelation.Enemy, 1, new EffectSpec(AbilityEffectKind.MagicDamage, 2), 10, requiresCasting: true);

    /// <summary>
    /// The growth curve runs from the level-one row to a second row that adds 49 to MaxHP and
    /// PhysicalAttack and keeps every other stat the same, so levelling raises only those two
    /// stats.
    /// </summary>
    static CharacterDefinition Character(string id, string name, CharacterFamily family, CharacterElement element, NativeRarity rarity, string kit, CombatStats one) =>
        new(new CharacterDefinitionId(id), name, family, element, rarity,
            new CombatStatGrowth(one, Stats(one.MaxHP + 49, one.MaxMP, one.PhysicalAttack + 49, one.MagicAttack, one.PhysicalDefense, one.MagicDefense, one.AGI, one.Movement)), kit);

    /// <summary>
    /// The caster and the healer share the caster-support kit, and the melee and wind characters
    /// share the melee kit. Kits must therefore hold an entry for both kit ids.
    /// </summary>
    public static readonly CharacterDefinition[] Definitions =
    {
        Character(CasterId, "Caster Support", CharacterFamily.Healer, CharacterElement.Fire, NativeRarity.ThreeStar, "unit.m2.caster-support", Stats(14, 9, 3, 6, 1, 2, 12, 4)),
        Character(MeleeId, "Player Melee", CharacterFamily.Warrior, CharacterElement.Water, NativeRarity.ThreeStar, "unit.m2.player-melee", Stats(18, 0, 6, 0, 2, 1, 10, 4)),
        Character(HealerId, "Lysara", CharacterFamily.Healer, CharacterElement.Light, NativeRarity.FourStar, "unit.m2.caster-support", Stats(16, 10, 3, 7, 1, 2, 12, 4)),
        Character(WindId, "Aerin", CharacterFamily.Warrior, CharacterElement.Wind, NativeRarity.ThreeStar, "unit.m2.player-melee", Stats(17, 0, 6, 0, 1, 2, 11, 4)),
    };

    /// <summary>
    /// Every kit starts with the canonical BasicAttack, which CombatKitBinding requires.
    /// </summary>
    public static readonly CombatKitBinding[] Kits =
    {
        new("unit.m2.caster-support", new[] { AbilitySpec.CreateBasicAttack(), Heal, MagicBolt }),
        new("unit.m2.player-melee", new[] { AbilitySpec.CreateBasicAttack() }),
    };

    /// <summary>Two Player slots and one weak enemy standing next to p1.</summary>
    public static readonly EncounterSnapshot Template = new(Grid(6, 3), new[]
    {
        Unit("p1", CombatTeam.Player, 0, 0, Stats(10, 0, 1, 0, 0, 0, 10, 3)),
        Unit("p2", CombatTeam.Player, 0, 2, Stats(10, 0, 1, 0, 0, 0, 10, 3)),
        Unit("e1", CombatTeam.Enemy, 1, 0, Stats(5, 0, 3, 0, 0, 0, 5, 3)),
    }, Catalog());

    /// <summary>
    /// Each template unit id gets a display name; the entries cover exactly p1, p2 and e1.
    /// </summary>
    public static readonly M3BattlePresentationIdentity[] Identities =
        { new("p1", "Slot 1"), new("p2", "Slot 2"), new("e1", "Slime") };

    /// <summary>
    /// Owned units start at ascension A0 with the standard level progression, and only their
    /// experience varies.
    /// </summary>
    public static OwnedUnit Owned(OwnedUnitId id, string definition, long xp = 0) =>
        new(id, new CharacterDefinitionId(definition), xp, AscensionRank.A0, M3InitialLevelProgression.Create());

    /// <summary>
    /// The base roster always holds A as the caster and B as the melee unit, and NewSession selects
    /// exactly these two.
    /// </summary>
    public static OwnedRoster Roster(params OwnedUnit[] extra) =>
        new(new[] { Owned(A, CasterId), Owned(B, MeleeId) }.Concat(extra));

    // Equipment: a two-piece set (sword + helm) and a set-less ring.
    public static readonly EquipmentSetId DuoSet = new("set.duo");
    public static readonly EquipmentAffixDefinition AgiAffix = new(new EquipmentAffixDefinitionId("affix.agi"), "Swift", EquipmentStat.AGI, 1, 3);
    public static readonly EquipmentAffixDefinition HpAffix = new(new EquipmentAffixDefinitionId("affix.hp"), "Sturdy", EquipmentStat.MaxHP, 5, 9);
    public static EquipmentDefinition Gear(string id, EquipmentSlot slot, EquipmentStat stat, int value, EquipmentSetId? set, int rolls = 0, params EquipmentAffixDefinition[] legal) =>
        new(new EquipmentDefinitionId(id), id, slot, EquipmentRarity.Rare, new EquipmentStatModifier(stat, value), set, rolls, legal.Select(a => a.Id));
    /// <summary>
    /// Only the sword allows an affix roll, and only AgiAffix or HpAffix. The sword and helm both
    /// belong to DuoSet, while the ring has no set.
    /// </summary>
    public static readonly EquipmentCatalog Gears = new(new[]
    {
        Gear("eq.sword", EquipmentSlot.Weapon, EquipmentStat.PhysicalAttack, 4, DuoSet, 1, AgiAffix, HpAffix),
        Gear("eq.helm", EquipmentSlot.Head, EquipmentStat.MaxHP, 6, DuoSet),
        Gear("eq.ring", EquipmentSlot.Accessory, EquipmentStat.MagicAttack, 2, null),
    });
    /// <summary>
    /// Equipping both DuoSet pieces adds 3 PhysicalDefense.
    /// </summary>
    public static readonly EquipmentSetCatalog SetCatalog = new(new[]
    {
        new EquipmentSetDefinition(DuoSet, "Duo", new[] { new EquipmentSetBonus(EquipmentSetThreshold.TwoPieces, new[] { new EquipmentStatModifier(EquipmentStat.PhysicalDefense, 3) }) }),
    });
    public static OwnedEquipment Item(string id, string definition, params EquipmentStatModifier[] affixes) =>
        new(new OwnedEquipmentId(id), new EquipmentDefinitionId(definition), affixes);
    /// <summary>
    /// The inventory holds the given items with no loadouts, so nothing starts out equipped.
    /// </summary>
    public static OwnedEquipmentState Equipment(params OwnedEquipment[] items) =>
        new(new EquipmentInventory(items), Array.Empty<EquipmentLoadout>());

    // M6: act.1 unlocks act.2; the first clear of act.1 grants a fixed sword.
    public static readonly ActivityId Act1 = new("act.1");
    public static readonly ActivityId Act2 = new("act.2");
    /// <summary>
    /// Act2 lists Act1 as its prerequisite, so Act2 stays locked until Act1 is cleared.
    /// </summary>
    public static readonly ActivityCatalog Activities = new(new[]
    {
        new ActivityDefinition(Act1, 1, "enc.1", "rew.1", Array.Empty<ActivityId>()),
        new ActivityDefinition(Act2, 2, "enc.2", "rew.2", new[] { Act1 }),
    });
    /// <summary>
    /// The first reward grants a fixed sword carrying AgiAffix at value 2, stored under the owned
    /// id eq.reward.1.
    /// </summary>
    public static readonly M6RewardCatalog Rewards = new(new[]
    {
        new M6RewardDefinition("rew.1", 450, 75, new M6FixedEquipmentReward(new EquipmentDefinitionId("eq.sword"), AgiAffix.Id, 2, new OwnedEquipmentId("eq.reward.1"))),
        new M6RewardDefinition("rew.2", 100, 10),
    });

    /// <summary>
    /// Weights are 30 each for the caster, melee and wind characters plus healerWeight, so the
    /// default healer chance is 10 out of 100.
    /// </summary>
    public static SummonBannerDefinition Banner(int healerWeight = 10) => new(M7SummonPolicy.BannerId, M7SummonPolicy.BannerRevision, M7SummonPolicy.BannerTitle, new[]
    {
        new SummonBannerEntry(new CharacterDefinitionId(CasterId), 30), new SummonBannerEntry(new CharacterDefinitionId(MeleeId), 30),
        new SummonBannerEntry(new CharacterDefinitionId(HealerId), healerWeight), new SummonBannerEntry(new CharacterDefinitionId(WindId), 30),
    });

    /// <summary>Summon state right after nine draws without the four-star (the last one a caster duplicate).</summary>
    public static M7SummonState PityNine() =>
        new(false, true, "0000000000000003", M7SummonPolicy.AlgorithmId, 9, new[] { new M7BannerPity(M7SummonPolicy.BannerId, 1, 9) },
            new[] { new M7ResonanceBalance(new CharacterDefinitionId(CasterId), 10) },
            new SummonReceipt("m7.summon.9", 9, M7SummonPolicy.BannerId, 1, M7SummonPolicy.AlgorithmId, new CharacterDefinitionId(CasterId), 100,
                8, 9, SummonOutcomeKind.ResonanceConversion, default, 10, 10, "", ""));

    /// <summary>
    /// Any argument left null falls back to the default roster, an empty equipment state or an
    /// empty summon state. Authority is passed through unchanged, and M6 progress always starts
    /// empty.
    /// </summary>
    public static M3ApplicationSession NewSession(OwnedRoster roster = null, OwnedEquipmentState equipment = null,
        M7SummonState m7 = null, SessionMutationAuthority authority = null) =>
        new(roster ?? Roster(), new[] { A, B }, Definitions, Kits, M3InitialAscensionModifiers.Create(), Template, Identities,
            Gears, equipment ?? Equipment(), SetCatalog, M6PersistentState.Empty, m7 ?? M7SummonState.Empty, authority);
}

/// <summary>A temporary folder for the player's --data, removed afterwards.</summary>
internal sealed class DataDir : IDisposable
{
    /// <summary>
    /// A fresh GUID in the folder name gives each instance its own folder, so parallel tests do not
    /// share data.
    /// </summary>
    public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ixlalix-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The delete is recursive and skipped when the folder was never created.
    /// </summary>
    public void Dispose() { if (Directory.Exists(Path)) Directory.Delete(Path, true); }
}

/// <summary>The player as a person runs it (`dotnet UnityPlayer.dll --data DIR [flags]`), fed a few commands
/// at a time: each batch returns what it printed once the player has run it.</summary>
internal sealed class Player : IDisposable
{
    readonly Process process;
    /// <summary>
    /// Receives standard error on a background event, so every access happens under a lock.
    /// </summary>
    readonly StringBuilder errors = new();
    /// <summary>
    /// Counts batches so that each call to Do uses a new marker command.
    /// </summary>
    int batches;

    public Player(string data, params string[] flags)
    {
        // Uses the host named in DOTNET_HOST_PATH, or plain dotnet from PATH when that variable is
        // unset.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        // ArgumentList passes each argument as is, so a data path with spaces needs no quoting.
        foreach (string argument in new[] { typeof(UnityPlayer.Program).Assembly.Location, "--data", data }.Concat(flags))
            start.ArgumentList.Add(argument);
        process = Process.Start(start);
        process.ErrorDataReceived += (_, e) => { lock (errors) errors.AppendLine(e.Data); };
        // Standard error is read asynchronously so a full error pipe cannot block the player while
        // the test waits on standard output.
        process.BeginErrorReadLine();
    }

    public string Do(params string[] commands)
    {
        // The marker is a harmless command that runs after the batch. Its echoed prompt line, "> "
        // followed by the marker, shows that every earlier command has printed its output.
        string mark = "tree __batch" + ++batches;
        foreach (string command in commands.Append(mark)) process.StandardInput.WriteLine(command);
        process.StandardInput.Flush();
        var text = new StringBuilder();
        while (true)
        {
            var line = process.StandardOutput.ReadLineAsync();
            // Each line read must arrive within 120 seconds, or the test fails instead of hanging.
            Assert.True(line.Wait(120000), "the player stopped answering");
            // The batch also ends if output closes, so a player that exits early returns what it
            // printed. The marker line itself is left out of the result.
            if (line.Result == null || line.Result == "> " + mark) return text.ToString();
            text.AppendLine(line.Result);
        }
    }

    /// <summary>Quits and returns the rest of the output with everything the game logged.</summary>
    public string Quit()
    {
        process.StandardInput.WriteLine("quit");
        // Closing input after quit sends end of input, so ReadToEnd can finish once the player
        // exits.
        process.StandardInput.Close();
        string rest = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(120000), "the player did not quit");
        lock (errors) return rest + errors;
    }

    public void Dispose()
    {
        // Kills a player that is still running, for example after a failed assertion, before
        // releasing the process.
        if (!process.HasExited) { process.Kill(); process.WaitForExit(); }
        process.Dispose();
    }
}
