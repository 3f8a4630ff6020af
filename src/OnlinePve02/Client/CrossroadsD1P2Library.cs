/*
 * Loads a fixed-size JSON export and rejects it unless its length and digest match and every
 * identity field equals a fixed value, then builds a library of character definitions, kits and
 * arena slots against a separately verified arena export. The private constructors run in a fixed
 * chain: the loaded library, then WithCharacterKits, WithEquipment, WithBalance and finally
 * WithWindFloor. Each step checks the previous one's flags, and each derived library shares or
 * copies the source's tables while swapping the ability catalog or the arena. ProjectWitness
 * recomputes a slot's stats from a definition and total experience. CreateOpening re-projects
 * supplied witnesses and rejects any mismatch before building a CombatState, and
 * ResolvePresentationIdentities maps ten bound entities to visual keys and display names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using IxlaLix.Tactics.Characters.CombatKits;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.Progression;

namespace IxlaLix.Tactics.OnlinePve02.Client
{
    internal sealed class CrossroadsD1P2Library
    {
        /// <summary>
        /// Load compares this against the digest of a private copy of the export, after first
        /// requiring exactly ExportBytes bytes.
        /// </summary>
        internal const string ExportSha256 = "20B3AF223548E1AF04AC1B1E50806BD0A7118E3E4F2F18CD9C1B3307873B6CDA";
        private const int ExportBytes = 82594;
        /// <summary>
        /// Number of player slots; the enemy and NPC count of five is written as a literal wherever
        /// it is checked.
        /// </summary>
        private const int SlotCount = 5;
        /// <summary>
        /// Exact number of definition rows the constructor accepts; KitCount is both the number of
        /// kit rows and the number of distinct kit IDs those definitions must use.
        /// </summary>
        private const int DefinitionCount = 69;
        private const int KitCount = 14;

        /// <summary>
        /// Null in the library built by Load and set only by the copy constructors, so
        /// UsesCharacterKits and UsesBalance both derive from it.
        /// </summary>
        private readonly AlphaKitProfileLibrary characterKits;
        private readonly EncounterSnapshot arena;
        /// <summary>
        /// Indexed by placement slot 0 to 4 as read from the export or the wind floor, not by the
        /// arena's unit order.
        /// </summary>
        private readonly EncounterUnitSnapshot[] playerSlots;
        private readonly EncounterUnitSnapshot[] enemies;
        private readonly Dictionary<string, Definition> byDefinition;
        /// <summary>
        /// Maps a kit ID to its ability IDs. A character-kit library holds a private copy with
        /// catalogue kits added, while a wind-floor library shares its source's dictionary.
        /// </summary>
        private readonly Dictionary<string, IReadOnlyList<string>> kits;
        private readonly LevelProgressionTable levels;
        private readonly AscensionModifierTable ascension;

        /// <summary>
        /// True only in libraries produced by WithEquipment, WithBalance or WithWindFloor;
        /// ProjectWitness then demands an equipment loadout for every slot.
        /// </summary>
        internal bool UsesEquipment { get; }

        internal bool UsesBalance => characterKits?.UsesBalance ?? false;

        internal bool UsesCharacterKits => characterKits != null;

        internal EncounterSnapshot VerificationArena => arena;

        /// <summary>
        /// Null unless the library came from WithWindFloor, which also uses this to refuse binding
        /// a second floor.
        /// </summary>
        internal AlphaWindFloor WindFloor { get; }

        internal IReadOnlyList<Definition> Definitions { get; }

        internal IReadOnlyList<NpcVisual> NpcVisuals { get; }

        internal int RegisteredKitCount => kits.Count;

        /// <summary>
        /// Order matters here: levels and ascension must exist before VerifyProgression compares
        /// the export against them, and kits must be read before definitions so each definition's
        /// KitId can be checked.
        /// </summary>
        private CrossroadsD1P2Library(EncounterSnapshot arena, XElement root)
        {
            this.arena = arena;
            levels = M3InitialLevelProgression.Create();
            ascension = M3InitialAscensionModifiers.Create();
            VerifyProgression(Required(root, "progression"));
            kits = ReadKits(root, arena.AbilityCatalog);
            Definition[] definitions = Rows(root, "definitions").Select(ReadDefinition).ToArray();
            // IDs must be strictly ascending under ordinal comparison, which also rules out
            // duplicates, so the ToDictionary below cannot throw; for example, 69 definitions that
            // between them use exactly 14 distinct registered kit IDs pass.
            Require(definitions.Length == DefinitionCount
                && InOrdinalOrder(definitions.Select(definition => definition.Id))
                && definitions.All(definition => kits.ContainsKey(definition.KitId))
                && definitions.Select(definition => definition.KitId).Distinct(StringComparer.Ordinal).Count() == KitCount,
                "definition and kit identities");
            byDefinition = definitions.ToDictionary(definition => definition.Id, StringComparer.Ordinal);
            Definitions = Array.AsReadOnly(definitions);

            XElement arenaRow = Required(root, "arena");
            // Pins the export to one specific arena export, so a library cannot be paired with a
            // different arena snapshot.
            Require(Text(arenaRow, "encounterId") == "encounter.qa.crossroads5v5.v1"
                && Text(arenaRow, "sourceExportSha256") == "70A5B4249973E709369566408F9E1C0EB1440D30B809D954CF5E00D39BADEE1D"
                && Number(arenaRow, "sourceBytes") == 192931
                && Text(arenaRow, "mapId") == "map.qa.crossroads5v5.v1"
                && Number(arenaRow, "slotCount") == SlotCount
                && Number(arenaRow, "npcCount") == 5,
                "P1 arena reference");

            // ToDictionary throws on a repeated player unit ID before the team counts are checked.
            Dictionary<string, EncounterUnitSnapshot> players = arena.Units
                .Where(unit => unit.Team == CombatTeam.Player)
                .ToDictionary(unit => unit.Id, StringComparer.Ordinal);
            enemies = arena.Units.Where(unit => unit.Team == CombatTeam.Enemy).ToArray();
            Require(players.Count == SlotCount && enemies.Length == 5, "arena teams");

            playerSlots = new EncounterUnitSnapshot[SlotCount];
            var placedActors = new HashSet<string>(StringComparer.Ordinal);
            foreach (XElement placement in Rows(arenaRow, "playerPlacements"))
            {
                int slot = Number(placement, "slot");
                string actorId = Text(placement, "actorId");
                // A placement is rejected if its slot is out of range or already filled, or if its
                // actor was placed before; HashSet.Add returning false catches the repeat.
                Require(slot >= 0 && slot < SlotCount && playerSlots[slot] is null && placedActors.Add(actorId), "unique player placement");
                Require(players.ContainsKey(actorId), "player actor identity");
                EncounterUnitSnapshot unit = players[actorId];
                XElement coordinate = Required(placement, "coordinate");
                // The export's coordinate and facing must equal what the arena snapshot already
                // holds for that actor, so the export cannot move or turn a player unit.
                Require(new GridCoordinate(Number(coordinate, "x"), Number(coordinate, "z")).Equals(unit.StartingCoordinate)
                    && Text(placement, "facing") == unit.Facing.ToString(),
                    "player placement against the P1 arena");
                playerSlots[slot] = unit;
            }
            // Every accepted placement fills a distinct in-range slot, so five accepted actors
            // means all five slots are filled and none of playerSlots is null.
            Require(placedActors.Count == SlotCount, "complete player placements");

            NpcVisual[] npcs = Rows(arenaRow, "npcs")
                .Select(row => new NpcVisual(Text(row, "actorId"), Text(row, "visualKey"), Text(row, "displayName")))
                .ToArray();
            // The NPC actor IDs must be exactly the arena's enemy IDs, and every NPC visual key
            // must name a known definition; ResolveDungeonNpcVisual later depends on this.
            Require(npcs.Length == 5
                && new HashSet<string>(npcs.Select(npc => npc.ActorId), StringComparer.Ordinal).SetEquals(enemies.Select(enemy => enemy.Id))
                && npcs.All(npc => byDefinition.ContainsKey(npc.VisualKey)),
                "NPC presentation identities");
            NpcVisuals = Array.AsReadOnly(npcs);
        }

        /// <summary>
        /// Reuses the source arena's grid and units but swaps in the kit module's ability catalog.
        /// The kits dictionary is copied, so adding entries never changes the source.
        /// </summary>
        private CrossroadsD1P2Library(CrossroadsD1P2Library source, AlphaKitProfileLibrary module, bool equipment = false)
        {
            characterKits = module;
            UsesEquipment = equipment;
            arena = new EncounterSnapshot(source.arena.Grid, source.arena.Units, module.Abilities);
            playerSlots = source.playerSlots;
            enemies = source.enemies;
            byDefinition = source.byDefinition;
            levels = source.levels;
            ascension = source.ascension;
            Definitions = source.Definitions;
            NpcVisuals = source.NpcVisuals;
            kits = new Dictionary<string, IReadOnlyList<string>>(source.kits, StringComparer.Ordinal);
            // Catalogue kits are added only when stepping from a library without character kits.
            // Later steps copy a dictionary that already holds them, and Dictionary.Add would
            // throw on a repeated kit ID.
            if (!source.UsesCharacterKits)
            {
                foreach (AlphaCharacterKitDefinition kit in AlphaCharacterKitCatalog.All)
                {
                    kits.Add(kit.KitId, kit.AbilityIds);
                }
            }
        }

        internal CrossroadsD1P2Library WithCharacterKits(string independentlySelectedContentPin)
        {
            // Allowed only on the library built by Load, so kit modules cannot be stacked.
            Require(!UsesCharacterKits, "original library required");
            var profiles = new AlphaKitProfileLibrary(independentlySelectedContentPin);
            // The profile library's player actors must list the slot actor IDs in slot order,
            // element by element.
            Require(profiles.PlayerActors.SequenceEqual(playerSlots.Select(player => player.Id)), "kit profile arena binding");
            return new CrossroadsD1P2Library(this, profiles, false);
        }

        internal CrossroadsD1P2Library WithEquipment(string independentlySelectedContentPin)
        {
            // Needs a character-kit library that does not use equipment yet, plus a pin equal to
            // the fixed value; the kit module itself is kept unchanged.
            Require(UsesCharacterKits && !UsesEquipment
                && independentlySelectedContentPin == "C5C7995E006354FBDE00A8CD8D401D178771A3BA57080F0EB2829A0FD53FC5CD",
                "equipment content pin");
            return new CrossroadsD1P2Library(this, characterKits, true);
        }

        internal CrossroadsD1P2Library WithBalance(string independentlySelectedContentPin)
        {
            // Needs an equipment library that is not yet balanced. The kit module is rebuilt from
            // the profile content digest plus this pin, and equipment stays on.
            Require(UsesEquipment && !UsesBalance
                && independentlySelectedContentPin == "ADBB23EFD43898DE41F3B8FCC59F3AFDE0F6F9925944F9131E56CEA7A215B266",
                "balance content pin");
            return new CrossroadsD1P2Library(this,
                new AlphaKitProfileLibrary(AlphaKitProfileLibrary.ContentSha256, independentlySelectedContentPin),
                true);
        }

        /// <summary>
        /// Replaces the arena, player slots and enemies with those of the wind floor and builds the
        /// ability catalog from the current kit module and that floor. The kits dictionary is
        /// shared with the source rather than copied, and each NPC visual is resolved again for the
        /// floor's element.
        /// </summary>
        private CrossroadsD1P2Library(CrossroadsD1P2Library source, AlphaWindFloor floor)
        {
            characterKits = source.characterKits;
            UsesEquipment = true;
            WindFloor = floor;
            AbilityCatalog abilities = AlphaWindCampaign.Abilities(characterKits, floor);
            arena = new EncounterSnapshot(floor.Grid, floor.PlayerSlots.Concat(floor.Npcs), abilities);
            playerSlots = floor.PlayerSlots.ToArray();
            enemies = floor.Npcs.ToArray();
            byDefinition = source.byDefinition;
            kits = source.kits;
            levels = source.levels;
            ascension = source.ascension;
            Definitions = source.Definitions;
            NpcVisuals = Array.AsReadOnly(source.NpcVisuals.Select(npc => ResolveDungeonNpcVisual(floor, npc)).ToArray());
        }

        /// <summary>
        /// Maps each of the five fixed enemy actors to a role and builds a definition ID from the
        /// role and the lower-cased element. For example, the archer on a floor whose ElementId is
        /// "Wind" becomes "character.alpha.archer.wind". Any other actor ID throws.
        /// </summary>
        private NpcVisual ResolveDungeonNpcVisual(AlphaWindFloor floor, NpcVisual original)
        {
            string role;
            switch (original.ActorId)
            {
                case "qa5.crossroads.enemy.01.knight":
                    role = "knight";
                    break;
                case "qa5.crossroads.enemy.02.archer":
                    role = "archer";
                    break;
                case "qa5.crossroads.enemy.03.mage":
                    role = "mage";
                    break;
                case "qa5.crossroads.enemy.04.priest":
                    role = "priest";
                    break;
                case "qa5.crossroads.enemy.05.wolf":
                    role = "wolf";
                    break;
                default:
                    throw new ArgumentException("Unknown authored dungeon NPC.");
            }
            string definitionId = "character.alpha." + role + "." + floor.ElementId.ToLowerInvariant();
            // The ID is built from the lower-cased element, but the definition's element name must
            // equal floor.ElementId exactly, including case.
            if (!byDefinition.TryGetValue(definitionId, out Definition definition) || definition.Element.ToString() != floor.ElementId)
            {
                throw new InvalidOperationException("Missing same-element dungeon catalogue identity.");
            }
            // The kit catalogue must also resolve this ID and return a definition with the same
            // ID.
            if (AlphaCharacterKitCatalog.GetRequired(definitionId).DefinitionId != definitionId)
            {
                throw new InvalidOperationException("Dungeon identity is outside the current catalogue.");
            }
            // Only the knight on a miniboss or boss floor gets its name from floor.NpcName. It
            // passes one of two fixed names, chosen with the miniboss check first; every other NPC
            // keeps the definition's display name.
            string displayName = original.ActorId == "qa5.crossroads.enemy.01.knight" && (floor.IsMiniboss || floor.IsBoss)
                ? floor.NpcName(original.ActorId, floor.IsMiniboss ? "Sentinela do Vendaval" : "Soberano da Tempestade")
                : definition.DisplayName;
            return new NpcVisual(original.ActorId, definition.VisualKey, displayName);
        }

        internal CrossroadsD1P2Library WithWindFloor(int number, string independentlySelectedCampaignPin)
        {
            // A floor can be bound only to a balanced library, and only once.
            Require(UsesBalance && WindFloor == null, "balanced base library required for Wind");
            return new CrossroadsD1P2Library(this, AlphaWindCampaign.Get(number, independentlySelectedCampaignPin));
        }

        internal static CrossroadsD1P2Library Load(byte[] export, byte[] p1ArenaExport)
        {
            // Length is checked before anything else, and the digest is taken over a clone. Later
            // changes to the caller's array therefore cannot alter the bytes that are parsed.
            Require(export != null && export.Length == ExportBytes, "export length");
            byte[] copy = (byte[])export.Clone();
            Require(CrossroadsD1Frames.Digest(copy) == ExportSha256, "export digest");
            // Quotas bound nesting depth, string and array sizes and name-table growth for the
            // JSON reader. A document that exceeds them throws while loading instead of being
            // parsed.
            var quotas = new XmlDictionaryReaderQuotas
            {
                MaxDepth = 32,
                MaxArrayLength = ExportBytes,
                MaxStringContentLength = 4096,
                MaxBytesPerRead = 4096,
                MaxNameTableCharCount = 16384
            };
            // The reader turns JSON into XML: objects and values become elements with a type
            // attribute, and array entries become item elements. The UTF-8 decoder is set to throw
            // on invalid byte sequences.
            using (XmlDictionaryReader reader = JsonReaderWriterFactory.CreateJsonReader(
                copy, 0, copy.Length, new UTF8Encoding(false, true), quotas, null))
            {
                XElement root = XElement.Load(reader);
                // Every identity field must equal its fixed value before any content is read; a
                // mismatch throws InvalidDataException naming the profile identity.
                Require(Text(root, "schema") == "DALVEREX/CROSSROADS-D1/PLAYABLE-LIBRARY/2"
                    && Number(root, "revision") == 1
                    && Text(root, "catalogManifest") == "dalverex.alpha.crossroads.v2"
                    && Text(root, "definitionSourceSha256Kind") == "SourceCatalogCapturedAssetBytes"
                    && Text(root, "kernelSha256") == "1AE91A47D56034CCFF1CF9ECFCEE2B350A2515A18BEB2EBBF5E43F5203A4BF0B"
                    && Text(root, "layoutSha256") == "066B0E6A9C704548FC9ECAA21A34A72B3A0A8694AD6B500BC15FDF425A302E96",
                    "profile identity");
                // The arena export is loaded and verified separately, and only its snapshot
                // reaches the constructor.
                return new CrossroadsD1P2Library(CrossroadsD1VerifiedContent.Load(p1ArenaExport).Snapshot, root);
            }
        }

        /// <summary>
        /// Rejects an out-of-range slot, an empty instance ID, experience outside 0 to the table
        /// maximum, or an unknown definition or revision. It then derives the level from
        /// experience, projects base stats from either the balance growth table or the definition's
        /// own growth, applies equipment and finally the kit passive.
        /// </summary>
        internal Witness ProjectWitness(int slot, Guid instanceId, string definitionId, int revision, long totalXp, AlphaEquipmentLoadout equipment = null)
        {
            Definition definition;
            if (slot < 0 || slot >= SlotCount || instanceId == Guid.Empty || totalXp < 0L
                || totalXp > levels.MaximumTotalExperience || definitionId == null
                || !byDefinition.TryGetValue(definitionId, out definition) || definition.Revision != revision)
            {
                throw new ArgumentException("Invalid P2 opening capture.");
            }
            int level = levels.GetLevelForTotalExperience(totalXp);
            CombatStats stats = CombatStatProjection.Project(
                UsesBalance
                    ? AlphaBattleBalance.GrowthFor(definition.Id, definition.Revision, definition.SourceSha256)
                    : definition.Growth,
                level,
                default(AscensionRank),
                ascension);
            // Equipment must be given exactly when the library uses equipment, and it must belong
            // to the same instance. Equipment is applied before the kit passive, so the passive
            // sees the equipped stats.
            Require((equipment != null) == UsesEquipment && (equipment == null || equipment.UnitId == instanceId), "original equipment witness required");
            if (equipment != null)
            {
                stats = UsesBalance
                    ? AlphaBattleBalance.ResolveEquipment(stats, equipment.Items)
                    : AlphaEquipmentRules.Resolve(stats, equipment.Items);
            }
            // SingleOrDefault yields null when no catalogue kit matches, and the witness then
            // falls back to the definition's exported kit ID. It throws if two catalogue kits
            // share one definition.
            AlphaCharacterKitDefinition kit = UsesCharacterKits
                ? AlphaCharacterKitCatalog.All.SingleOrDefault(candidate => candidate.DefinitionId == definition.Id)
                : null;
            if (kit != null)
            {
                stats = kit.Passive.ProjectBase(stats);
            }
            return new Witness(slot, playerSlots[slot].Id, instanceId, definition.Id, definition.Revision, definition.SourceSha256,
                kit?.KitId ?? definition.KitId, totalXp, level, default(AscensionRank), stats, equipment);
        }

        internal IReadOnlyList<(string, string, string)> ResolvePresentationIdentities(
            IReadOnlyList<F02Binding> bindings,
            IReadOnlyList<CrossroadsD1KitResolution.Binding> captured,
            IReadOnlyList<Witness> witnesses)
        {
            // Expects ten bindings, five players and five NPCs, plus one captured kit binding per
            // slot.
            if (bindings == null || bindings.Count != 10 || captured == null || captured.Count != SlotCount)
            {
                throw new ArgumentException("The complete authenticated roster is required.");
            }
            // Called only for its checks: it re-projects every witness and throws on any mismatch,
            // and the CombatState it returns is discarded.
            CreateOpening(witnesses);
            var byActor = new Dictionary<string, Witness>(StringComparer.Ordinal);
            var capturedInstances = new HashSet<Guid>();
            for (int slot = 0; slot < SlotCount; slot++)
            {
                Witness witness = witnesses[slot];
                CrossroadsD1KitResolution.Binding binding = captured[slot];
                // Each captured binding must agree field by field with the witness in the same
                // slot. Instance IDs and actor IDs must also be unique, and byActor is filled from
                // them for the player lookup below.
                if (binding.Slot != slot || witness.Slot != slot || binding.KernelActorId != witness.ActorId
                    || binding.InstanceId != witness.InstanceId || binding.DefinitionId != witness.DefinitionId
                    || binding.Revision != witness.Revision || binding.SourceSha256 != witness.SourceSha256
                    || binding.KitId != witness.KitId || !capturedInstances.Add(witness.InstanceId)
                    || !byActor.TryAdd(witness.ActorId, witness))
                {
                    throw new ArgumentException("The presentation capture differs from its original witness.");
                }
            }
            Dictionary<string, NpcVisual> npcs = NpcVisuals.ToDictionary(npc => npc.ActorId, StringComparer.Ordinal);
            var entities = new HashSet<Guid>();
            var kernelUnits = new HashSet<string>(StringComparer.Ordinal);
            // Results keep the order of the bindings; each entry is a kernel unit ID, a visual key
            // and a display name.
            var identities = new (string, string, string)[10];
            int playerCount = 0;
            int npcCount = 0;
            for (int index = 0; index < bindings.Count; index++)
            {
                F02Binding binding = bindings[index];
                // A presentation entity may not reuse a player instance ID, and entity IDs and
                // kernel unit IDs must each be unique across all ten bindings.
                if (binding == null || binding.EntityId == Guid.Empty || capturedInstances.Contains(binding.EntityId)
                    || !entities.Add(binding.EntityId) || string.IsNullOrEmpty(binding.KernelUnitId)
                    || !kernelUnits.Add(binding.KernelUnitId))
                {
                    throw new ArgumentException("Invalid presentation identities.");
                }
                // A player entry must be account-controlled, name a witnessed actor and own
                // exactly that witness's instance. Its visual key and display name come from the
                // witness's definition.
                if (binding.Team == CombatTeam.Player && binding.Controller == "Account"
                    && byActor.TryGetValue(binding.KernelUnitId, out Witness witness)
                    && binding.OwnedUnitInstanceId == witness.InstanceId)
                {
                    Definition definition = byDefinition[witness.DefinitionId];
                    identities[index] = (binding.KernelUnitId, definition.VisualKey, definition.DisplayName);
                    playerCount++;
                    continue;
                }
                // An enemy entry must be server-controlled, own no instance and name a known NPC
                // actor; for wind floors that NPC's visual is already the floor-resolved one.
                if (binding.Team == CombatTeam.Enemy && binding.Controller == "ServerNpc"
                    && !binding.OwnedUnitInstanceId.HasValue
                    && npcs.TryGetValue(binding.KernelUnitId, out NpcVisual npc))
                {
                    identities[index] = (binding.KernelUnitId, npc.VisualKey, npc.DisplayName);
                    npcCount++;
                    continue;
                }
                throw new ArgumentException("The visual identity is outside the authenticated original roster.");
            }
            // Every binding that fits neither branch has already thrown, so this only requires
            // that the ten entries split into five players and five NPCs.
            if (playerCount != SlotCount || npcCount != 5)
            {
                throw new ArgumentException("A full five by five presentation is required.");
            }
            return Array.AsReadOnly(identities);
        }

        internal CombatState CreateOpening(IReadOnlyList<Witness> captured)
        {
            if (captured == null || captured.Count != SlotCount)
            {
                throw new ArgumentException("P2 requires exactly five captured instances.", nameof(captured));
            }
            // With equipment, the five loadouts are checked together before any single witness is
            // projected.
            if (UsesEquipment)
            {
                AlphaEquipmentLoadout.ValidateFive(captured.Select(witness => witness.Equipment).ToArray());
            }
            var instances = new HashSet<Guid>();
            var players = new EncounterUnitSnapshot[SlotCount];
            for (int slot = 0; slot < SlotCount; slot++)
            {
                Witness supplied = captured[slot];
                if (supplied.Slot != slot)
                {
                    throw new ArgumentException("P2 witnesses must be ordered by slot.", nameof(captured));
                }
                // The witness is recomputed from its inputs, and every derived field supplied by
                // the caller must equal the recomputed one. The stats placed in the combat state
                // are therefore always the projected stats, never the caller's.
                Witness projected = ProjectWitness(slot, supplied.InstanceId, supplied.DefinitionId, supplied.Revision, supplied.TotalXp, supplied.Equipment);
                if (supplied.ActorId != projected.ActorId || !instances.Add(projected.InstanceId)
                    || supplied.Level != projected.Level || supplied.AscensionRank != projected.AscensionRank
                    || supplied.KitId != projected.KitId || supplied.SourceSha256 != projected.SourceSha256
                    || !SameStats(supplied.ProjectedStats, projected.ProjectedStats))
                {
                    throw new ArgumentException("P2 witness differs from the captured library or repeats an instance.", nameof(captured));
                }
                EncounterUnitSnapshot slotUnit = playerSlots[slot];
                // Each player keeps its slot's arena position and facing but receives projected
                // stats and the abilities of the projected kit; enemies are passed through
                // unchanged.
                players[slot] = new EncounterUnitSnapshot(slotUnit.Id, CombatTeam.Player, slotUnit.StartingCoordinate,
                    slotUnit.Facing, projected.ProjectedStats, kits[projected.KitId]);
            }
            var opening = new EncounterSnapshot(arena.Grid, players.Concat(enemies), arena.AbilityCatalog);
            // Character-kit libraries also pass periodic status options with an empty list; the
            // loaded library uses the two-argument constructor.
            if (!UsesCharacterKits)
            {
                return new CombatState(opening, DynamicInitiativeOptions.QaV1);
            }
            return new CombatState(opening, DynamicInitiativeOptions.QaV1, new PeriodicStatusOptions(Array.Empty<string>()));
        }

        /// <summary>
        /// The export's progression contract must repeat the built-in tables exactly: level range 1
        /// to 50, the same maximum experience, ascension rank 0, and threshold and percentage lists
        /// equal element by element.
        /// </summary>
        private void VerifyProgression(XElement row)
        {
            Require(Text(row, "id") == "m3.level-growth-a0.v1"
                && Number(row, "minimumLevel") == 1
                && Number(row, "maximumLevel") == 50
                && Number(row, "maximumTotalXp") == levels.MaximumTotalExperience
                && Number(row, "selectedAscensionRank") == 0
                && Rows(row, "cumulativeXpThresholds").Select(ReadNumber).SequenceEqual(levels.CumulativeThresholds)
                && Rows(row, "ascensionPercentages").Select(ReadNumber).SequenceEqual(ascension.Percentages),
                "M3 progression contract");
        }

        /// <summary>
        /// Reads one definition row, requiring each text and number field to be well formed before
        /// it builds the immutable Definition.
        /// </summary>
        private static Definition ReadDefinition(XElement row)
        {
            string definitionId = Text(row, "definitionId");
            int revision = Number(row, "definitionRevision");
            int rarity = Number(row, "rarity");
            string assetGuidText = Text(row, "visualAssetGuid");
            string localFileIdText = Text(row, "visualLocalFileId");
            // The GUID must parse as 32 hex digits with no dashes, must not be empty, and must
            // round-trip, so upper-case digits, whose "N" form is lower case, are rejected.
            Require(Guid.TryParseExact(assetGuidText, "N", out Guid assetGuid) && assetGuid != Guid.Empty
                && assetGuidText == assetGuid.ToString("N"),
                "authored visual GUID");
            // The file ID must be a non-zero integer in canonical form; "007" or "+7" parse but
            // fail the round-trip comparison.
            Require(long.TryParse(localFileIdText, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long localFileId)
                && localFileId != 0L
                && localFileIdText == localFileId.ToString(CultureInfo.InvariantCulture),
                "authored visual file ID");
            // Revision must be 1, rarity a defined enum value, and the visual key equal to the
            // definition ID; gender must be an explicit JSON null.
            Require(revision == 1
                && Enum.IsDefined(typeof(NativeRarity), rarity)
                && Text(row, "visualKey") == definitionId
                && (string)Required(row, "gender").Attribute("type") == "null",
                "definition metadata");
            string sourceSha256 = Text(row, "sourceSha256");
            // Exactly 64 characters, each 0 to 9 or A to F, so lower-case hex is rejected.
            Require(sourceSha256.Length == 64 && sourceSha256.All(IsUpperHexDigit), "captured definition SHA-256");
            return new Definition(definitionId, revision, sourceSha256, Text(row, "kitId"), Text(row, "displayName"),
                Named<CharacterFamily>(row, "family"), Named<CharacterElement>(row, "element"), (NativeRarity)rarity,
                definitionId, assetGuid, localFileId,
                new CombatStatGrowth(Stats(Required(row, "levelOne")), Stats(Required(row, "levelFifty"))));
        }

        private static bool IsUpperHexDigit(char character)
        {
            return (character >= '0' && character <= '9') || (character >= 'A' && character <= 'F');
        }

        /// <summary>
        /// Looks up the current library's catalog, which the kit, balance and wind-floor steps each
        /// replace.
        /// </summary>
        internal bool TryGetVerifiedAbility(string id, out AbilitySpec ability)
        {
            return arena.AbilityCatalog.TryGet(id, out ability);
        }

        private static Dictionary<string, IReadOnlyList<string>> ReadKits(XElement root, AbilityCatalog abilities)
        {
            // Kit rows must number exactly KitCount and be in strictly ascending ordinal order by
            // kit ID.
            XElement[] rows = Rows(root, "kits").ToArray();
            Require(rows.Length == KitCount && InOrdinalOrder(rows.Select(row => Text(row, "kitId"))), "kit identities");
            var result = new Dictionary<string, IReadOnlyList<string>>(KitCount, StringComparer.Ordinal);
            var registered = new HashSet<string>(StringComparer.Ordinal);
            foreach (XElement kit in rows)
            {
                string[] abilityIds = Rows(kit, "abilities").Select(spec => VerifyAbility(spec, abilities)).ToArray();
                // Each kit has one to four abilities with no repeats, and every kit includes
                // BasicAttack.
                Require(abilityIds.Length >= 1 && abilityIds.Length <= 4
                    && abilityIds.Distinct(StringComparer.Ordinal).Count() == abilityIds.Length
                    && abilityIds.Contains("BasicAttack", StringComparer.Ordinal),
                    "kit abilities");
                result.Add(Text(kit, "kitId"), Array.AsReadOnly(abilityIds));
                registered.UnionWith(abilityIds);
            }
            // Across all kits, exactly these four ability IDs must appear, no more and no fewer.
            Require(registered.SetEquals(new[] { "BasicAttack", "AlphaPhysicalShot", "MagicBolt", "Heal" }), "registered ability IDs");
            return result;
        }

        /// <summary>
        /// The exported ability must already exist in the arena catalog with the same numeric,
        /// range and effect fields. Every extra mechanic checked here must be absent. Returns the
        /// ID once it passes.
        /// </summary>
        private static string VerifyAbility(XElement row, AbilityCatalog abilities)
        {
            string id = Text(row, "id");
            Require(abilities.TryGet(id, out AbilitySpec ability), "ability identity against the P1 arena");
            XElement effect = Required(row, "effect");
            XElement heightRow = Required(row, "maximumAbsoluteTargetHeightDifference");
            // A JSON null height limit becomes null, so it matches only an ability with no height
            // limit; any other value must be a canonical integer within int range.
            int? maximumHeightDifference = (string)heightRow.Attribute("type") == "null"
                ? default(int?)
                : checked((int)ReadNumber(heightRow));
            Require(ability.MPCost == Number(row, "mpCost")
                && ability.MinimumRange == Number(row, "minimumRange")
                && ability.MaximumRange == Number(row, "maximumRange")
                && ability.TargetRelation.ToString() == Text(row, "targetRelation")
                && ability.MaximumAbsoluteTargetHeightDifference == maximumHeightDifference
                && ability.Effect.Kind.ToString() == Text(effect, "kind")
                && ability.Effect.Power == Number(effect, "power")
                && ability.EnemyPriority == Number(row, "enemyPriority")
                && ability.HealingSuppression == null
                && !ability.RemovesHealingSuppression
                && ability.InitiativeModifier == null
                && ability.Root == null
                && ability.PeriodicStatus == null
                && !ability.RequiresCasting
                && ability.Silence == null
                && ability.Sleep == null,
                "normalized G4 ability specification");
            return id;
        }

        /// <summary>
        /// Builds stats from one stat row, reading the eight fields in the order the constructor
        /// takes them.
        /// </summary>
        private static CombatStats Stats(XElement row)
        {
            return new CombatStats(Number(row, "maxHP"), Number(row, "maxMP"), Number(row, "physicalAttack"),
                Number(row, "magicAttack"), Number(row, "physicalDefense"), Number(row, "magicDefense"),
                Number(row, "agi"), Number(row, "movement"));
        }

        /// <summary>
        /// Compares all eight stats field by field. A null supplied value is a mismatch, while
        /// expected is always a freshly projected value.
        /// </summary>
        private static bool SameStats(CombatStats supplied, CombatStats expected)
        {
            return supplied != null
                && supplied.MaxHP == expected.MaxHP
                && supplied.MaxMP == expected.MaxMP
                && supplied.PhysicalAttack == expected.PhysicalAttack
                && supplied.MagicAttack == expected.MagicAttack
                && supplied.PhysicalDefense == expected.PhysicalDefense
                && supplied.MagicDefense == expected.MagicDefense
                && supplied.AGI == expected.AGI
                && supplied.Movement == expected.Movement;
        }

        /// <summary>
        /// Checks strict ascending ordinal order, so an equal neighbour fails: "a", "b", "b"
        /// returns false, while an empty or one-item sequence returns true.
        /// </summary>
        private static bool InOrdinalOrder(IEnumerable<string> ids)
        {
            string previous = null;
            foreach (string id in ids)
            {
                if (previous != null && string.CompareOrdinal(previous, id) >= 0)
                {
                    return false;
                }
                previous = id;
            }
            return true;
        }

        /// <summary>
        /// A missing key throws InvalidDataException naming the key instead of returning null.
        /// </summary>
        private static XElement Required(XElement row, string key)
        {
            return row.Element(key) ?? throw new InvalidDataException("Missing P2 field " + key + ".");
        }

        /// <summary>
        /// A JSON array appears as an element typed "array" whose entries are item elements; any
        /// other type throws with the key as its field name.
        /// </summary>
        private static IEnumerable<XElement> Rows(XElement row, string key)
        {
            XElement array = Required(row, key);
            Require((string)array.Attribute("type") == "array", key);
            return array.Elements("item");
        }

        /// <summary>
        /// Accepts only a JSON string with no child elements whose value is not empty or
        /// whitespace.
        /// </summary>
        private static string Text(XElement row, string key)
        {
            XElement node = Required(row, key);
            Require((string)node.Attribute("type") == "string" && !node.HasElements && !string.IsNullOrWhiteSpace(node.Value), key);
            return node.Value;
        }

        private static T Named<T>(XElement row, string key) where T : struct, Enum
        {
            string text = Text(row, key);
            // Enum.TryParse also accepts numeric text and comma lists. The round-trip comparison
            // rejects them, so "3" fails even when 3 is defined, because its ToString is the
            // member name.
            if (!Enum.TryParse(text, out T value) || !Enum.IsDefined(typeof(T), value) || text != value.ToString())
            {
                throw new InvalidDataException("Invalid P2 field " + key + ".");
            }
            return value;
        }

        private static int Number(XElement row, string key)
        {
            // The checked cast throws OverflowException for a canonical value outside the int
            // range.
            return checked((int)ReadNumber(Required(row, key)));
        }

        private static long ReadNumber(XElement node)
        {
            // Only canonical JSON integers pass: "1.0" fails TryParse, and "01" or "+1" parse but
            // fail the round-trip comparison.
            if ((string)node.Attribute("type") != "number" || node.HasElements
                || !long.TryParse(node.Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long value)
                || node.Value != value.ToString(CultureInfo.InvariantCulture))
            {
                throw new InvalidDataException("Invalid P2 number " + node.Name.LocalName + ".");
            }
            return value;
        }

        /// <summary>
        /// Every verification failure throws InvalidDataException with the field text inside the
        /// message.
        /// </summary>
        private static void Require(bool condition, string field)
        {
            if (!condition)
            {
                throw new InvalidDataException("Invalid P2 " + field + ".");
            }
        }

        /// <summary>
        /// One verified definition row; Load exposes these through Definitions and byDefinition,
        /// and nothing changes them after construction.
        /// </summary>
        internal sealed class Definition
        {
            internal Definition(string id, int revision, string sourceSha256, string kitId, string displayName,
                CharacterFamily family, CharacterElement element, NativeRarity rarity, string visualKey,
                Guid visualAssetGuid, long visualLocalFileId, CombatStatGrowth growth)
            {
                Id = id;
                Revision = revision;
                SourceSha256 = sourceSha256;
                KitId = kitId;
                DisplayName = displayName;
                Family = family;
                Element = element;
                Rarity = rarity;
                VisualKey = visualKey;
                VisualAssetGuid = visualAssetGuid;
                VisualLocalFileId = visualLocalFileId;
                Growth = growth;
            }

            internal string Id { get; }

            internal int Revision { get; }

            internal string SourceSha256 { get; }

            internal string KitId { get; }

            internal string DisplayName { get; }

            internal CharacterFamily Family { get; }

            internal CharacterElement Element { get; }

            internal NativeRarity Rarity { get; }

            internal string VisualKey { get; }

            internal Guid VisualAssetGuid { get; }

            internal long VisualLocalFileId { get; }

            internal CombatStatGrowth Growth { get; }
        }

        /// <summary>
        /// Presentation identity for one NPC actor: the visual key names a definition, and the
        /// display name is the one shown for that actor.
        /// </summary>
        internal readonly struct NpcVisual
        {
            internal NpcVisual(string actorId, string visualKey, string displayName)
            {
                ActorId = actorId;
                VisualKey = visualKey;
                DisplayName = displayName;
            }

            internal string ActorId { get; }

            internal string VisualKey { get; }

            internal string DisplayName { get; }
        }

        /// <summary>
        /// One captured player instance: the inputs given to ProjectWitness plus the level, kit,
        /// stats and equipment it derived. CreateOpening recomputes these and compares them field
        /// by field.
        /// </summary>
        internal readonly struct Witness
        {
            internal Witness(int slot, string actorId, Guid instanceId, string definitionId, int revision,
                string sourceSha256, string kitId, long totalXp, int level, AscensionRank ascensionRank,
                CombatStats projectedStats, AlphaEquipmentLoadout equipment = null)
            {
                Equipment = equipment;
                Slot = slot;
                ActorId = actorId;
                InstanceId = instanceId;
                DefinitionId = definitionId;
                Revision = revision;
                SourceSha256 = sourceSha256;
                KitId = kitId;
                TotalXp = totalXp;
                Level = level;
                AscensionRank = ascensionRank;
                ProjectedStats = projectedStats;
            }

            internal AlphaEquipmentLoadout Equipment { get; }

            internal int Slot { get; }

            internal string ActorId { get; }

            internal Guid InstanceId { get; }

            internal string DefinitionId { get; }

            internal int Revision { get; }

            internal string SourceSha256 { get; }

            internal string KitId { get; }

            internal long TotalXp { get; }

            internal int Level { get; }

            internal AscensionRank AscensionRank { get; }

            internal CombatStats ProjectedStats { get; }
        }
    }
}
