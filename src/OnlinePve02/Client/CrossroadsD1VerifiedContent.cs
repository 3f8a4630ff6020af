/*
 * Turns one pinned JSON encounter export into a verified catalog, an arena snapshot and
 * presentation lookups, then uses them to give display identities to a live roster. Load checks
 * the exact size and digest of the bytes, reads the JSON through the XML-shaped JSON reader, and
 * cross-checks units, placements, presentation rows and bindings before it builds the snapshot
 * from the reconstructed grid and units. WithWindLibrary makes a second instance that keeps the
 * identity, catalog and player visuals but takes its arena, element and enemy visuals from a
 * library. ResolvePresentationIdentities maps ten bindings and five captured placements to visual
 * key and display name pairs. No state changes after construction.
 */
using System.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.OnlinePve02;
using static IxlaLix.Tactics.OnlinePve02.Client.CrossroadsD1KitResolution;

namespace IxlaLix.Tactics.OnlinePve02.Client;

/// <summary>
/// Both constructors are private, so instances come only from Load or WithWindLibrary.
/// </summary>
internal sealed class CrossroadsD1VerifiedContent
{
    /// <summary>
    /// Keyed by the kit DefinitionId, which Load takes from each player binding's
    /// ContentDefinitionId, not by combat id.
    /// </summary>
    private readonly IReadOnlyDictionary<string, (string VisualKey, string DisplayName)> playerVisuals;
    /// <summary>
    /// Keyed by combat or kernel actor id; the derived constructor replaces the whole map with the
    /// library's NPC visuals.
    /// </summary>
    private readonly IReadOnlyDictionary<string, (string VisualKey, string DisplayName)> enemyVisuals;
    internal CatalogIdentity Identity { get; }
    internal Catalog Catalog { get; }
    internal EncounterSnapshot Snapshot { get; }
    internal string ElementId { get; }

    private CrossroadsD1VerifiedContent(EncounterSnapshot snapshot, IReadOnlyList<Kit> kits,
        Dictionary<string, (string VisualKey, string DisplayName)> playerVisuals,
        Dictionary<string, (string VisualKey, string DisplayName)> enemyVisuals)
    {
        // This digest is the same string Load compares the export against, so the catalog identity
        // is tied to the bytes that passed that check.
        Identity = new("encounter.qa.crossroads5v5.v1",
            "70A5B4249973E709369566408F9E1C0EB1440D30B809D954CF5E00D39BADEE1D", "dalverex.alpha.crossroads.v1", 1);
        // The catalog holds only the five player kits; enemies have no kit.
        Catalog = new(Identity, kits);
        Snapshot = snapshot;
        ElementId = "Wind";
        // Wraps the dictionaries Load built, so the lookups cannot be changed after construction.
        this.playerVisuals = new ReadOnlyDictionary<string, (string, string)>(playerVisuals);
        this.enemyVisuals = new ReadOnlyDictionary<string, (string, string)>(enemyVisuals);
    }

    // The read-only Wind extension does not alter the pinned setup-authored
    // Crossroads roster. It only replaces the verification arena and presentation.
    private CrossroadsD1VerifiedContent(CrossroadsD1VerifiedContent source, CrossroadsD1P2Library library)
    {
        // The null-conditional makes a null library and a library without a WindFloor fail in the
        // same way.
        if (library?.WindFloor is null) throw new ArgumentException("Missing pinned Wind arena.");
        Identity = source.Identity;
        Catalog = source.Catalog;
        Snapshot = library.VerificationArena;
        ElementId = library.WindFloor.ElementId;
        playerVisuals = source.playerVisuals;
        var enemies = new Dictionary<string, (string VisualKey, string DisplayName)>(StringComparer.Ordinal);
        // Add throws on a repeated ActorId, so each NPC actor may appear only once in the library.
        foreach (var visual in library.NpcVisuals) enemies.Add(visual.ActorId, (visual.VisualKey, visual.DisplayName));
        enemyVisuals = new ReadOnlyDictionary<string, (string VisualKey, string DisplayName)>(enemies);
    }

    /// <summary>
    /// Returns a new instance and leaves this one unchanged.
    /// </summary>
    internal CrossroadsD1VerifiedContent WithWindLibrary(CrossroadsD1P2Library library)
        => new(this, library);

    internal static CrossroadsD1VerifiedContent Load(byte[] export)
    {
        // The pattern rejects null as well as any array whose length is not exactly this value.
        if (export is not { Length: 192931 }) throw new InvalidDataException("Missing pinned Crossroads export.");
        // Hashing and parsing a private copy means later changes to the caller's array cannot
        // reach what was checked.
        var source = (byte[])export.Clone();
        if (CrossroadsD1Frames.Digest(source) != "70A5B4249973E709369566408F9E1C0EB1440D30B809D954CF5E00D39BADEE1D")
            throw new InvalidDataException("Unsupported Crossroads export.");

        // The byte-for-byte checked-in server-main export contains an empty
        // string object key. Keep the exact read-only bytes intact and let the
        // shared JSON reader accept that authored key.
        var quotas = new XmlDictionaryReaderQuotas
        {
            MaxDepth = 64, MaxArrayLength = source.Length,
            MaxStringContentLength = source.Length, MaxBytesPerRead = 4096,
            MaxNameTableCharCount = 16384
        };
        // The UTF8Encoding set to throw rejects invalid byte sequences, and the quotas cap array
        // and string sizes at the export length.
        using var reader = JsonReaderWriterFactory.CreateJsonReader(source, 0, source.Length, new UTF8Encoding(false, true), quotas, null);
        // The reader presents JSON objects as XML elements and array entries as "item" children,
        // which Rows relies on.
        var root = XElement.Load(reader);
        // Single throws if no encounter has this id, or if more than one does.
        var encounter = Rows(root, "Encounters").Single(e => Text(e, "EncounterId") == "encounter.qa.crossroads5v5.v1");
        var snapshot = encounter.Element("Snapshot")!;
        var grid = snapshot.Element("Grid")!;
        var cells = Rows(grid, "Cells").Select(c => new GridCell(Coordinate(c.Element("Coordinate")!),
            Number(c, "Elevation"), XmlConvert.ToBoolean(Text(c, "Walkable")), Number(c, "MovementCost")));
        // ToDictionary throws on a repeated unit Id, so unit ids are unique before the count
        // check.
        var units = Rows(snapshot, "Units").Select(Unit).ToDictionary(u => u.Id, StringComparer.Ordinal);
        var catalog = new AbilityCatalog(Rows(snapshot.Element("AbilityCatalog")!, "Abilities").Select(Ability));
        // Only the width, depth and ability catalog of this setup are used later; the return
        // replaces its cells and units with reconstructed ones.
        var setup = new EncounterSnapshot(new(Number(grid, "Width"), Number(grid, "Depth"), cells),
            units.Values, catalog);
        // Placement and presentation rows are keyed by InstanceId, and the binding loop looks them
        // up by combat id.
        var placements = Rows(encounter, "PlacementAuthoring")
            .ToDictionary(p => Text(p, "InstanceId"), p => Text(p, "UnitDefinitionId"), StringComparer.Ordinal);
        var presentation = Rows(encounter, "PresentationIdentities")
            .ToDictionary(p => Text(p, "InstanceId"), p => (VisualKey: Text(p, "VisualKey"), DisplayName: Text(p, "DisplayName")),
                          StringComparer.Ordinal);
        var unitPlayers = new List<Kit>(5);
        var visualPlayers = new Dictionary<string, (string VisualKey, string DisplayName)>(StringComparer.Ordinal);
        var unitEnemies = new Dictionary<string, (string VisualKey, string DisplayName)>(StringComparer.Ordinal);
        // Holds each combat id already bound, so a repeated binding fails the check in the loop.
        var placed = new HashSet<string>(StringComparer.Ordinal);
        // Crossroads is final here: every one of its five players and five
        // NPCs must have exact immutable visual and text identities before any
        // mutable instance or authority state is created. Reject a compatible
        // one-side/one-identity payload instead of padding from stale defaults.
        if (units.Count != 10 || placements.Count != units.Count || presentation.Count != units.Count)
            throw new InvalidDataException("Incomplete Crossroads presentation roster.");
        // Each binding needs a new combat id that exists in units, placements and presentation,
        // with a matching team, a non-blank kit id and display name, and a visual key that is
        // non-empty, has no whitespace and equals the binding's PresentationVisualKey.
        foreach (var binding in Rows(encounter, "UnitBindings"))
        {
            var combatId = Text(binding, "CombatId");
            if (!placed.Add(combatId) || !units.TryGetValue(combatId, out var combatUnit)
                || !placements.TryGetValue(combatId, out var kitId)
                || !presentation.TryGetValue(combatId, out var visual)
                || Named<CombatTeam>(binding, "Team") != combatUnit.Team || string.IsNullOrWhiteSpace(kitId)
                || string.IsNullOrWhiteSpace(visual.DisplayName) || string.IsNullOrEmpty(visual.VisualKey)
                || visual.VisualKey.Any(char.IsWhiteSpace) || visual.VisualKey != Text(binding, "PresentationVisualKey"))
                throw new InvalidDataException("Inconsistent Crossroads authored presentation identity.");
            if (combatUnit.Team == CombatTeam.Player)
            {
                // Account visuals are selected only for the exact reconstructed alpha roster below.
                var kit = new Kit(Text(binding, "ContentDefinitionId"), 1,
                    Text(binding, "ContentDefinitionRevision"), kitId, combatUnit.Stats.MaxHP,
                    combatUnit.Stats.MaxMP, combatUnit.AbilityIds);
                unitPlayers.Add(kit);
                // Add throws if two player bindings share a ContentDefinitionId, because the
                // visuals are keyed by it.
                visualPlayers.Add(kit.DefinitionId, visual);
            }
            else if (combatUnit.Team == CombatTeam.Enemy) unitEnemies.Add(combatId, visual);
            else throw new InvalidDataException("Unsupported Crossroads presentation team.");
        }
        // Needed because the loop only checks bindings that are present: with ten units but nine
        // bindings, for example five players and four enemies, the loop passes and this check
        // rejects.
        if (visualPlayers.Count != 5 || unitEnemies.Count != 5)
            throw new InvalidDataException("Crossroads requires five player and five enemy presentation identities.");
        // Alpha is build-owned and beta is setup-owned. These unit definitions
        // remain separate, recoverable assets, while the authored arena now
        // deliberately differs from the legacy server snapshot.
        return new(new EncounterSnapshot(new(setup.Grid.Width, setup.Grid.Depth,
            CrossroadsD1VerifiedSource.ReconstructGrid()),
            CrossroadsD1VerifiedSource.ReconstructUnits(unitPlayers, unitEnemies), setup.AbilityCatalog),
            unitPlayers, visualPlayers, unitEnemies);
    }

    internal IReadOnlyList<(string KernelActorId, string VisualKey, string DisplayName)> ResolvePresentationIdentities(
        IReadOnlyList<F02Binding> bindings, IReadOnlyList<Binding> capturedUnits)
    {
        // A null list also fails, since ?.Count then gives null, which is unequal to either
        // number.
        if (bindings?.Count != 10 || capturedUnits?.Count != 5)
            throw new ArgumentException("Crossroads requires the full verified five-by-five roster.");
        var captured = new Dictionary<string, Binding>(StringComparer.Ordinal);
        var slots = new HashSet<int>();
        var instances = new HashSet<Guid>();
        // Each captured placement needs a slot from 0 to 4 and an instance id and kernel actor id
        // that are non-empty and unique.
        foreach (var unit in capturedUnits)
            if (unit.Slot is < 0 or >= 5 || !slots.Add(unit.Slot) || unit.InstanceId == Guid.Empty
                || !instances.Add(unit.InstanceId) || string.IsNullOrEmpty(unit.KernelActorId)
                || !captured.TryAdd(unit.KernelActorId, unit))
                throw new ArgumentException("Captured Crossroads presentation placements must be unique.");
        var entityIds = new HashSet<Guid>();
        var kernelIds = new HashSet<string>(StringComparer.Ordinal);
        var result = new (string KernelActorId, string VisualKey, string DisplayName)[bindings.Count];
        for (var i = 0; i < bindings.Count; i++)
        {
            var binding = bindings[i];
            // An entity id may not repeat, and it also may not equal any captured instance id.
            if (binding is null || binding.EntityId == Guid.Empty || instances.Contains(binding.EntityId)
                || !entityIds.Add(binding.EntityId) || string.IsNullOrEmpty(binding.KernelUnitId)
                || !kernelIds.Add(binding.KernelUnitId)) throw new ArgumentException(
                "Crossroads presentation requires unique entity and kernel identities.");
            var kernel = binding.KernelUnitId;
            (string VisualKey, string DisplayName) visual;
            // An account player must match a captured placement by kernel id and owned instance id
            // and must be a player in the current Snapshot; its visual then comes from the catalog
            // match's DefinitionId.
            if (binding.Team == CombatTeam.Player && binding.Controller == "Account"
                && captured.TryGetValue(kernel, out var playerPlacement)
                && binding.OwnedUnitInstanceId == playerPlacement.InstanceId
                && Snapshot.Units.Any(actor => actor.Id == kernel && actor.Team == CombatTeam.Player))
                visual = playerVisuals[Catalog.Match(playerPlacement).DefinitionId];
            else if (binding.Team == CombatTeam.Enemy && binding.Controller == "ServerNpc"
                     && binding.OwnedUnitInstanceId is null
                     && enemyVisuals.TryGetValue(kernel, out visual))
            {
            }
            else throw new ArgumentException("Crossroads presentation identity differs from its verified roster.");
            // Results stay in binding order, so entry i describes bindings[i].
            result[i] = (kernel, visual.VisualKey, visual.DisplayName);
        }
        return Array.AsReadOnly(result);
    }

    /// <summary>
    /// Element returns null when a key is absent, so a missing key throws NullReferenceException
    /// here instead of giving an empty sequence.
    /// </summary>
    private static IEnumerable<XElement> Rows(XElement e, string key) => e.Element(key)!.Elements("item");
    private static string Text(XElement e, string key) => e.Element(key)!.Value;
    /// <summary>
    /// Parses with the invariant culture, so the current locale has no effect on the result.
    /// </summary>
    private static int Number(XElement e, string key)
        => int.Parse(Text(e, key), NumberStyles.Integer, CultureInfo.InvariantCulture);
    /// <summary>
    /// Enum values are read from a nested Name field; Enum.Parse throws on a name it does not know.
    /// </summary>
    private static T Named<T>(XElement e, string key) where T : struct
        => Enum.Parse<T>(Text(e.Element(key)!, "Name"));
    private static GridCoordinate Coordinate(XElement e) => new(Number(e, "X"), Number(e, "Z"));

    /// <summary>
    /// Builds one unit from its stats, team, starting coordinate, facing and ability id list.
    /// </summary>
    private static EncounterUnitSnapshot Unit(XElement e)
    {
        var s = e.Element("Stats")!;
        var stats = new CombatStats(Number(s, "MaxHP"), Number(s, "MaxMP"), Number(s, "PhysicalAttack"),
            Number(s, "MagicAttack"), Number(s, "PhysicalDefense"), Number(s, "MagicDefense"),
            Number(s, "AGI"), Number(s, "Movement"));
        return new(Text(e, "Id"), Named<CombatTeam>(e, "Team"), Coordinate(e.Element("StartingCoordinate")!),
            Named<Facing>(e, "Facing"), stats, Rows(e, "AbilityIds").Select(a => a.Value));
    }

    private static AbilitySpec Ability(XElement e)
    {
        var effect = e.Element("Effect")!;
        var maximumHeight = e.Element("MaximumAbsoluteTargetHeightDifference")!;
        // The JSON reader marks a JSON null with type="null", which becomes a null height limit;
        // any other value is parsed as an integer.
        return new(Text(e, "Id"), Number(e, "MPCost"), Number(e, "MinimumRange"), Number(e, "MaximumRange"),
            Named<AbilityTargetRelation>(e, "TargetRelation"),
            (string)maximumHeight.Attribute("type")! == "null"
                ? null : int.Parse(maximumHeight.Value, NumberStyles.Integer, CultureInfo.InvariantCulture),
            new(Named<AbilityEffectKind>(effect, "Kind"), Number(effect, "Power")), Number(e, "EnemyPriority"));
    }

}
