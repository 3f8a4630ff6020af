/*
 * Drives the Home screens end to end through a Player, one test per screen. Each test types click,
 * tree and wait commands and collects the text the player returns. It then checks labels, button
 * states and status lines in that text. xUnit builds a new class instance for every test, so each
 * test gets its own data folder. Every Player a test opens shares that folder, so a second Player
 * sees the saves of the first, which is how the units and settings tests check a restart. Dispose
 * removes the folder afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace IxlaLix.Tactics.Tests;

/// <summary>
/// The Home screens (summon, units, inventory, codex, profile, settings and a coming-soon
/// destination) as a new user plays them in the player (stubs/UnityPlayer), commands typed on its standard
/// input, each with a harmless mistake the game checks for.
/// </summary>
public class HomeScreensTests : IDisposable
{
    /// <summary>
    /// The N format gives a 32-digit hex Guid with no dashes, so the folder name is unique per test
    /// and no two tests share saves.
    /// </summary>
    readonly string data = Path.Combine(Path.GetTempPath(), "ixlalix-home-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // The delete is recursive so every save the players wrote goes too, and the existence
        // check covers a test whose player wrote nothing.
        if (Directory.Exists(data)) Directory.Delete(data, true);
    }

    [Fact]
    public void SummonIsRefusedWithoutCrystalsThenDrawsNewAndDuplicateUnitsUntilTheClaimIsSpent()
    {
        using var player = new Player(data);
        // A fresh save holds no crystals, so the summon screen must report the shortage and show
        // the draw button disabled.
        string before = player.Do("click SUMMON", "tree Summon Safe Area");
        Assert.Contains("INSUFFICIENT TEST CRYSTALS • Need 100 for one draw.", before);
        Assert.Contains("Summon One [button, disabled]", before);

        // The claim grants 1200 once, and the wallet must show the balance while the claim control
        // reports it is used up.
        string claimed = player.Do("click CLAIM 1200 TEST", "tree Summon Wallet", "tree Claim M7 TEST Crystals");
        Assert.Contains("CRYSTALS 1200", claimed);
        Assert.Contains("TEST GRANT CONSUMED", claimed);

        // Twelve draws spend the 1,200: the tenth at the latest is the four-star Lysara (new on her first
        // draw), at most two of the twelve can be new, the rest are duplicates (+10, or +25 for a four-star).
        var draws = new StringBuilder();
        // Each pass draws, skips the animation, captures the reveal and continues, so the text
        // collects twelve reveals; at 100 a draw, 12 × 100 = 1200 spends the whole claim.
        for (int i = 0; i < 12; i++)
            draws.Append(player.Do("click Summon One", "click SKIP REVEAL", "tree Revealed Acquisition", "click CONTINUE"));
        Assert.InRange(Regex.Matches(draws.ToString(), "NEW COMPANION").Count, 1, 2);
        // The pattern needs the closing quote after the amount, so each reveal matches once; 1 or
        // 2 new plus 10 or 11 duplicates always makes 12.
        Assert.InRange(Regex.Matches(draws.ToString(), "DUPLICATE • RESONANCE \\+(10|25)\"").Count, 10, 11);
        string spent = player.Do("tree Summon Safe Area");
        Assert.Contains("CRYSTALS 0", spent);
        Assert.Contains("INSUFFICIENT TEST CRYSTALS", spent);

        // The preview is opened after the crystals are gone, so it must work with an empty wallet
        // and state that it neither costs nor grants anything.
        string preview = player.Do("click 5-STAR PREVIEW", "click Preview Element 2", "click PLAY PREVIEW", "wait 6", "tree Preview Safe Area");
        Assert.Contains("Oráculo Errante • WIND • 5-STAR (PREVIEW)", preview);
        Assert.Contains("NO COST / NO GRANT HERE", preview);
        // The text Quit returns must hold no logged exception from the whole session.
        Assert.DoesNotContain("[Exception]", player.Quit());
    }

    [Fact]
    public void UnitsShowsAUnitsDetailsAndSavesTheTeamAssignAndSwap()
    {
        // The first player is quit and disposed before the second starts on the same folder, so
        // the team the second one shows can only come from the save.
        using (var player = new Player(data))
        {
            // Selecting the unit by its owned id opens its details: name, class line and the
            // current two-slot team, with this unit in slot 1.
            string units = player.Do("click Units", "click Units Unit owned.m3.player-melee", "tree Units Body");
            Assert.Contains("Units Selected Name \"PLAYER MELEE\"", units);
            Assert.Contains("WARRIOR  •  WATER  •  LV. 1", units);
            Assert.Contains("TEAM  •  Player Melee / Caster Support", units);

            // Putting the slot 1 unit into slot 2 is the harmless mistake, and it is refused with
            // a hint to use SWAP.
            string same = player.Do("click SET AS SLOT 2", "tree Units Team Status");
            Assert.Contains("The same owned unit cannot occupy both slots. Use SWAP to change order.", same);

            // SWAP reverses the order, and the status must end in Committed for the change.
            string swapped = player.Do("click SWAP", "tree Units Team Status");
            Assert.Contains("TEAM  •  Caster Support / Player Melee / Committed", swapped);
            Assert.DoesNotContain("[Exception]", player.Quit());
        }
        // A new player on the same folder must show the swapped order.
        using (var again = new Player(data))
            Assert.Contains("TEAM  •  Caster Support / Player Melee", again.Do("click Units", "tree Units Team Status"));
    }

    [Fact]
    public void InventoryEquipsFromASlotSocketFiltersSortsAndAcceptsTestLoot()
    {
        using var player = new Player(data);
        // Opening the weapon slot from Units lands in the inventory with the slot filter set to
        // WEAPON, and the starter sword is listed there.
        string socket = player.Do("click Units", "click Units Slot Weapon", "tree Inventory Collection Region");
        Assert.Contains("SLOT: WEAPON", socket);
        Assert.Contains("Inventory Item owned.equipment.starter-sword", socket);

        // Row 3 of the stat table must read base 3 and equipped 6, so the sword adds 3 to PHYS
        // ATK.
        string equipped = player.Do("click Inventory Item owned.equipment.starter-sword", "click EQUIP", "click Inventory Back Home", "tree Units Stat Table Row 3");
        Assert.Matches("Stat \"PHYS ATK\"\\s+Base \"3\"\\s+Equipped \"6\"\\s+Delta \"\\+3", equipped);

        // Unequipping the same slot brings the equipped value back to the base 3.
        string unequipped = player.Do("click Units Slot Weapon", "click UNEQUIP", "click Inventory Units", "tree Units Stat Table Row 3");
        Assert.Matches("Stat \"PHYS ATK\"\\s+Base \"3\"\\s+Equipped \"3\"", unequipped);

        // Test loot opens a reward modal marked as demo loot; after ACCEPT, one click on Sort must
        // leave the header at SORT: SLOT with every filter at ALL.
        string loot = player.Do("click Units Inventory", "click Inventory Test Loot", "tree Reward Modal", "click ACCEPT", "click Inventory Sort",
            "tree Inventory Collection Region");
        Assert.Contains("TEST / DEMO LOOT / NOT A BATTLE REWARD", loot);
        Assert.Contains("SLOT: ALL   |   RARITY: ALL   |   SET: ALL   |   EQUIPPED: ALL   |   SORT: SLOT", loot);
        // LastIndexOf takes each card's place in the final collection tree, so the sword card must
        // come before the reward item.
        Assert.True(loot.LastIndexOf("Inventory Item owned.equipment.starter-sword", StringComparison.Ordinal)
            < loot.LastIndexOf("Inventory Item equipment.lab.reward.0001", StringComparison.Ordinal), "sorted by slot: weapon before head");

        // One click on the slot filter keeps the sword and drops the reward item; the equipped
        // filter then matches no card, so the empty-filter message appears.
        string filtered = player.Do("click Inventory Slot Filter", "tree Inventory Player Cards", "click Inventory Equipped Filter", "tree Inventory Player Cards");
        Assert.Contains("owned.equipment.starter-sword", filtered);
        Assert.DoesNotContain("equipment.lab.reward.0001", filtered);
        Assert.Contains("NO ITEMS MATCH CURRENT FILTER", filtered);
        Assert.DoesNotContain("[Exception]", player.Quit());
    }

    [Fact]
    public void CodexUnlocksTheAlphaRosterAfterARetriedSaveAndTheLegendaryAlpha()
    {
        using var player = new Player(data);
        // The unlock flow is opened first so the blocking folder only affects the confirm step.
        player.Do("click CODEX", "click Alpha Unlock Roster");
        // A folder where the save writes its candidate makes this one save fail.
        string blocker = Path.Combine(data, "IxlaLixTactics", "QAProfiles", "alpha-quality", "profile-v1.candidate.json");
        Directory.CreateDirectory(blocker);
        // The refused save must be reported as retryable, and the collection must offer a retry
        // button.
        string failed = player.Do("click CONFIRM LOCAL TEST UNLOCK", "tree Alpha Codex Collection");
        Assert.Contains("SaveFailedRetryable: No durable candidate publication confirmed.", failed);
        Assert.Contains("RETRY ALPHA SAVE", failed);

        // The blocking folder is empty, so a non-recursive delete removes it and the retry can
        // write its candidate.
        Directory.Delete(blocker);
        // Once the retry commits, a knight from the unlocked roster can be selected in the codex
        // and is marked usable in Units.
        string retried = player.Do("click RETRY ALPHA SAVE", "tree Alpha Unlock Status", "click Alpha Codex Select character.alpha.knight.fire", "tree Codex Definition Details");
        Assert.Contains("Committed: Durable persistent candidate published.", retried);
        Assert.Contains("USABLE IN UNITS", retried);

        // The QA oracle grant is a second saved change; after it commits, the Units ownership line
        // is checked as a whole.
        string legendary = player.Do("click QA: ORACLE 5-STAR ACCESS", "click CONFIRM FIVE QA ORACLES", "tree Alpha Unlock Status",
            "click BACK HOME", "click Units", "tree Units Ownership Count");
        Assert.Contains("Committed: Durable persistent candidate published.", legendary);
        Assert.Contains("OWNED 67 / AVAILABLE 74", legendary);
        Assert.DoesNotContain("[Exception]", player.Quit());
    }

    [Fact]
    public void ProfileBacksUpThenCancelsAndConfirmsARestore()
    {
        using var player = new Player(data);
        // A fresh profile has no snapshot yet, so recovery has nothing to offer.
        string none = player.Do("click PROFILE", "click SAVE SAFETY", "click RECOVER COPY", "tree Save Safety Details");
        Assert.Contains("No verified snapshot is available for this slot.", none);

        // Claiming crystals first gives the save content worth backing up, so BACKUP stores a
        // snapshot at 1200.
        player.Do("click BACK / CANCEL", "click SUMMON", "click CLAIM 1200 TEST", "click BACK / HOME", "click PROFILE", "click SAVE SAFETY", "click BACKUP");
        // The first tree shows the confirm button enabled; after cancelling and reopening Save
        // Safety the second tree shows it disabled, so both forms must appear in the text.
        string cancelled = player.Do("click RECOVER COPY", "tree Save Safety Confirm", "click BACK / CANCEL", "click PROFILE", "click SAVE SAFETY", "tree Alpha Save Safety");
        Assert.Contains("Save Safety Confirm [button]", cancelled);
        Assert.Contains("Save Safety Confirm [button, disabled]", cancelled);

        // One draw after the backup spends 100, so 1200 − 100 = 1100 is the value the restore must
        // undo.
        player.Do("click BACK / CANCEL", "click SUMMON", "click Summon One", "click SKIP REVEAL", "click CONTINUE", "click BACK / HOME");
        Assert.Contains("CRYSTALS 1100", player.Do("tree Crystals Resource"));
        // Confirming recovery loads the snapshot taken at 1200, so the draw is undone and the
        // count returns to 1200.
        string restored = player.Do("click PROFILE", "click SAVE SAFETY", "click RECOVER COPY", "click CONFIRM", "tree Save Safety Details",
            "click BACK / CANCEL", "tree Crystals Resource");
        Assert.Contains("Isolated QA profile loaded.", restored);
        Assert.Contains("CRYSTALS 1200", restored);
        Assert.DoesNotContain("[Exception]", player.Quit());
    }

    [Fact]
    public void SettingsKeepAudioAcrossARestartPreviewAudioAndResetTheSave()
    {
        using (var player = new Player(data))
        {
            // MASTER is clicked once, audio is muted, and then a new heal preview is tried while
            // muted, so it must report that it did not play.
            string set = player.Do("click SETTINGS", "click MASTER Volume", "click Mute Audio", "click AUDIO A/B (QA)", "click Preview New Heal",
                "tree Audio Preview Status", "click BACK TO SETTINGS / STOP", "tree Device Audio Settings");
            Assert.Contains("Not played: muted/zero SFX", set);
            // After one click MASTER reads 50%; this value and the mute are what the restart must
            // keep.
            Assert.Matches("Label \"MASTER\"\\s+Value \"50%\"", set);
            Assert.Contains("DEVICE AUDIO SAVED", set);
            Assert.DoesNotContain("[Exception]", player.Quit());
        }
        // A second player on the same folder must read the audio settings back from disk.
        using (var again = new Player(data))
        {
            string kept = again.Do("click SETTINGS", "tree Device Audio Settings");
            Assert.Matches("Label \"MASTER\"\\s+Value \"50%\"", kept);
            Assert.Contains("MUTED — ENABLE", kept);
            // Unmuting first lets the old cast preview actually play.
            string played = again.Do("click Mute Audio", "click AUDIO A/B (QA)", "click Preview Old Cast", "tree Audio Preview Status", "click BACK TO SETTINGS / STOP");
            Assert.Contains("OLD — CAST / Playing optional preview.", played);

            // Claiming crystals gives the reset something to undo.
            again.Do("click BACK / HOME", "click SUMMON", "click CLAIM 1200 TEST", "click BACK / HOME", "click SETTINGS");
            // CANCEL at the reset prompt must leave the 1200 untouched.
            string cancelled = again.Do("click RESET LOCAL SAVE", "click CANCEL", "click BACK / HOME", "tree Crystals Resource");
            Assert.Contains("CRYSTALS 1200", cancelled);
            // A confirmed reset restores the seed save, whose balance is 0.
            string reset = again.Do("click SETTINGS", "click RESET LOCAL SAVE", "click CONFIRM RESET", "tree Details", "click BACK / HOME", "tree Crystals Resource");
            Assert.Contains("LOCAL SAVE RESET • CANONICAL SEED RESTORED", reset);
            Assert.Contains("CRYSTALS 0", reset);
            Assert.DoesNotContain("[Exception]", again.Quit());
        }
    }

    [Fact]
    public void MissionsShowsItsComingSoonStateAndReturnsHome()
    {
        using var player = new Player(data);
        string card = player.Do("click MISSIONS", "tree Home Offline Destination", "click BACK HOME", "tree Home Primary Navigation");
        // The text before the echoed BACK HOME command holds only the destination tree, so COMING
        // SOON is looked for there and not in the navigation captured after it.
        Assert.Contains("COMING SOON", card.Substring(0, card.IndexOf("> click BACK HOME", StringComparison.Ordinal)));
        Assert.Contains("Units [button]", card);
        Assert.DoesNotContain("[Exception]", player.Quit());
    }
}
