using Xunit;

namespace IxlaLix.Tactics.Tests;

/// <summary>
/// The player's --online-home option builds Home with the public Alpha composition from
/// Assets/Scenes/01_HomeOnline and --service-origin as its serviceOrigin. The bundle lacks the pinned
/// Crossroads export and playable library, so AlphaPublicInviteHomeBootstrap refuses in Awake with its one
/// generic message and leaves the scene entry disabled: no sign-in screen, no network. The local Home is not
/// built in its place.
/// </summary>
public class OnlineHomeTests
{
    [Fact]
    public void OnlineHomeOptionBuildsThePublicCompositionWhichItsBootstrapRefuses()
    {
        using var data = new DataDir();
        using var player = new Player(data.Path, "--online-home", "--service-origin", "https://alpha.ixlalix.test");
        string tree = player.Do("tree");
        string output = tree + player.Quit();

        Assert.Contains("[Error] [Home] Public Alpha custody or configuration is unavailable.", output);
        Assert.EndsWith("\nHome\n", tree.Replace("\r", ""));
        Assert.DoesNotContain("Alpha Sign-in", output);
        Assert.DoesNotContain("Home Castle Runtime", output);
        Assert.DoesNotContain("Enter Greybox Battle", output);
        Assert.DoesNotContain("No scene object", output);
        Assert.DoesNotContain("Missing asset", output);
        Assert.DoesNotContain("[Exception]", output);
    }
}
