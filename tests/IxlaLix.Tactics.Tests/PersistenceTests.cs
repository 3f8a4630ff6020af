/*
 * Checks that a played session survives a save round trip and that bad saves are refused. Pull and
 * Played build a session with a summon receipt, an equipped item and a pending run. Capture turns
 * the session and its meta state into an envelope, M5SaveEnvelopeValidator.Canonicalize checks or
 * upgrades that envelope, and Reconstruct rebuilds a session on a blank NewSession. Refusals come
 * in two layers: envelopes Canonicalize rejects outright, and envelopes it accepts but Reconstruct
 * rejects because they disagree with canonical content such as definitions, the profile or owned
 * units.
 */
using System;
using System.Linq;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.Persistence;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.Session;
using IxlaLix.Tactics.Summon;
using Xunit;
using static IxlaLix.Tactics.Tests.Fixtures;

namespace IxlaLix.Tactics.Tests;

public class PersistenceTests
{
    /// <summary>
    /// Starts with 75 gold and 1000 crystals; after one pull the reload test expects 900 crystals,
    /// so a pull here costs 100.
    /// </summary>
    static readonly M5MetaState Meta = new(ProfileId, 75, 1000);

    /// <summary>One pull finalized the way 010 M7TransactionCoordinator does: fingerprints of base and candidate pinned on the receipt.</summary>
    static (M3ApplicationSession Session, M5MetaState Meta) Pull(M3ApplicationSession session, M5MetaState meta)
    {
        // Taken before the pull so the receipt records the state the pull started from.
        string before = M5SessionPersistence.Fingerprint(session, meta);
        // Only the candidate session and crystal count from the result are used; a refusal fails
        // the test with its Detail.
        var prepared = M7SessionTransactions.PrepareSummon(session, Banner(), meta.ProfileId, meta.Crystals);
        Assert.True(prepared.Accepted, prepared.Detail);
        // Gold is carried over and only crystals change.
        var nextMeta = new M5MetaState(meta.ProfileId, meta.Gold, prepared.Crystals);
        // The after fingerprint covers the candidate session together with the new meta, so a
        // reload must reproduce both to match the receipt.
        var receipt = prepared.Session.M7State.LastReceipt.WithFingerprints(before, M5SessionPersistence.Fingerprint(prepared.Session, nextMeta));
        // The fingerprinted receipt replaces the last receipt in the M7 state of the prepared
        // session.
        return (M7SessionTransactions.WithState(prepared.Session, prepared.Session.M7State.WithReceipt(receipt)), nextMeta);
    }

    /// <summary>Seed 3: a new wind-warrior pulled, sword equipped on A, a pending act.1 run.</summary>
    static (M3ApplicationSession Session, M5MetaState Meta) Played()
    {
        // Seed 3 makes the pull deterministic; the theory below shows its first pull yields a new
        // WindId unit.
        var (session, meta) = Pull(NewSession(new OwnedRoster(new[] { Owned(A, CasterId, 450), Owned(B, MeleeId) }),
            Equipment(Item("s1", "eq.sword", new EquipmentStatModifier(EquipmentStat.AGI, 2))), m7: M7SummonState.Empty.WithSeed(3)), Meta);
        Assert.True(session.Equip(A, new OwnedEquipmentId("s1")).Accepted);
        // Prepare adds the pending act.1 run; only its session is kept, and meta is unchanged.
        return (M6BattleRunPreparation.Prepare(session, Activities, Act1, Template, Identities).Session, meta);
    }

    // ---- Save capture, validation and reload ----

    [Fact]
    public void CapturedSaveValidatesAndReloadsToTheSameGameplayState()
    {
        var (session, meta) = Played();
        var envelope = M5SessionPersistence.Capture(session, meta);

        // Schema 4 is the version a fresh capture canonicalizes to.
        Assert.Equal(4, M5SaveEnvelopeValidator.Canonicalize(envelope).schemaVersion);
        // Rebuilt on a blank session so nothing can leak over from the played one.
        var reloaded = M5SessionPersistence.Reconstruct(NewSession(), envelope);

        Assert.Equal(session.Roster.Units.Select(u => (u.OwnedUnitId, u.TotalExperience)), reloaded.Roster.Units.Select(u => (u.OwnedUnitId, u.TotalExperience)));
        Assert.True(reloaded.EquipmentState.TryGetEquippedUnit(new OwnedEquipmentId("s1"), out var wearer));
        Assert.Equal(A, wearer);
        Assert.Equal(session.M6State.PendingRun.Token, reloaded.M6State.PendingRun.Token);
        Assert.Equal((75L, 900L), (M5SessionPersistence.ReadMeta(envelope).Gold, M5SessionPersistence.ReadMeta(envelope).Crystals));
        Assert.Equal(M5SessionPersistence.Fingerprint(session, meta), M5SessionPersistence.Fingerprint(reloaded, meta));
        // Changing gold by one (75 to 76) changes the fingerprint, so meta is part of it, not just
        // the session.
        Assert.NotEqual(M5SessionPersistence.Fingerprint(session, meta), M5SessionPersistence.Fingerprint(session, new M5MetaState(ProfileId, 76, 900)));
    }

    /// <summary>
    /// With seed 3 the first pull gives a new wind unit and the second gives a melee definition
    /// that becomes a resonance conversion instead of a new unit.
    /// </summary>
    [Theory]
    [InlineData(1, WindId, SummonOutcomeKind.NewOwnedUnit)]
    [InlineData(2, MeleeId, SummonOutcomeKind.ResonanceConversion)]
    public void SaveHoldingASummonReceiptReloads(int pulls, string outcome, SummonOutcomeKind kind)
    {
        var (session, meta) = (NewSession(m7: M7SummonState.Empty.WithSeed(3)), Meta);
        for (int i = 0; i < pulls; i++) (session, meta) = Pull(session, meta);

        var reloaded = M5SessionPersistence.Reconstruct(NewSession(), M5SessionPersistence.Capture(session, meta));

        var receipt = reloaded.M7State.LastReceipt;
        Assert.Equal((outcome, kind), (receipt.OutcomeDefinitionId.Value, receipt.OutcomeKind));
        Assert.Equal(session.M7State.LastReceipt.AfterFingerprint, receipt.AfterFingerprint);
        // The pity counter must come back as saved, since the validator compares it with the
        // receipt.
        Assert.Equal(session.M7State.BannerPity[0].ConsecutiveWithoutFourStar, reloaded.M7State.BannerPity[0].ConsecutiveWithoutFourStar);
        Assert.Equal(session.Roster.Count, reloaded.Roster.Count);
    }

    [Fact]
    public void SchemaOneSaveIsUpgradedToSchemaFourAndNewerSchemasAreRefused()
    {
        // A schema 1 envelope has no M7 or activity data, and lists crystals before gold.
        var v1 = new M5SaveEnvelopeDto
        {
            schemaVersion = 1, profileId = ProfileId, metaFlags = Array.Empty<M5MetaFlagDto>(),
            currencies = new[] { new M5CurrencyDto { id = "currency.crystals", value = 5 }, new M5CurrencyDto { id = "currency.gold", value = 10 } },
            ownedUnits = new[] { new M5OwnedUnitDto { ownedUnitId = "owned.a", characterDefinitionId = CasterId }, new M5OwnedUnitDto { ownedUnitId = "owned.b", characterDefinitionId = MeleeId } },
            ownedEquipment = Array.Empty<M5OwnedEquipmentDto>(), loadouts = Array.Empty<M5LoadoutDto>(), selectedOwnedUnitIds = new[] { "owned.a", "owned.b" },
        };

        var upgraded = M5SaveEnvelopeValidator.Canonicalize(v1);
        // The upgrade puts gold first with its value of 10 and leaves the M7 seed uninitialized.
        Assert.Equal((4, "currency.gold", 10L, false), (upgraded.schemaVersion, upgraded.currencies[0].id, upgraded.currencies[0].value, upgraded.m7.seedInitialized));
        Assert.Empty(upgraded.completedActivityIds);
        Assert.Equal(2, M5SessionPersistence.Reconstruct(NewSession(), v1).Roster.Count);

        // A version newer than 4 is refused with NotSupportedException, unlike a malformed
        // envelope.
        v1.schemaVersion = 5;
        Assert.Throws<NotSupportedException>(() => M5SaveEnvelopeValidator.Canonicalize(v1));
        v1.schemaVersion = 1;
        // A schema 1 envelope carrying a meta flag is rejected as malformed.
        v1.metaFlags = new[] { new M5MetaFlagDto { id = "flag", value = true } };
        Assert.Throws<ArgumentException>(() => M5SaveEnvelopeValidator.Canonicalize(v1));
    }

    // ---- Refusals ----

    [Theory]
    [InlineData("duplicateCurrency")]
    [InlineData("xpAboveCap")]
    [InlineData("duplicateUnit")]
    [InlineData("itemInTwoLoadouts")]
    [InlineData("uppercaseSeed")]
    [InlineData("pityDisagreesWithReceipt")]
    [InlineData("uppercaseFingerprint")]
    [InlineData("runTokenNotFromSequence")]
    public void ValidatorRejectsTamperedEnvelopes(string fault)
    {
        var (session, meta) = Played();
        var e = M5SessionPersistence.Capture(session, meta);
        // Each case breaks one rule on an otherwise valid capture. For the seed and the
        // fingerprint, replacing '0' with 'A' adds an uppercase letter whenever the hex string
        // holds a zero, even if it has no a–f letters to uppercase.
        Action tamper = fault switch
        {
            "duplicateCurrency" => () => e.currencies[1].id = "currency.gold",
            "xpAboveCap" => () => e.ownedUnits[0].totalExperience = 240_101,
            "duplicateUnit" => () => e.ownedUnits[1].ownedUnitId = e.ownedUnits[0].ownedUnitId,
            "itemInTwoLoadouts" => () => e.loadouts = new[] { e.loadouts[0], new M5LoadoutDto { ownedUnitId = "owned.b", entries = e.loadouts[0].entries } },
            "uppercaseSeed" => () => e.m7.seedHex = e.m7.seedHex.ToUpperInvariant().Replace('0', 'A'),
            "pityDisagreesWithReceipt" => () => e.m7.bannerPity[0].consecutiveWithoutFourStar = 5,
            "uppercaseFingerprint" => () => e.m7.lastSummonReceipts[0].baseFingerprint = e.m7.lastSummonReceipts[0].baseFingerprint.ToUpperInvariant().Replace('0', 'A'),
            _ => () => e.pendingBattleRuns[0].runToken = BattleRunToken.FromSequence(2).Value,
        };
        tamper();
        // ThrowsAny accepts any ArgumentException subtype the validator raises.
        Assert.ThrowsAny<ArgumentException>(() => M5SaveEnvelopeValidator.Canonicalize(e));
    }

    [Theory]
    [InlineData("unknownCharacter", "character definition 'character.unknown'")]
    [InlineData("receiptFromAnotherProfile", "acquisition identity")]
    [InlineData("pulledUnitMissing", "does not resolve to its owned unit")]
    [InlineData("participantNotOwned", "participant 'owned.b'")]
    [InlineData("unknownEquipment", "equipment definition 'eq.gone'")]
    public void ReloadRejectsSavesThatDisagreeWithCanonicalContent(string fault, string reason)
    {
        var (session, meta) = Played();
        var e = M5SessionPersistence.Capture(session, meta);
        // The unit the seeded pull created, which its receipt names.
        var pulled = session.M7State.LastReceipt.NewOwnedUnitId.Value;
        switch (fault)
        {
            case "unknownCharacter": e.ownedUnits[0].characterDefinitionId = "character.unknown"; break;
            case "receiptFromAnotherProfile": e.profileId = "profile.other"; break;
            case "pulledUnitMissing": e.ownedUnits = e.ownedUnits.Where(u => u.ownedUnitId != pulled).ToArray(); break;
            // Removes owned.b and selects the pulled unit in its place, while the pending run
            // still lists owned.b as a participant.
            case "participantNotOwned": e.ownedUnits = e.ownedUnits.Where(u => u.ownedUnitId != "owned.b").ToArray(); e.selectedOwnedUnitIds = new[] { "owned.a", pulled }; break;
            default: e.ownedEquipment[0].equipmentDefinitionId = "eq.gone"; break;
        }
        // Each envelope is still well formed, so the refusal must come from Reconstruct checking
        // it against content and profile.
        Assert.NotNull(M5SaveEnvelopeValidator.Canonicalize(e));
        Assert.Contains(reason, Assert.ThrowsAny<ArgumentException>(() => M5SessionPersistence.Reconstruct(NewSession(), e)).Message);
    }
}
