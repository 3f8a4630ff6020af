/*
 * Holds the greybox battle map and units as data set in the Unity inspector, and turns them into a
 * runtime encounter snapshot. CreateSnapshot copies each cell and unit entry, in array order, into
 * the combat types. The serialized width and depth go to the grid. Null arrays throw, but
 * coordinates, duplicates and stat ranges are not checked here.
 */
using System;
using IxlaLix.Tactics.Combat.Authoring;
using UnityEngine;

namespace IxlaLix.Tactics.Combat.Presentation;

/// <summary>
/// Editable inspector data for the small JRPG greybox, converted into a runtime encounter snapshot.
/// </summary>
public sealed class GreyboxEncounterDefinition : EncounterDefinition
{
	[SerializeField] private int width = 8;
	[SerializeField] private int depth = 8;
	/// <summary>
	/// The arrays start empty rather than null, so a new asset produces an empty snapshot instead
	/// of throwing.
	/// </summary>
	[SerializeField] private CellData[] cells = Array.Empty<CellData>();
	[SerializeField] private UnitData[] units = Array.Empty<UnitData>();

	[Serializable]
	public struct CellData
	{
		public int x;
		public int z;
		public int elevation;
		public int movementCost;
		public bool walkable;
	}

	[Serializable]
	public struct UnitData
	{
		public string id;
		public CombatTeam team;
		public int x;
		public int z;
		public Facing facing;
		public int maxHP;
		public int movement;
		public int agi;
		public int damage;
	}

	public override EncounterSnapshot CreateSnapshot()
	{
		if (cells == null || units == null)
		{
			throw new InvalidOperationException("Greybox cell and unit arrays are required.");
		}

		// Each call builds new combat arrays, so snapshots do not share cell or unit arrays with
		// each other or with this asset.
		var combatCells = new GridCell[cells.Length];
		for (var index = 0; index < cells.Length; index++)
		{
			var cell = cells[index];
			combatCells[index] = new GridCell(new GridCoordinate(cell.x, cell.z), cell.elevation, cell.walkable, cell.movementCost);
		}

		var combatUnits = new EncounterUnitSnapshot[units.Length];
		for (var index = 0; index < units.Length; index++)
		{
			var unit = units[index];
			// The fields are passed by position, so this order must match the snapshot
			// constructor's parameters.
			combatUnits[index] = new EncounterUnitSnapshot(
				unit.id,
				unit.team,
				new GridCoordinate(unit.x, unit.z),
				unit.facing,
				unit.maxHP,
				unit.movement,
				unit.agi,
				unit.damage);
		}

		return new EncounterSnapshot(new CombatGrid(width, depth, combatCells), combatUnits);
	}
}
