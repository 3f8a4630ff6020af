/*
 * Opens economic battles for one signed-in owner and guards each step with an admission pin,
 * against either a private QA authority or the public origin. The result is a Unity battle shell
 * or, for headless use, an authenticated presentation frame. A binding is created through its
 * factories and then hands out a single session through CreateSession; every later call checks
 * that the owner and profile still belong to that session. OpenEconomicBattleAsync and
 * OpenPublicHeadlessAsync read the per-account operation journal to choose between a fresh Start,
 * a retry of an unconfirmed Start, and recovery of a retained operation. PublicD1CodecBundle
 * checks the codec profiles against pinned digests and maps each profile string to its library and
 * arena. PublicD1HeadlessAdmission checks each transport action against the journal before a pin
 * is returned.
 */
using System;

using System.Collections.Generic;

using System.IO;

using System.Linq;

using System.Threading;

using System.Threading.Tasks;

using IxlaLix.Tactics.Bootstrap;

using IxlaLix.Tactics.Combat;

using IxlaLix.Tactics.Combat.Presentation;

using IxlaLix.Tactics.OnlinePve02.Client;

using IxlaLix.Tactics.OnlinePve02;

using UnityEngine;

namespace IxlaLix.Tactics.OnlinePve02.Presentation
{
    /// <summary>
    /// Shared state for one session: the opening and headlessOpening flags keep the interactive and
    /// headless paths from overlapping, currentObservation holds the battle whose receipt and
    /// expiry the read-only queries report, and retryCache holds a journal read for
    /// CanRetryUnconfirmedStart.
    /// </summary>
    public sealed class GoogleQaEconomicBattleBinding
    {
        /// <summary>Explicit finite, byte and timeout bounds admitted by the build owner.</summary>
        [Serializable] public sealed class PublicInviteLimits
        {
            /// <summary>Maximum POST request bytes.</summary>
            public int postRequestBytes;
            /// <summary>Maximum POST response bytes.</summary>
            public int postResponseBytes;
            /// <summary>POST timeout in milliseconds.</summary>
            public int postTimeoutMilliseconds;
            /// <summary>Maximum history request bytes.</summary>
            public int historyRequestBytes;
            /// <summary>Maximum history response bytes.</summary>
            public int historyResponseBytes;
            /// <summary>History timeout in milliseconds.</summary>
            public int historyTimeoutMilliseconds;
            /// <summary>Maximum JSON input bytes across stages.</summary>
            public int parseInputBytes;
            /// <summary>Maximum JSON depth.</summary>
            public int parseDepth;
            /// <summary>Maximum parsed values.</summary>
            public int parseValues;
            /// <summary>Maximum array elements.</summary>
            public int parseArrayItems;
            /// <summary>Maximum decoded string bytes.</summary>
            public int parseStringBytes;
            /// <summary>Maximum extracted text bytes.</summary>
            public int parseOutputBytes;
            /// <summary>Bootstrap roots accepted by one owner-scoped collection.</summary>
            public int maximumRoots;
            /// <summary>Fixed pages accepted by one owner-scoped collection read.</summary>
            public int maximumCollectionPages;
            /// <summary>Exact bundles per history page.</summary>
            public int bundlesPerPage;
            /// <summary>Maximum resolved receipt bytes.</summary>
            public int maximumReceiptBytes;
            /// <summary>Maximum battle-history bundles.</summary>
            public int maximumHistoryBundles;
            /// <summary>Maximum battle-history pages.</summary>
            public int maximumHistoryPages;
            /// <summary>Maximum descriptor bytes per archived battle.</summary>
            public int maximumHistoryBytes;
            /// <summary>Explicit grid cell size.</summary>
            public float cellSize;
            /// <summary>Explicit grid elevation step.</summary>
            public float elevationStep;
        }
        /// <summary>
        /// Built only through Load, which compares every enabled codec tier against its pinned
        /// digest before any content is decoded. The tiers form a chain: base library, then
        /// character kits, then equipment, then balance, then the 50 Wind floors that exist only
        /// when balance is on.
        /// </summary>
        internal sealed class PublicD1CodecBundle
        {
            /// <summary>
            /// The constructor makes balance require equipment and equipment require character
            /// kits, so UsesBalance being true implies the other two flags are true.
            /// </summary>
            internal bool UsesBalance => balanceLibrary != null;
            internal bool UsesEquipment => equipmentLibrary != null;
            /// <summary>
            /// Pinned digests for each codec tier. Load and the Wind loop compare them with
            /// CrossroadsD1Frames.Digest output, and the other methods compare them with journaled
            /// profile strings; the values are never interpreted here.
            /// </summary>
            const string KnownP1 =
                "A0069C4129D01ABBEFACE31763A44BBD9667B07DC59EE23E1BC58E3A4DA456CB";
            const string KnownP2 =
                "0803DFDA5A6472B047558F7267549E1B22AB8A99784A693550365A6A376E5150";
            const string KnownBalance =
                "50E6E28274EF32F618A3F7BB9E95C6D0EA7045C3D3FE8FD384CC2BA70F8341DB";
            /// <summary>
            /// Non-null only when the balance tier was requested; it is derived from
            /// equipmentLibrary.
            /// </summary>
            readonly CrossroadsD1P2Library balanceLibrary;
            const string KnownEquipment =
                "4EF95269F961E819C6753514B5AAE232B2CAC7ACF8F20F1FAEEFFB90B61E71C8";
            readonly CrossroadsD1P2Library equipmentLibrary;
            const string KnownKits =
                "C0103A87FF7E35A7C7ECA2045EA752DB7A9A815D62D9520A4991528B6AA238A4";
            readonly CrossroadsD1P2Library characterKits;
            /// <summary>
            /// Base library loaded from the library bytes against the arena bytes; KnownP2 profiles
            /// resolve to it.
            /// </summary>
            readonly CrossroadsD1P2Library library;
            /// <summary>Selected pinned Crossroads application wind floor.</summary>
            internal int SelectedWindFloor { get; }
            /// <summary>
            /// Floor 0 returns this same instance with no work. Any other floor builds a new bundle
            /// from the same arena and base library, so the constructor rebuilds every tier and
            /// re-verifies all 50 Wind floors. It throws ArgumentException when balance is off or
            /// the floor is outside 1..50.
            /// </summary>
            internal PublicD1CodecBundle WithWindFloor(int floor)
            {
                return floor == 0 ? this
                    : new PublicD1CodecBundle(
                        Arena, library, UsesCharacterKits, UsesEquipment, UsesBalance,
                        floor);
            }
            /// <summary>
            /// Maps a profile to its arena. FloorForProfile returning 0 means a non-Wind profile,
            /// which gets the base Arena. Floor 7 reads windArenas[6]. That slot is null when
            /// balance was not loaded, and the ?? then throws instead of returning null.
            /// </summary>
            internal CrossroadsD1VerifiedContent ArenaFor(string profile)
            {
                int floor = Characters.CombatKits.AlphaWindCampaign.FloorForProfile(profile);
                return floor != 0
                    ? windArenas[floor - 1] ?? throw new InvalidOperationException(
                        "Wind content unavailable.")
                    : Arena;
            }
            /// <summary>
            /// One slot per Wind floor, indexed floor - 1 (floor 1 → index 0, floor 50 → index 49).
            /// Both arrays stay all-null unless balance is enabled.
            /// </summary>
            readonly CrossroadsD1P2Library[] windLibraries =
                new CrossroadsD1P2Library[50];
            readonly CrossroadsD1VerifiedContent[] windArenas =
                new CrossroadsD1VerifiedContent[50];
            /// <summary>
            /// Each tier is derived from the one before it, so the order of the following steps
            /// matters; turning on a later tier without the earlier one throws before anything more
            /// is built.
            /// </summary>
            PublicD1CodecBundle(CrossroadsD1VerifiedContent arena,
                CrossroadsD1P2Library library, bool useCharacterKits, bool equipment = false,
                bool balance = false, int selectedWindFloor = 0)
            {
                Arena = arena;
                this.library = library;
                // The kits tier is derived from the base library with a pinned argument.
                characterKits = useCharacterKits ? library.WithCharacterKits(
                    "EA33BF4408844206F71C2E5F9E6A226A2AE02BF1C0BAED8779596125B0C9D8A6") : null;
                if (equipment && characterKits == null)
                {
                    throw new InvalidOperationException(
                        "Equipment requires the original character kits.");
                }
                equipmentLibrary = equipment ? characterKits.WithEquipment(
                    "C5C7995E006354FBDE00A8CD8D401D178771A3BA57080F0EB2829A0FD53FC5CD") : null;
                if (balance && equipmentLibrary == null)
                {
                    throw new InvalidOperationException("Balance requires frozen equipment.");
                }
                balanceLibrary = balance ? equipmentLibrary.WithBalance(
                    "ADBB23EFD43898DE41F3B8FCC59F3AFDE0F6F9925944F9131E56CEA7A215B266") : null;
                // Accepts 0 (no floor) or 1..50, and any non-zero floor needs balance. For
                // example, floor 51, floor -1, or floor 3 without balance each throw.
                if (selectedWindFloor < 0
                    || selectedWindFloor > 50
                    || (selectedWindFloor != 0 && !balance))
                {
                    throw new ArgumentException("Unsupported Wind profile.");
                }
                SelectedWindFloor = selectedWindFloor;
                // Every floor is built and checked eagerly, so one mismatched floor makes the
                // whole bundle fail to construct, including the bundles made by WithWindFloor.
                if (balance)
                {
                    for (int floor = 1;
                        floor <= 50;
                        floor++)
                    {
                        CrossroadsD1P2Library current = balanceLibrary.WithWindFloor(
                            floor,
                            Characters.CombatKits.AlphaWindCampaign.CampaignPinFor(floor));
                        // Two checks must both agree with the campaign's EconomicProfile for the
                        // floor. The first is the digest of the locally derived P2 profile, built
                        // with all three tiers on and this floor's Wind table. The second is the
                        // admission client's own WindProfile. This step uses a fixed parse budget
                        // and not the caller's bounds.
                        if (CrossroadsD1Frames.Digest(CrossroadsD1Frames.EconomicProfileP2(
                                new F02ParseBudget(262144, 64, 32768, 4096, 4096, 262144),
                                true, true, true, current.WindFloor))
                                != Characters.CombatKits.AlphaWindCampaign.EconomicProfile(floor)
                            || AlphaGoogleApiClient.PublicD1AdmissionV2.WindProfile(floor)
                                != Characters.CombatKits.AlphaWindCampaign.EconomicProfile(floor))
                        {
                            throw new InvalidOperationException(
                                "Wind profile identity differs.");
                        }
                        // Library and arena are stored at the same index, so SelectLibrary and
                        // ArenaFor give the matching pair for a floor.
                        windLibraries[floor - 1] = current;
                        windArenas[floor - 1] = Arena.WithWindLibrary(current);
                    }
                }
            }
            internal CrossroadsD1VerifiedContent Arena { get; }
            internal bool UsesCharacterKits => characterKits != null;
            /// <summary>
            /// The profile a new Start is pinned to. With no Wind floor it is the highest enabled
            /// tier: balance, then equipment, then kits, then base. For example, a bundle with kits
            /// and equipment but no balance yields KnownEquipment. With a Wind floor it is that
            /// floor's campaign profile.
            /// </summary>
            internal string FreshProfile
            {
                get
                {
                    return SelectedWindFloor == 0
                        ? (UsesBalance ? KnownBalance : UsesEquipment ? KnownEquipment
                            : UsesCharacterKits ? KnownKits : KnownP2)
                        : Characters.CombatKits.AlphaWindCampaign.EconomicProfile(
                            SelectedWindFloor);
                }
            }
            /// <summary>
            /// The base P1 and P2 digests are checked every time, and the kits, equipment and
            /// balance digests only when that tier is requested. All of these checks run before
            /// CrossroadsD1VerifiedContent.Load or CrossroadsD1P2Library.Load touch the bytes, so a
            /// codec mismatch throws without decoding any content.
            /// </summary>
            internal static PublicD1CodecBundle Load(byte[] p1Arena, byte[] p2Library,
                F02ParseBudget bounds, bool useCharacterKits = false,
                bool equipment = false, bool balance = false)
            {
                if (CrossroadsD1Frames.Digest(CrossroadsD1Frames.EconomicProfile(
                        bounds)) != KnownP1
                    || CrossroadsD1Frames.Digest(
                        CrossroadsD1Frames.EconomicProfileP2(
                            bounds, false, false, false)) != KnownP2
                    || (useCharacterKits && CrossroadsD1Frames.Digest(
                        CrossroadsD1Frames.EconomicProfileP2(
                            bounds, true, false, false)) != KnownKits))
                {
                    throw new InvalidOperationException(
                        "The public D1 codecs differ from the pinned profiles.");
                }
                // Equipment requested without kits fails here already, before the constructor's
                // own chain check.
                if (equipment && (!useCharacterKits || CrossroadsD1Frames.Digest(
                    CrossroadsD1Frames.EconomicProfileP2(
                        bounds, true, true, false)) != KnownEquipment))
                {
                    throw new InvalidOperationException(
                        "Equipment codec differs from its pinned profile.");
                }
                if (balance && (!equipment || CrossroadsD1Frames.Digest(
                    CrossroadsD1Frames.EconomicProfileP2(
                        bounds, true, true, true)) != KnownBalance))
                {
                    throw new InvalidOperationException(
                        "Balance codec differs from its pinned profile.");
                }
                // The library is loaded against the same arena bytes. The constructor then derives
                // the kits, equipment, balance and Wind tiers from it.
                return new PublicD1CodecBundle(
                    CrossroadsD1VerifiedContent.Load(p1Arena),
                    CrossroadsD1P2Library.Load(p2Library, p1Arena),
                    useCharacterKits, equipment, balance);
            }
            /// <summary>
            /// True for the base profiles, for each enabled tier's digest, and, with balance, for
            /// any profile the campaign maps to a non-zero floor. AuthenticateAsync uses it to
            /// refuse journaled operations this bundle cannot decode.
            /// </summary>
            internal bool Supports(string profile)
            {
                return profile == KnownP1 || profile == KnownP2
                    || (UsesCharacterKits && profile == KnownKits)
                    || (UsesEquipment && profile == KnownEquipment)
                    || (UsesBalance && profile == KnownBalance)
                    || (UsesBalance
                        && Characters.CombatKits.AlphaWindCampaign.FloorForProfile(profile) != 0);
            }
            /// <summary>
            /// Delegates to the library chosen by SelectLibrary, so an unsupported profile throws
            /// and does not return false.
            /// </summary>
            internal bool TryGetVerifiedAbility(string profile, string id,
                out AbilitySpec ability)
            {
                return SelectLibrary(profile).TryGetVerifiedAbility(id, out ability);
            }
            /// <summary>
            /// A Wind profile is checked first, and it resolves only when balance is loaded. After
            /// that, exact digest matches pick the balance, equipment, base or kits library, each
            /// only if that tier exists. KnownP1 has no library here and throws.
            /// </summary>
            CrossroadsD1P2Library SelectLibrary(string profile)
            {
                int windFloor = Characters.CombatKits.AlphaWindCampaign
                    .FloorForProfile(profile);
                return UsesBalance && windFloor != 0 ? windLibraries[windFloor - 1]
                    : profile == KnownBalance && balanceLibrary != null
                    ? balanceLibrary
                    : profile == KnownEquipment && equipmentLibrary != null
                    ? equipmentLibrary
                    : profile == KnownP2
                    ? library : profile == KnownKits && characterKits != null
                    ? characterKits : throw new InvalidOperationException(
                        "Unknown original kit profile.");
            }
            /// <summary>
            /// Same library choice as TryGetVerifiedAbility; an unsupported profile throws.
            /// </summary>
            internal IReadOnlyList<(string UnitId, string Presentation,
                string Presentation2Bit)> ResolvePresentation(string profile,
                IReadOnlyList<F02Binding> bindings,
                IReadOnlyList<CrossroadsD1KitResolution.Binding> captured,
                IReadOnlyList<CrossroadsD1P2Library.Witness> witnesses)
            {
                return SelectLibrary(profile).ResolvePresentationIdentities(
                    bindings, captured, witnesses);
            }
            /// <summary>
            /// P1 builds a reader straight from the arena's catalog, identity and snapshot. Every
            /// P2-family profile gets its arena from ArenaFor and its library from SelectLibrary.
            /// The condition repeats SelectLibrary's acceptance rules, so an unsupported profile
            /// reaches the final throw, not a reader.
            /// </summary>
            internal CrossroadsD1StartReader CreateReader(string profile, Guid account, Guid key,
                long version, IReadOnlyList<CrossroadsD1KitResolution.ConfirmedUnit> confirmed,
                F02ParseBudget bounds)
            {
                if (profile == KnownP1)
                {
                    return CrossroadsD1StartReader.ForEconomicProfile(profile,
                        "QA", account, key, version, confirmed, Arena.Catalog, Arena.Identity,
                        Arena.Snapshot, bounds);
                }
                int windFloor = Characters.CombatKits.AlphaWindCampaign
                    .FloorForProfile(profile);
                if (profile == KnownP2 || (profile == KnownKits && characterKits != null)
                    || (profile == KnownEquipment && equipmentLibrary != null)
                    || (profile == KnownBalance && balanceLibrary != null)
                    || (UsesBalance && windFloor != 0))
                {
                    return CrossroadsD1StartReader.ForEconomicP2(profile, "QA", account, key,
                        version, confirmed, ArenaFor(profile), SelectLibrary(profile), bounds);
                }
                throw new InvalidOperationException(
                    "The original public D1 profile is not supported.");
            }
        }
        /// <summary>
        /// Admission state for one owner and one start key, created only by AuthenticateAsync. It
        /// checks each action against the scoped pin delegate and against the journal before
        /// transport may use ProfilePin.
        /// </summary>
        internal sealed class PublicD1HeadlessAdmission
        {
            /// <summary>
            /// Bound to this start key by BindFresh or BindRetained. It returns the pin string for
            /// an admitted action, and any other value means refusal.
            /// </summary>
            readonly AlphaGoogleApiClient.RequireEconomicPin scoped;
            /// <summary>
            /// 1 while a fresh Start is being prepared and the journal has no entry yet, otherwise
            /// 0. It is an int so that it can be used with Volatile.Read and Volatile.Write.
            /// </summary>
            int preparingStart;
            PublicD1HeadlessAdmission(AlphaGoogleQaSession owner, AlphaGoogleQaProfile profile,
                AlphaCrossroadsD1OperationJournal journal, PublicD1CodecBundle codecs,
                AlphaCrossroadsD1OperationJournal.Operation original, Guid startKey,
                string profilePin, AlphaGoogleApiClient.RequireEconomicPin scoped)
            {
                Owner = owner; CurrentProfile = profile; Journal = journal; Codecs = codecs;
                Original = original; StartKey = startKey; ProfilePin = profilePin;
                this.scoped = scoped; preparingStart = original == null ? 1 : 0;
            }
            internal AlphaGoogleQaSession Owner { get; }
            internal AlphaGoogleQaProfile CurrentProfile { get; }
            internal AlphaCrossroadsD1OperationJournal Journal { get; }
            internal PublicD1CodecBundle Codecs { get; }
            internal AlphaCrossroadsD1OperationJournal.Operation Original { get; }
            internal Guid StartKey { get; }
            internal string ProfilePin { get; }
            internal bool IsFresh => Original == null;
            /// <summary>
            /// Steps, in order: check the inputs, read the tiered admission, recheck that the owner
            /// did not change during the await, read the journal, bind the pin, then check every
            /// action the route will need. Any failure throws InvalidOperationException.
            /// </summary>
            internal static async Task<PublicD1HeadlessAdmission> AuthenticateAsync(
                AlphaGoogleQaSession owner, AlphaGoogleQaProfile profile,
                AlphaCrossroadsD1OperationJournal journal, PublicD1CodecBundle codecs,
                bool recoverExisting, CancellationToken token)
            {
                if (owner == null || profile == null || profile.AccountId == Guid.Empty
                    || journal == null || codecs == null
                    || !AlphaGoogleApiClient.MatchesPublicD1Origin(journal.Origin))
                {
                    throw new InvalidOperationException(
                        "An explicitly composed public D1 owner is required.");
                }
                token.ThrowIfCancellationRequested();
                AlphaGoogleApiClient.PublicD1AdmissionV2 admission = await ReadAdmissionAsync(
                    owner, profile, codecs, token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                // The owner is checked again after the await because the session's current
                // observation could change while the admission was being read.
                if (owner.RequireCurrentD1Observation(profile.ObservationOwner) != profile.AccountId)
                {
                    throw new InvalidOperationException("The headless D1 owner changed.");
                }
                AlphaCrossroadsD1OperationJournal.Operation original = journal.Read(
                    profile.AccountId);
                // The caller's intent must match the journal: recoverExisting=true needs a
                // retained operation and false needs none. A retained operation whose profile this
                // bundle does not support is also refused.
                if (recoverExisting != (original != null)
                    || (original != null && !codecs.Supports(original.Profile)))
                {
                    throw new InvalidOperationException(
                        "Use the explicit route for the retained public D1 operation.");
                }
                // Recovery reuses the journaled key and profile. A fresh start draws a new key and
                // pins codecs.FreshProfile.
                Guid startKey = original?.StartKey ?? Guid.NewGuid();
                string profilePin = original?.Profile ?? codecs.FreshProfile;
                // A fresh start binds only the key; a retained one binds the key together with the
                // journaled profile. A null result means the admission does not allow that
                // profile.
                AlphaGoogleApiClient.RequireEconomicPin scoped = original == null
                    ? admission.BindFresh(startKey)
                    : admission.BindRetained(startKey, profilePin);
                if (scoped == null)
                {
                    throw new InvalidOperationException(
                        "The required public D1 profile is not admitted.");
                }
                var result = new PublicD1HeadlessAdmission(owner, profile, journal, codecs,
                    original, startKey, profilePin, scoped);
                // Each action this route will need is checked before any transport. A fresh start
                // needs Start. A recovery needs RecoverStart, then History when a battle id was
                // journaled, then Command for the pending key.
                if (original == null)
                {
                    result.RequireAction(AlphaGoogleApiClient.EconomicAction.Start, startKey,
                        null, token);
                }
                else
                {
                    result.RequireAction(AlphaGoogleApiClient.EconomicAction.RecoverStart,
                        startKey, null, token);
                    if (original.Battle != Guid.Empty)
                    {
                        result.RequireAction(
                            AlphaGoogleApiClient.EconomicAction.History,
                            Guid.Empty, original.Battle, token);
                    }
                    if (original.Pending != null)
                    {
                        result.RequireAction(AlphaGoogleApiClient.EconomicAction.Command,
                            original.Pending.Key, original.Battle, token);
                    }
                }
                return result;
            }
            /// <summary>
            /// Picks the most specific admission the bundle supports. A selected Wind floor comes
            /// first, then balance, equipment and kits, and the V2 admission is used when none of
            /// them apply.
            /// </summary>
            internal static Task<AlphaGoogleApiClient.PublicD1AdmissionV2> ReadAdmissionAsync(
                AlphaGoogleQaSession owner, AlphaGoogleQaProfile profile,
                PublicD1CodecBundle codecs, CancellationToken token)
            {
                return codecs.SelectedWindFloor != 0
                    ? owner.ReadPublicD1AdmissionWindAsync(profile.ObservationOwner,
                        codecs.SelectedWindFloor, token)
                    : codecs.UsesBalance
                    ? owner.ReadPublicD1AdmissionBalanceAsync(
                        profile.ObservationOwner, token)
                    : codecs.UsesEquipment
                    ? owner.ReadPublicD1AdmissionEquipmentAsync(
                        profile.ObservationOwner, token)
                    : codecs.UsesCharacterKits
                    ? owner.ReadPublicD1AdmissionKitsAsync(profile.ObservationOwner, token)
                    : owner.ReadPublicD1AdmissionV2Async(profile.ObservationOwner, token);
            }
            /// <summary>
            /// Checks cancellation first and then that the session still maps the observation owner
            /// to this account.
            /// </summary>
            internal void RequireOwner(CancellationToken token)
            {
                token.ThrowIfCancellationRequested();
                if (Owner.RequireCurrentD1Observation(CurrentProfile.ObservationOwner)
                    != CurrentProfile.AccountId)
                    throw new InvalidOperationException("The headless D1 owner changed.");
            }
            /// <summary>
            /// Checks the owner and then asks the scoped delegate about this exact account, owner,
            /// start key, action, operation and battle. Any answer other than ProfilePin throws.
            /// </summary>
            internal void RequireAction(AlphaGoogleApiClient.EconomicAction action, Guid operation,
                Guid? battle, CancellationToken token = default)
            {
                RequireOwner(token);
                if (scoped(CurrentProfile.AccountId, CurrentProfile.ObservationOwner, StartKey,
                        action, operation, battle) != ProfilePin)
                {
                    throw new InvalidOperationException(
                        "The required public D1 action is not admitted.");
                }
            }
            /// <summary>
            /// Ends the preparation window, after which TransportPin needs a matching journal entry
            /// even for Start.
            /// </summary>
            internal void CompleteFreshPreparation()
            {
                Volatile.Write(ref preparingStart, 0);
            }
            /// <summary>
            /// Returns ProfilePin or null and never throws for a refusal. The scoped delegate must
            /// agree first, and then the current journal entry decides, so a journal changed by
            /// another step is seen on the next call.
            /// </summary>
            internal string TransportPin(Guid account, object owner, Guid start,
                AlphaGoogleApiClient.EconomicAction action, Guid operation, Guid? battle)
            {
                if (scoped(account, owner, start, action, operation, battle) != ProfilePin)
                    return null;
                AlphaCrossroadsD1OperationJournal.Operation current = Journal.Read(
                    CurrentProfile.AccountId);
                // During fresh preparation a Start is admitted only while the journal is still
                // empty for the account; once an operation is written, this returns null until
                // CompleteFreshPreparation runs.
                if (action == AlphaGoogleApiClient.EconomicAction.Start
                    && Volatile.Read(ref preparingStart) != 0)
                    return current == null ? ProfilePin : null;
                // Past that point the journal must hold this same start key and profile pin, or
                // every action is refused.
                if (current == null || current.StartKey != StartKey
                    || current.Profile != ProfilePin) return null;
                switch (action)
                {
                    // Start is allowed only for a fresh admission whose journaled operation has no
                    // battle id yet.
                    case AlphaGoogleApiClient.EconomicAction.Start:
                        return IsFresh && current.Battle == Guid.Empty ? ProfilePin : null;
                    // RecoverStart is the reverse: it needs a retained operation.
                    case AlphaGoogleApiClient.EconomicAction.RecoverStart:
                        return IsFresh ? null : ProfilePin;
                    // History needs the journaled battle id to equal the requested one. A null
                    // battle never equals a Guid, so it is refused.
                    case AlphaGoogleApiClient.EconomicAction.History:
                        return current.Battle == battle ? ProfilePin : null;
                    case AlphaGoogleApiClient.EconomicAction.RecoverCommand:
                    case AlphaGoogleApiClient.EconomicAction.Command:
                        // With no pending command, Pending?.Key is null and never equals
                        // operation, so RecoverCommand and Command are refused until a command is
                        // journaled.
                        return current.Battle == battle && current.Pending?.Key == operation
                            ? ProfilePin : null;
                    // Actions not listed above are refused.
                    default:
                        return null;
                }
            }
        }
        /// <summary>
        /// Headless counterpart of OpenEconomicBattleAsync that returns a presentation frame and
        /// builds no shell. It needs the codec bundle and public transport, and the caller must
        /// pass the session this binding created.
        /// </summary>
        internal async Task<CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame>
            OpenPublicHeadlessAsync(
            AlphaGoogleQaSession owner, AlphaGoogleQaProfile profile,
            CancellationToken token, bool recoverExisting)
        {
            if (headlessCodecs == null || !UsesPublicTransport || owner == null
                || owner != createdSession || profile == null
                || profile.AccountId == Guid.Empty)
            {
                throw new InvalidOperationException(
                    "An explicitly composed public D1 owner is required.");
            }
            // Atomic 0→1 swap, so a second concurrent headless open throws while the first is
            // running; the finally block resets the flag.
            if (Interlocked.CompareExchange(ref headlessOpening, 1, 0) != 0)
            {
                throw new InvalidOperationException(
                    "A headless D1 operation is already in progress.");
            }
            try
            {
                // Recovery authenticates with the unfloored bundle, whose Wind libraries still
                // cover every floor. A fresh start uses the floor from SelectWindFloor, which is 0
                // when none was chosen, and WithWindFloor then returns the same bundle.
                PublicD1HeadlessAdmission admitted = await
                    PublicD1HeadlessAdmission.AuthenticateAsync(owner, profile, journal,
                        recoverExisting ? headlessCodecs
                            : headlessCodecs.WithWindFloor(requestedWindFloor),
                        recoverExisting, token).ConfigureAwait(false);
                admitted.RequireOwner(token);
                Guid key = admitted.StartKey;
                if (admitted.IsFresh)
                {
                    // Start is checked before and after each collection page read, so a change of
                    // owner or journal while paging stops the read.
                    IReadOnlyList<AlphaGoogleQaProfile> pages = await
                        ReadConfirmedCollection(owner, profile, token,
                            () => admitted.RequireAction(
                                AlphaGoogleApiClient.EconomicAction.Start, key, null, token))
                        .ConfigureAwait(false);
                    // Each await below is followed by another Start check, because the journal,
                    // the owner or the cancellation state may change while it is pending.
                    admitted.RequireAction(AlphaGoogleApiClient.EconomicAction.Start, key, null,
                        token);
                    CrossroadsD1GoogleStartObservation observation = await
                        CrossroadsD1GoogleStartObservation.PrepareEconomicTransportAsync(admitted,
                            pages, budget, token).ConfigureAwait(false);
                    admitted.RequireAction(AlphaGoogleApiClient.EconomicAction.Start, key, null,
                        token);
                    CrossroadsD1StartReader.Opening opening = await observation
                        .CaptureAuthenticatedOpeningAsync(
                            CrossroadsD1RequestKind.Start,
                            observation.CreateEconomicStartRequest(), token)
                        .ConfigureAwait(false);
                    admitted.RequireAction(AlphaGoogleApiClient.EconomicAction.Start, key, null,
                        token);
                    // The opening the observation stores must be the same object just captured;
                    // any other instance means it was replaced in between.
                    if (!ReferenceEquals(opening, observation.ReadAuthenticatedOpening()))
                        throw new InvalidOperationException(
                            "The authenticated public D1 opening changed.");
                    // maximumRoots limits the roots accepted when the battle is bound.
                    observation.BindAuthenticatedBattle(maximumRoots);
                    CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame
                        freshFrame = observation.CaptureAuthenticatedPresentationFrame();
                    admitted.RequireOwner(token);
                    return freshFrame;
                }
                // Recovery route: the observation is reopened from the journal and the frame is
                // rebuilt from battle history within the history limits.
                CrossroadsD1GoogleStartObservation recovered = await
                    CrossroadsD1GoogleStartObservation.ReopenEconomicTransportAsync(admitted,
                        budget, token).ConfigureAwait(false);
                admitted.RequireAction(AlphaGoogleApiClient.EconomicAction.RecoverStart, key, null,
                    token);
                CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame frame = await
                    recovered.RestoreEconomicFrameAsync(maximumRoots, historyBudget,
                        bundlesPerPage, maximumReceiptBytes, maximumHistoryBundles,
                        maximumHistoryPages, maximumHistoryBytes, token).ConfigureAwait(false);
                // History is checked against the battle id of the restored frame, which may differ
                // from any id seen earlier.
                admitted.RequireAction(AlphaGoogleApiClient.EconomicAction.History,
                    Guid.Empty, frame.BattleId, token);
                // A command key journaled but not yet confirmed is reconciled before returning;
                // without one the restored frame is returned as it is.
                Guid? pending = recovered.ReadPendingEconomicCommandKey();
                if (pending != null)
                {
                    admitted.RequireAction(AlphaGoogleApiClient.EconomicAction.Command,
                        pending.Value, frame.BattleId, token);
                    // Reconciling may replace the frame, so Command and History are checked
                    // again against the new battle id.
                    frame = await recovered.RecoverAndReconcileEconomicCommandAsync(
                        pending.Value, historyBudget, bundlesPerPage, maximumReceiptBytes,
                        maximumHistoryBundles, maximumHistoryPages, maximumHistoryBytes,
                        token, true).ConfigureAwait(false);
                    admitted.RequireAction(AlphaGoogleApiClient.EconomicAction.Command,
                        pending.Value, frame.BattleId, token);
                    admitted.RequireAction(AlphaGoogleApiClient.EconomicAction.History,
                        Guid.Empty, frame.BattleId, token);
                }
                admitted.RequireOwner(token);
                return frame;
            }
            finally
            {
                // Cleared on success, failure and cancellation alike, so a later headless open can
                // run.
                Volatile.Write(ref headlessOpening, 0);
            }
        }
        /// <summary>
        /// Opens the current owner's battle in a shell under the given host and attaches its
        /// command controls (new keys from Guid.NewGuid). Without retry or another, a retained
        /// operation is restored from the journal and its history, and an empty journal starts a
        /// new battle. Another archives the settled current battle and starts a new one; retry
        /// sends the original unconfirmed Start again under its own key. The authority is the
        /// private QA authority, else the public admission: P1 without codecs, otherwise the tiered
        /// admission (the selected Wind floor for a new Start, the original's floor otherwise)
        /// bound fresh to the Start key or retained to the original. opening is held throughout,
        /// and the observation becomes current as soon as it exists, so a failed open still
        /// reports its verified expiry.
        /// </summary>
        internal async Task<F02ClientQaBattleShell> OpenEconomicBattleAsync(
            AlphaGoogleQaSession owner, AlphaGoogleQaProfile profile, Transform parent,
            UnityEngine.EventSystems.EventSystem events,
            UnityEngine.EventSystems.BaseInputModule input, bool another, bool retry,
            CancellationToken token)
        {
            // Unity-thread only. Together with the opening flag this keeps two interactive opens
            // from overlapping.
            ApplicationRoot.RequireF02QaUnityThread();
            CrossroadsD1GoogleStartObservation.ExpiryRotationProof expiry = null;
            // Refuses while either open path is running, without a catalog, when both another and
            // retry are set, or when the owner is not this binding's current session. For another,
            // HasSettledOperation must be true, and its out parameter fills expiry, which is used
            // later when the predecessor is archived.
            if (opening || headlessOpening != 0 || catalog == null || (another && retry)
                || owner == null || owner != createdSession || profile == null
                || owner.RequireCurrentD1Observation(profile.ObservationOwner) != profile.AccountId
                || (retry && !CanRetryUnconfirmedStart(owner, profile))
                || (another && currentObservation?.HasSettledOperation(out expiry) != true))
            {
                throw new InvalidOperationException(
                    "The economic battle requires its current idle owner.");
            }
            // Set only after every check passes, and cleared in finally together with the retry
            // cache.
            opening = true;
            try
            {
                AlphaCrossroadsD1OperationJournal.Operation original =
                    journal.Read(profile.AccountId);
                // retry=true → not fresh, reuse the original key. Otherwise an empty journal or
                // another=true → fresh with a new key. Otherwise → recover the journaled
                // operation. Retry and recovery dereference original, which
                // CanRetryUnconfirmedStart and the journal read make non-null.
                bool fresh = !retry && (original == null || another);
                Guid startKey = fresh ? Guid.NewGuid() : original.StartKey;
                // Null when the binding has no codec bundle. A fresh start uses the requested
                // floor; a retry or recovery uses the floor of the journaled profile, which is 0
                // for non-Wind profiles.
                PublicD1CodecBundle codecs = headlessCodecs?.WithWindFloor(fresh
                    ? requestedWindFloor
                    : Characters.CombatKits.AlphaWindCampaign.FloorForProfile(original.Profile));
                // A private authority, when set, is used as is. Without codecs the plain P1
                // admission is read; with codecs the tiered admission is bound.
                AlphaGoogleApiClient.RequireEconomicPin pin = authority;
                if (pin == null && codecs == null)
                    pin = await owner.ReadPublicD1AdmissionAsync(profile.ObservationOwner, token);
                else if (pin == null)
                {
                    AlphaGoogleApiClient.PublicD1AdmissionV2 admission = await
                        PublicD1HeadlessAdmission.ReadAdmissionAsync(owner, profile, codecs, token);
                    // A retry re-sends the original Start, so like a fresh start it binds only the
                    // key.
                    pin = fresh || retry ? admission.BindFresh(startKey)
                        : admission.BindRetained(startKey, original.Profile);
                }
                if (pin == null)
                    throw new InvalidOperationException(
                        "The required public D1 profile is not admitted.");
                CrossroadsD1GoogleStartObservation observation;
                F02ClientQaBattleShell shell;
                // Fresh and retry both read the confirmed collection and prepare a Start
                // observation; recovery reopens from the journal and restores from history.
                if (fresh || retry)
                {
                    IReadOnlyList<AlphaGoogleQaProfile> pages =
                        await ReadConfirmedCollection(owner, profile, token);
                    observation = retry
                        ? await CrossroadsD1GoogleStartObservation.PrepareOriginalStartRetryAsync(
                            owner, profile, pages, journal, original, content, budget, pin,
                            codecs, token)
                        : await CrossroadsD1GoogleStartObservation.PrepareEconomicTransportAsync(
                            owner, startKey, profile, pages, content, budget, pin, token, codecs);
                    // A new Start takes the journal, archiving the settled predecessor for
                    // another battle.
                    if (fresh)
                        observation.RequireDurableOperations(journal,
                            another ? currentObservation : null, expiry);
                    // Made current before the shell is built, so if shell creation fails,
                    // HasVerifiedExpiredBattle and the receipt queries still see this observation.
                    currentObservation = observation;
                    // Public write admission is needed only on the public path; a private
                    // authority skips it.
                    if (authority == null) observation.RequirePublicWriteAdmission(pin);
                    shell = await F02ClientQaBattleShell.CreateEconomicD1Async(parent, events,
                        input, observation, content, catalog, budget, maximumRoots, cellSize,
                        elevationStep, token);
                }
                else
                {
                    // No collection read here; the retained operation supplies the state.
                    observation = await CrossroadsD1GoogleStartObservation
                        .ReopenEconomicTransportAsync(owner, profile, journal, content, budget,
                            pin, token, null, codecs);
                    currentObservation = observation;
                    if (authority == null) observation.RequirePublicWriteAdmission(pin);
                    shell = await F02ClientQaBattleShell.RestoreEconomicD1Async(parent, events,
                        input, observation, content, catalog, budget, maximumRoots,
                        historyBudget, bundlesPerPage, maximumReceiptBytes,
                        maximumHistoryBundles, maximumHistoryPages, maximumHistoryBytes,
                        cellSize, elevationStep, token);
                }
                // Guid.NewGuid is passed as a method group, so each command the controls issue
                // gets its own new key.
                shell.EnableD1CommandControls(Guid.NewGuid);
                return shell;
            }
            finally
            {
                // The journal may have changed, so the retry cache is reread.
                opening = false;
                retryCache = null;
                retryCacheOwner = null;
            }
        }
        /// <summary>
        /// Follows the profile cursor until it is null and collects every page. It refuses a wrong
        /// owner, a repeated cursor, or a page count over maximumCollectionPages.
        /// </summary>
        async Task<IReadOnlyList<AlphaGoogleQaProfile>> ReadConfirmedCollection(
            AlphaGoogleQaSession owner, AlphaGoogleQaProfile profile,
            CancellationToken token, Action verifyAdmission = null)
        {
            var pages = new List<AlphaGoogleQaProfile>();
            var seen = new HashSet<Guid>();
            Guid? cursor = null;
            do
            {
                // The limit is checked before each read, so with maximumCollectionPages = 3 three
                // pages are read and a fourth request, made while the cursor is still set, throws.
                if (pages.Count == maximumCollectionPages)
                    throw new InvalidOperationException(
                        "The admitted collection page limit was exceeded.");
                // Called before and after each read when supplied; OpenPublicHeadlessAsync uses it
                // to recheck Start admission.
                verifyAdmission?.Invoke();
                AlphaGoogleQaProfile page = await owner.ReadProfileAsync(
                    cursor, token);
                token.ThrowIfCancellationRequested();
                verifyAdmission?.Invoke();
                // Every page must belong to the same account and the same observation owner
                // reference as the profile.
                if (page == null || page.AccountId != profile.AccountId
                    || page.ObservationOwner != profile.ObservationOwner)
                    throw new InvalidOperationException(
                        "The authenticated collection owner changed.");
                pages.Add(page);
                cursor = page.NextCursor;
                // A cursor seen before would loop, so it throws instead; the HashSet records each
                // non-null cursor.
                if (cursor != null && !seen.Add(cursor.Value))
                    throw new InvalidOperationException(
                        "The authenticated collection cursor repeated.");
            } while (cursor != null);
            return pages;
        }
        readonly Uri origin;
        readonly Func<AlphaGoogleQaSession> sessionFactory;
        /// <summary>
        /// Non-null only for the private QA binding; public bindings pass null and use admissions
        /// instead.
        /// </summary>
        readonly AlphaGoogleApiClient.RequireEconomicPin authority;
        readonly AlphaCrossroadsD1OperationJournal journal;
        readonly CrossroadsD1VerifiedContent content;
        readonly BattleVisualCatalog catalog;
        /// <summary>
        /// On the public asset path both hold the same budget built from PublicInviteLimits.
        /// </summary>
        readonly F02ParseBudget budget, historyBudget;
        readonly int maximumRoots, maximumCollectionPages, bundlesPerPage, maximumReceiptBytes,
            maximumHistoryBundles, maximumHistoryPages, maximumHistoryBytes;
        readonly float cellSize, elevationStep;
        /// <summary>
        /// Set once by CreateSession, or preset by CreatePublicHeadless. Every owner check compares
        /// against it.
        /// </summary>
        AlphaGoogleQaSession createdSession;
        CrossroadsD1GoogleStartObservation currentObservation;
        /// <summary>
        /// Plain bool guard for the Unity-thread path; headlessOpening is a separate int because it
        /// is changed with Interlocked.
        /// </summary>
        bool opening;
        readonly PublicD1CodecBundle headlessCodecs;
        /// <summary>
        /// 0 until SelectWindFloor stores a floor; only fresh starts read it.
        /// </summary>
        int requestedWindFloor;
        int headlessOpening;
        /// <summary>
        /// The journal read is cached per observation owner reference and dropped after opens and
        /// archives, which can change the journal.
        /// </summary>
        object retryCacheOwner;
        AlphaCrossroadsD1OperationJournal.Operation retryCache;

        /// <summary>Select the Wind floor for the current idle owner.</summary>
        public void SelectWindFloor(AlphaGoogleQaSession owner, AlphaGoogleQaProfile profile,
            int floor)
        {
            // Only allowed while idle on the Unity thread, for the current public owner, and when
            // the codec bundle has balance.
            ApplicationRoot.RequireF02QaUnityThread();
            if (opening || headlessOpening != 0 || headlessCodecs?.UsesBalance != true
                || owner == null || owner != createdSession || profile == null
                || owner.RequireCurrentD1Observation(profile.ObservationOwner) != profile.AccountId)
            {
                throw new InvalidOperationException(
                    "Wind selection requires the current idle public owner.");
            }
            // The return value is discarded; the call runs before the store, so an exception from
            // it leaves requestedWindFloor unchanged.
            Characters.CombatKits.AlphaWindCampaign.EconomicProfile(floor);
            requestedWindFloor = floor;
        }

        /// <summary>
        /// True for the public factories and CreatePublicHeadless, false for the private
        /// constructor.
        /// </summary>
        public bool UsesPublicTransport { get; }
        /// <summary>
        /// Private QA constructor: a null authority throws ArgumentNullException, and public
        /// transport is off.
        /// </summary>
        internal GoogleQaEconomicBattleBinding(Uri origin,
            Func<AlphaGoogleQaSession> sessionFactory,
            AlphaGoogleApiClient.RequireEconomicPin authority,
            AlphaCrossroadsD1OperationJournal journal,
            CrossroadsD1VerifiedContent content, BattleVisualCatalog catalog,
            F02ParseBudget budget, F02ParseBudget historyBudget, int maximumRoots,
            int maximumCollectionPages, int bundlesPerPage, int maximumReceiptBytes,
            int maximumHistoryBundles, int maximumHistoryPages, int maximumHistoryBytes,
            float cellSize, float elevationStep)
            : this(origin, sessionFactory, authority
                ?? throw new ArgumentNullException(nameof(authority)), journal, content, catalog,
                budget, historyBudget, maximumRoots, maximumCollectionPages, bundlesPerPage,
                maximumReceiptBytes, maximumHistoryBundles, maximumHistoryPages, maximumHistoryBytes,
                cellSize, elevationStep, false)
        { }
        /// <summary>
        /// Validates all inputs first, then builds one parse budget and uses it for both the live
        /// and the history budget.
        /// </summary>
        public static GoogleQaEconomicBattleBinding CreatePublicFromAssets(TextAsset export,
            ScriptableObject visuals, PublicInviteLimits limits)
        {
            ValidatePublicInviteInputs(export, visuals, limits);
            F02ParseBudget parseBudget = CreatePublicInviteParseBudget(limits);
            return CreatePublic(AlphaServiceOrigin.Current,
                new CrossroadsD1TransportCapability(limits.postRequestBytes,
                    limits.postResponseBytes,
                    TimeSpan.FromMilliseconds(limits.postTimeoutMilliseconds)),
                new CrossroadsD1TransportCapability(limits.historyRequestBytes,
                    limits.historyResponseBytes,
                    TimeSpan.FromMilliseconds(limits.historyTimeoutMilliseconds)),
                CrossroadsD1VerifiedContent.Load(export.bytes),
                (BattleVisualCatalog)visuals, parseBudget, parseBudget,
                limits.maximumRoots, limits.maximumCollectionPages, limits.bundlesPerPage,
                limits.maximumReceiptBytes, limits.maximumHistoryBundles,
                limits.maximumHistoryPages, limits.maximumHistoryBytes,
                limits.cellSize, limits.elevationStep);
        }

        /// <summary>Create the explicit P1+P2 gated polish battle.</summary>
        public static GoogleQaEconomicBattleBinding CreatePublicP2FromAssets(
            TextAsset arena, TextAsset library, ScriptableObject visuals,
            PublicInviteLimits limits, bool characterKits = false, bool equipment = false,
            bool balance = false)
        {
            // The library asset is checked separately because the shared validator only covers the
            // arena, visuals and limits.
            ValidatePublicInviteInputs(arena, visuals, limits);
            if (library == null) throw new ArgumentNullException(nameof(library));
            F02ParseBudget parseBudget = CreatePublicInviteParseBudget(limits);
            // Loads the codecs, so every requested tier is verified against its pin before any
            // transport or journal is opened.
            PublicD1CodecBundle codecs = PublicD1CodecBundle.Load(arena.bytes, library.bytes,
                parseBudget, characterKits, equipment, balance);
            Uri origin = AlphaServiceOrigin.Current;
            var post = new CrossroadsD1TransportCapability(limits.postRequestBytes,
                limits.postResponseBytes,
                TimeSpan.FromMilliseconds(limits.postTimeoutMilliseconds));
            var history = new CrossroadsD1TransportCapability(limits.historyRequestBytes,
                limits.historyResponseBytes,
                TimeSpan.FromMilliseconds(limits.historyTimeoutMilliseconds));
            // Passes codecs.Arena as the content, which is the reference the main constructor's
            // ReferenceEquals check for headless codecs needs.
            return new GoogleQaEconomicBattleBinding(origin,
                () => AlphaGoogleQaSession.CreatePublicEconomicD1Session(origin, post, history),
                null,
                AlphaCrossroadsD1OperationJournal.OpenForCurrentWindowsProfile(origin),
                codecs.Arena, (BattleVisualCatalog)visuals, parseBudget, parseBudget,
                limits.maximumRoots, limits.maximumCollectionPages, limits.bundlesPerPage,
                limits.maximumReceiptBytes, limits.maximumHistoryBundles,
                limits.maximumHistoryPages, limits.maximumHistoryBytes,
                limits.cellSize, limits.elevationStep, true, codecs);
        }
        /// <summary>Validate exports without allocating decode buffers.</summary>
        public static void ValidatePublicInviteInputs(TextAsset export,
            ScriptableObject visuals, PublicInviteLimits limits)
        {
            // A visuals object that is not a BattleVisualCatalog is refused here, so the casts in
            // the factories do not fail.
            if (export == null || !(visuals is BattleVisualCatalog) || limits == null)
            {
                throw new ArgumentException(
                    "Verified Crossroads content, its visuals and explicit limits are required.");
            }
            F02ParseBudget parseBudget = CreatePublicInviteParseBudget(limits);
            // The capability objects are created and discarded, so that any checks their
            // constructors make run before an asset is decoded.
            new CrossroadsD1TransportCapability(limits.postRequestBytes,
                limits.postResponseBytes,
                TimeSpan.FromMilliseconds(limits.postTimeoutMilliseconds));
            new CrossroadsD1TransportCapability(limits.historyRequestBytes,
                limits.historyResponseBytes,
                TimeSpan.FromMilliseconds(limits.historyTimeoutMilliseconds));
            // Upper bounds come from the parse budget. For example, with parseArrayItems = 4096,
            // maximumRoots and bundlesPerPage may each be at most 4096, and bundlesPerPage never
            // above 65536 whatever the budget. Receipts are capped at 1048576 bytes. !(x > 0f)
            // rejects zero, negative and NaN sizes, and infinities are rejected separately.
            if (limits.maximumRoots <= 0 || limits.maximumRoots > parseBudget.MaximumArrayItems
                || limits.maximumCollectionPages <= 0 || limits.bundlesPerPage <= 0
                || limits.bundlesPerPage > Math.Min(65536, parseBudget.MaximumArrayItems)
                || limits.maximumReceiptBytes <= 0
                || limits.maximumReceiptBytes > 1048576 || limits.maximumHistoryBundles <= 0
                || limits.maximumHistoryPages <= 0 || limits.maximumHistoryBytes <= 0
                || !(limits.cellSize > 0f)
                || !(limits.elevationStep > 0f) || float.IsInfinity(limits.cellSize)
                || float.IsInfinity(limits.elevationStep))
            {
                throw new ArgumentException("The public invite build limits are invalid.");
            }
        }
        /// <summary>
        /// Maps the six parse fields in order: input bytes, depth, values, array items, string
        /// bytes, output bytes.
        /// </summary>
        static F02ParseBudget CreatePublicInviteParseBudget(PublicInviteLimits limits)
        {
            return new F02ParseBudget(limits.parseInputBytes, limits.parseDepth,
                limits.parseValues, limits.parseArrayItems, limits.parseStringBytes,
                limits.parseOutputBytes);
        }
        /// <summary>
        /// Unlike the private path, the origin must be exactly the public one, and the journal is
        /// opened for the current Windows profile at that origin.
        /// </summary>
        internal static GoogleQaEconomicBattleBinding CreatePublic(Uri origin,
            CrossroadsD1TransportCapability post, CrossroadsD1TransportCapability history,
            CrossroadsD1VerifiedContent content, BattleVisualCatalog catalog,
            F02ParseBudget budget, F02ParseBudget historyBudget, int maximumRoots,
            int maximumCollectionPages, int bundlesPerPage, int maximumReceiptBytes,
            int maximumHistoryBundles, int maximumHistoryPages, int maximumHistoryBytes,
            float cellSize, float elevationStep)
        {
            if (!AlphaGoogleApiClient.MatchesPublicD1Origin(origin))
                throw new ArgumentException(
                    "The economic binding requires the exact public origin.", nameof(origin));
            // Both transport capabilities are needed because the session factory captures them.
            if (post == null || history == null) throw new ArgumentNullException();
            return new GoogleQaEconomicBattleBinding(origin,
                () => AlphaGoogleQaSession.CreatePublicEconomicD1Session(origin, post, history),
                null,
                AlphaCrossroadsD1OperationJournal.OpenForCurrentWindowsProfile(origin),
                content, catalog, budget, historyBudget, maximumRoots,
                maximumCollectionPages, bundlesPerPage, maximumReceiptBytes,
                maximumHistoryBundles, maximumHistoryPages, maximumHistoryBytes,
                cellSize, elevationStep, true);
        }

        /// <summary>
        /// Forwards with no headless codec bundle.
        /// </summary>
        GoogleQaEconomicBattleBinding(Uri origin, Func<AlphaGoogleQaSession> sessionFactory,
            AlphaGoogleApiClient.RequireEconomicPin authority,
            AlphaCrossroadsD1OperationJournal journal,
            CrossroadsD1VerifiedContent content, BattleVisualCatalog catalog,
            F02ParseBudget budget, F02ParseBudget historyBudget, int maximumRoots,
            int maximumCollectionPages, int bundlesPerPage, int maximumReceiptBytes,
            int maximumHistoryBundles, int maximumHistoryPages, int maximumHistoryBytes,
            float cellSize, float elevationStep, bool publicTransport)
            : this(origin, sessionFactory, authority, journal, content, catalog, budget,
                historyBudget, maximumRoots, maximumCollectionPages, bundlesPerPage,
                maximumReceiptBytes, maximumHistoryBundles, maximumHistoryPages,
                maximumHistoryBytes, cellSize, elevationStep, publicTransport, null)
        { }
        /// <summary>
        /// Main constructor. Every other constructor and factory ends here, and it checks origin
        /// custody, bounds and the codec rules.
        /// </summary>
        GoogleQaEconomicBattleBinding(Uri origin, Func<AlphaGoogleQaSession> sessionFactory,
            AlphaGoogleApiClient.RequireEconomicPin authority,
            AlphaCrossroadsD1OperationJournal journal,
            CrossroadsD1VerifiedContent content, BattleVisualCatalog catalog,
            F02ParseBudget budget, F02ParseBudget historyBudget, int maximumRoots,
            int maximumCollectionPages, int bundlesPerPage, int maximumReceiptBytes,
            int maximumHistoryBundles, int maximumHistoryPages, int maximumHistoryBytes,
            float cellSize, float elevationStep, bool publicTransport,
            PublicD1CodecBundle headlessCodecs)
        {
            // The origin must fit the transport kind and equal the journal's origin. A null
            // journal makes Equals(null) false and throws here.
            if (!(publicTransport
                ? AlphaGoogleApiClient.MatchesPublicD1Origin(origin)
                : AlphaGoogleQaSession.MatchesPrivateQaOrigin(origin))
                || !origin.Equals(journal?.Origin))
            {
                throw new ArgumentException(
                    "The economic binding requires custody for its admitted origin.",
                    nameof(origin));
            }
            UsesPublicTransport = publicTransport;
            // This constructor checks only that the bounds are positive and finite; the upper
            // limits are checked in ValidatePublicInviteInputs and CreatePublicHeadless.
            if (maximumRoots <= 0 || maximumCollectionPages <= 0 || bundlesPerPage <= 0
                || maximumReceiptBytes <= 0 || maximumHistoryBundles <= 0
                || maximumHistoryPages <= 0 || maximumHistoryBytes <= 0 || !(cellSize > 0f)
                || !(elevationStep > 0f)
                || float.IsInfinity(cellSize) || float.IsInfinity(elevationStep))
                throw new ArgumentException("Explicit economic battle bounds are required.");
            this.origin = origin;
            this.sessionFactory = sessionFactory ?? throw new ArgumentNullException(nameof(sessionFactory));
            this.authority = authority;
            this.journal = journal;
            this.content = content ?? throw new ArgumentNullException(nameof(content));
            // A codec bundle requires public transport, no private authority, and content that is
            // the bundle's own Arena instance.
            if (headlessCodecs != null && (!publicTransport || authority != null
                || !ReferenceEquals(content, headlessCodecs.Arena)))
            {
                throw new ArgumentException(
                    "Headless D1 requires the verified public codec bundle.");
            }
            // The catalog may be null only with a codec bundle; CanRetryUnconfirmedStart and
            // OpenEconomicBattleAsync refuse without one.
            this.catalog = headlessCodecs != null ? catalog
                : catalog ?? throw new ArgumentNullException(nameof(catalog));
            this.headlessCodecs = headlessCodecs;
            this.budget = F02ParseBudget.Require(budget);
            this.historyBudget = F02ParseBudget.Require(historyBudget);
            this.maximumRoots = maximumRoots;
            this.maximumCollectionPages = maximumCollectionPages;
            this.bundlesPerPage = bundlesPerPage;
            this.maximumReceiptBytes = maximumReceiptBytes;
            this.maximumHistoryBundles = maximumHistoryBundles;
            this.maximumHistoryPages = maximumHistoryPages;
            this.maximumHistoryBytes = maximumHistoryBytes;
            this.cellSize = cellSize;
            this.elevationStep = elevationStep;
        }
        /// <summary>
        /// Wraps an existing session for headless use. The binding has no catalog, so the
        /// shell-opening path refuses it, and cellSize and elevationStep are fixed at 1, which
        /// satisfies the constructor's positive check.
        /// </summary>
        internal static GoogleQaEconomicBattleBinding CreatePublicHeadless(
            AlphaGoogleQaSession owner, AlphaCrossroadsD1OperationJournal journal,
            PublicD1CodecBundle codecs, F02ParseBudget budget, F02ParseBudget historyBudget,
            int maximumRoots, int maximumCollectionPages, int bundlesPerPage,
            int maximumReceiptBytes, int maximumHistoryBundles, int maximumHistoryPages,
            int maximumHistoryBytes)
        {
            if (owner == null || codecs == null || journal == null)
                throw new ArgumentNullException();
            // Upper limits matching ValidatePublicInviteInputs: roots within the live budget's
            // array limit, bundles per page within min(65536, history array limit), receipts up to
            // 1048576 bytes.
            if (maximumRoots > F02ParseBudget.Require(budget).MaximumArrayItems
                || bundlesPerPage > Math.Min(65536,
                    F02ParseBudget.Require(historyBudget).MaximumArrayItems)
                || maximumReceiptBytes > 1048576)
                throw new ArgumentException("Invalid headless D1 bounds.");
            // createdSession is preset to the given owner, so CreateSession on this binding always
            // throws.
            return new GoogleQaEconomicBattleBinding(journal.Origin, () => owner, null, journal,
                codecs.Arena, null, budget, historyBudget, maximumRoots,
                maximumCollectionPages, bundlesPerPage, maximumReceiptBytes,
                maximumHistoryBundles, maximumHistoryPages, maximumHistoryBytes, 1f, 1f,
                true, codecs)
            { createdSession = owner };
        }
        public bool MatchesOrigin(Uri origin) => this.origin.Equals(origin);
        /// <summary>
        /// A binding hands out a single session. A second call, or a call for another origin,
        /// throws; so does a factory returning null, and in that case createdSession stays unset.
        /// </summary>
        public AlphaGoogleQaSession CreateSession(Uri origin)
        {
            ApplicationRoot.RequireF02QaUnityThread();
            if (!MatchesOrigin(origin) || createdSession != null)
                throw new InvalidOperationException("The economic binding belongs to one Home session.");
            AlphaGoogleQaSession result = sessionFactory();
            if (result == null) throw new InvalidOperationException("The economic session is unavailable.");
            createdSession = result;
            return result;
        }
        /// <summary>
        /// Never throws for the common mismatches: a missing or foreign owner, an empty account, or
        /// an owner change that RequireCurrentD1Observation reports as InvalidOperationException
        /// all give false.
        /// </summary>
        public bool IsCurrentPublicProfile(AlphaGoogleQaSession owner,
            AlphaGoogleQaProfile profile)
        {
            if (!UsesPublicTransport || owner == null || owner != createdSession
                || profile == null || profile.AccountId == Guid.Empty)
                return false;
            try
            {
                return owner.RequireCurrentD1Observation(profile.ObservationOwner)
                    == profile.AccountId;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
        /// <summary>
        /// True only for a retained operation whose Start has no battle id and no pending command,
        /// and whose profile is either the literal base P2 digest (the same value as KnownP2) or,
        /// with balance loaded, a Wind floor profile. Journal I/O errors and owner errors give
        /// false.
        /// </summary>
        public bool CanRetryUnconfirmedStart(AlphaGoogleQaSession owner,
            AlphaGoogleQaProfile profile)
        {
            if (opening || !UsesPublicTransport || headlessCodecs == null
                || catalog == null || owner == null || owner != createdSession
                || profile == null)
                return false;
            try
            {
                if (owner.RequireCurrentD1Observation(profile.ObservationOwner)
                    != profile.AccountId)
                    return false;
                // The journal is reread only when the observation owner reference changes or the
                // cache was cleared.
                if (!ReferenceEquals(retryCacheOwner, profile.ObservationOwner))
                {
                    retryCacheOwner = profile.ObservationOwner;
                    retryCache = journal.Read(profile.AccountId);
                }
                return retryCache != null && retryCache.Battle == Guid.Empty
                    && retryCache.Pending == null
                    && (retryCache.Profile == "0803DFDA5A6472B047558F7267549E1B22AB8A99784A693550365A6A376E5150"
                        || (headlessCodecs?.UsesBalance == true
                            && Characters.CombatKits.AlphaWindCampaign.FloorForProfile(
                                retryCache.Profile) != 0));
            }
            catch (Exception exception)
                when (exception is InvalidOperationException || exception is IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// An unreadable journal (IOException) is reported as a retained battle, not as an empty
        /// one.
        /// </summary>
        public bool HasRetainedPublicBattle(
            AlphaGoogleQaSession owner, AlphaGoogleQaProfile profile)
        {
            ApplicationRoot.RequireF02QaUnityThread();
            if (!IsCurrentPublicProfile(owner, profile)) return false;
            try { return journal.Read(profile.AccountId) != null; }
            catch (IOException) { return true; }
        }

        /// <summary>Battle id of the current owner's durable operation.</summary>
        public Guid RetainedPublicBattleId(
            AlphaGoogleQaSession owner, AlphaGoogleQaProfile profile)
        {
            // Throws rather than returning Empty when an open is running or the owner changed.
            ApplicationRoot.RequireF02QaUnityThread();
            if (opening || !IsCurrentPublicProfile(owner, profile))
                throw new InvalidOperationException("The original owner changed.");
            // Empty for both no operation and an operation whose Start has not produced a battle
            // yet.
            return journal.Read(profile.AccountId)?.Battle ?? Guid.Empty;
        }
        /// <summary>Archive a retained operation after the Arena closed it.</summary>
        public void ArchiveServerClosedBattle(
            AlphaGoogleQaSession owner, AlphaGoogleQaProfile profile,
            AlphaEquipmentReceipt receipt)
        {
            // The journaled operation and the receipt go to ArchiveServerClosed; a missing
            // operation throws before the archive.
            ApplicationRoot.RequireF02QaUnityThread();
            if (opening || !IsCurrentPublicProfile(owner, profile))
                throw new InvalidOperationException("The original battle owner changed.");
            AlphaCrossroadsD1OperationJournal.Operation operation = journal.Read(profile.AccountId)
                ?? throw new InvalidOperationException("The original battle is unavailable.");
            journal.ArchiveServerClosed(operation, receipt);
            // The archived battle is no longer current, and the cached journal read is dropped
            // because the journal has changed.
            currentObservation = null;
            retryCache = null;
            retryCacheOwner = null;
        }
        /// <summary>Confirmed receipt check for a completed battle.</summary>
        public bool HasConfirmedBattleResult(AlphaGoogleQaSession owner,
            AlphaGoogleQaProfile profile, Guid battle)
        {
            // Returns false, without throwing, when there is no current observation or the battle
            // id is Empty.
            ApplicationRoot.RequireF02QaUnityThread();
            if (opening || battle == Guid.Empty || !IsCurrentPublicProfile(owner, profile)
                || currentObservation == null)
                return false;
            try
            {
                // The value is discarded; the read is made for its check, and a missing or
                // unverified receipt throws, which gives false.
                currentObservation.ReadAuthenticatedEconomicReceipt();
                CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame frame =
                    currentObservation.CaptureAuthenticatedPresentationFrame();
                return frame.BattleId == battle && frame.IsCompleted;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// On false both out values keep Empty and false.
        /// </summary>
        public bool TryReadCompletedPublicBattle(AlphaGoogleQaSession owner,
            AlphaGoogleQaProfile profile, out Guid battle, out bool won)
        {
            ApplicationRoot.RequireF02QaUnityThread();
            battle = Guid.Empty;
            won = false;
            if (opening || !IsCurrentPublicProfile(owner, profile) || currentObservation == null)
                return false;
            try
            {
                currentObservation.ReadAuthenticatedEconomicReceipt();
                CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame frame =
                    currentObservation.CaptureAuthenticatedPresentationFrame();
                // A completed frame still needs no pending command and a result; a win means the
                // player team won.
                if (!frame.IsCompleted || frame.HasPendingCommand || frame.State.Result == null)
                    return false;
                battle = frame.BattleId;
                won = frame.State.Result.WinningTeam == CombatTeam.Player;
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
        /// <summary>
        /// Both flags read the current observation and stay false while an open is running.
        /// </summary>
        public bool CanStartAnotherBattle =>
            !opening && currentObservation?.HasSettledOperation(out _) == true;
        public bool HasVerifiedExpiredBattle =>
            !opening && currentObservation?.HasVerifiedExpiry(true) == true;

        /// <summary>Summary of the confirmed reward receipt, or empty when unavailable.</summary>
        public string ReadConfirmedRewardSummary()
        {
            // Any InvalidOperationException while reading the receipt gives an empty string. For
            // example, GoldDelta 120 with participant XP deltas 30 and 40 gives the gold text
            // followed by "30, 40".
            ApplicationRoot.RequireF02QaUnityThread();
            if (currentObservation == null) return "";
            try
            {
                CrossroadsD1RewardReceipt receipt =
                    currentObservation.ReadAuthenticatedEconomicReceipt();
                return string.Format("Recompensa confirmada: {0} Gold. XP por vaga: ",
                        receipt.GoldDelta)
                    + string.Join(", ",
                        receipt.Participants.Select(participant => participant.XpDelta));
            }
            catch (InvalidOperationException)
            {
                return "";
            }
        }
    }
}
