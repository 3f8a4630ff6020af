using System.Collections.Generic;
using System.Linq;
using IxlaLix.Tactics.Characters.CombatKits;
using IxlaLix.Tactics.Combat;
using static IxlaLix.Tactics.OnlinePve02.Client.CrossroadsD1KitResolution;

namespace IxlaLix.Tactics.OnlinePve02.Client;

/// <summary>
/// The build-owned Crossroads arena and roster that replace the legacy server snapshot: the
/// authored grid, the player placements in slot order and the NPCs that the export names.
/// </summary>
internal static class CrossroadsD1VerifiedSource
{
    internal static IEnumerable<GridCell> ReconstructGrid() => AlphaKitProfileData.Grid.Cells;

    internal static IEnumerable<EncounterUnitSnapshot> ReconstructUnits(IReadOnlyList<Kit> players,
        IReadOnlyDictionary<string, (string VisualKey, string DisplayName)> enemies)
        => AlphaKitProfileData.PlayerPlacements.Take(players.Count)
            .Concat(AlphaKitProfileData.Npcs.Where(npc => enemies.ContainsKey(npc.Id)));
}
