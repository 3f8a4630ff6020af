/*
 * Builds one fixed encounter definition for a two-player, one-NPC stage, rejects any content
 * outside a narrow feature set, and turns the result into a deterministic byte encoding and
 * SHA-256 fingerprint. F02TrustedDefinition.Create assembles the grid, ability catalog and units
 * and passes them to the F02Definition constructor, which throws unless the team counts and every
 * ability fit the allowed features. F02DefinitionFingerprint.Encode then walks the definition in a
 * fixed field order, sorting every collection ordinally so that input order cannot change the
 * bytes. ComputeSha256 hashes those bytes, so two definitions share a fingerprint only when every
 * encoded field matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using IxlaLix.Tactics.Combat;

namespace IxlaLix.Tactics.OnlinePve02
{
    /// <summary>
    /// Immutable after construction; the constructor is internal, so code outside the assembly
    /// cannot build an instance that skips the checks below.
    /// </summary>
    public sealed class F02Definition
    {
        public int DefinitionVersion { get; }
        public string StageId { get; }
        public int StageRevision { get; }
        public string RulesetVersion { get; }
        public string KernelRevision { get; }
        public string KernelInputArchiveSha256 { get; }
        public EncounterSnapshot Snapshot { get; }
        public DynamicInitiativeOptions InitiativeOptions { get; }
        public F02Capabilities Capabilities { get; }

        /// <summary>
        /// Checks run in this order: string nulls, snapshot null, team counts, then abilities. So a
        /// null stageId is reported before a bad snapshot, and nothing is assigned to the remaining
        /// properties unless every check passes.
        /// </summary>
        internal F02Definition(
            int definitionVersion,
            string stageId,
            int stageRevision,
            string rulesetVersion,
            string kernelRevision,
            string kernelInputArchiveSha256,
            EncounterSnapshot snapshot)
        {
            StageId = stageId ?? throw new ArgumentNullException(nameof(stageId));
            RulesetVersion = rulesetVersion ?? throw new ArgumentNullException(nameof(rulesetVersion));
            KernelRevision = kernelRevision ?? throw new ArgumentNullException(nameof(kernelRevision));
            KernelInputArchiveSha256 = kernelInputArchiveSha256
                ?? throw new ArgumentNullException(nameof(kernelInputArchiveSha256));
            if (snapshot == null)
                throw new ArgumentNullException(nameof(snapshot));
            int players = 0, npcs = 0;
            // Each unit must be Player or Enemy; any other team throws at once rather than being
            // counted.
            foreach (EncounterUnitSnapshot u in snapshot.Units)
            {
                if (u.Team == CombatTeam.Player) players++;
                else if (u.Team == CombatTeam.Enemy) npcs++;
                else throw new NotSupportedException("Unsupported F02 team.");
            }
            // Exactly two players and one enemy are required, so a snapshot with 2 players and 2
            // enemies fails here even though each unit passed the team check.
            if (players != 2 || npcs != 1)
                throw new ArgumentException("F02 D0 requires two Player units and one server NPC.", nameof(snapshot));
            // Every ability in the catalog is checked, including abilities that no unit lists.
            foreach (AbilitySpec ability in snapshot.AbilityCatalog.Abilities)
                ValidateSupported(ability);
            DefinitionVersion = definitionVersion;
            StageRevision = stageRevision;
            Snapshot = new EncounterSnapshot(snapshot.Grid, snapshot.Units, snapshot.AbilityCatalog);
            // Initiative options and capabilities are fixed values set here, not parameters, so
            // every instance encodes the same values for these fields.
            InitiativeOptions = DynamicInitiativeOptions.QaV1;
            Capabilities = new F02Capabilities();
        }

        /// <summary>
        /// Throws if the ability uses any of the listed features; an ability with none of them
        /// passes, and a Root rider is then checked separately.
        /// </summary>
        private static void ValidateSupported(AbilitySpec ability)
        {
            if (ability.HealingSuppression != null
                || ability.RemovesHealingSuppression
                || ability.InitiativeModifier != null
                || ability.PeriodicStatus != null
                || ability.RequiresCasting
                || ability.Silence != null
                || ability.Sleep != null)
            {
                throw new NotSupportedException("F02 D0 supports only ordinary primary effects and the Root rider.");
            }
            // A Root rider is accepted only when its Id equals "status.root" ordinally, so a
            // differently cased ID is rejected.
            if (ability.Root != null
                && !StringComparer.Ordinal.Equals(ability.Root.Id, "status.root"))
            {
                throw new NotSupportedException("Unsupported F02 status ID.");
            }
        }
    }

    /// <summary>
    /// Every property holds a constant, and all of them are written into the fingerprint, so
    /// changing any value here changes the hash of every definition.
    /// </summary>
    public sealed class F02Capabilities
    {
        public bool DynamicInitiativeEnabled => true;
        public bool PeriodicStatusesEnabled => false;
        public bool ElementalAffinityEnabled => false;
        public bool CooldownsSupported => false;
        public int PlayerUnitCount => 2;
        public int ServerNpcCount => 1;
        public IReadOnlyList<string> EnabledCommands { get; }
        public IReadOnlyList<string> EnabledStatusIds { get; }

        internal F02Capabilities()
        {
            // The command list is sorted again by WriteIds during encoding, so its order here does
            // not affect the bytes.
            EnabledCommands = Array.AsReadOnly(new[]
            {
                "BasicAttack",
                "EndTurn",
                "Move",
                "UseAbility"
            });
            EnabledStatusIds = Array.AsReadOnly(new[] { "status.root" });
        }
    }

    /// <summary>
    /// Encode is the canonical byte form and ComputeSha256 hashes it; any change to field order,
    /// widths or sorting changes every fingerprint.
    /// </summary>
    public static class F02DefinitionFingerprint
    {
        /// <summary>
        /// Upper bound on the whole encoding, 1,048,576 bytes, enforced before each write by
        /// Reserve.
        /// </summary>
        private const int MaximumEncodedBytes = 1024 * 1024;

        public static byte[] Encode(F02Definition definition)
        {
            if (definition == null)
                throw new ArgumentNullException(nameof(definition));
            // The using block disposes the memory stream even when a validation throw stops
            // encoding partway.
            using (var w = new Encoder())
            {
                // A constant tag is written first, so every encoding starts with the same prefix
                // and changing the tag changes every hash.
                w.WriteString("DALVEREX/F02/DEFINITION/V1");
                w.WriteInt32(definition.DefinitionVersion);
                w.WriteString(definition.StageId);
                w.WriteInt32(definition.StageRevision);
                w.WriteString(definition.RulesetVersion);
                w.WriteString(definition.KernelRevision);
                w.WriteString(definition.KernelInputArchiveSha256);
                F02Capabilities c = definition.Capabilities;
                w.WriteBoolean(c.DynamicInitiativeEnabled);
                w.WriteBoolean(c.PeriodicStatusesEnabled);
                w.WriteBoolean(c.ElementalAffinityEnabled);
                w.WriteBoolean(c.CooldownsSupported);
                w.WriteInt32(c.PlayerUnitCount);
                w.WriteInt32(c.ServerNpcCount);
                w.WriteIds(c.EnabledCommands);
                w.WriteIds(c.EnabledStatusIds);
                DynamicInitiativeOptions d = definition.InitiativeOptions;
                w.WriteInt32(d.Threshold);
                w.WriteInt32(d.QuantaPerLogicalUnit);
                w.WriteInt32(d.MaximumSpeedRatio);
                w.WriteInt32(d.MaximumEffectiveAgi);
                EncounterSnapshot s = definition.Snapshot;
                w.WriteInt32(s.Grid.Width);
                w.WriteInt32(s.Grid.Depth);
                // The cell count is written before the cells, so a reader knows where the cell
                // list ends and the ability section begins.
                w.WriteCount(s.Grid.Cells.Count);
                // Cells are sorted by Z and then X, row by row, so two grids holding the same
                // cells in a different list order encode identically.
                foreach (GridCell cell in s.Grid.Cells.OrderBy(g => g.Coordinate.Z).ThenBy(g => g.Coordinate.X))
                {
                    w.WriteInt32(cell.Coordinate.X);
                    w.WriteInt32(cell.Coordinate.Z);
                    w.WriteInt32(cell.Elevation);
                    w.WriteBoolean(cell.Walkable);
                    w.WriteInt32(cell.MovementCost);
                }
                w.WriteCount(s.AbilityCatalog.Count);
                foreach (AbilitySpec ability in s.AbilityCatalog.Abilities
                    .OrderBy(a => a.Id, StringComparer.Ordinal))
                {
                    w.WriteString(ability.Id);
                    w.WriteInt32(ability.MPCost);
                    w.WriteInt32(ability.MinimumRange);
                    w.WriteInt32(ability.MaximumRange);
                    w.WriteString(Relation(ability.TargetRelation));
                    // Optional values are written as a presence byte and then, only when present,
                    // the value; absent writes 00, present 3 writes 01 00 00 00 03.
                    w.WriteBoolean(ability.MaximumAbsoluteTargetHeightDifference.HasValue);
                    if (ability.MaximumAbsoluteTargetHeightDifference.HasValue)
                        w.WriteInt32(ability.MaximumAbsoluteTargetHeightDifference.Value);
                    // Enums go through the name-mapping helpers below, so the bytes depend on the
                    // fixed strings, not on the enum's numeric values.
                    w.WriteString(Effect(ability.Effect.Kind));
                    w.WriteInt32(ability.Effect.Power);
                    w.WriteInt32(ability.EnemyPriority);
                    w.WriteBoolean(ability.RequiresCasting);
                    w.WriteBoolean(ability.Root != null);
                    if (ability.Root != null)
                    {
                        w.WriteString(ability.Root.Id);
                        w.WriteInt32(ability.Root.DurationActivations);
                    }
                }
                w.WriteCount(s.Units.Count);
                // Units are sorted by Id ordinally; their own ability lists are sorted and
                // duplicate-checked by WriteIds.
                foreach (EncounterUnitSnapshot u in s.Units.OrderBy(x => x.Id, StringComparer.Ordinal))
                {
                    w.WriteString(u.Id);
                    w.WriteString(Team(u.Team));
                    w.WriteInt32(u.StartingCoordinate.X);
                    w.WriteInt32(u.StartingCoordinate.Z);
                    w.WriteString(Direction(u.Facing));
                    CombatStats st = u.Stats;
                    w.WriteInt32(st.MaxHP);
                    w.WriteInt32(st.MaxMP);
                    w.WriteInt32(st.PhysicalAttack);
                    w.WriteInt32(st.MagicAttack);
                    w.WriteInt32(st.PhysicalDefense);
                    w.WriteInt32(st.MagicDefense);
                    w.WriteInt32(st.AGI);
                    w.WriteInt32(st.Movement);
                    w.WriteIds(u.AbilityIds);
                }
                return w.Finish();
            }
        }

        /// <summary>
        /// Produces 64 uppercase hex characters: BitConverter.ToString gives pairs such as "3E-47",
        /// and removing the dashes leaves "3E47".
        /// </summary>
        public static string ComputeSha256(F02Definition definition)
        {
            byte[] bytes = Encode(definition);
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty);
        }

        /// <summary>
        /// Each mapping helper returns a fixed name for the supported values and throws for
        /// anything else, so unsupported content fails encoding instead of yielding bytes.
        /// </summary>
        private static string Relation(AbilityTargetRelation value)
        {
            switch (value)
            {
                case AbilityTargetRelation.Enemy: return "Enemy";
                case AbilityTargetRelation.AllyIncludingSelf: return "AllyIncludingSelf";
                default: throw new NotSupportedException("Unsupported target relation.");
            }
        }
        private static string Effect(AbilityEffectKind value)
        {
            switch (value)
            {
                case AbilityEffectKind.PhysicalDamage: return "PhysicalDamage";
                case AbilityEffectKind.MagicDamage: return "MagicDamage";
                case AbilityEffectKind.Heal: return "Heal";
                default: throw new NotSupportedException("Unsupported effect kind.");
            }
        }
        private static string Team(CombatTeam value)
        {
            switch (value)
            {
                case CombatTeam.Player: return "Player";
                case CombatTeam.Enemy: return "Enemy";
                default: throw new NotSupportedException("Unsupported team.");
            }
        }
        private static string Direction(Facing value)
        {
            switch (value)
            {
                case Facing.North: return "North";
                case Facing.East: return "East";
                case Facing.South: return "South";
                case Facing.West: return "West";
                default: throw new NotSupportedException("Unsupported facing.");
            }
        }

        /// <summary>
        /// Writes big-endian integers, one-byte booleans and length-prefixed UTF-8 strings into a
        /// memory stream, checking the size limit before each write.
        /// </summary>
        private sealed class Encoder : IDisposable
        {
            private readonly MemoryStream stream = new MemoryStream();
            /// <summary>
            /// No byte-order mark is emitted, and the second argument makes encoding throw on
            /// invalid text such as a lone surrogate instead of replacing it.
            /// </summary>
            private readonly System.Text.UTF8Encoding utf8 = new System.Text.UTF8Encoding(false, true);
            /// <summary>
            /// Rejects negative sizes and any write that would push the stream past 1 MiB, before
            /// any byte is written.
            /// </summary>
            private void Reserve(int bytes)
            {
                if (bytes < 0 || stream.Length + bytes > MaximumEncodedBytes)
                    throw new ArgumentOutOfRangeException("definition", "Definition exceeds 1 MiB.");
            }
            /// <summary>
            /// Most significant byte first: 300 is written as 00 00 01 2C and -1 as FF FF FF FF.
            /// </summary>
            public void WriteInt32(int value)
            {
                Reserve(4);
                stream.WriteByte((byte)(value >> 24));
                stream.WriteByte((byte)(value >> 16));
                stream.WriteByte((byte)(value >> 8));
                stream.WriteByte((byte)value);
            }
            /// <summary>
            /// Counts are limited to 0 through 65536, so a larger collection throws instead of
            /// being encoded.
            /// </summary>
            public void WriteCount(int count)
            {
                if (count < 0 || count > 65536)
                    throw new ArgumentOutOfRangeException(nameof(count));
                WriteInt32(count);
            }
            public void WriteBoolean(bool value)
            {
                Reserve(1);
                stream.WriteByte(value ? (byte)1 : (byte)0);
            }
            /// <summary>
            /// The byte count, not the character count, is checked against 4096. "Move" writes 00
            /// 00 00 04 followed by its 4 bytes, 8 bytes in all.
            /// </summary>
            public void WriteString(string value)
            {
                if (value == null)
                    throw new ArgumentNullException(nameof(value));
                int count = utf8.GetByteCount(value);
                if (count > 4096)
                    throw new ArgumentOutOfRangeException(nameof(value), "String exceeds 4096 UTF8 bytes.");
                Reserve(4 + count);
                WriteCount(count);
                byte[] bytes = utf8.GetBytes(value);
                stream.Write(bytes, 0, bytes.Length);
            }
            /// <summary>
            /// The values are sorted ordinally first and the sorted array is written, so the input
            /// order cannot change the output.
            /// </summary>
            public void WriteIds(IEnumerable<string> values)
            {
                if (values == null)
                    throw new ArgumentNullException(nameof(values));
                string[] snapshot = values.OrderBy(x => x, StringComparer.Ordinal).ToArray();
                WriteCount(snapshot.Length);
                for (int i = 0; i < snapshot.Length; i++)
                {
                    // Because the array is sorted, any duplicates sit next to each other, so
                    // comparing with the previous entry finds every duplicate; ["Move","Move"]
                    // throws.
                    if (string.IsNullOrEmpty(snapshot[i])
                        || (i > 0 && StringComparer.Ordinal.Equals(snapshot[i - 1], snapshot[i])))
                    {
                        throw new ArgumentException("IDs must be nonempty and ordinally unique.", nameof(values));
                    }
                    WriteString(snapshot[i]);
                }
            }
            public byte[] Finish() => stream.ToArray();
            public void Dispose() => stream.Dispose();
        }
    }

    /// <summary>
    /// Builds the single definition that the fingerprint code is run against; any edit to these
    /// values changes its hash.
    /// </summary>
    public static class F02TrustedDefinition
    {
        public static F02Definition Create()
        {
            var cells = new List<GridCell>();
            // Builds 3 rows of 8 cells, 24 in all, each with elevation 0, walkable and cost 1,
            // matching the 8-by-3 grid passed below.
            for (int z = 0; z < 3; z++)
            for (int x = 0; x < 8; x++)
                cells.Add(new GridCell(new GridCoordinate(x, z), 0, true, 1));
            // The Root ability passes the constructor's check only if its RootSpec reports the Id
            // "status.root".
            AbilityCatalog catalog = new AbilityCatalog(new[]
            {
                AbilitySpec.CreateBasicAttack(),
                new AbilitySpec("MagicBolt", 3, 1, 3, AbilityTargetRelation.Enemy,
                    1, new EffectSpec(AbilityEffectKind.MagicDamage, 2), 10),
                new AbilitySpec("Root", 1, 1, 3, AbilityTargetRelation.Enemy,
                    null, new EffectSpec(AbilityEffectKind.PhysicalDamage, 0), 1, null, false, null, new RootSpec(2))
            });
            // The three units at x 0, 2 and 1 on row 0 give two players and one enemy, which is
            // exactly what the F02Definition constructor requires.
            EncounterSnapshot snapshot = new EncounterSnapshot(
                new CombatGrid(8, 3, cells),
                new[]
                {
                    Unit("a", CombatTeam.Player, 0, new[] { "BasicAttack", "MagicBolt", "Root" }),
                    Unit("c", CombatTeam.Player, 2, new[] { "BasicAttack", "MagicBolt", "Root" }),
                    Unit("z", CombatTeam.Enemy, 1, new[] { "BasicAttack" })
                },
                catalog);
            return new F02Definition(
                1,
                "online-pve-02-g4-qa",
                1,
                "g4-f95-f02-r1",
                "f95dbc19f0d1954cb39b4267e665acf0de642fd2",
                "3E4721C660BA6889A5016B84583633F1A2306AF4D52E8C5789227ADEBB85BE91",
                snapshot);
        }

        /// <summary>
        /// Places each unit on row 0 facing North with identical stats, so the units differ only by
        /// ID, team, column and abilities.
        /// </summary>
        private static EncounterUnitSnapshot Unit(
            string id,
            CombatTeam team,
            int x,
            IEnumerable<string> abilities)
        {
            return new EncounterUnitSnapshot(
                id,
                team,
                new GridCoordinate(x, 0),
                Facing.North,
                new CombatStats(100, 20, 6, 6, 2, 2, 10, 3),
                abilities);
        }
    }
}
