/*
 * Drives the game end to end through a scripted player and checks the text it prints back. Each
 * test sends command strings such as "click X", "tap x y", "wait n" and "tree Name" through
 * Player.Do. It then searches the returned output for labels, feedback lines and roster readouts.
 * Two Player instances opened on one DataDir show what survives a restart through the save. One
 * test runs UnityPlayer.Program.Run on its own thread, fed by a Script reader that can also run
 * test code between commands.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.Home.Presentation;
using IxlaLix.Tactics.Session;
using Xunit;
using Object = UnityEngine.Object;

namespace IxlaLix.Tactics.Tests;

/// <summary>
/// Battle activities, battle runs, stage teams, the training arenas and the QA battles as a new user
/// plays them in the player (stubs/UnityPlayer), each with a harmless mistake the game checks for.
/// </summary>
public class ActivityTests
{
    /// <summary>The tutorial won (as in PlayerTests), all but the finishing hit.</summary>
    static readonly string[] Tutorial =
    {
        "click TUTORIAL", "click ENTER BATTLE", "click CONFIRM / ENTER", "wait 3",
        "click MOVE", "tap 351 412", "click Confirm Command", "wait 1",
        "click END TURN", "click Facing East", "click Confirm Facing", "wait 3",
        "click MOVE", "tap 448 412", "click Confirm Command", "wait 1",
        "click ATTACK", "tap 399 432", "click Confirm Command", "wait 3",
        "click SKILLS", "click Skill MagicBolt", "tap 399 432", "click Confirm Command", "wait 3",
        "click ATTACK", "tap 399 432",
    };

    /// <summary>
    /// Kept apart from Tutorial so that a test can stop one command before the winning hit, change
    /// the save location, and only then let the run settle.
    /// </summary>
    static readonly string[] FinishingHit = { "click Confirm Command", "wait 3", "tree Battle Result" };

    /// <summary>Dungeon I won at level 2: Magic Bolt on the Archer twice, then Knight focus (the enemy policy is
    /// deterministic).</summary>
    static readonly string[] DungeonOne =
    {
        "wait 3", "click MOVE", "tap 399 449", "click Confirm Command", "wait 1",
        "click SKILLS", "click Skill MagicBolt", "tap 497 581", "click Confirm Command", "wait 6",
        "click MOVE", "tap 302 449", "click Confirm Command", "wait 1", "click END TURN", "click Confirm Facing", "wait 6",
        "click MOVE", "tap 497 449", "click Confirm Command", "wait 1",
        "click SKILLS", "click Skill MagicBolt", "tap 497 581", "click Confirm Command", "wait 6",
        "click ATTACK", "tap 351 469", "click Confirm Command", "wait 6",
        "click MOVE", "tap 399 300", "click Confirm Command", "wait 1",
        "click SKILLS", "click Skill MagicBolt", "tap 351 469", "click Confirm Command", "wait 6",
        "click ATTACK", "tap 351 469", "click Confirm Command", "wait 6",
        "click MOVE", "tap 594 300", "click Confirm Command", "wait 1", "click END TURN", "click Confirm Facing", "wait 6",
        "click MOVE", "tap 302 374", "click Confirm Command", "wait 1",
        "click ATTACK", "tap 351 469", "click Confirm Command", "wait 6", "tree Battle Result",
    };

    /// <summary>Ends every own turn until the enemies win, then shows the result.</summary>
    static string[] Yield(int turns) =>
        Enumerable.Repeat(new[] { "click END TURN", "click Confirm Facing", "wait 3" }, turns).SelectMany(c => c)
            .Append("tree Battle Result").ToArray();

    [Fact]
    public void ActivitiesLaunchRunsThatSettleWinAndLossThenAQuitMidBattleIsCancelledAtTheNextStart()
    {
        // Disposed only at the end of the method, so both player blocks below read and write the
        // same save files.
        using var data = new DataDir();
        using (var player = new Player(data.Path))
        {
            // On a fresh save Dungeon II is refused with feedback, and nothing is launched.
            Assert.Contains("DUNGEON II IS LOCKED • COMPLETE THE PREVIOUS ACTIVITY FIRST",
                player.Do("click BATTLE", "click DUNGEON II", "tree Activity Select Feedback"));

            string tutorial = player.Do(Tutorial.Concat(FinishingHit).ToArray());
            Assert.Contains("SAVED REWARDS • Gold +50", tutorial);
            Assert.Contains("UNLOCKED • Dungeon I", tutorial);

            // Printing the Team Preparation Context before confirming lets the assertion check
            // which activity NEXT ACTIVITY opened.
            string one = player.Do(new[] { "click NEXT ACTIVITY", "wait 2", "tree Team Preparation Context", "click CONFIRM / ENTER" }
                .Concat(DungeonOne).ToArray());
            Assert.Contains("Team Preparation Context \"Dungeon I / Greybox Dungeon I", one);
            Assert.Contains("Label \"VICTORY\"", one);
            Assert.Contains("SAVED REWARDS • Gold +100 / FIRST CLEAR / Caster Support • XP +200", one);
            Assert.Contains("UNLOCKED • Dungeon II", one);

            // Yield(25) ends 25 own turns in a row without acting, which must be enough for the
            // enemies to win; a loss still settles, with Gold +0.
            string two = player.Do(new[] { "click NEXT ACTIVITY", "wait 2", "tree Team Preparation Context", "click CONFIRM / ENTER", "wait 3" }
                .Concat(Yield(25)).ToArray());
            Assert.Contains("Team Preparation Context \"Dungeon II / Greybox Dungeon II", two);
            Assert.Contains("Label \"DEFEAT\"", two);
            Assert.Contains("SAVED REWARDS • Gold +0 / DEFEAT", two);

            // Replay issues a new run; quitting in the middle of it leaves that run pending in the save.
            string replay = player.Do("click REPLAY BATTLE", "wait 3", "tree Roster");
            // Full HP on both sides shows that the replay starts a new battle rather than
            // continuing the lost one.
            Assert.Contains("Lancer [ENEMY] / HP 19/19", replay);
            Assert.Contains("Caster Support [ALLY] / HP 15/15", replay);
            // Quitting here leaves the replay unsettled; the second player below must deal with
            // it.
            Assert.DoesNotContain("[Exception]", player.Quit());
        }
        using (var player = new Player(data.Path))
        {
            // Gold 150 is 50 from the tutorial plus 100 from Dungeon I, so the cancelled replay
            // and the defeat added nothing. Two activities show COMPLETE • REPLAY, and Dungeon II
            // stays AVAILABLE because it was never won.
            string home = player.Do("tree Resource Placeholders", "click PROFILE", "tree Details", "click BACK TO HOME",
                "click BATTLE", "tree M6 Activity Select");
            Assert.Contains("INTERRUPTED BATTLE RUN CANCELLED AND SAVED", home);
            Assert.Contains("GOLD 150", home);
            Assert.Equal(2, Regex.Matches(home, "State \"COMPLETE • REPLAY\"").Count);
            Assert.Contains("State \"AVAILABLE\"", home);
            // After the cancellation Dungeon II can be entered again and starts at full HP.
            Assert.Contains("Lancer [ENEMY] / HP 19/19",
                player.Do("click DUNGEON II", "click ENTER BATTLE", "click CONFIRM / ENTER", "wait 3", "tree Roster"));
            Assert.DoesNotContain("[Exception]", player.Quit());
        }
    }

    /// <summary>
    /// A run whose settlement cannot be written stays on the result screen, offers RETRY SAVE, and
    /// pays its reward once the write succeeds.
    /// </summary>
    [Fact]
    public void SettlementWhoseSaveFailsIsRetriedFromTheResult()
    {
        using var data = new DataDir();
        using var player = new Player(data.Path);
        // A fresh player starts at home, so BATTLE is prepended; the run stops just before the
        // finishing hit.
        player.Do(Tutorial.Prepend("click BATTLE").ToArray());
        // The save slot refuses the write: something already stands where the save candidate goes.
        string candidate = Path.Combine(data.Path, "IxlaLixTactics", "QAProfiles", "alpha-quality", "profile-v1.candidate.json");
        // A directory sitting at the candidate file's path makes the save write fail until it is
        // removed.
        Directory.CreateDirectory(candidate);

        // The failure line is counted twice: once in the result tree printed by FinishingHit and
        // once in the tree after the first retry. NEXT ACTIVITY stays hidden while nothing is
        // saved.
        string failed = player.Do(FinishingHit.Concat(new[] { "click RETRY SAVE", "tree Battle Result" }).ToArray());
        Assert.Contains("Label \"VICTORY\"", failed);
        Assert.Equal(2, Regex.Matches(failed, "TERMINAL RECEIPT SAVE FAILED").Count);
        Assert.DoesNotContain("NEXT ACTIVITY", failed);

        // With the path free again, one retry saves; home showing GOLD 50 rather than more shows
        // the failed attempts credited nothing.
        Directory.Delete(candidate);
        string saved = player.Do("click RETRY SAVE", "tree Battle Result");
        Assert.Contains("SAVED REWARDS • Gold +50", saved);
        Assert.Contains("NEXT ACTIVITY", saved);
        Assert.Contains("GOLD 50", player.Do("click RETURN HOME", "wait 2", "tree Resource Placeholders"));
    }

    /// <summary>
    /// A team chosen on the preparation screen is used in battle and is stored per stage; a
    /// training defeat pays nothing.
    /// </summary>
    [Fact]
    public void StageTeamIsPreviewedConfirmedLaunchedInTrainingAndKeptPerStage()
    {
        using var data = new DataDir();
        using (var player = new Player(data.Path))
        {
            // Until an arena is picked, the selection screen asks for one and keeps Launch
            // disabled.
            string none = player.Do("click BATTLE", "click ELEMENTAL", "click ENTER TRAINING", "tree Alpha Training Arena Selection");
            Assert.Contains("Alpha Arena Feedback \"Choose a training environment.", none);
            Assert.Contains("Launch Alpha Arena [button, disabled]", none);

            // Choosing Caster Support puts it in slot 1 and moves Player Melee to slot 2.
            string preview = player.Do("click Alpha Arena water", "click ENTER TRAINING", "tree Team Preparation Context",
                "click Stage Choose owned.m3.caster-support", "tree Team Slot 1", "tree Team Slot 2");
            Assert.Contains("\"WATER — JARDINS DAS MARÉS / OBJECTIVE / DEFEAT ALL ENEMIES", preview);
            Assert.Matches("Team Slot 1\\s+Team Portrait\\s+Team Element\\s+Team Slot Readout \"Caster Support / LV 1", preview);
            Assert.Matches("Team Slot 2\\s+Team Portrait\\s+Team Element\\s+Team Slot Readout \"Player Melee / LV 1", preview);

            // The roster lists Caster Support first, matching the slot order confirmed above.
            string battle = player.Do("click CONFIRM / ENTER", "wait 3", "tree Greybox_RuntimeViews", "tree Roster");
            Assert.Contains("Elemental Water Environment", battle);
            Assert.Matches("Caster Support \\[ALLY\\] / HP 14/14 .*Player Melee \\[ALLY\\]", battle);

            // Training settles without a SAVED REWARDS line, and home gold stays 0.
            string result = player.Do(Yield(25).Concat(new[] { "click RETURN HOME", "wait 2", "tree Resource Placeholders" }).ToArray());
            Assert.Contains("Label \"DEFEAT\"", result);
            Assert.DoesNotContain("SAVED REWARDS", result);
            Assert.Contains("GOLD 0", result);
            Assert.DoesNotContain("[Exception]", player.Quit());
        }
        // After a restart the water arena still opens with Caster Support in slot 1, while the
        // tutorial keeps Player Melee there, so a team change on one stage does not spread to
        // another.
        using (var player = new Player(data.Path))
        {
            string water = player.Do("click BATTLE", "click ELEMENTAL", "click Alpha Arena water", "click ENTER TRAINING", "tree Team Slot 1");
            Assert.Contains("Team Slot Readout \"Caster Support", water);
            string tutorial = player.Do("click BACK / SELECTION", "click BACK / ACTIVITIES", "click TUTORIAL", "click ENTER BATTLE", "tree Team Slot 1");
            Assert.Contains("Team Slot Readout \"Player Melee", tutorial);
        }
    }

    /// <summary>In the test's process: the player's loop runs on its own thread and, between commands, the test
    /// asks the Home presenter and the application root to open other arena keys.</summary>
    [Fact]
    public void ArenaSelectionOpensAnElementArenaAndRefusesAnyOtherKey()
    {
        using var data = new DataDir();
        // Holds objects rather than strings so that an Action can sit between commands; Script
        // runs it on the player's thread when it is reached.
        var commands = new List<object> { "click BATTLE", "click ALPHA ARENAS",
            "click Alpha Arena dark", "click ENTER TRAINING", "tree Team Preparation Context", "click BACK / SELECTION" };
        // These start true, so each false below proves that the call ran and refused; if the
        // action never ran, the assertions fail.
        bool openedIce = true, openedCapital = true, launchedIce = true;
        string error = null;
        commands.Add((Action)(() =>
        {
            // Runs after BACK / SELECTION, so the presenter is found on the selection screen.
            var presenter = Object.FindFirstObjectByType<ActivitySelectPresenter>();
            openedIce = presenter.OpenStagePreparation(new StageTeamKey(StageTeamSourceKind.TrainingArena, "ice"));
            // Lowercase "fire" is a real arena elsewhere in these tests; the capitalised key must
            // still be refused.
            openedCapital = presenter.OpenStagePreparation(new StageTeamKey(StageTeamSourceKind.TrainingArena, "Fire"));
            launchedIce = Object.FindFirstObjectByType<ApplicationRoot>().TryPrepareAlphaArenaLaunch("ice", out error);
        }));
        // "quit" ends the player's loop, and with it the thread that the test joins.
        commands.AddRange(new[] { "tree Battle Team Preparation", "quit" });

        var output = new StringWriter();
        // The output goes to a StringWriter so the whole session can be searched once the thread
        // ends.
        var thread = new Thread(() => UnityPlayer.Program.Run(new[] { "--data", data.Path }, new Script(commands), output));
        thread.Start();
        // The join waits at most 120000 ms, so a player that never quits fails the test instead of
        // hanging it.
        Assert.True(thread.Join(120000), "the player did not quit");

        string text = output.ToString();
        Assert.Contains("Team Preparation Context \"DARK — VALE DO CREPÚSCULO / OBJECTIVE", text);
        Assert.False(openedIce);
        Assert.False(openedCapital);
        Assert.False(launchedIce);
        Assert.Equal("Choose one of the five Alpha training arenas.", error);
        const string last = "> tree Battle Team Preparation";
        // Only the text after the last tree command is checked: the refused opens must leave no
        // preparation screen behind, while the dark arena's screen earlier is allowed.
        Assert.DoesNotContain("Team Preparation Context", text.Substring(text.LastIndexOf(last, StringComparison.Ordinal) + last.Length));
    }

    /// <summary>
    /// QA 5v5 battles can use character definitions offline or five owned units; a fresh save owns
    /// too few units for the owned mode.
    /// </summary>
    [Fact]
    public void QaFiveVersusFiveBattlesRunOnDefinitionsAndOnFiveOwnedUnits()
    {
        using var data = new DataDir();
        using var player = new Player(data.Path);
        Assert.Contains("At least five currently owned units are required.",
            player.Do("click BATTLE", "click OWNED 5v5 / QA ONLY", "tree Activity Select Feedback"));

        // The archer definition is refused because slot 2 already holds it; the guardian is then
        // picked and fights as an ally.
        string pilot = player.Do("click QA 5v5 PILOT / OFFLINE", "click QA Definition character.alpha.archer.fire", "tree QA Team Feedback",
            "click QA Definition character.legendary.guardian.fire", "click CONFIRM / ENTER OFFLINE QA", "wait 3", "tree Roster");
        Assert.Contains("ALREADY SELECTED IN SLOT 2 / Choose a different definition.", pilot);
        Assert.Contains("Guardian — Fire [ALLY] / HP 20/20", pilot);
        // Sixty idle turns end in defeat, and the result lists the enemies still standing.
        Assert.Contains("SURVIVING / Knight, Archer, Mage, Priest, Wolf", player.Do(Yield(60)));

        // Five owned units through the Codex's alpha roster unlock, then the owned team on the Fire encounter.
        string owned = player.Do("click RETURN HOME", "wait 2", "click CODEX", "click UNLOCK 60 ALPHA UNITS", "click CONFIRM LOCAL TEST UNLOCK",
            "wait 1", "click BACK HOME", "click BATTLE", "click OWNED 5v5 / QA ONLY", "click FIRE / QA",
            "click Owned QA Choose owned.m3.player-melee", "click CONFIRM / QA BATTLE", "wait 3", "tree Greybox_RuntimeViews", "tree Roster");
        // The local Codex unlock gives enough owned units; the Fire encounter then uses the team
        // with Player Melee chosen.
        Assert.Contains("Elemental Fire Environment", owned);
        Assert.Contains("Player Melee [ALLY] / HP 18/18", owned);
        string result = player.Do(Yield(60).Concat(new[] { "click RETURN HOME", "wait 2", "tree Resource Placeholders" }).ToArray());
        // A QA defeat lists the fallen allies and leaves home gold at 0.
        Assert.Contains("DEFEATED / Player Melee,", result);
        Assert.Contains("GOLD 0", result);
        Assert.DoesNotContain("[Exception]", player.Quit());
    }

    /// <summary>
    /// Each --dalverex- flag makes the Fire training arena a QA pilot whose listed skill must show
    /// its status on the Mage; two such flags together are refused.
    /// </summary>
    [Fact]
    public void DiagnosticFlagsChooseTheirQaTrainingBattle()
    {
        // Each entry holds the flag suffix, the skill id used in battle, and the status text
        // expected in the battle canvas.
        var pilots = new (string Flag, string Skill, string Effect)[]
        {
            ("cd02b", "qa.cd02b.slow-strike", "Slow -25% on Mage"), ("cd03e", "qa.cd03e.root-strike", "Mage ROOTED: 2 own activations"),
            ("cd03f", "qa.cd03a.burn-strike", "Burn x1 on Mage"), ("cd03g2", "qa.cd03g2.silence-strike", "SILENCED: Mage"),
            ("cd03g4", "qa.cd03g4.sleep-strike", "SLEEPING: Mage"),
        };
        // Each flag gets its own save and player, so no state carries from one pilot to the next.
        foreach (var pilot in pilots)
        {
            using var data = new DataDir();
            using var player = new Player(data.Path, "--dalverex-" + pilot.Flag);
            string battle = player.Do("click BATTLE", "click ELEMENTAL", "click Alpha Arena fire", "click ENTER TRAINING", "click CONFIRM / ENTER",
                "wait 4", "click SKILLS", "click Skill " + pilot.Skill, "tap 320 461", "click Confirm Command", "wait 2", "tree Battle Canvas");
            Assert.Contains(pilot.Effect, battle);
        }

        using var both = new DataDir();
        // Both flags on one player must fail the launch; the refusal text is looked for in what
        // Quit returns.
        using var conflicting = new Player(both.Path, "--dalverex-cd03e", "--dalverex-cd03g4");
        conflicting.Do("click BATTLE", "click ELEMENTAL", "click Alpha Arena fire", "click ENTER TRAINING", "click CONFIRM / ENTER", "wait 2");
        Assert.Contains("Conflicting QA pilot flags. Select exactly one isolated Training pilot.", conflicting.Quit());
    }

    /// <summary>Commands for the player's loop, read one a line; an action runs on the player's thread when reached.</summary>
    sealed class Script : TextReader
    {
        /// <summary>
        /// Commands and actions come out in the order they were added; each one is consumed once.
        /// </summary>
        readonly Queue<object> items;
        public Script(IEnumerable<object> items) => this.items = new Queue<object>(items);

        /// <summary>
        /// Actions run inline and the loop keeps going, so the caller only ever receives strings.
        /// An action therefore runs just before the next command is handed over.
        /// </summary>
        public override string ReadLine()
        {
            while (items.Count > 0)
            {
                object item = items.Dequeue();
                if (item is Action action) action();
                else return (string)item;
            }
            // Returning null tells the reader that input has ended, once the queue is empty.
            return null;
        }
    }
}
