/*
 * Holds ApplicationRoot's nested launch and QA helpers, plus read-only preview and audio types
 * built from combat, session and preference data. The pilot lease gives up the root's active 5v5
 * slot only while it is still the one installed. A stage launch attempt encodes its baseline and
 * candidate save payloads once, when it is built. QA admission reserves an auth attempt, redeems
 * the grant, checks that nothing changed during the await, and only then publishes. The preview
 * types copy snapshot data into validated, get-only shapes. The audio types map cues to clips,
 * keep volumes between 0 and 1, and persist them through PlayerPrefs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using IxlaLix.Tactics.Characters.Authoring;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Combat.Authoring;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.Items.Authoring;
using IxlaLix.Tactics.Persistence;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.Session;
using IxlaLix.Tactics.Summon;
using IxlaLix.Tactics.Summon.Authoring;
using UnityEngine;

namespace IxlaLix.Tactics.Bootstrap
{
    public sealed partial class ApplicationRoot : MonoBehaviour
    {
        public sealed partial class Pilot5v5QaBattleLease : IDisposable
        {
            /// <summary>
            /// Can be called more than once. Only the first call does anything, and it clears the
            /// root's slot only if this lease is still the active one. A stale lease disposed after
            /// a newer one was installed leaves the newer lease in place.
            /// </summary>
            public void Dispose()
            {
                if (disposed)
                {
                    return;
                }

                // Set before the owner checks, so later calls return early even when the owner is
                // null or has moved on to another lease.
                disposed = true;
                if (owner == null || !ReferenceEquals(owner.activePilot5v5, this))
                {
                    return;
                }

                owner.activePilot5v5 = null;
                // Runs only after the slot has been nulled, so whatever the refresh reads already
                // sees this lease as released.
                owner.RefreshPilot5v5Compatibility();
            }
        }

        /// <summary>
        /// Bundles the inputs for one launch of a previewed team. The payload fields are fixed at
        /// construction, while the flags and Detail below stay mutable for tracking progress.
        /// </summary>
        private sealed class StageLaunchAttempt
        {
            internal readonly StageTeamPreview Preview;
            internal readonly M3ApplicationSession Candidate;
            internal readonly BattleRunContext Context;
            internal readonly M5LocalSaveStore Store;
            internal readonly M5MetaState Meta;
            internal readonly SessionMutationLease Lease;
            internal readonly M5SaveEnvelopeDto Envelope;
            internal readonly string BasePayload;
            internal readonly string CandidatePayload;
            internal bool BaselineValidated;
            internal bool InitiallyAbsent;
            internal bool SaveAttempted;
            internal bool Executing;
            internal string Detail;

            internal StageLaunchAttempt(StageTeamPreview preview, M3ApplicationSession candidate,
                BattleRunContext context, M5LocalSaveStore store, M5MetaState meta,
                SessionMutationLease lease)
            {
                Preview = preview;
                Candidate = candidate;
                Context = context;
                Store = store;
                Meta = meta;
                Lease = lease;
                var codec = new M5JsonSaveCodec();
                // The baseline is encoded from the preview's source session and the candidate from
                // the new session. Both use the same codec and meta, so the two strings differ
                // only through session state.
                BasePayload = codec.Encode(M5SessionPersistence.Capture(preview.Source, meta));
                // The candidate envelope is kept as an object as well as in its encoded string
                // form.
                Envelope = M5SessionPersistence.Capture(candidate, meta);
                CandidatePayload = codec.Encode(Envelope);
                Detail = "Confirming this exact stage team.";
            }
        }

        /// <summary>
        /// Must be called on the Unity thread. Throws unless the current root is initialized and
        /// has neither a login in progress nor a published admission, so only one admission can
        /// exist per root.
        /// </summary>
        internal static async Task<F02ClientQaAdmission> AdmitF02QaAsync(
            IF02ClientQaLaunchGrant grant,
            CancellationToken cancellationToken)
        {
            RequireF02QaUnityThread();
            var owner = current;
            if (owner == null || !owner.IsInitialized || owner.f02QaLogin != null ||
                owner.f02QaAdmission != null)
            {
                throw new InvalidOperationException(
                    "The current ApplicationRoot cannot admit an F02 QA session.");
            }

            F02ClientQaSessionProvider.RequireGrant(grant);
            // The linked source is stored on the root, so code holding f02QaLogin can cancel this
            // login while the caller's token still cancels it too.
            var login = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken);
            try
            {
                // Reserve runs before f02QaLogin is assigned. If it throws, only the outer finally
                // runs and the root's login slot is never touched.
                var attempt = F02ClientQaAuthAttempt.Reserve(
                    grant, owner.RequireF02QaRootDirectory());
                owner.f02QaLogin = login;
                F02ClientQaAdmission admission = null;
                try
                {
                    admission = await F02ClientQaSessionProvider.RedeemAsync(
                        grant, attempt, login.Token);
                    // Catches a cancellation that arrives after redemption has already completed.
                    login.Token.ThrowIfCancellationRequested();
                    // State can change during the await, so this re-checks three things before
                    // publishing: the root still owns the QA root, the stored login is still this
                    // one, and the admission is still current.
                    if (!OwnsF02QaRoot(owner) ||
                        !ReferenceEquals(owner.f02QaLogin, login) ||
                        !admission.IsCurrent())
                    {
                        throw new InvalidOperationException(
                            "The QA admission owner changed before publication.");
                    }

                    attempt.PublishSession();
                    owner.f02QaAdmission = admission;
                    // Cleared after being stored on the root so the finally block does not dispose
                    // the published admission. On any failure path it stays non-null and is
                    // disposed there.
                    admission = null;
                    return owner.f02QaAdmission;
                }
                finally
                {
                    // Runs on success and on failure alike, after redemption or after any throw
                    // from the checks.
                    attempt.FinishLogin();
                    try { admission?.Dispose(); }
                    finally
                    {
                        // In a nested finally so the login slot is still released if disposing the
                        // admission throws. It is cleared only if it still holds this login.
                        if (ReferenceEquals(owner.f02QaLogin, login))
                        {
                            owner.f02QaLogin = null;
                        }
                    }
                }
            }
            finally { login.Dispose(); }
        }
    }
    /// <summary>
    /// Stores its constructor arguments as given, with no validation. Construction is limited to
    /// the assembly.
    /// </summary>
    public sealed class AlphaProfileSafetySnapshot
    {
        public string Mode { get; }
        public string DirectoryPath { get; }
        public string Catalog { get; }
        public string Detail { get; }
        public string BackupPath { get; }
        public bool ChoiceRequired { get; }
        public bool QaActionsAvailable { get; }
        public bool ConfirmationPending { get; }

        internal AlphaProfileSafetySnapshot(
            string mode,
            string path,
            string catalog,
            string detail,
            string backup,
            bool choice,
            bool actions,
            bool pending)
        {
            Mode = mode;
            DirectoryPath = path;
            Catalog = catalog;
            Detail = detail;
            BackupPath = backup;
            ChoiceRequired = choice;
            QaActionsAvailable = actions;
            ConfirmationPending = pending;
        }
    }

    /// <summary>
    /// Rejects a blank id or effect kind, a negative MP cost, and a negative or inverted range. For
    /// example, minimum 0 with maximum 0 is accepted, but minimum 2 with maximum 1 throws, reported
    /// under the minimumRange parameter name.
    /// </summary>
    public sealed class StageTeamPreviewAbility
    {
        public string Id { get; }
        public string EffectKind { get; }
        public int MPCost { get; }
        public int MinimumRange { get; }
        public int MaximumRange { get; }
        public bool RequiresCasting { get; }

        public StageTeamPreviewAbility(
            string id,
            string effectKind,
            int mpCost,
            int minimumRange,
            int maximumRange,
            bool requiresCasting)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                throw new ArgumentException("An ability identity is required.", nameof(id));
            }

            if (string.IsNullOrWhiteSpace(effectKind))
            {
                throw new ArgumentException("An effect kind is required.", nameof(effectKind));
            }

            if (mpCost < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(mpCost));
            }

            if (minimumRange < 0 || maximumRange < minimumRange)
            {
                throw new ArgumentOutOfRangeException(nameof(minimumRange));
            }

            Id = id;
            EffectKind = effectKind;
            MPCost = mpCost;
            MinimumRange = minimumRange;
            MaximumRange = maximumRange;
            RequiresCasting = requiresCasting;
        }
    }

    /// <summary>
    /// Combines three sources: identity and level from the owned unit; stars, element and family
    /// from the definition; and stats and abilities from the encounter snapshot.
    /// </summary>
    public sealed class StageTeamPreviewUnit
    {
        public OwnedUnitId OwnedUnitId { get; }
        public string CharacterDefinitionId { get; }
        public string EncounterUnitId { get; }
        public string DisplayName { get; }
        public int Level { get; }
        public int NativeStars { get; }
        public string Element { get; }
        public string Family { get; }
        public System.Collections.Generic.IReadOnlyList<StageTeamPreviewAbility> Abilities { get; }
        public int MaxHP { get; }
        public int MaxMP { get; }
        public int PhysicalAttack { get; }
        public int MagicAttack { get; }
        public int PhysicalDefense { get; }
        public int MagicDefense { get; }
        public int AGI { get; }
        public int Movement { get; }
        public System.Collections.Generic.IReadOnlyList<string> AbilityIds { get; }

        internal StageTeamPreviewUnit(
            OwnedUnit owned,
            CharacterDefinition definition,
            EncounterUnitSnapshot unit,
            string name,
            AbilityCatalog catalog)
        {
            OwnedUnitId = owned.OwnedUnitId;
            CharacterDefinitionId = owned.CharacterDefinitionId.Value;
            EncounterUnitId = unit.Id;
            DisplayName = name;
            Level = owned.Level;
            // The native rarity enum is cast straight to its integer value.
            NativeStars = (int)definition.NativeRarity;
            Element = definition.Element.ToString();
            Family = definition.Family.ToString();
            CombatStats stats = unit.Stats;
            MaxHP = stats.MaxHP;
            MaxMP = stats.MaxMP;
            PhysicalAttack = stats.PhysicalAttack;
            MagicAttack = stats.MagicAttack;
            PhysicalDefense = stats.PhysicalDefense;
            MagicDefense = stats.MagicDefense;
            AGI = stats.AGI;
            Movement = stats.Movement;
            // Both lists come from unit.AbilityIds in the same order, so index i of AbilityIds and
            // of Abilities name the same ability. Duplicate ids are kept in both.
            AbilityIds = System.Array.AsReadOnly(
                System.Linq.Enumerable.ToArray(unit.AbilityIds));
            Abilities = System.Array.AsReadOnly(System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Select(
                    unit.AbilityIds,
                    id =>
                    {
                        // ToArray forces every lookup during construction rather than later. Each
                        // spec also passes through StageTeamPreviewAbility's checks, so an invalid
                        // spec value throws here.
                        AbilitySpec ability = catalog.GetRequired(id);
                        return new StageTeamPreviewAbility(
                            ability.Id,
                            ability.Effect.Kind.ToString(),
                            ability.MPCost,
                            ability.MinimumRange,
                            ability.MaximumRange,
                            ability.RequiresCasting);
                    })));
        }
    }

    public sealed class StageTeamPreviewCell
    {
        public int X { get; }
        public int Z { get; }
        public int Elevation { get; }
        public bool Walkable { get; }
        public string Spawn { get; }

        /// <summary>
        /// A null spawn marker is stored as an empty string.
        /// </summary>
        internal StageTeamPreviewCell(GridCell cell, string spawn)
        {
            X = cell.Coordinate.X;
            Z = cell.Coordinate.Z;
            Elevation = cell.Elevation;
            Walkable = cell.Walkable;
            Spawn = spawn ?? string.Empty;
        }
    }

    /// <summary>
    /// Keeps the session, authority, revision and generation it was built from for internal use,
    /// alongside the public board and team summary.
    /// </summary>
    public sealed class StageTeamPreview
    {
        internal readonly ApplicationRoot Owner;
        internal readonly M3ApplicationSession Source;
        internal readonly SessionMutationAuthority Authority;
        internal readonly long Revision;
        internal readonly long Generation;
        internal readonly M3BattleStart Start;
        internal readonly bool Replay;
        public StageTeamKey Key { get; }
        public string Title { get; }
        public int BoardWidth { get; }
        public int BoardDepth { get; }
        public System.Collections.Generic.IReadOnlyList<StageTeamPreviewCell> Cells { get; }
        public int BlockedCells { get; }
        public int RaisedCells { get; }
        public int EnemyCount { get; }
        public System.Collections.Generic.IReadOnlyList<OwnedUnitId> OwnedUnitIds { get; }
        public System.Collections.Generic.IReadOnlyList<StageTeamPreviewUnit> Units { get; }

        internal StageTeamPreview(ApplicationRoot owner, M3ApplicationSession source,
            SessionMutationAuthority authority, long revision, long generation,
            StageTeamKey key, string title, M3BattleStart start,
            System.Collections.Generic.IReadOnlyList<OwnedUnitId> pair,
            System.Collections.Generic.IReadOnlyList<StageTeamPreviewUnit> units, bool replay)
        {
            Owner = owner;
            Source = source;
            Authority = authority;
            Revision = revision;
            Generation = generation;
            Key = key;
            Title = title;
            Start = start;
            Replay = replay;
            BoardWidth = start.Snapshot.Grid.Width;
            BoardDepth = start.Snapshot.Grid.Depth;
            // Keyed by starting coordinate, so two units that start on the same coordinate make
            // ToDictionary throw. Player units are marked P and every other team E.
            var spawns = System.Linq.Enumerable.ToDictionary(
                start.Snapshot.Units,
                unit => unit.StartingCoordinate,
                unit => unit.Team == CombatTeam.Player ? "P" : "E");
            // Cells are ordered row by row, by Z then X. For example, (1,0), (0,1), (0,0) become
            // (0,0), (1,0), (0,1). A cell with no starting unit gets an empty spawn.
            Cells = System.Array.AsReadOnly(System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.ThenBy(
                        System.Linq.Enumerable.OrderBy(
                            start.Snapshot.Grid.Cells,
                            cell => cell.Coordinate.Z),
                        cell => cell.Coordinate.X),
                    cell => new StageTeamPreviewCell(cell,
                        spawns.TryGetValue(cell.Coordinate,
                            out string spawn) ? spawn : string.Empty))));
            // Both counts come from the built cells, so a single cell can count as both blocked
            // and raised.
            BlockedCells = System.Linq.Enumerable.Count(Cells, cell => !cell.Walkable);
            RaisedCells = System.Linq.Enumerable.Count(Cells, cell => cell.Elevation > 0);
            // Counts only the Enemy team, while the spawn map marks every non-Player unit as E. If
            // other teams exist, the E markers can outnumber EnemyCount.
            EnemyCount = System.Linq.Enumerable.Count(
                start.Snapshot.Units,
                unit => unit.Team == CombatTeam.Enemy);
            // ToArray copies both lists, so later changes to the caller's lists do not reach the
            // preview.
            OwnedUnitIds = System.Array.AsReadOnly(System.Linq.Enumerable.ToArray(pair));
            Units = System.Array.AsReadOnly(System.Linq.Enumerable.ToArray(units));
        }
    }

    public sealed class StageTeamLaunchStatus
    {
        public StageTeamLaunchPhase Phase { get; }
        public string Detail { get; }
        public bool RequiresCheckpoint { get; }
        /// <summary>
        /// All three flags are derived from Phase alone, so at most one of them is true at a time.
        /// </summary>
        public bool CanEdit => Phase == StageTeamLaunchPhase.Preview;
        public bool CanRetry => Phase == StageTeamLaunchPhase.RetryRequired;
        public bool IsPrepared => Phase == StageTeamLaunchPhase.Prepared;

        internal StageTeamLaunchStatus(StageTeamLaunchPhase phase, string detail,
            bool requiresCheckpoint = false)
        {
            Phase = phase;
            // A null detail is stored as an empty string, so readers never see null.
            Detail = detail ?? string.Empty;
            RequiresCheckpoint = requiresCheckpoint;
        }
    }

    // Curated audio is optional. Missing music or a missing cue resolves to no clip.
    public sealed class PresentationAudioCatalog : ScriptableObject
    {
        public const string ResourceName = "BattleEvolutionAudio";
        [SerializeField] private AudioClip homeMusic;
        [SerializeField] private AudioClip battleMusic;
        [SerializeField] private AudioClip legacyCast;
        [SerializeField] private AudioClip legacyMagic;
        [SerializeField] private AudioClip legacyHeal;

        /// <summary>
        /// Only Heal, Magic and Cast have legacy clips, and every other cue returns null. This
        /// lookup is separate from the cues array used by Find.
        /// </summary>
        internal AudioClip FindLegacy(PresentationSoundCue cue)
        {
            switch (cue)
            {
                case PresentationSoundCue.Heal: return legacyHeal;
                case PresentationSoundCue.Magic: return legacyMagic;
                case PresentationSoundCue.Cast: return legacyCast;
                default: return null;
            }
        }
        /// <summary>
        /// Serialized cue-to-clip pairs. Find and Validate treat this array differently.
        /// </summary>
        [SerializeField] private Entry[] cues = Array.Empty<Entry>();
        public AudioClip HomeMusic => homeMusic;
        public AudioClip BattleMusic => battleMusic;

        /// <summary>
        /// Linear scan in which the first matching entry wins and null entries are skipped. A null
        /// array returns null rather than throwing.
        /// </summary>
        public AudioClip Find(PresentationSoundCue cue)
        {
            if (cues == null)
            {
                return null;
            }

            foreach (Entry entry in cues)
            {
                if (entry != null && entry.cue == cue)
                {
                    return entry.clip;
                }
            }

            return null;
        }

        /// <summary>
        /// Find tolerates the problems that this method rejects. It throws on a null array, a null
        /// entry, a cue value outside the enum (for example, a stray serialized integer), or a
        /// repeated cue. An empty array passes.
        /// </summary>
        public void Validate()
        {
            if (cues == null)
            {
                throw new InvalidOperationException("Audio cue array is absent.");
            }

            var seen = new System.Collections.Generic.HashSet<PresentationSoundCue>();
            foreach (Entry entry in cues)
            {
                if (entry == null || !Enum.IsDefined(typeof(PresentationSoundCue), entry.cue) ||
                    !seen.Add(entry.cue))
                {
                    throw new InvalidOperationException(
                        "Audio cues must have valid unique identities.");
                }
            }
        }

        [Serializable]
        private sealed class Entry
        {
            [SerializeField] internal PresentationSoundCue cue;
            [SerializeField] internal AudioClip clip;
        }
    }

    /// <summary>
    /// Three volumes, each checked to lie in [0, 1], plus a mute flag that is kept separate from
    /// the volumes.
    /// </summary>
    public sealed class PresentationAudioPreferences : IEquatable<PresentationAudioPreferences>
    {
        public float Master { get; }
        public float Music { get; }
        public float Sfx { get; }
        public bool Muted { get; }

        public PresentationAudioPreferences(float master, float music, float sfx, bool muted)
        {
            Validate(master, nameof(master));
            Validate(music, nameof(music));
            Validate(sfx, nameof(sfx));
            Master = master;
            Music = music;
            Sfx = sfx;
            Muted = muted;
        }

        /// <summary>
        /// Builds a new instance on each access. Value equality makes separate instances compare
        /// equal.
        /// </summary>
        public static PresentationAudioPreferences Default =>
            new PresentationAudioPreferences(.8f, .6f, .75f, false);

        /// <summary>
        /// Compares the float values exactly, with no tolerance, so 0.6 and 0.6000001 are not
        /// equal.
        /// </summary>
        public bool Equals(PresentationAudioPreferences other) =>
            other != null && Master == other.Master && Music == other.Music &&
            Sfx == other.Sfx && Muted == other.Muted;

        public override bool Equals(object other) => Equals(other as PresentationAudioPreferences);

        /// <summary>
        /// Equal instances always produce equal hashes. Swapped volumes, for example Master 0.6 and
        /// Music 0.8 against the reverse, collide because XOR ignores order.
        /// </summary>
        public override int GetHashCode() =>
            Master.GetHashCode() ^ Music.GetHashCode() ^ Sfx.GetHashCode() ^ Muted.GetHashCode();

        /// <summary>
        /// NaN fails both range comparisons, so it needs its own check. Infinity would fail the
        /// range test anyway.
        /// </summary>
        private static void Validate(float value, string name)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f || value > 1f)
            {
                throw new ArgumentOutOfRangeException(name);
            }
        }
    }

    internal sealed class PlayerPrefsAudioPreferenceStore : IAudioPreferenceStore
    {
        /// <summary>
        /// Every key is this prefix plus a field name, for example the prefix followed by Master.
        /// </summary>
        private const string Prefix = "IxlaLix.Audio.v1.";

        public PresentationAudioPreferences Load()
        {
            // Each field falls back to its own default, so one bad stored value does not reset the
            // others.
            PresentationAudioPreferences fallback = PresentationAudioPreferences.Default;
            return new PresentationAudioPreferences(
                Read("Master", fallback.Master),
                Read("Music", fallback.Music),
                Read("Sfx", fallback.Sfx),
                PlayerPrefs.GetInt(Prefix + "Mute", 0) == 1);
        }

        /// <summary>
        /// A stored value that is out of range or non-finite is replaced with that field's default,
        /// so Load never trips the constructor's validation. For example, a stored Music of 1.5
        /// loads as 0.6.
        /// </summary>
        private static float Read(string key, float fallback)
        {
            float value = PlayerPrefs.GetFloat(Prefix + key, fallback);
            return float.IsNaN(value) || float.IsInfinity(value) || value < 0f || value > 1f
                ? fallback : value;
        }

        public void Save(PresentationAudioPreferences preferences)
        {
            if (preferences == null)
            {
                throw new ArgumentNullException(nameof(preferences));
            }

            PlayerPrefs.SetFloat(Prefix + "Master", preferences.Master);
            PlayerPrefs.SetFloat(Prefix + "Music", preferences.Music);
            PlayerPrefs.SetFloat(Prefix + "Sfx", preferences.Sfx);
            PlayerPrefs.SetInt(Prefix + "Mute", preferences.Muted ? 1 : 0);
            // Writes the four keys set above to persistent storage immediately.
            PlayerPrefs.Save();
        }
    }
}
