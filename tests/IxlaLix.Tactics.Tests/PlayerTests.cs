using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using IxlaLix.Tactics.Combat.Presentation;
using UnityEngine;
using Xunit;

namespace IxlaLix.Tactics.Tests;

/// <summary>
/// The game as a new user starts it, through the player (stubs/UnityPlayer) run headless in its
/// own process with typed commands: Boot → Home → Battle, a battle played to its result with clicks and
/// board taps, Restart and Return Home, and a second start that loads the save written under --data.
/// </summary>
public class PlayerTests
{
    /// <summary>The tutorial (7x7, Player Melee and Caster Support against one Wolf), tapped at the screen
    /// points `tree` shows: an out-of-range move, a move, end turn facing East, the Wolf's answer, a move and an
    /// attack, Magic Bolt, and the finishing attack.</summary>
    static readonly string[] Battle =
    {
        "wait 3",
        "click MOVE", "tap 691 374", "tree Action Footer",
        "tap 351 412", "click Confirm Command", "wait 1",
        "click END TURN", "click Facing East", "tree Action Footer", "click Confirm Facing", "wait 3", "tree Action Footer",
        "click MOVE", "tap 448 412", "click Confirm Command", "wait 1",
        "click ATTACK", "tap 399 432", "click Confirm Command", "wait 3",
        "click SKILLS", "click Skill MagicBolt", "tap 399 432", "click Confirm Command", "wait 3", "tree Roster",
        "click ATTACK", "tap 399 432", "click Confirm Command", "wait 3", "tree Battle Result",
    };

    [Fact]
    public void StartsToHomePlaysABattleToItsResultAndLoadsTheSaveOnTheNextStart()
    {
        using var data = new DataDir();
        string first;
        using (var player = new Player(data.Path))
            first = player.Do(new[] { "tree", "click BATTLE", "click TUTORIAL", "click ENTER BATTLE", "click CONFIRM / ENTER" }
                .Concat(Battle).Concat(new[] { "click REPLAY BATTLE", "wait 1", "tree Battle Canvas" })
                .Concat(Battle).Concat(new[] { "click RETURN HOME", "wait 1", "tree Resource Placeholders" }).ToArray()) + player.Quit();

        Assert.Contains("Home Castle Runtime", first);
        Assert.Contains("Enter Greybox Battle [button]", first);
        Assert.Contains("Label \"BATTLE\"", first);
        Assert.Contains("Board Pointer Surface [button]", first);
        Assert.Contains("Choose a highlighted legal movement cell.", first);
        Assert.DoesNotContain("MOVE TO (5, 0)?", first);
        Assert.Contains("WORLD FACING: East (selected)", first);
        Assert.Contains("Wolf attacked Caster Support", first);
        Assert.Contains("DEFEATED / Wolf", first);
        Assert.Contains("Wolf [ENEMY] / HP 2/15", first);
        Assert.Equal(2, Regex.Matches(first, "Label \"VICTORY\"").Count);
        Assert.Contains("Arena Name \"Greybox Tutorial\"", first);
        Assert.Contains("GOLD 100", first);
        Assert.DoesNotContain("[Exception]", first);
        Assert.True(File.Exists(Path.Combine(data.Path, "IxlaLixTactics", "QAProfiles", "alpha-quality", "profile-v1.json")));

        using var again = new Player(data.Path);
        string second = again.Do("tree Home Canvas") + again.Quit();
        Assert.Contains("LOCAL PROFILE • LOADEDPRIMARY", second);
        Assert.Contains("GOLD 100", second);
    }
}

/// <summary>The battle's turn camera on the engine stand-in, in this process (serial: the engine is global).</summary>
[Collection("Engine")]
public class TurnCameraTests
{
    [Fact]
    public void ARebuiltCameraFocusesATurnWithoutTheDisposedBoardsExploration()
    {
        EngineHost.Initialize(Path.Combine(Path.GetTempPath(), "ixlalix-camera-" + System.Guid.NewGuid().ToString("N")));
        var parent = new GameObject("Battle").transform;
        var board = new Bounds(Vector3.zero, new Vector3(7f, 1f, 7f));
        var viewport = new Rect(0f, 0f, 1280f, 720f);
        var rig = new TacticalCameraRig();
        rig.Build(parent, board, viewport, 1280, 720);
        rig.EnableExploration(position => 0f);
        rig.Dispose();

        rig.Build(parent, board, viewport, 1280, 720);
        rig.SetTurnFocus(new Vector3(1f, 0f, 1f));
        rig.ExplorePan(new Vector2(10f, 0f));
    }
}
