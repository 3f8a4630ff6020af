/*
 * Maps grid cells and facings to world positions and yaw angles, and sizes an orthographic camera
 * to fit a bounding box.
 */
using UnityEngine;

namespace IxlaLix.Tactics.Combat.Presentation;

/// <summary>Pure fixed-height, cardinal-facing, and orthographic-framing calculations.</summary>
public static class GreyboxViewLayout
{
	/// <summary>
	/// Grid X and Z are scaled by the cell size onto world x and z, and elevation steps become
	/// world y.
	/// </summary>
	public static Vector3 SurfacePosition(GridCell cell, float cellSize, float elevationStep) =>
		new(cell.Coordinate.X * cellSize, cell.Elevation * elevationStep, cell.Coordinate.Z * cellSize);

	/// <summary>
	/// North, and any value not listed, maps to 0 degrees.
	/// </summary>
	public static float FacingYaw(Facing facing) => facing switch
	{
		Facing.East => 90f,
		Facing.South => 180f,
		Facing.West => 270f,
		_ => 0f
	};

	public static float OrthographicSize(Bounds bounds, Quaternion rotation, float aspect)
	{
		return OrthographicSize(bounds, bounds.center, rotation, aspect);
	}

	/// <summary>
	/// Takes all eight corners of the box into camera-local space around the focus and keeps the
	/// largest vertical and horizontal reach. A focus away from the box centre therefore makes the
	/// result larger. The result is whichever is larger, half the height or half the width divided
	/// by the aspect, plus a 15% margin. Corners reaching 4 sideways and 2 up at aspect 2 give
	/// max(2, 4 / 2) * 1.15 = 2.3. The aspect is floored at 0.01 so the division stays finite.
	/// </summary>
	internal static float OrthographicSize(Bounds bounds, Vector3 focus, Quaternion rotation, float aspect)
	{
		var inverseRotation = Quaternion.Inverse(rotation);
		var halfHeight = 0f;
		var halfWidth = 0f;

		for (var sx = -1; sx <= 1; sx += 2)
		{
			for (var sy = -1; sy <= 1; sy += 2)
			{
				for (var sz = -1; sz <= 1; sz += 2)
				{
					var corner = bounds.center + Vector3.Scale(
						bounds.extents,
						new Vector3(sx, sy, sz));
					var local = inverseRotation * (corner - focus);
					halfWidth = Mathf.Max(halfWidth, Mathf.Abs(local.x));
					halfHeight = Mathf.Max(halfHeight, Mathf.Abs(local.y));
				}
			}
		}

		return Mathf.Max(halfHeight, halfWidth / Mathf.Max(0.01f, aspect)) * 1.15f;
	}
}
