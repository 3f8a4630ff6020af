/*
 * Builds a decorative 3D arena around a combat grid out of generated meshes, and hides the grid's
 * own tile renderers while the arena is shown. BuildStyled checks its inputs and finds each cell's
 * tile renderer. It then fills a small set of Geometry batches, one per material slot, with blocks
 * for the cells and with theme-dependent borders and props along the grid edges. Each non-empty
 * batch becomes one mesh, one material and one child object under a single root, and that root is
 * switched on only after the tiles are hidden. The instance records every mesh, material and tile
 * state it touches, so Dispose can destroy what was generated and put each tile's enabled flag
 * back; a second build is refused until Dispose has run.
 */
using System;
using System.Collections.Generic;
using IxlaLix.Tactics.Combat;
using UnityEngine;

namespace IxlaLix.Tactics.Combat.Presentation
{
    /// <summary>
    /// Owns the generated objects from one build until Dispose. Because everything is created with
    /// HideFlags.DontSave, calling Dispose is the way these objects get destroyed.
    /// </summary>
    internal sealed class BattleArenaEnvironment : IDisposable
    {
        /// <summary>
        /// Every mesh created by a build, kept so Dispose can destroy it.
        /// </summary>
        private readonly List<Mesh> meshes = new List<Mesh>();
        /// <summary>
        /// Every material created by a build, one per non-empty batch, kept so Dispose can destroy
        /// it.
        /// </summary>
        private readonly List<Material> materials = new List<Material>();
        /// <summary>
        /// The tile renderers this build hid, each with its enabled flag from before the build. It
        /// is filled only once geometry creation has succeeded, and Dispose uses it to restore the
        /// flags.
        /// </summary>
        private readonly List<RendererState> originalTiles = new List<RendererState>();
        /// <summary>
        /// Parent of all generated children. While it is non-null, a new build is rejected.
        /// </summary>
        private GameObject root;

        /// <summary>
        /// Plain entry point: builds the default Garden profile in block mode without the public
        /// landscape.
        /// </summary>
        internal void Build(
            Transform parent,
            Transform cells,
            CombatGrid grid,
            float cellSize,
            float elevationStep,
            float floor,
            Shader litShader)
        {
            // A null profile is replaced by BattleArenaThemeProfile.Garden() inside BuildStyled.
            BuildStyled(parent, cells, grid, cellSize, elevationStep, floor, litShader, null);
        }

        /// <summary>
        /// Either makes the whole arena or leaves nothing behind. All validation runs before any
        /// Unity object exists, and any failure after that point runs Dispose and rethrows the
        /// exception. publicLandscape switches to the seven-batch garden style with extra Meadow
        /// and Limestone materials.
        /// </summary>
        internal void BuildStyled(
            Transform parent,
            Transform cells,
            CombatGrid grid,
            float cellSize,
            float elevationStep,
            float floor,
            Shader litShader,
            BattleArenaThemeProfile profile,
            bool publicLandscape = false)
        {
            profile = profile ?? BattleArenaThemeProfile.Garden();
            // Both checks together make a second build throw until Dispose has cleared the root
            // and the tile list.
            if (root != null || originalTiles.Count != 0) throw new InvalidOperationException("Training Garden environment is already built.");
            if (parent == null) throw new ArgumentNullException("parent");
            // cells must be a direct child of parent, because tiles are looked up by relative path
            // under it.
            if (cells == null || cells.parent != parent) throw new ArgumentException("Expected the battle-owned Cells group.", "cells");
            if (grid == null) throw new ArgumentNullException("grid");
            // The scale values must be positive and finite. floor only has to be finite here, and
            // the per-cell check below then requires it to lie under every surface.
            if (!Finite(cellSize) || cellSize <= 0f || !Finite(elevationStep) || elevationStep <= 0f || !Finite(floor)) throw new ArgumentOutOfRangeException("cellSize", "Terrain scale and floor must be finite.");
            if (litShader == null) throw new ArgumentNullException("litShader");
            // A temporary list, so that a validation failure in the loop leaves the instance
            // fields untouched.
            List<RendererState> tiles = new List<RendererState>(grid.Cells.Count);
            foreach (GridCell cell in grid.Cells)
            {
                // Expects a child named like "Cell_3_5" for coordinate (3, 5), and inside it a
                // child named "Tile".
                Transform cellMarker = cells.Find("Cell_" + cell.Coordinate.X + "_" + cell.Coordinate.Z + "/Tile");
                MeshRenderer renderer = cellMarker == null ? null : cellMarker.GetComponent<MeshRenderer>();
                if (renderer == null) throw new InvalidOperationException("Original tile renderer is missing: " + cell.Coordinate);
                Vector3 surfaceForFloor = GreyboxViewLayout.SurfacePosition(cell, cellSize, elevationStep);
                // Every block runs from floor up to its surface, so a floor at or above any
                // surface would give a block with zero or negative height.
                if (surfaceForFloor.y <= floor) throw new ArgumentException("Terrain floor must remain below every original tile surface.", "floor");
                tiles.Add(new RendererState(renderer));
            }
            try
            {
                // Batch indices act as material slots that match the names and colors arrays
                // below: 0 stone sides, 1 grass, 2 amber, 3 slate, 4 petals, and in the public
                // landscape also 5 meadow and 6 limestone.
                Geometry[] batches = new Geometry[publicLandscape ? 7 : 5];
                for (int index = 0; index < batches.Length; index++) batches[index] = new Geometry();
                foreach (GridCell cell in grid.Cells)
                {
                    Vector3 surface = GreyboxViewLayout.SurfacePosition(cell, cellSize, elevationStep);
                    // The top colour encodes the cell rule: unwalkable cells go to slate, cells
                    // with a movement cost above 1 go to amber, and all others go to grass.
                    Geometry top = !cell.Walkable ? batches[3] : cell.MovementCost > 1 ? batches[2] : batches[1];
                    // In block mode each cell becomes a column 94% of a cell wide. With cellSize 1
                    // that is 0.94 wide, reaching from floor to the surface, with a bevel of at
                    // most 0.035.
                    if (publicLandscape) GardenCell(batches, cell, surface, cellSize, floor);
                    else Block(batches[0], top, surface, cellSize * 0.94f, cellSize * 0.94f, floor, surface.y, cellSize * 0.035f);
                }
                // Only the public Training Garden uses GardenEdge. Every other combination reaches
                // the else-branch, and that branch adds borders only when the grid is at least 4
                // by 4.
                if (publicLandscape && profile.Theme == BattleArenaTheme.TrainingGarden)
                {
                    // Walks the back and front rows. Corner cells are visited once more by the
                    // side loop below, so they get a border piece on each of their two outer
                    // faces.
                    for (int column = 0; column < grid.Width; column++)
                    {
                        GardenEdge(batches, grid.GetCell(new GridCoordinate(column, 0)), Vector3.back, column, cellSize, elevationStep);
                        GardenEdge(batches, grid.GetCell(new GridCoordinate(column, grid.Depth - 1)), Vector3.forward, column, cellSize, elevationStep);
                    }
                    for (int row = 0; row < grid.Depth; row++)
                    {
                        GardenEdge(batches, grid.GetCell(new GridCoordinate(0, row)), Vector3.left, row, cellSize, elevationStep);
                        GardenEdge(batches, grid.GetCell(new GridCoordinate(grid.Width - 1, row)), Vector3.right, row, cellSize, elevationStep);
                    }
                }
                else if (grid.Width >= 4 && grid.Depth >= 4)
                {
                    for (int column = 0; column < grid.Width; column++)
                    {
                        ThemeEdge(profile, batches, grid.GetCell(new GridCoordinate(column, 0)), Vector3.back, column, grid.Width, grid.Depth, cellSize, elevationStep);
                        ThemeEdge(profile, batches, grid.GetCell(new GridCoordinate(column, grid.Depth - 1)), Vector3.forward, column, grid.Width, grid.Depth, cellSize, elevationStep);
                    }
                    for (int row = 0; row < grid.Depth; row++)
                    {
                        // For the left and right edges, length is the grid depth and crossLength
                        // the width; for the rows above the two are the other way round.
                        ThemeEdge(profile, batches, grid.GetCell(new GridCoordinate(0, row)), Vector3.left, row, grid.Depth, grid.Width, cellSize, elevationStep);
                        ThemeEdge(profile, batches, grid.GetCell(new GridCoordinate(grid.Width - 1, row)), Vector3.right, row, grid.Depth, grid.Width, cellSize, elevationStep);
                    }
                }
                // Public plus Training Garden gives "Crossroads Garden". Non-public Training
                // Garden gives "Training Garden". Any other theme gives "Elemental " and the enum
                // name.
                string themeName = publicLandscape && profile.Theme != BattleArenaTheme.TrainingGarden ? "Elemental " + profile.Theme.ToString()
                    : publicLandscape ? "Crossroads Garden"
                    : profile.Theme == BattleArenaTheme.TrainingGarden ? "Training Garden"
                    : "Elemental " + profile.Theme.ToString();
                root = new GameObject(themeName + " Environment");
                // The root is built inactive, so the tiles are never hidden before the arena is
                // ready; it is activated only at the end of the try block.
                root.SetActive(false);
                root.transform.SetParent(parent, false);
                // The seven garden colours are indexed by batch slot. In block mode the theme
                // palette supplies the colours for the five slots.
                Color[] colors = publicLandscape ? new[] { new Color(0.40f, 0.43f, 0.39f), new Color(0.26f, 0.38f, 0.29f), new Color(0.55f, 0.45f, 0.29f), new Color(0.28f, 0.32f, 0.31f), new Color(0.70f, 0.48f, 0.54f), new Color(0.31f, 0.44f, 0.34f), new Color(0.57f, 0.57f, 0.47f) }
                    : ThemePalette(profile);
                if (publicLandscape && profile.Theme != BattleArenaTheme.TrainingGarden)
                {
                    Color[] palette = ThemePalette(profile);
                    // Stretches a five-colour theme palette to seven slots. Meadow is stone
                    // blended 60% toward grass, and limestone is stone blended 25% toward amber.
                    colors = new[] { palette[0], palette[1], palette[2], palette[3], palette[4], Color.Lerp(palette[0], palette[1], 0.6f), Color.Lerp(palette[0], palette[2], 0.25f) };
                }
                string[] names = publicLandscape ? new[] { "Weathered Stone", "Moss", "Earth Path", "Deep Stone", "Flowers", "Meadow", "Limestone" }
                    : new[] { "Stone", "Grass", "Amber", "Slate", "Petals" };
                for (int index = 0; index < batches.Length; index++)
                {
                    // A batch with no vertices gets no material, mesh or child object. Indices
                    // stay aligned with names and colors, because index is still the batch slot.
                    if (batches[index].VertexCount == 0) continue;
                    Material material = new Material(litShader);
                    material.name = themeName + " " + names[index];
                    material.hideFlags = HideFlags.DontSave;
                    materials.Add(material);
                    // _BaseColor is the colour property of the scriptable render pipeline lit
                    // shaders and _Color that of the built-in ones. Only the one the shader has is
                    // set.
                    if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", colors[index]);
                    else if (material.HasProperty("_Color")) material.SetColor("_Color", colors[index]);
                    if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.12f);
                    Mesh mesh = batches[index].Create(themeName + " " + names[index]);
                    meshes.Add(mesh);
                    GameObject child = new GameObject(names[index], typeof(MeshFilter), typeof(MeshRenderer));
                    child.transform.SetParent(root.transform, false);
                    child.GetComponent<MeshFilter>().sharedMesh = mesh;
                    MeshRenderer renderer = child.GetComponent<MeshRenderer>();
                    renderer.sharedMaterial = material;
                    // Generated parts do not cast shadows, but they can receive them.
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    renderer.receiveShadows = true;
                }
                // The tiles are recorded before they are disabled, so that a later Dispose
                // restores every tile this build turned off.
                originalTiles.AddRange(tiles);
                foreach (RendererState state in originalTiles) state.Renderer.enabled = false;
                root.SetActive(true);
            }
            catch
            {
                // Destroys whatever was created so far and restores any recorded tiles, leaving
                // the instance ready for another build.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Draws a public-landscape cell: a limestone-topped stone column, slate bands around its
        /// walls, a coloured inlay on top, and two rocks on unwalkable cells.
        /// </summary>
        private static void GardenCell(Geometry[] batches, GridCell cell, Vector3 surface, float size, float floor)
        {
            Block(batches[0], batches[6], surface, size * 0.94f, size * 0.94f, floor, surface.y, size * 0.025f);
            // Places a band every 0.24 cell from 0.18 cell above the floor up to 0.06 cell under
            // the surface. With size 1, floor 0 and surface 1, bands sit at 0.18, 0.42, 0.66 and
            // 0.90.
            for (float drum = floor + size * 0.18f; drum < surface.y - size * 0.06f; drum += size * 0.24f)
            {
                // The column is 0.94 wide, so its walls are 0.47 from the centre. Bands at 0.474
                // sit just outside the wall so they do not overlap its faces.
                float half = size * 0.474f;
                Vector3[] offsets = { new Vector3(-half, 0, -half), new Vector3(-half, 0, half), new Vector3(half, 0, half), new Vector3(half, 0, -half) };
                for (int index = 0; index < 4; index++)
                {
                    Vector3 a = new Vector3(surface.x, drum, surface.z) + offsets[index];
                    Vector3 c = new Vector3(surface.x, drum, surface.z) + offsets[(index + 1) % 4];
                    // Each band is a vertical quad 0.024 cell tall, running from one corner to the
                    // next.
                    batches[3].Quad(a - Vector3.up * size * 0.012f, c - Vector3.up * size * 0.012f, c + Vector3.up * size * 0.012f, a + Vector3.up * size * 0.012f);
                }
            }
            // Walkable cells of normal cost alternate grass and meadow by the parity of X+Z. For
            // example, (2, 3) gives 5, which is odd, so it gets meadow.
            Geometry cap = !cell.Walkable ? batches[3] : cell.MovementCost > 1 ? batches[2] : (cell.Coordinate.X + cell.Coordinate.Z) % 2 == 0 ? batches[1] : batches[5];
            float inlay = size * 0.435f;
            // The inlay is lifted 0.001 cell so it does not share a plane with the limestone top
            // of the column.
            Vector3 center = surface + Vector3.up * size * 0.001f;
            cap.Quad(center + new Vector3(-inlay, 0f, -inlay), center + new Vector3(-inlay, 0f, inlay), center + new Vector3(inlay, 0f, inlay), center + new Vector3(inlay, 0f, -inlay));
            if (!cell.Walkable)
            {
                // Offsets are scaled by size, so the two rocks sit near opposite corners of the
                // cell whatever the cell size.
                Block(batches[0], batches[6], surface + new Vector3(-0.24f, 0, 0.23f) * size, size * 0.19f, size * 0.22f, surface.y, surface.y + size * 0.17f, size * 0.02f);
                Block(batches[3], batches[0], surface + new Vector3(0.26f, 0, -0.23f) * size, size * 0.16f, size * 0.21f, surface.y, surface.y + size * 0.12f, size * 0.018f);
            }
        }

        /// <summary>
        /// Adds a two-step curb outside a boundary cell. Along each edge the props repeat every
        /// three cells: a tree with a flower where index % 3 is 1, a bush where it is 0, and
        /// nothing where it is 2.
        /// </summary>
        private static void GardenEdge(Geometry[] batches, GridCell cell, Vector3 outward, int index, float size, float step)
        {
            Vector3 surface = GreyboxViewLayout.SurfacePosition(cell, size, step);
            // Turns outward a quarter turn about the vertical axis. For example, back (0, 0, -1)
            // gives (-1, 0, 0), so tangent runs along the edge.
            Vector3 tangent = new Vector3(outward.z, 0f, -outward.x);
            Vector3 curb = surface + outward * (size * 0.66f);
            // The curb sits below the tile surface, 0.34 to 0.12 cell down, with a narrower
            // limestone-topped step from 0.12 to 0.025 cell down.
            AlignedBlock(batches[3], batches[0], curb, tangent, size, 0.98f, 0.36f, surface.y - size * 0.34f, surface.y - size * 0.12f, 0.025f);
            AlignedBlock(batches[0], batches[6], curb, tangent, size, 0.92f, 0.30f, surface.y - size * 0.12f, surface.y - size * 0.025f, 0.018f);
            if (index % 3 == 1)
            {
                Vector3 tree = surface + outward * (size * 0.76f);
                AlignedBlock(batches[0], batches[1], tree, tangent, size, 0.52f, 0.30f, surface.y - size * 0.025f, surface.y + size * 0.025f, 0.016f);
                Canopy(batches[1], tree + Vector3.up * size * 0.07f, size * 0.15f, size * 0.13f);
                Canopy(batches[5], tree + tangent * (size * 0.16f) + Vector3.up * size * 0.07f, size * 0.12f, size * 0.16f);
                Flower(batches, tree - tangent * (size * 0.13f) + Vector3.up * size * 0.025f, size * 0.8f);
            }
            else if (index % 3 == 0)
            {
                Vector3 bush = surface + outward * (size * 0.71f);
                AlignedBlock(batches[0], batches[6], bush, tangent, size, 0.32f, 0.29f, surface.y - size * 0.01f, surface.y + size * 0.20f, 0.025f);
                AlignedBlock(batches[3], batches[0], bush + tangent * (size * 0.23f), tangent, size, 0.14f, 0.19f, surface.y - size * 0.01f, surface.y + size * 0.09f, 0.014f);
            }
        }


        /// <summary>
        /// The five colours map to slots 0 to 4 (stone, grass, amber, slate, petals). Any theme
        /// without a case here, Training Garden included, uses the profile's own palette.
        /// </summary>
        private static Color[] ThemePalette(BattleArenaThemeProfile profile)
        {
            switch (profile.Theme)
            {
                case BattleArenaTheme.Fire: return new[] { new Color(0.49f, 0.38f, 0.31f), new Color(0.24f, 0.18f, 0.17f), new Color(0.76f, 0.59f, 0.28f), new Color(0.09f, 0.08f, 0.10f), new Color(0.98f, 0.39f, 0.10f) };
                case BattleArenaTheme.Water: return new[] { new Color(0.70f, 0.79f, 0.79f), new Color(0.26f, 0.43f, 0.49f), new Color(0.84f, 0.70f, 0.40f), new Color(0.19f, 0.29f, 0.37f), new Color(0.25f, 0.76f, 0.90f) };
                case BattleArenaTheme.Wind: return new[] { new Color(0.43f, 0.34f, 0.24f), new Color(0.20f, 0.45f, 0.29f), new Color(0.85f, 0.67f, 0.36f), new Color(0.19f, 0.29f, 0.25f), new Color(0.59f, 0.76f, 0.37f) };
                case BattleArenaTheme.Light: return new[] { new Color(0.85f, 0.82f, 0.71f), new Color(0.56f, 0.56f, 0.45f), new Color(0.88f, 0.65f, 0.24f), new Color(0.34f, 0.38f, 0.42f), new Color(0.96f, 0.76f, 0.31f) };
                case BattleArenaTheme.Dark: return new[] { new Color(0.34f, 0.30f, 0.39f), new Color(0.31f, 0.25f, 0.38f), new Color(0.69f, 0.50f, 0.34f), new Color(0.12f, 0.13f, 0.18f), new Color(0.70f, 0.40f, 0.85f) };
                default: return profile.CopyPalette();
            }
        }

        /// <summary>
        /// Decorates one boundary cell of an elemental theme. Pieces are chosen by edge position:
        /// index counts along the edge of the given length, and crossLength is the size of the
        /// other axis.
        /// </summary>
        private static void ThemeEdge(
            BattleArenaThemeProfile profile,
            Geometry[] batches,
            GridCell cell,
            Vector3 outward,
            int index,
            int length,
            int crossLength,
            float size,
            float elevationStep)
        {
            // The Training Garden theme in block mode uses the simpler Edge border instead.
            if (profile.Theme == BattleArenaTheme.TrainingGarden)
            {
                Edge(batches, cell, outward, index, length, crossLength, size, elevationStep);
                return;
            }
            Vector3 surface = GreyboxViewLayout.SurfacePosition(cell, size, elevationStep);
            Vector3 tangent = new Vector3(outward.z, 0, -outward.x);
            Vector3 curb = surface + outward * (size * 0.72f);
            // A two-step curb: a slate lower step 0.72 cell out, then a stone upper step 0.66 cell
            // out that reaches almost to the tile surface.
            AlignedBlock(batches[3], batches[0], curb, tangent, size, 0.97f, 0.45f, surface.y - size * 0.32f, surface.y - size * 0.17f, 0.025f);
            AlignedBlock(batches[0], batches[0], surface + outward * (size * 0.66f), tangent, size, 0.91f, 0.32f, surface.y - size * 0.17f, surface.y - size * 0.012f, 0.025f);
            // Fire and Water add a thin strip in the accent colour along the top of the curb.
            if (profile.Theme == BattleArenaTheme.Fire || profile.Theme == BattleArenaTheme.Water)
                AlignedBlock(batches[4], batches[4], surface + outward * (size * 0.66f), tangent, size, 0.79f, 0.18f, surface.y - size * 0.055f, surface.y - size * 0.025f, 0.005f);
            // Midway between the two landmark slots, on the front and right edges only, and only
            // on grids of at least 6 by 6. With length 8 the landmarks are at 2 and 4, so the
            // rubble goes at (2 + 4) / 2 = 3.
            if (profile.Theme == BattleArenaTheme.Fire && length >= 6 && crossLength >= 6 && (outward.x > 0f || outward.z > 0f) && index == (length / 4 + length / 2) / 2)
                FirePeripheralRubble(batches, surface, tangent, outward, size);
            // The same position test as the Fire case. The switch has no Fire case, so Fire gets
            // only the rubble above.
            if (length >= 6 && crossLength >= 6 && (outward.x > 0f || outward.z > 0f) && index == (length / 4 + length / 2) / 2)
                switch (profile.Theme)
                {
                    case BattleArenaTheme.Water: WaterPeripheralBank(batches, surface, tangent, outward, size); break;
                    case BattleArenaTheme.Wind: WindPeripheralGrove(batches, surface, tangent, outward, size); break;
                    case BattleArenaTheme.Light: LightPeripheralGarden(batches, surface, tangent, outward, size); break;
                    case BattleArenaTheme.Dark: DarkPeripheralShards(batches, surface, tangent, outward, size); break;
                }
            // Landmarks go only on the front and right edges, at index length / 4 and length / 2.
            // With length 6 that gives indices 1 and 3.
            if (length < 6 || crossLength < 6 || outward.x < 0f || outward.z < 0f || (index != length / 4 && index != length / 2)) return;
            // A wide slate plinth 1.02 cell out carries each landmark.
            Vector3 mark = surface + outward * (size * 1.02f);
            AlignedBlock(batches[3], batches[0], mark, tangent, size, 0.90f, 0.82f, surface.y - size * 0.27f, surface.y + size * 0.018f, 0.035f);
            // leftTemple marks the first landmark slot. benchSide is true on the right edge and
            // false on the front edge.
            bool leftTemple = index == length / 4;
            bool benchSide = outward.x > 0f;
            switch (profile.Theme)
            {
                case BattleArenaTheme.Fire:
                    // Fire puts a charred tree on the first slot of the right edge, a broken arch
                    // on every second slot, and a cluster of three crystals on the first slot of
                    // the front edge.
                    if (leftTemple && benchSide) CharredTree(batches, mark, tangent, size);
                    else if (!leftTemple) Arch(batches[0], mark, tangent, size, 1.09f, true);
                    else { Crystal(batches[4], mark, size * 0.19f, size * 1.13f); Crystal(batches[3], mark - tangent * (size * 0.27f), size * 0.13f, size * 0.67f); Crystal(batches[4], mark + tangent * (size * 0.28f), size * 0.11f, size * 0.51f); }
                    break;
                case BattleArenaTheme.Water:
                    // Water and Light put their main piece where leftTemple equals benchSide,
                    // which is the first slot on the right and the second slot on the front; the
                    // other slot gets an arch.
                    if (leftTemple == benchSide) Waterfall(batches, mark, tangent, outward, size);
                    else Arch(batches[0], mark, tangent, size, leftTemple ? 1.06f : 1.18f, false);
                    break;
                // Wind uses a tree in every landmark slot: a trunk, three stacked canopies with an
                // accent top that is taller on the second slot, and one leaf.
                case BattleArenaTheme.Wind: Limb(batches[0], mark, mark + Vector3.up * size * 0.78f, size * 0.065f, size * 0.035f); Canopy(batches[1], mark + Vector3.up * size * 0.3f, size * 0.4f, size * 0.4f); Canopy(batches[1], mark + Vector3.up * size * 0.56f, size * 0.32f, size * 0.36f); Canopy(batches[4], mark + Vector3.up * size * 0.8f, size * 0.23f, size * (leftTemple ? 0.37f : 0.43f)); Leaf(batches[4], mark + tangent * (size * 0.19f), tangent, size * 0.24f, size * 0.13f, size * 0.14f); break;
                case BattleArenaTheme.Light: if (leftTemple == benchSide) Column(batches, mark, size); else Arch(batches[0], mark, tangent, size, 1.20f, false); break;
                case BattleArenaTheme.Dark: if (leftTemple == benchSide) { Mushroom(batches[0], batches[4], mark, size * 0.42f, size * 0.84f); Mushroom(batches[0], batches[2], mark + tangent * (size * 0.46f), size * 0.19f, size * 0.30f); } else CharredTree(batches, mark, tangent, size); break;
            }
        }

        /// <summary>
        /// Three slate rubble stones of varying height along the edge, two glowing cracks running
        /// outward, and a small crystal.
        /// </summary>
        private static void FirePeripheralRubble(Geometry[] batches, Vector3 surface, Vector3 tangent, Vector3 outward, float size)
        {
            Vector3 shrine = surface + outward * (size * 0.72f);
            AlignedBlock(batches[3], batches[0], shrine - tangent * (size * 0.30f) - outward * (size * 0.03f), tangent, size, 0.26f, 0.24f, surface.y - size * 0.012f, surface.y + size * 0.22f, 0.028f);
            AlignedBlock(batches[3], batches[0], shrine + tangent * (size * 0.015f) + outward * (size * 0.045f), tangent, size, 0.27f, 0.29f, surface.y - size * 0.008f, surface.y + size * 0.30f, 0.035f);
            AlignedBlock(batches[3], batches[0], shrine + tangent * (size * 0.30f) - outward * (size * 0.01f), tangent, size, 0.24f, 0.22f, surface.y - size * 0.010f, surface.y + size * 0.16f, 0.022f);
            foreach (float side in new[] { -0.145f, 0.165f })
            {
                Vector3 start = shrine + tangent * (size * side);
                Limb(batches[4], start - outward * (size * 0.17f) + Vector3.up * size * 0.012f, start + outward * (size * 0.16f) + Vector3.up * size * 0.024f, size * 0.012f, size * 0.007f);
            }
            Crystal(batches[4], shrine + tangent * (size * 0.165f) + outward * (size * 0.12f), size * 0.055f, size * 0.28f);
        }

        /// <summary>
        /// A raised stone bank with a thin water strip on top, three reeds whose leaves alternate
        /// direction, and a flower at each end.
        /// </summary>
        private static void WaterPeripheralBank(Geometry[] batches, Vector3 surface, Vector3 tangent, Vector3 outward, float size)
        {
            Vector3 bank = surface + outward * (size * 0.72f);
            AlignedBlock(batches[0], batches[0], bank, tangent, size, 0.84f, 0.34f, surface.y - size * 0.012f, surface.y + size * 0.075f, 0.020f);
            AlignedBlock(batches[4], batches[4], bank, tangent, size, 0.64f, 0.22f, surface.y + size * 0.076f, surface.y + size * 0.090f, 0.004f);
            // Reed i stands at tangent offset slots[i] with stalk height heights[i]. Even i points
            // its leaf along tangent and odd i against it.
            float[] slots = { -0.25f, 0f, 0.25f }, heights = { 0.24f, 0.32f, 0.27f };
            for (int i = 0; i < slots.Length; i++)
            {
                Vector3 start = bank + tangent * (size * slots[i]) + outward * (size * 0.035f) + Vector3.up * size * 0.09f;
                Limb(batches[1], start, start + Vector3.up * size * heights[i], size * 0.012f, size * 0.008f);
                Leaf(batches[1], start + Vector3.up * size * 0.13f, tangent * (i % 2 == 0 ? 1f : -1f), size * 0.09f, size * 0.022f, size * 0.045f);
            }
            Flower(batches, bank - tangent * (size * 0.31f) + Vector3.up * size * 0.08f, size * 0.65f);
            Flower(batches, bank + tangent * (size * 0.31f) + Vector3.up * size * 0.08f, size * 0.65f);
        }

        /// <summary>
        /// A low plinth with two small trees of different heights and a stone block lifted above
        /// the plinth, with an accent leaf below the block.
        /// </summary>
        private static void WindPeripheralGrove(Geometry[] batches, Vector3 surface, Vector3 tangent, Vector3 outward, float size)
        {
            Vector3 plinth = surface + outward * (size * 0.72f);
            AlignedBlock(batches[3], batches[0], plinth, tangent, size, 0.84f, 0.32f, surface.y - size * 0.012f, surface.y + size * 0.030f, 0.020f);
            Vector3 left = plinth - tangent * (size * 0.24f), right = plinth + tangent * (size * 0.23f);
            Limb(batches[0], left + Vector3.up * size * 0.03f, left + Vector3.up * size * 0.24f, size * 0.018f, size * 0.012f);
            Limb(batches[0], right + Vector3.up * size * 0.03f, right + Vector3.up * size * 0.31f, size * 0.018f, size * 0.012f);
            Canopy(batches[1], left + Vector3.up * size * 0.18f, size * 0.16f, size * 0.17f);
            Canopy(batches[1], right + Vector3.up * size * 0.14f, size * 0.15f, size * 0.18f);
            Canopy(batches[1], right + Vector3.up * size * 0.27f, size * 0.12f, size * 0.17f);
            AlignedBlock(batches[3], batches[0], plinth + tangent * (size * 0.015f) + outward * (size * 0.03f), tangent, size, 0.18f, 0.18f, surface.y + size * 0.30f, surface.y + size * 0.42f, 0.020f);
            Leaf(batches[4], plinth + tangent * (size * 0.015f) + Vector3.up * size * 0.13f, tangent, size * 0.13f, size * 0.07f, size * 0.05f);
        }

        /// <summary>
        /// A stone basin with a lamp post topped by a crystal on one side and a flower fountain on
        /// the other.
        /// </summary>
        private static void LightPeripheralGarden(Geometry[] batches, Vector3 surface, Vector3 tangent, Vector3 outward, float size)
        {
            Vector3 basin = surface + outward * (size * 0.72f);
            AlignedBlock(batches[0], batches[0], basin, tangent, size, 0.84f, 0.34f, surface.y - size * 0.012f, surface.y + size * 0.075f, 0.020f);
            Vector3 post = basin - tangent * (size * 0.19f);
            Limb(batches[0], post + Vector3.up * size * 0.075f, post + Vector3.up * size * 0.35f, size * 0.055f, size * 0.045f);
            AlignedBlock(batches[0], batches[2], post, tangent, size, 0.19f, 0.19f, surface.y + size * 0.35f, surface.y + size * 0.40f, 0.012f);
            Crystal(batches[4], post + Vector3.up * size * 0.40f, size * 0.045f, size * 0.065f);
            Vector3 fountain = basin + tangent * (size * 0.24f);
            AlignedBlock(batches[0], batches[1], fountain, tangent, size, 0.26f, 0.22f, surface.y + size * 0.075f, surface.y + size * 0.13f, 0.012f);
            Flower(batches, fountain + Vector3.up * size * 0.13f, size * 0.75f);
            Leaf(batches[1], basin + tangent * (size * 0.04f) + Vector3.up * size * 0.08f, tangent, size * 0.14f, size * 0.08f, size * 0.06f);
        }

        /// <summary>
        /// A slate mound with two mushrooms and three crystals of falling height.
        /// </summary>
        private static void DarkPeripheralShards(Geometry[] batches, Vector3 surface, Vector3 tangent, Vector3 outward, float size)
        {
            Vector3 mound = surface + outward * (size * 0.72f);
            AlignedBlock(batches[3], batches[3], mound, tangent, size, 0.84f, 0.34f, surface.y - size * 0.012f, surface.y + size * 0.040f, 0.020f);
            Mushroom(batches[0], batches[4], mound - tangent * (size * 0.24f) + Vector3.up * size * 0.04f, size * 0.14f, size * 0.29f);
            Mushroom(batches[0], batches[2], mound + tangent * (size * 0.26f) + Vector3.up * size * 0.04f, size * 0.12f, size * 0.19f);
            Vector3 center = mound + outward * (size * 0.04f) + Vector3.up * size * 0.04f;
            Crystal(batches[4], center - tangent * (size * 0.03f), size * 0.065f, size * 0.40f);
            Crystal(batches[4], center + tangent * (size * 0.10f), size * 0.05f, size * 0.28f);
            Crystal(batches[4], center - tangent * (size * 0.13f), size * 0.04f, size * 0.21f);
        }

        /// <summary>
        /// width is always measured along tangent and depth along outward. For a tangent mostly
        /// along X the block is width by depth; otherwise the two are swapped. The fractional
        /// width, depth and bevel are scaled by size, while bottom and upper are absolute heights.
        /// </summary>
        private static void AlignedBlock(Geometry sides, Geometry top, Vector3 center, Vector3 tangent, float size, float width, float depth, float bottom, float upper, float bevel)
        {
            bool horizontal = Mathf.Abs(tangent.x) > 0.5f;
            Block(sides, top, center, size * (horizontal ? width : depth), size * (horizontal ? depth : width), bottom, upper, size * bevel);
        }

        /// <summary>
        /// A bare trunk 1.14 cells tall and two branches. sign -1 forks lower (0.52) and ends lower
        /// (0.91) than sign 1 (0.67 and 1.01), so the tree is not symmetric.
        /// </summary>
        private static void CharredTree(Geometry[] batches, Vector3 center, Vector3 tangent, float size)
        {
            Limb(batches[0], center, center + Vector3.up * size * 1.14f, size * 0.085f, size * 0.035f);
            for (int sign = -1; sign <= 1; sign += 2)
            {
                Vector3 junction = center + Vector3.up * size * (sign < 0 ? 0.52f : 0.67f);
                Vector3 tip = center + tangent * (size * 0.33f * sign) + Vector3.up * size * (sign < 0 ? 0.91f : 1.01f);
                Limb(batches[0], junction, tip, size * 0.042f, size * 0.023f);
                Limb(batches[0], tip, tip + Vector3.up * size * 0.15f, size * 0.025f, size * 0.012f);
                Limb(batches[3], tip - tangent * (size * 0.08f * sign), tip + tangent * (size * 0.075f * sign), size * 0.021f, size * 0.012f);
            }
        }

        /// <summary>
        /// Two unequal posts and a lintel form a frame. Three ledges step inward and down by 0.28
        /// cell each with a thin water sheet in front of each, and a pool basin sits at the foot.
        /// </summary>
        private static void Waterfall(Geometry[] batches, Vector3 center, Vector3 tangent, Vector3 outward, float size)
        {
            foreach (float side in new[] { -1f, 1f })
            {
                float elderShort = side < 0f ? 1.11f : 0.93f;
                AlignedBlock(batches[0], batches[0], center + tangent * (size * 0.30f * side), tangent, size, 0.14f, 0.24f, center.y, center.y + size * elderShort, 0.025f);
            }
            AlignedBlock(batches[0], batches[0], center, tangent, size, 0.66f, 0.24f, center.y + size * 0.82f, center.y + size * 0.95f, 0.025f);
            // Each step moves 0.065 cell further inward and drops 0.28 cell. Its water sheet runs
            // 0.30 cell down from the ledge top.
            for (int step = 0; step < 3; step++)
            {
                float upper = center.y + size * (0.84f - step * 0.28f);
                Vector3 marble = center - outward * (size * (0.14f + step * 0.065f));
                AlignedBlock(batches[0], batches[0], marble, tangent, size, 0.49f, 0.18f, upper - size * 0.045f, upper, 0.012f);
                AlignedBlock(batches[4], batches[4], marble - outward * (size * 0.065f), tangent, size, 0.34f, 0.022f, upper - size * 0.30f, upper + size * 0.012f, 0.003f);
            }
            AlignedBlock(batches[0], batches[0], center - outward * (size * 0.16f), tangent, size, 0.81f, 0.48f, center.y - size * 0.12f, center.y + size * 0.025f, 0.025f);
            AlignedBlock(batches[4], batches[4], center - outward * (size * 0.16f), tangent, size, 0.65f, 0.31f, center.y + size * 0.026f, center.y + size * 0.042f, 0.007f);
        }

        /// <summary>
        /// A square base, a tapering shaft up to one cell, an accent-topped capital and a small
        /// crystal on top.
        /// </summary>
        private static void Column(Geometry[] batches, Vector3 center, float size)
        {
            Block(batches[0], batches[0], center, size * 0.33f, size * 0.33f, center.y, center.y + size * 0.13f, size * 0.025f);
            Limb(batches[0], center + Vector3.up * size * 0.13f, center + Vector3.up * size, size * 0.11f, size * 0.09f);
            Block(batches[0], batches[4], center, size * 0.31f, size * 0.31f, center.y + size, center.y + size * 1.10f, size * 0.020f);
            Crystal(batches[4], center + Vector3.up * size * 1.10f, size * 0.12f, size * 0.15f);
        }

        /// <summary>
        /// A semicircular arch of 9 segments on two square pillars. height is the total height in
        /// cells, reached at apex + width. Example with size 1 and height 1.09: width 0.41, post
        /// 0.27, apex 0.68.
        /// </summary>
        private static void Arch(Geometry geometry, Vector3 center, Vector3 tangent, float size, float height, bool broken)
        {
            float width = size * 0.41f, post = size * 0.27f, apex = size * height - width;
            // Horizontal and perpendicular to tangent. Every arch face is offset ±0.08 cell along
            // it, giving the arch a thickness of 0.16 cell.
            Vector3 depth = Vector3.Cross(tangent, Vector3.up).normalized * (size * 0.08f);
            foreach (float side in new[] { -1f, 1f })
                Block(geometry, geometry, center + tangent * ((width + post) * 0.5f * side), width - post, width - post, center.y, center.y + apex, size * 0.018f);
            Vector3 arch = center + Vector3.up * apex;
            for (int segment = 0; segment < 9; segment++)
            {
                // A broken arch leaves out the middle segment, the one from 80° to 100°, and lays
                // a fallen block near its foot.
                if (broken && segment == 4) continue;
                float a = segment * Mathf.PI / 9f, b = (segment + 1) * Mathf.PI / 9f;
                Vector3 ua = tangent * Mathf.Cos(a) + Vector3.up * Mathf.Sin(a);
                Vector3 ub = tangent * Mathf.Cos(b) + Vector3.up * Mathf.Sin(b);
                // Inner points are on radius post and outer points on radius width, so each
                // segment is a ring section made of six quads: front, back, outer, inner and the
                // two cut ends.
                Vector3 il = arch + ua * post, ir = arch + ub * post;
                Vector3 ol = arch + ua * width, or = arch + ub * width;
                geometry.Quad(il + depth, ol + depth, or + depth, ir + depth);
                geometry.Quad(ir - depth, or - depth, ol - depth, il - depth);
                geometry.Quad(ol - depth, or - depth, or + depth, ol + depth);
                geometry.Quad(il + depth, ir + depth, ir - depth, il - depth);
                geometry.Quad(il - depth, ol - depth, ol + depth, il + depth);
                geometry.Quad(ir + depth, or + depth, or - depth, ir - depth);
            }
            if (broken) AlignedBlock(geometry, geometry, center - tangent * (size * 0.11f), tangent, size, 0.33f, 0.15f, center.y + size * 0.025f, center.y + size * 0.11f, 0.015f);
        }

        /// <summary>
        /// An eight-sided tapered tube from start to end, with caps at both ends.
        /// </summary>
        private static void Limb(Geometry geometry, Vector3 start, Vector3 end, float lowerRadius, float upperRadius)
        {
            Vector3 dir = (end - start).normalized;
            // Uses a different reference axis for nearly vertical directions, so the cross product
            // below stays long enough to normalize.
            Vector3 reference = Mathf.Abs(dir.y) > 0.9f ? Vector3.right : Vector3.up;
            Vector3 side = Vector3.Cross(dir, reference).normalized;
            Vector3 plane = Vector3.Cross(dir, side).normalized;
            for (int segment = 0; segment < 8; segment++)
            {
                float a = segment * Mathf.PI / 4f, b = (segment + 1) * Mathf.PI / 4f;
                Vector3 ua = side * Mathf.Cos(a) + plane * Mathf.Sin(a);
                Vector3 ub = side * Mathf.Cos(b) + plane * Mathf.Sin(b);
                geometry.Quad(start + ua * lowerRadius, start + ub * lowerRadius, end + ub * upperRadius, end + ua * upperRadius);
                // The start cap is wound the opposite way from the end cap, so both face away from
                // the tube.
                geometry.Triangle(start, start + ub * lowerRadius, start + ua * lowerRadius);
                geometry.Triangle(end, end + ua * upperRadius, end + ub * upperRadius);
            }
        }

        /// <summary>
        /// An eight-sided cone: the sides rise to origin plus height, and a flat base closes it at
        /// origin.
        /// </summary>
        private static void Canopy(Geometry geometry, Vector3 origin, float radius, float height)
        {
            for (int segment = 0; segment < 8; segment++)
            {
                float a = segment * Mathf.PI / 4f, b = (segment + 1) * Mathf.PI / 4f;
                Vector3 ua = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * radius;
                Vector3 ub = new Vector3(Mathf.Cos(b), 0, Mathf.Sin(b)) * radius;
                geometry.Triangle(origin + Vector3.up * height, origin + ub, origin + ua);
                geometry.Triangle(origin, origin + ua, origin + ub);
            }
        }

        /// <summary>
        /// A tapered stem up to height, then a cap with three rings: the outer edge at full radius,
        /// an inner ring at 52% radius and 43% higher, and a peak at 62% of radius above the top.
        /// </summary>
        private static void Mushroom(Geometry stem, Geometry cap, Vector3 origin, float radius, float height)
        {
            Limb(stem, origin, origin + Vector3.up * height, radius * 0.19f, radius * 0.14f);
            Vector3 top = origin + Vector3.up * height;
            for (int segment = 0; segment < 8; segment++)
            {
                float a = segment * Mathf.PI / 4f, b = (segment + 1) * Mathf.PI / 4f;
                Vector3 ua = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)), ub = new Vector3(Mathf.Cos(b), 0, Mathf.Sin(b));
                Vector3 edgeA = top + ua * radius, edgeB = top + ub * radius;
                Vector3 inner = top + ua * (radius * 0.52f) + Vector3.up * (radius * 0.43f), innerB = top + ub * (radius * 0.52f) + Vector3.up * (radius * 0.43f);
                cap.Quad(edgeB, edgeA, inner, innerB);
                cap.Triangle(top + Vector3.up * (radius * 0.62f), innerB, inner);
                cap.Triangle(top, edgeA, edgeB);
            }
        }

        /// <summary>
        /// A four-sided double pyramid: it is widest at 38% of its height and meets in points at
        /// bottom and tip.
        /// </summary>
        private static void Crystal(Geometry geometry, Vector3 bottom, float radius, float height)
        {
            Vector3 waist = bottom + Vector3.up * height * 0.38f, tip = bottom + Vector3.up * height;
            Vector3[] ring = { waist + Vector3.back * radius, waist + Vector3.left * radius, waist + Vector3.forward * radius, waist + Vector3.right * radius };
            for (int index = 0; index < 4; index++)
            {
                int next = (index + 1) % 4;
                geometry.Triangle(tip, ring[index], ring[next]);
                geometry.Triangle(bottom, ring[next], ring[index]);
            }
        }

        /// <summary>
        /// The block-mode Training Garden border. Every edge cell gets a low stone strip. On grids
        /// of at least 6 by 6, a flower on a small plinth is added at index length / 3 and 2 *
        /// length / 3; with length 9 those are 3 and 6.
        /// </summary>
        private static void Edge(Geometry[] batches, GridCell cell, Vector3 outward, int index, int length, int crossLength, float size, float elevationStep)
        {
            Vector3 surface = GreyboxViewLayout.SurfacePosition(cell, size, elevationStep);
            Vector3 border = surface + outward * (size * 0.62f);
            // Front and back edges have outward along Z, so their strip runs 0.91 cell along X;
            // left and right strips run along Z.
            bool vertical = outward.z != 0f;
            Block(batches[0], batches[0], border, size * (vertical ? 0.91f : 0.22f), size * (vertical ? 0.22f : 0.91f), surface.y - size * 0.17f, surface.y - size * 0.015f, size * 0.025f);
            if (length < 6 || crossLength < 6 || (index != length / 3 && index != length * 2 / 3)) return;
            Vector3 shrine = border + outward * (size * 0.015f);
            Block(batches[0], batches[1], shrine, size * 0.13f, size * 0.13f, surface.y - size * 0.028f, surface.y, size * 0.009f);
            Flower(batches, shrine, size);
            // Only the first flower slot on the front and right edges also gets a two-part post.
            if (index != length / 3 || outward.x < 0f || outward.z < 0f) return;
            Vector3 tangent = new Vector3(outward.z, 0f, -outward.x);
            Vector3 post = border + tangent * (size * 0.27f);
            Block(batches[0], batches[0], post, size * 0.13f, size * 0.13f, surface.y - size * 0.015f, surface.y + size * 0.11f, size * 0.018f);
            Block(batches[0], batches[0], post + tangent * (size * 0.025f), size * 0.10f, size * 0.10f, surface.y + size * 0.11f, surface.y + size * 0.16f, size * 0.015f);
        }

        /// <summary>
        /// A thin stem, five petals 72° apart around an amber centre, and two leaves on the stem
        /// pointing right and left. All dimensions scale with size.
        /// </summary>
        private static void Flower(Geometry[] batches, Vector3 origin, float size)
        {
            Block(batches[1], batches[1], origin, size * 0.012f, size * 0.012f, origin.y, origin.y + size * 0.105f, size * 0.002f);
            Vector3 center = origin + Vector3.up * size * 0.11f;
            for (int petal = 0; petal < 5; petal++)
            {
                float angle = petal * Mathf.PI * 2f / 5f;
                Vector3 direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Leaf(batches[4], center, direction, size * 0.061f, size * 0.040f, size * 0.012f);
            }
            Block(batches[2], batches[2], center, size * 0.028f, size * 0.028f, center.y, center.y + size * 0.018f, size * 0.004f);
            Leaf(batches[1], origin + Vector3.up * size * 0.045f, Vector3.right, size * 0.075f, size * 0.035f, size * 0.032f);
            Leaf(batches[1], origin + Vector3.up * size * 0.060f, Vector3.left, size * 0.065f, size * 0.030f, size * 0.025f);
        }

        /// <summary>
        /// A thin blade from start to tip, bent up at its middle by rise. The two faces are also
        /// added with reversed winding, so the leaf shows from either side.
        /// </summary>
        private static void Leaf(Geometry geometry, Vector3 start, Vector3 direction, float length, float width, float rise)
        {
            Vector3 tip = start + direction * length;
            Vector3 apex = start + direction * (length * 0.5f) + Vector3.up * rise;
            Vector3 side = Vector3.Cross(Vector3.up, direction).normalized * (width * 0.5f);
            geometry.Triangle(start, apex + side, tip);
            geometry.Triangle(start, tip, apex - side);
            geometry.Triangle(tip, apex + side, start);
            geometry.Triangle(apex - side, tip, start);
        }

        /// <summary>
        /// An eight-sided prism: a width by depth rectangle with its corners cut by chamfer, from
        /// bottom to upper, with a sloped ring up to a smaller top. Walls and the bottom go to
        /// sides, and the top fan goes to top.
        /// </summary>
        private static void Block(Geometry sides, Geometry top, Vector3 center, float width, float depth, float bottom, float upper, float bevel)
        {
            // The chamfer is limited to bevel, to 20% of the smaller footprint side and to 45% of
            // the height. Example: width 0.94 and height 0.05 with bevel 0.035 gives min(0.035,
            // 0.188, 0.0225) = 0.0225.
            float chamfer = Mathf.Min(bevel, Mathf.Min(Mathf.Min(width, depth) * 0.20f, (upper - bottom) * 0.45f));
            float halfWidth = width * 0.5f, halfDepth = depth * 0.5f;
            Vector3[] footprint = {
                new Vector3(-halfWidth + chamfer, 0, -halfDepth), new Vector3(-halfWidth, 0, -halfDepth + chamfer),
                new Vector3(-halfWidth, 0, halfDepth - chamfer), new Vector3(-halfWidth + chamfer, 0, halfDepth),
                new Vector3(halfWidth - chamfer, 0, halfDepth), new Vector3(halfWidth, 0, halfDepth - chamfer),
                new Vector3(halfWidth, 0, -halfDepth + chamfer), new Vector3(halfWidth - chamfer, 0, -halfDepth)
            };
            // center.y is ignored; the vertical extent comes only from bottom and upper.
            Vector3 origin = new Vector3(center.x, 0f, center.z);
            for (int index = 0; index < footprint.Length; index++)
            {
                int next = (index + 1) % footprint.Length;
                Vector3 bottomA = origin + footprint[index] + Vector3.up * bottom;
                Vector3 bottomB = origin + footprint[next] + Vector3.up * bottom;
                Vector3 lipB = origin + footprint[next] + Vector3.up * (upper - chamfer);
                Vector3 lipA = origin + footprint[index] + Vector3.up * (upper - chamfer);
                // Shrinks each corner toward the centre by chamfer on each axis. This makes the
                // top smaller than the walls, and the lip quad between them forms the bevel.
                Vector3 topA = origin + new Vector3(footprint[index].x * (1f - chamfer / halfWidth), upper, footprint[index].z * (1f - chamfer / halfDepth));
                Vector3 topB = origin + new Vector3(footprint[next].x * (1f - chamfer / halfWidth), upper, footprint[next].z * (1f - chamfer / halfDepth));
                sides.Quad(bottomA, bottomB, lipB, lipA);
                sides.Quad(lipA, lipB, topB, topA);
                top.Triangle(new Vector3(center.x, upper, center.z), topA, topB);
                // The bottom fan is wound opposite to the top fan, so it faces downward.
                sides.Triangle(new Vector3(center.x, bottom, center.z), bottomB, bottomA);
            }
        }

        /// <summary>
        /// Can be called repeatedly, and after a partial build. The root is hidden first, the tiles
        /// get their recorded flags back, and then the root, meshes and materials are destroyed and
        /// the lists cleared so a new build is allowed.
        /// </summary>
        public void Dispose()
        {
            if (root != null) root.SetActive(false);
            foreach (RendererState state in originalTiles)
                if (state.Renderer != null) state.Renderer.enabled = state.Enabled;
            originalTiles.Clear();
            DestroyOwned(root); root = null;
            foreach (Mesh mesh in meshes) DestroyOwned(mesh); meshes.Clear();
            foreach (Material material in materials) DestroyOwned(material); materials.Clear();
        }

        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

        /// <summary>
        /// Destroy is deferred and is used in play mode; DestroyImmediate is used in edit mode.
        /// </summary>
        private static void DestroyOwned(UnityEngine.Object value)
        {
            if (value == null) return;
            if (Application.isPlaying) UnityEngine.Object.Destroy(value); else UnityEngine.Object.DestroyImmediate(value);
        }

        /// <summary>
        /// Snapshot of a tile renderer and its enabled flag taken before the build changes it.
        /// </summary>
        private readonly struct RendererState
        {
            internal readonly MeshRenderer Renderer;
            internal readonly bool Enabled;
            internal RendererState(MeshRenderer renderer) { Renderer = renderer; Enabled = renderer.enabled; }
        }

        /// <summary>
        /// Collects triangles for one material slot. Each triangle gets three vertices of its own,
        /// with none shared, so the normals recalculated in Create give each face a flat normal.
        /// </summary>
        private sealed class Geometry
        {
            private readonly List<Vector3> vertices = new List<Vector3>();
            private readonly List<int> triangles = new List<int>();
            internal int VertexCount { get { return vertices.Count; } }

            internal void Triangle(Vector3 a, Vector3 b, Vector3 c)
            {
                int start = vertices.Count;
                vertices.Add(a); vertices.Add(b); vertices.Add(c);
                // Indices simply count up, so the index list always matches the order of the
                // vertex list.
                triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
            }

            internal void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
            {
                // Splits a quad a-b-c-d along its a-c diagonal into two triangles with the same
                // winding.
                Triangle(a, b, c); Triangle(a, c, d);
            }

            internal Mesh Create(string name)
            {
                Mesh mesh = new Mesh();
                mesh.name = name;
                // Not saved with the scene, so the owning environment has to destroy the mesh.
                mesh.hideFlags = HideFlags.DontSave;
                try
                {
                    // The default 16-bit index format addresses at most 65535 vertices, so larger
                    // batches switch to 32-bit indices.
                    if (vertices.Count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                    mesh.SetVertices(vertices); mesh.SetTriangles(triangles, 0);
                    mesh.RecalculateNormals(); mesh.RecalculateBounds();
                    return mesh;
                }
                catch { DestroyOwned(mesh); throw; }
            }
        }
    }
}
