/*
 * Builds the canonical byte encodings for the Crossroads D1 start flow and its opening chain, and
 * hashes them with SHA-256. Every builder goes through Write, which opens a root object at depth 1
 * on a P1Writer bounded by the caller's parse budget, lets a callback emit fields at depth 2 and
 * deeper, and returns the finished bytes. Frames are linked through digests: the economic profile
 * wraps the digest of a combat profile, and the request, context, seed and link frames carry
 * profile, context and earlier digests as hash fields. Because a digest covers the exact bytes,
 * field order and the presence of each optional field are part of the format.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using IxlaLix.Tactics.Characters.CombatKits;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.OnlinePve02;
using IxlaLix.Tactics.Progression;
using static IxlaLix.Tactics.OnlinePve02.Client.F02ClientJson;
using static IxlaLix.Tactics.OnlinePve02.Client.F02ClientWire;
namespace IxlaLix.Tactics.OnlinePve02.Client;

/// <summary>Owns every D1 encoding and domain digest consumed by the C# driver.</summary>
internal static class CrossroadsD1Frames
{
    internal const string Schema = "DALVEREX/CROSSROADS-D1/START/1";
    internal const string ContextDomain = "DALVEREX/CROSSROADS-D1/CONTEXT/1";
    internal const string P2Schema = "DALVEREX/CROSSROADS-D1/START/2";
    internal const string EquipmentSchema = "DALVEREX/CROSSROADS-D1/START/4";
    internal const string EquipmentContextDomain = "DALVEREX/CROSSROADS-D1/CONTEXT/4";
    internal const string KitSchema = "DALVEREX/CROSSROADS-D1/START/3";
    internal const string KitContextDomain = "DALVEREX/CROSSROADS-D1/CONTEXT/3";
    internal const string P2ContextDomain = "DALVEREX/CROSSROADS-D1/CONTEXT/2";
    const string Progression = "7E63157D4657D2CFC54D4CC20FCB9223FEF83E6194BBF1E783F3D20FC40CFAE3";
    const string Contracts = "CCF137F94BABC711B239841898919374B62B1EFF5A32BBBA10EE84CAE8D476D8";

    internal const string Encounter = "encounter.qa.crossroads5v5.v1";
    internal const string Manifest = "dalverex.alpha.crossroads.v1";
    internal const string Export = "70A5B4249973E709369566408F9E1C0EB1440D30B809D954CF5E00D39BADEE1D";
    internal const string Kernel = "1AE91A47D56034CCFF1CF9ECFCEE2B350A2515A18BEB2EBBF5E43F5203A4BF0B";
    internal const string Layout = "066B0E6A9C704548FC9ECAA21A34A72B3A0A8694AD6B500BC15FDF425A302E96";
    internal const string NpcPolicy = "G4/f95/EnemyResponsePolicy";

    /// <summary>Domain-separated SHA-256 of the exact registered C# bytes.</summary>
    internal static string Digest(byte[] bytes)
    {
        using SHA256 sha = SHA256.Create();
        // BitConverter yields dash-separated uppercase hex, so removing the dashes gives the
        // 64-character uppercase form that IsDigest in the history reader accepts.
        return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty);
    }



    /// <summary>
    /// The writer is disposed after Finish returns the bytes. The depth arguments the callbacks
    /// pass follow the nesting: 2 for top-level fields, and 3 and up for nested rows.
    /// </summary>
    static byte[] Write(F02ParseBudget budget, Action<F02ClientProjection.P1Writer> fields)
    {
        using var w = new F02ClientProjection.P1Writer(budget);
        w.Object(1);
        fields(w);
        return w.Finish();
    }

    /// <summary>
    /// The first combat profile holds only fixed values. The profile schema, encounter and manifest
    /// strings are each followed by the integer 1, and the export, kernel and layout hashes come
    /// next. Nine fixed integers and three fixed flags close the frame.
    /// </summary>
    internal static byte[] Profile(F02ParseBudget budget)
    {
        return Write(budget, w =>
        {
            w.String("DALVEREX/CROSSROADS-D1/PROFILE/1", 2); w.Int(1, 2);
            w.String(Encounter, 2); w.Int(1, 2);
            w.String(Manifest, 2); w.Int(1, 2);
            w.Hash(Export, 2); w.Hash(Kernel, 2); w.Hash(Layout, 2);
            foreach (int value in new[]
            {
                12,
                12,
                5,
                5,
                100,
                1000,
                8,
                1000,
                6,
            }) w.Int(value, 2);
            w.Bool(true, 2); w.Bool(false, 2); w.Bool(false, 2);
        });
    }

    /// <summary>
    /// Wind requires balance, and balance requires both kits and equipment, so a wind floor implies
    /// all three flags. Equipment without kits is still accepted and selects schema 4.
    /// </summary>
    internal static byte[] ProfileP2(
        F02ParseBudget budget,
        bool characterKits = false,
        bool equipment = false,
        bool balance = false,
        AlphaWindFloor? windFloor = null)
    {
        if (windFloor is not null && !balance)
            throw new ArgumentException("Wind requires the original balanced capture.");
        if (balance && !(characterKits && equipment))
            throw new ArgumentException("Balance requires frozen equipment and kits.");
        DynamicInitiativeOptions i = DynamicInitiativeOptions.QaV1;
        return Write(budget, w =>
        {
            // The schema string and its number move together. A wind floor gives 5, else equipment
            // gives 4, else kits gives 3, else 2. Example: kits on, equipment off and no wind give
            // PROFILE/3 and the number 3.
            w.String(windFloor is null ? equipment ? "DALVEREX/CROSSROADS-D1/PROFILE/4" : characterKits ? "DALVEREX/CROSSROADS-D1/PROFILE/3" : "DALVEREX/CROSSROADS-D1/PROFILE/2" : "DALVEREX/CROSSROADS-D1/PROFILE/5", 2);
            w.Int(windFloor is null ? equipment ? 4 : characterKits ? 3 : 2 : 5, 2);
            // With a wind floor, its Id replaces the encounter id here and its Sha256 replaces the
            // export hash below.
            w.String(windFloor?.Id ?? Encounter, 2);
            w.Int(1, 2);
            w.String("dalverex.alpha.crossroads.v2", 2);
            w.Int(1, 2);
            // The strongest flag picks the content digest: balance first, then equipment, then the
            // kit library's content hash, then the plain value.
            w.Hash(
                balance ? "ADBB23EFD43898DE41F3B8FCC59F3AFDE0F6F9925944F9131E56CEA7A215B266" :
                equipment ? "C5C7995E006354FBDE00A8CD8D401D178771A3BA57080F0EB2829A0FD53FC5CD" :
                characterKits ? AlphaKitProfileLibrary.ContentSha256 : "20B3AF223548E1AF04AC1B1E50806BD0A7118E3E4F2F18CD9C1B3307873B6CDA",
                2);
            w.Hash(windFloor?.Sha256 ?? Export, 2); w.Hash(Progression, 2);
            w.Hash(Kernel, 2); w.Hash(Contracts, 2); w.Hash(Layout, 2);
            // This hash is written only when equipment is on, so equipment profiles carry one more
            // field than the others.
            if (equipment) w.Hash("5B87C202B688E3830339B4A4A7D6DF4D85FEB9E3A5C30D39C9D31C13CFA00E38", 2);
            // The four middle values come from the QA dynamic initiative options rather than
            // literals, so changing those options changes this profile's digest.
            foreach (int value in new[]
            {
                12,
                12,
                5,
                5,
                i.Threshold, i.QuantaPerLogicalUnit, i.MaximumSpeedRatio, i.MaximumEffectiveAgi,
                6,
            }) w.Int(value, 2);
            // Only the middle flag varies: it records whether character kits are on.
            w.Bool(true, 2); w.Bool(characterKits, 2); w.Bool(false, 2);
        });
    }

    /// <summary>
    /// The combat profile enters only through its digest, so any byte change to it yields a
    /// different economic profile.
    /// </summary>
    internal static byte[] EconomicProfile(F02ParseBudget budget) =>
        WrapEconomicProfile(budget, Digest(Profile(budget)));

    internal static byte[] EconomicProfileP2(
        F02ParseBudget budget, bool characterKits = false, bool equipment = false, bool balance = false,
        AlphaWindFloor? windFloor = null) =>
        WrapEconomicProfile(budget, Digest(ProfileP2(budget, characterKits, equipment, balance, windFloor)));

    static byte[] WrapEconomicProfile(F02ParseBudget budget, string combatDigest)
    {
        return Write(budget, w =>
        {
            w.String("DALVEREX/CROSSROADS-D1/ECONOMIC-PROFILE/1", 2);
            w.Hash(combatDigest, 2);
            w.String("crossroads-d1.reward.v1", 2);
            w.String("activity.m6.dungeon.01", 2);
            w.String("reward.m6.dungeon.01", 2);
            w.Int(1, 2);
        });
    }

    /// <summary>
    /// The start request writes the literal QA string, the account and request key, the profile
    /// digest as a hash, and the formation value.
    /// </summary>
    internal static byte[] Request(F02ParseBudget budget, Guid account, Guid key, string profile, long formation)
    {
        return Write(budget, w =>
        {
            w.String("DALVEREX/CROSSROADS-D1/START-REQUEST/1", 2);
            w.String("QA", 2); w.Id(account, 2); w.Id(key, 2); w.Hash(profile, 2); w.Long(formation, 2);
        });
    }

    /// <summary>
    /// Server bindings are written in the map's order. Unit rows are sorted by Slot, so the bytes
    /// do not depend on the order of the units list.
    /// </summary>
    internal static byte[] Context(
        F02ParseBudget budget, CrossroadsD1EntityMap map, long version, string profile, string created, string expires,
        IReadOnlyList<CrossroadsD1KitResolution.Binding> units)
    {
        return Write(budget, w =>
        {
            w.String(ContextDomain, 2);
            w.String("QA", 2); w.Id(map.Identity.AccountId, 2); w.Id(map.Identity.BattleId, 2);
            w.Id(map.Identity.RequestKey, 2); w.Long(version, 2); w.Hash(profile, 2);
            w.String(created, 2); w.String(expires, 2);
            w.Array(map.Bindings.Count, 2);
            foreach (F02Binding b in map.Bindings) F02ClientProjection.WriteBinding(w, b, 3);
            w.Array(units.Count, 2);
            foreach (CrossroadsD1KitResolution.Binding b in units.OrderBy(row => row.Slot))
            {
                w.Object(3); w.Int(b.Slot, 4); w.String(b.KernelActorId, 4); w.Id(b.InstanceId, 4);
                w.String(b.DefinitionId, 4); w.Int(b.Revision, 4); w.Hash(b.SourceSha256, 4); w.String(b.KitId, 4);
            }
        });
    }

    /// <summary>
    /// The domain string follows the same precedence as ProfileP2: equipment, then kits, then P2.
    /// Exactly five witnesses are required, and each must sit at the index equal to its Slot, so
    /// rows are written in list order without sorting.
    /// </summary>
    internal static byte[] ContextP2(
        F02ParseBudget budget, CrossroadsD1EntityMap map, long version, string profile, string created, string expires,
        IReadOnlyList<CrossroadsD1P2Library.Witness> captured,
        bool characterKits = false, bool equipment = false)
    {
        Need(captured is not null && captured.Count == 5);
        return Write(budget, w =>
        {
            w.String(equipment ? EquipmentContextDomain : characterKits ? KitContextDomain : P2ContextDomain, 2);
            w.String("QA", 2); w.Id(map.Identity.AccountId, 2); w.Id(map.Identity.BattleId, 2);
            w.Id(map.Identity.RequestKey, 2); w.Long(version, 2); w.Hash(profile, 2);
            w.String(created, 2); w.String(expires, 2);
            w.Array(map.Bindings.Count, 2);
            foreach (F02Binding b in map.Bindings) F02ClientProjection.WriteBinding(w, b, 3);
            w.Array(captured.Count, 2);
            for (int slot = 0; slot < captured.Count; slot++)
            {
                CrossroadsD1P2Library.Witness row = captured[slot];
                Need(row.Slot == slot);
                w.Object(3); w.Int(row.Slot, 4); w.String(row.ActorId, 4); w.Id(row.InstanceId, 4);
                w.String(row.DefinitionId, 4); w.Int(row.Revision, 4); w.Hash(row.SourceSha256, 4);
                // A TotalXp outside the int range throws OverflowException here instead of
                // wrapping.
                w.String(row.KitId, 4); w.Int(checked((int)row.TotalXp), 4); w.Int(row.Level, 4);
                w.Int((int)row.AscensionRank, 4);
                CombatStats s = row.ProjectedStats;
                w.Int(s.MaxHP, 4); w.Int(s.MaxMP, 4); w.Int(s.PhysicalAttack, 4); w.Int(s.MagicAttack, 4);
                w.Int(s.PhysicalDefense, 4); w.Int(s.MagicDefense, 4); w.Int(s.AGI, 4); w.Int(s.Movement, 4);
                // Each unit needs a loadout whose UnitId is that unit's instance. Every item
                // writes a count before its affixes and another before its boosts, so a reader
                // knows how many pairs and triples follow.
                if (equipment)
                {
                    AlphaEquipmentLoadout? l = row.Equipment;
                    Need(l is not null && l.UnitId == row.InstanceId);
                    w.Long(l!.Revision, 4); w.Int(l.Items.Count, 4);
                    foreach (AlphaEquipmentItem item in l.Items)
                    {
                        w.Id(item.Id, 4); w.String(item.DefinitionId, 4); w.Int(item.Level, 4);
                        w.Long(item.Revision, 4); w.Int(item.Affixes.Count, 4);
                        foreach (AlphaEquipmentAffix a in item.Affixes) { w.Int((int)a.Stat, 4); w.Int(a.BasisPoints, 4); }
                        w.Int(item.Boosts.Count, 4);
                        foreach (AlphaEquipmentBoost b in item.Boosts) { w.Int(b.Level, 4); w.Int((int)b.Stat, 4); w.Int(b.BasisPoints, 4); }
                    }
                }
            }
        });
    }

    /// <summary>
    /// The seed binds the context digest and the initial digest, with a fixed zero written between
    /// them.
    /// </summary>
    internal static byte[] Seed(F02ParseBudget budget, string context, string initial)
    {
        return Write(budget, w =>
        {
            w.String("DALVEREX/CROSSROADS-D1/OPENING-SEED/1", 2);
            w.Hash(context, 2); w.Long(0, 2); w.Hash(initial, 2);
        });
    }

    /// <summary>
    /// One opening-chain link holds the previous digest it extends and the context digest. Then
    /// come the step's battle, index, actor, optional before and after values, and pre and post
    /// digests. A one-entry object names the NPC policy, and the facts follow in the given order.
    /// </summary>
    internal static byte[] Link(
        F02ParseBudget budget, string previous, string context, Guid battle, int index, Guid actor,
        long? before, long? after, string pre, string post, IReadOnlyList<F02Fact> facts)
    {
        return Write(budget, w =>
        {
            w.String("DALVEREX/CROSSROADS-D1/OPENING-LINK/1", 2);
            w.Hash(previous, 2); w.Hash(context, 2); w.Id(battle, 2); w.Int(index, 2);
            w.String("OpeningNpc", 2); w.Id(actor, 2); w.NullableLong(before, 2); w.NullableLong(after, 2);
            w.Hash(pre, 2); w.Hash(post, 2);
            w.Object(2); w.String("NpcPolicy", 3); w.String(NpcPolicy, 3);
            w.Array(facts.Count, 2);
            foreach (F02Fact fact in facts) WriteFact(w, fact);
        });
    }

    /// <summary>
    /// Each fact is an object at depth 3: its Kind string, then the fields of its concrete type. A
    /// fact of any type not listed throws ArgumentException, so a new fact type has to be handled
    /// here before it can appear in a link.
    /// </summary>
    internal static void WriteFact(F02ClientProjection.P1Writer w, F02Fact fact)
    {
        w.Object(3);
        w.String(fact.Kind, 4);
        switch (fact)
        {
            case F02MovedFact move:
                w.Id(move.EntityId, 4); w.Array(move.Path.Count, 4);
                // The step count comes first, then each path step as an object of X and Z at depth
                // 5.
                foreach (F02Coordinate c in move.Path) { w.Object(5); w.Int(c.X, 6); w.Int(c.Z, 6); }
                w.Int(move.TotalCost, 4);
                break;
            case F02FacingChangedFact f:
                // Facings are written as their ToString text, so the encoding depends on that
                // text.
                w.Id(f.EntityId, 4); w.String(f.Before.ToString(), 4); w.String(f.After.ToString(), 4);
                break;
            case F02HpChangedFact h:
                w.Id(h.EntityId, 4); w.Int(h.Before, 4); w.Int(h.After, 4);
                break;
            case F02MpChangedFact m:
                w.Id(m.EntityId, 4); w.Int(m.Before, 4); w.Int(m.After, 4);
                break;
            case F02RootChangedFact root:
                w.Id(root.EntityId, 4);
                w.Root(root.Before, 4); w.Root(root.After, 4);
                break;
            case F02ActivationChangedFact q:
                w.NullableId(q.BeforeEntityId, 4); w.NullableId(q.AfterEntityId, 4);
                w.NullableLong(q.BeforeActivationVersion, 4); w.NullableLong(q.AfterActivationVersion, 4);
                break;
            case F02AttackResolvedFact a:
                w.Id(a.ActorEntityId, 4); w.Id(a.TargetEntityId, 4); w.Int(a.Damage, 4);
                w.Int(a.TargetRemainingHP, 4); w.Bool(a.TargetDefeated, 4);
                break;
            case F02AbilityResolvedFact ab:
                w.Id(ab.ActorEntityId, 4); w.Id(ab.TargetEntityId, 4); w.String(ab.AbilityId, 4);
                w.Int(ab.MPSpent, 4); w.Int(ab.Damage, 4); w.Int(ab.Healing, 4);
                w.Int(ab.TargetRemainingHP, 4); w.Bool(ab.TargetDefeated, 4);
                break;
            case F02BattleCompletedFact done:
                // The winning team is also written as text. Both id lists go through WriteIds,
                // which sorts them.
                w.String(done.WinningTeam.ToString(), 4); WriteIds(w, done.SurvivingEntityIds); WriteIds(w, done.DefeatedEntityIds);
                break;
            default:
                throw new ArgumentException("Unknown D1 presentation fact.");
        }
    }

    /// <summary>
    /// Ids are sorted by ordinal comparison of their lowercase hyphenated D text, so the bytes do
    /// not depend on input order. Duplicates are kept.
    /// </summary>
    static void WriteIds(F02ClientProjection.P1Writer w, IReadOnlyList<Guid> ids)
    {
        w.Array(ids.Count, 4);
        foreach (Guid value in ids.OrderBy(value => value.ToString("D"), StringComparer.Ordinal)) w.Id(value, 5);
    }
}
