using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace IxlaLix.Tactics.Tests;

/// <summary>
/// Issue 10: the player's --online-home option builds Home with the public Alpha composition from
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
        string data = Path.Combine(Path.GetTempPath(), "ixlalix-online-" + Guid.NewGuid().ToString("N"));
        try
        {
            string output = Play(data, "--online-home", "--service-origin", "https://alpha.ixlalix.test");

            Assert.Contains("[Error] [Home] Public Alpha custody or configuration is unavailable.", output);
            Assert.Contains("\nHome\n> quit", output.Replace("\r", ""));
            Assert.DoesNotContain("Alpha Sign-in", output);
            Assert.DoesNotContain("Home Castle Runtime", output);
            Assert.DoesNotContain("Enter Greybox Battle", output);
            Assert.DoesNotContain("No scene object", output);
            Assert.DoesNotContain("Missing asset", output);
            Assert.DoesNotContain("[Exception]", output);
        }
        finally
        {
            if (Directory.Exists(data)) Directory.Delete(data, true);
        }
    }

    /// <summary>Runs the player in its own process with the given flags, `tree` then `quit`.</summary>
    static string Play(string data, params string[] flags)
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        foreach (string argument in new[] { typeof(UnityPlayer.Program).Assembly.Location, "--data", data })
            start.ArgumentList.Add(argument);
        foreach (string flag in flags) start.ArgumentList.Add(flag);
        using Process player = Process.Start(start);
        var errors = player.StandardError.ReadToEndAsync();
        var output = player.StandardOutput.ReadToEndAsync();
        player.StandardInput.WriteLine("tree");
        player.StandardInput.WriteLine("quit");
        player.StandardInput.Close();
        Assert.True(player.WaitForExit(120000), "the player did not quit");
        return output.Result + errors.Result;
    }
}
