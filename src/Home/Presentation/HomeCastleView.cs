/*
 * Builds a castle home scene at runtime out of Unity primitives and sprites, all parented under
 * this component, and frames an orthographic camera on it. Build checks its inputs, stores the
 * shared material, sets up the camera, and then creates the light, platform, courtyard, keep,
 * walls, altar and scenery in that order. Every piece goes through Primitive or WorldSprite. As
 * those steps run, they fill in the public bounds, heights and counts, so these values only mean
 * something after Build has succeeded. The camera must be configured before the scenery, because
 * sprite orientation is taken from it, and ApplyVerticalComposition throws until Build has stored
 * the camera.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace IxlaLix.Tactics.Home.Presentation
{
    [DisallowMultipleComponent]
    public sealed class HomeCastleView : MonoBehaviour
    {
        /// <summary>
        /// Camera position with no vertical offset applied. ApplyVerticalComposition always starts
        /// from this value, so repeated calls replace the shift instead of adding to it.
        /// </summary>
        private static readonly Vector3 CenteredCameraPosition = new Vector3(37.5f, 56.5f, -37.5f);
        /// <summary>
        /// Palette colours. Primitive writes them into each renderer's _BaseColor through a
        /// property block, so no material copies are made.
        /// </summary>
        private static readonly Color Grass = new Color(0.24f, 0.72f, 0.22f);
        private static readonly Color DarkGrass = new Color(0.11f, 0.39f, 0.17f);
        private static readonly Color IvoryStone = new Color(0.82f, 0.78f, 0.65f);
        private static readonly Color LightStone = new Color(0.68f, 0.66f, 0.57f);
        private static readonly Color Terracotta = new Color(0.76f, 0.24f, 0.10f);
        private static readonly Color WarmWood = new Color(0.31f, 0.16f, 0.08f);
        private static readonly Color MagicCyan = new Color(0.12f, 0.86f, 0.95f);
        /// <summary>
        /// Fractions of the visible viewport height. With orthographicSize 28.75 the view is 57.5
        /// units tall, so the narrow offset moves the camera 57.5 × 0.018 = 1.035 units and the
        /// wide one 57.5 × 0.111 ≈ 6.38 units.
        /// </summary>
        private const float NarrowCameraViewportVerticalOffset = 0.018f;
        private const float WideCameraViewportVerticalOffset = 0.111f;
        /// <summary>
        /// Only Primitive adds to this list, so banner, shrub and flower sprites are not counted.
        /// </summary>
        private readonly List<Renderer> renderers = new List<Renderer>();
        /// <summary>
        /// Shared material for every primitive. It is assigned in Build before any Primitive call,
        /// which reads it.
        /// </summary>
        private Material material;
        /// <summary>
        /// Null until ConfigureCamera runs. ApplyVerticalComposition uses it to tell whether Build
        /// has happened.
        /// </summary>
        private Camera homeCamera;

        /// <summary>
        /// Counts the primitive renderers only; sprites are excluded.
        /// </summary>
        public int StructureCount => renderers.Count;
        public bool IsBuilt { get; private set; }
        /// <summary>
        /// Set by hand in CreatePlatform and not measured from the meshes. It stays the default
        /// empty Bounds until Build.
        /// </summary>
        public Bounds CitadelFootprint { get; private set; }
        public Bounds CourtyardFootprint { get; private set; }
        public Bounds KeepFootprint { get; private set; }
        public Bounds KeepRoofSilhouetteBounds { get; private set; }
        public Bounds KeepEntranceBounds { get; private set; }
        /// <summary>
        /// Courtyard area divided by a fixed reference area: 38 × 27 = 1026, and 1026 / 1748 ≈
        /// 0.587.
        /// </summary>
        public float OpenCourtyardFraction { get; private set; }
        public float KeepHeight { get; private set; }
        public float SecondaryTowerHeight { get; private set; }
        public float FrontWallHeight { get; private set; }
        public float SideWallHeight { get; private set; }
        public float RearWallHeight { get; private set; }
        public Vector3 SummonAltarLocalPosition { get; private set; }
        public Color GrassColor => Grass;
        public float CameraViewportVerticalOffsetFraction { get; private set; }
        /// <summary>
        /// Hard-coded in CreateRearKeep. They must be changed whenever the banner WorldSprite calls
        /// there change.
        /// </summary>
        public int CuratedBannerCount { get; private set; }
        public int RedGoldBannerCount { get; private set; }
        public int BlueGoldBannerCount { get; private set; }
        public int CuratedShrubCount { get; private set; }
        public int CuratedFlowerCount { get; private set; }

        /// <summary>
        /// Callable once successfully. Each check throws before anything is created, so a rejected
        /// call leaves the hierarchy untouched.
        /// </summary>
        public void Build(Camera camera, Material retainedMaterial, Sprite redGoldBanner,
            Sprite blueGoldBanner, Sprite environmentShrub, Sprite environmentFlowers)
        {
            // A second build would stack a duplicate copy of every child object under this
            // transform.
            if (IsBuilt)
            {
                throw new InvalidOperationException("Home castle was built twice.");
            }
            if (camera == null)
            {
                throw new ArgumentNullException(nameof(camera));
            }
            // URP/Lit is required because Primitive colours renderers through the _BaseColor
            // property that this shader exposes.
            if (retainedMaterial == null || retainedMaterial.shader == null)
            {
                throw new InvalidOperationException(
                    "Home Castle requires the retained URP/Lit material. " +
                    "Run Create or Repair Home Castle.");
            }
            // Ordinal substring match, so any shader whose name contains this path passes.
            if (!retainedMaterial.shader.name.Contains(
                    "Universal Render Pipeline/Lit", StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "Home Castle retained material must use the URP/Lit shader.");
            }
            // WorldSprite reads sprite.bounds, so all four sprites must be present before any
            // scenery is made.
            if (redGoldBanner == null || blueGoldBanner == null ||
                environmentShrub == null || environmentFlowers == null)
            {
                throw new InvalidOperationException(
                    "Home Castle requires the approved banner and environment artwork. " +
                    "Run Create or Repair Home Castle.");
            }

            // This must come first, since every Create step calls Primitive, which assigns this
            // material.
            material = retainedMaterial;
            // Must run before CreateScenery, which orients sprites from the stored camera's axes.
            ConfigureCamera(camera);
            CreateLight();
            CreatePlatform();
            CreateOpenCourtyard();
            CreateRearKeep(redGoldBanner, blueGoldBanner);
            CreateWalls();
            CreateSummonAltar();
            CreateScenery(environmentShrub, environmentFlowers);
            // Set last, so it becomes true only after every step has finished without throwing.
            IsBuilt = true;
        }

        private void ConfigureCamera(Camera camera)
        {
            homeCamera = camera;
            // ~0 sets every bit, so the camera renders all layers.
            camera.cullingMask = ~0;
            camera.orthographic = true;
            camera.orthographicSize = 28.75f;
            camera.nearClipPlane = 0.1f;
            camera.farClipPlane = 120f;
            // Tilts the view 36 degrees down and turns it -45 degrees about the vertical, which
            // gives a diagonal look over the castle.
            camera.transform.rotation = Quaternion.Euler(36f, -45f, 0f);
            // Starts with the narrow offset; callers can switch layouts later.
            ApplyVerticalComposition(wideLayout: false);
        }

        /// <summary>
        /// Public so framing can be switched after Build, for example between narrow and wide
        /// layouts. Only the position changes; rotation and size are left as they are.
        /// </summary>
        public void ApplyVerticalComposition(bool wideLayout)
        {
            if (homeCamera == null)
            {
                throw new InvalidOperationException(
                    "Home castle camera framing cannot be applied before Build.");
            }

            CameraViewportVerticalOffsetFraction = wideLayout
                ? WideCameraViewportVerticalOffset
                : NarrowCameraViewportVerticalOffset;
            // orthographicSize is half the visible height, so doubling it and scaling by the
            // fraction gives a distance in world units.
            float fraction = homeCamera.orthographicSize * 2f *
                             CameraViewportVerticalOffsetFraction;
            // Moving the camera down along its own up axis makes the castle appear higher in the
            // frame.
            homeCamera.transform.position = CenteredCameraPosition -
                                            homeCamera.transform.up * fraction;
        }

        private void CreateLight()
        {
            // Parenting with worldPositionStays false keeps the light under this component. The
            // rotation is then set in world space.
            var lightObject = new GameObject("Home Castle Sun", typeof(Light));
            lightObject.transform.SetParent(transform, false);
            lightObject.transform.rotation = Quaternion.Euler(48f, -34f, 0f);
            var light = lightObject.GetComponent<Light>();
            light.type = LightType.Directional;
            light.color = new Color(1f, 0.88f, 0.72f);
            light.intensity = 1.35f;
            light.shadows = LightShadows.Soft;
        }

        private void CreatePlatform()
        {
            CitadelFootprint = new Bounds(Vector3.zero,
                new Vector3(56f, 0.5f, 48f));
            // Unity's cylinder primitive is 1 unit across and 2 tall. Scale (28, 0.9, 24) gives a
            // 28 by 24 ellipse 1.8 tall, spanning y -1.9 to -0.1.
            Primitive("Citadel Rock Mesa", PrimitiveType.Cylinder,
                new Vector3(0f, -1f, 0f), new Vector3(28f, 0.9f, 24f),
                new Color(0.24f, 0.27f, 0.24f));
            // Slightly smaller than the mesa. It spans y -0.36 to 0.08, so grass covers the rock
            // top and its rim shows around the edge.
            Primitive("Vivid Grass Plateau", PrimitiveType.Cylinder,
                new Vector3(0f, -0.14f, 0f), new Vector3(26f, 0.22f, 22f), Grass);
            Primitive("Keep Terrace", PrimitiveType.Cube,
                new Vector3(0f, 0.18f, 17.1f), new Vector3(27f, 0.45f, 12f),
                LightStone * 0.88f);
        }

        private void CreateOpenCourtyard()
        {
            CourtyardFootprint = new Bounds(new Vector3(0f, 0f, -2f),
                new Vector3(38f, 0.2f, 27f));
            // Area of the bounds in the x-z plane; height is ignored.
            float usable = CourtyardFootprint.size.x * CourtyardFootprint.size.z;
            const float referenceArea = 1748f;
            OpenCourtyardFraction = usable / referenceArea;
            // The lawn reuses the footprint size, so changing CourtyardFootprint also resizes the
            // visible lawn.
            Primitive("Open Courtyard Lawn", PrimitiveType.Cube,
                new Vector3(0f, 0.1f, -2f), CourtyardFootprint.size,
                new Color(0.31f, 0.78f, 0.27f));
            Primitive("West Future Lawn", PrimitiveType.Cube,
                new Vector3(-11.8f, 0.22f, -1.8f), new Vector3(11.5f, 0.1f, 18f),
                new Color(0.27f, 0.74f, 0.23f));
            Primitive("East Future Lawn", PrimitiveType.Cube,
                new Vector3(11.8f, 0.22f, 3.4f), new Vector3(11.5f, 0.1f, 9.8f),
                new Color(0.34f, 0.8f, 0.29f));
            Color pathColor = new Color(0.73f, 0.62f, 0.43f);
            Primitive("Grand Approach", PrimitiveType.Cube,
                new Vector3(0f, 0.25f, -4.2f), new Vector3(2.1f, 0.12f, 31f),
                pathColor);
            Primitive("Courtyard Cross Path", PrimitiveType.Cube,
                new Vector3(0f, 0.26f, 1.2f), new Vector3(35f, 0.12f, 1.6f),
                pathColor * 0.95f);
            Primitive("West Garden Paving", PrimitiveType.Cylinder,
                new Vector3(-12.8f, 0.25f, 7.8f), new Vector3(3.2f, 0.08f, 3.2f),
                pathColor * 0.9f);
            // The three steps rise 0.21 each, step back 0.5 each and narrow by 0.6 each, climbing
            // toward the keep front.
            Primitive("Keep Stair 1", PrimitiveType.Cube,
                new Vector3(0f, 0.42f, 11.4f), new Vector3(5.2f, 0.28f, 0.85f),
                IvoryStone);
            Primitive("Keep Stair 2", PrimitiveType.Cube,
                new Vector3(0f, 0.63f, 11.9f), new Vector3(4.6f, 0.28f, 0.85f),
                IvoryStone);
            Primitive("Keep Stair 3", PrimitiveType.Cube,
                new Vector3(0f, 0.84f, 12.4f), new Vector3(4f, 0.28f, 0.85f),
                IvoryStone);
        }

        private void CreateRearKeep(Sprite redGoldBanner, Sprite blueGoldBanner)
        {
            // Both heights must be set before the keep bounds and the wing primitives read them.
            KeepHeight = 13.5f;
            SecondaryTowerHeight = 8.5f;
            // Centre y is 0.5 + 13.5 / 2 = 7.25, the same as the literal 7.25 on the keep
            // primitive below. Change both together.
            KeepFootprint = new Bounds(new Vector3(0f, 0.5f + KeepHeight * 0.5f, 17.2f),
                new Vector3(16.5f, KeepHeight, 10f));
            // Set by hand to enclose the roof, crowns and wings; it is not measured.
            KeepRoofSilhouetteBounds = new Bounds(new Vector3(0f, 13.45f, 17.2f),
                new Vector3(27.2f, 9.5f, 11.6f));
            Primitive("Grand Citadel Keep", PrimitiveType.Cube,
                new Vector3(0f, 7.25f, 17.2f), new Vector3(16.5f, KeepHeight, 10f),
                IvoryStone);
            // The 3 degree roll about z tilts the roof slab slightly.
            Primitive("Keep Roof", PrimitiveType.Cube,
                new Vector3(0f, 14.6f, 17.2f), new Vector3(17.8f, 1.2f, 11.2f),
                Terracotta, Quaternion.Euler(0f, 0f, 3f));
            Primitive("Keep Entrance Tower", PrimitiveType.Cube,
                new Vector3(0f, 4.4f, 11.95f), new Vector3(4.8f, 7.8f, 1.3f),
                LightStone);
            // Thin slab standing proud of the entrance tower's front. The door primitive reuses
            // these bounds, so the door and the reported bounds match.
            KeepEntranceBounds = new Bounds(new Vector3(0f, 3.2f, 11.26f),
                new Vector3(2.7f, 5f, 0.18f));
            Primitive("Keep Entrance", PrimitiveType.Cube,
                KeepEntranceBounds.center, KeepEntranceBounds.size, WarmWood);
            // The wings read SecondaryTowerHeight, which is set above.
            CreateKeepWing("West Keep Wing", -10.4f);
            CreateKeepWing("East Keep Wing", 10.4f);
            CreateKeepCrown("West Keep Crown", -5.4f);
            CreateKeepCrown("East Keep Crown", 5.4f);
            // The central crown uses a width of 4.2 instead of the default 3.2.
            CreateKeepCrown("Central Keep Crown", 0f, 4.2f);
            // With i from -2 to 2 and 0 skipped, this makes four windows at x -5.3, -2.65, 2.65
            // and 5.3.
            for (int i = -2; i <= 2; i++)
            {
                if (i != 0)
                {
                    Primitive("Keep Window " + i, PrimitiveType.Cube,
                        new Vector3(i * 2.65f, 8.1f, 12.12f), new Vector3(.82f, 1.3f, .16f),
                        MagicCyan);
                }
            }
            // Banners keep identity rotation and face along -z with the keep front, unlike the
            // scenery sprites that turn toward the camera. They use the default sortingOrder of 5.
            WorldSprite("Home Banner Red Gold West", redGoldBanner,
                new Vector3(-7f, 9f, 12.05f), new Vector2(2.55f, 3.82f),
                Quaternion.identity);
            WorldSprite("Home Banner Red Gold East", redGoldBanner,
                new Vector3(7f, 9f, 12.05f), new Vector2(2.55f, 3.82f),
                Quaternion.identity);
            WorldSprite("Home Banner Blue Gold Central", blueGoldBanner,
                new Vector3(0f, 11f, 12.05f), new Vector2(1.55f, 2.32f),
                Quaternion.identity);
            CuratedBannerCount = 3;
            RedGoldBannerCount = 2;
            BlueGoldBannerCount = 1;
        }

        private void CreateKeepWing(string name, float x)
        {
            // The wing cube spans y 0.5 to 9. The roof cylinder, 2.1 tall at 9.8, spans 8.75 to
            // 10.85 and overlaps the top.
            Primitive(name, PrimitiveType.Cube, new Vector3(x, 4.75f, 17.6f),
                new Vector3(5.2f, SecondaryTowerHeight, 8f), LightStone);
            Primitive(name + " Roof", PrimitiveType.Cylinder, new Vector3(x, 9.8f, 17.6f),
                new Vector3(3.2f, 1.05f, 3.2f), Terracotta);
            Primitive(name + " Window", PrimitiveType.Cube,
                new Vector3(x, 5.5f, 13.52f), new Vector3(.82f, 1.2f, .14f), MagicCyan);
        }

        /// <summary>
        /// The roof is 0.64 of the crown width: about 2.05 for the default 3.2, and about 2.69 for
        /// 4.2.
        /// </summary>
        private void CreateKeepCrown(string name, float x, float width = 3.2f)
        {
            Primitive(name, PrimitiveType.Cube, new Vector3(x, 15.25f, 17.4f),
                new Vector3(width, 2.4f, width), LightStone);
            Primitive(name + " Roof", PrimitiveType.Cylinder, new Vector3(x, 17.1f, 17.4f),
                new Vector3(width * .64f, .8f, width * .64f), Terracotta);
        }

        private void CreateWalls()
        {
            // These must be set before the wall primitives below read them.
            SideWallHeight = 4.5f;
            FrontWallHeight = 1.2f;
            RearWallHeight = 5f;
            Primitive("Rear Citadel Wall", PrimitiveType.Cube,
                new Vector3(0f, 2.65f, 21.5f), new Vector3(49f, RearWallHeight, .9f), LightStone);
            Primitive("West Citadel Wall", PrimitiveType.Cube,
                new Vector3(-24f, 2.35f, .5f), new Vector3(.9f, SideWallHeight, 42f),
                LightStone * 0.94f);
            Primitive("East Citadel Wall", PrimitiveType.Cube,
                new Vector3(24f, 2.35f, .5f), new Vector3(.9f, SideWallHeight, 42f),
                LightStone * 0.94f);
            // Each half is 18 wide at x ±14, so the halves cover -23 to -5 and 5 to 23. That
            // leaves a 10-unit opening centred on the approach path.
            Primitive("Low Front Wall West", PrimitiveType.Cube,
                new Vector3(-14f, 0.75f, -20.5f), new Vector3(18f, FrontWallHeight, .8f),
                IvoryStone);
            Primitive("Low Front Wall East", PrimitiveType.Cube,
                new Vector3(14f, 0.75f, -20.5f), new Vector3(18f, FrontWallHeight, .8f),
                IvoryStone);
            CreateWallTower("West Front Tower", new Vector3(-24f, 2.6f, -20.5f));
            CreateWallTower("East Front Tower", new Vector3(24f, 2.6f, -20.5f));
            CreateWallTower("West Mid Tower", new Vector3(-24f, 2.6f, 1f));
            CreateWallTower("East Mid Tower", new Vector3(24f, 2.6f, 1f));
            CreateWallTower("West Rear Tower", new Vector3(-24f, 3f, 21.5f));
            CreateWallTower("East Rear Tower", new Vector3(24f, 3f, 21.5f));
        }

        /// <summary>
        /// The cylinder is scaled to 5.6 tall. The roof is lifted 3.65 so it sits over the top at
        /// position.y + 2.8.
        /// </summary>
        private void CreateWallTower(string name, Vector3 position)
        {
            Primitive(name, PrimitiveType.Cylinder, position, new Vector3(1.8f, 2.8f, 1.8f), LightStone);
            Primitive(name + " Roof", PrimitiveType.Cylinder, position + Vector3.up * 3.65f,
                new Vector3(2.15f, .72f, 2.15f), Terracotta);
        }

        private void CreateSummonAltar()
        {
            // Local to this transform. It is exposed so other code can place things relative to
            // the altar.
            SummonAltarLocalPosition = new Vector3(20.2f, 0f, -5.8f);
            Primitive("Summon Altar Terrace", PrimitiveType.Cylinder,
                SummonAltarLocalPosition + Vector3.up * .34f,
                new Vector3(2.15f, .34f, 2.15f), new Color(.40f, .32f, .46f));
            Primitive("Summon Altar Ring", PrimitiveType.Cylinder,
                SummonAltarLocalPosition + Vector3.up * .75f,
                new Vector3(1.42f, .14f, 1.42f), MagicCyan);
            Primitive("Summon Altar Core", PrimitiveType.Sphere,
                SummonAltarLocalPosition + Vector3.up * 1.75f,
                new Vector3(.58f, 1.05f, .58f), MagicCyan);
            // One offset per corner, ±1.35 in x and z around the altar centre.
            Vector3[] offsets =
            {
                new Vector3(-1.35f, 1.15f, -1.35f), new Vector3(1.35f, 1.15f, -1.35f),
                new Vector3(-1.35f, 1.15f, 1.35f), new Vector3(1.35f, 1.15f, 1.35f)
            };
            for (int i = 0; i < offsets.Length; i++)
            {
                // Names count from 1. Each crystal floats 1.45 above its pillar's centre.
                Primitive("Summon Altar Pillar " + (i + 1), PrimitiveType.Cylinder,
                    SummonAltarLocalPosition + offsets[i], new Vector3(.22f, 1.2f, .22f),
                    IvoryStone);
                Primitive("Summon Crystal " + (i + 1), PrimitiveType.Sphere,
                    SummonAltarLocalPosition + offsets[i] + Vector3.up * 1.45f,
                    new Vector3(.32f, .5f, .32f), MagicCyan);
            }
        }

        private void CreateScenery(Sprite environmentShrub, Sprite environmentFlowers)
        {
            Vector3[] trees =
            {
                new Vector3(-20f, 0f, -15f), new Vector3(-19f, 0f, -7f),
                new Vector3(20f, 0f, 8f), new Vector3(-18f, 0f, 12f),
                new Vector3(18.5f, 0f, 16f), new Vector3(-14f, 0f, -17f)
            };
            for (int i = 0; i < trees.Length; i++)
            {
                // The trunk cylinder is 1.5 tall at 0.72, spanning -0.03 to 1.47. The crown sphere
                // at 1.82 sits over its top.
                Primitive("Tree Trunk " + i, PrimitiveType.Cylinder, trees[i] + Vector3.up * .72f,
                    new Vector3(.24f, .75f, .24f), WarmWood);
                Primitive("Tree Crown " + i, PrimitiveType.Sphere, trees[i] + Vector3.up * 1.82f,
                    new Vector3(1.05f, 1.35f, 1.05f), DarkGrass);
            }
            // Twelve rocks every 30 degrees on an ellipse with semi-axes 26.7 and 22.7. For
            // example, i = 3 gives angle π/2 and position (0, -0.05, 22.7).
            for (int i = 0; i < 12; i++)
            {
                float angle = i * Mathf.PI * 2f / 12f;
                Primitive("Edge Rock " + i, PrimitiveType.Sphere,
                    new Vector3(Mathf.Cos(angle) * 26.7f, -0.05f,
                        Mathf.Sin(angle) * 22.7f),
                    new Vector3(.62f, .38f, .5f), new Color(.36f, .38f, .35f));
            }

            // Puts sprites in the camera's plane with the camera's up, so they look upright and
            // unskewed. It is computed once; ApplyVerticalComposition only moves the camera, so
            // this stays aligned.
            Quaternion spriteRotation = Quaternion.LookRotation(
                -homeCamera.transform.forward, homeCamera.transform.up);
            Vector3[] shrubs =
            {
                new Vector3(-21f, 1.15f, 0f), new Vector3(-20f, 1.15f, 10f),
                new Vector3(21f, 1.15f, 12f), new Vector3(21f, 1.15f, -3.4f),
                new Vector3(-10f, 1.15f, 12.5f)
            };
            for (int i = 0; i < shrubs.Length; i++)
            {
                // Sorting order 3 draws shrubs and flowers beneath the banners at order 5 when
                // they overlap.
                WorldSprite("Home Environment Shrub " + (i + 1), environmentShrub,
                    shrubs[i], new Vector2(2.6f, 2.2f), spriteRotation, 3);
            }
            Vector3[] flowers =
            {
                new Vector3(-22f, .78f, 6f), new Vector3(22f, .78f, 5f),
                new Vector3(16.5f, .78f, 11.5f), new Vector3(-16f, .78f, 12f)
            };
            for (int i = 0; i < flowers.Length; i++)
            {
                WorldSprite("Home Environment Flowers " + (i + 1), environmentFlowers,
                    flowers[i], new Vector2(2.15f, 1.43f), spriteRotation, 3);
            }
            // Taken from the array lengths, so adding a position updates the counts automatically.
            CuratedShrubCount = shrubs.Length;
            CuratedFlowerCount = flowers.Length;
        }

        /// <summary>
        /// Sizes a sprite to targetSize in local units, whatever its source resolution. Source
        /// bounds of 2 by 4 with target 2.55 by 3.82 give a scale of 1.275 by 0.955.
        /// </summary>
        private SpriteRenderer WorldSprite(string name, Sprite sprite,
            Vector3 position, Vector2 targetSize, Quaternion rotation, int sortingOrder = 5)
        {
            var gameObject = new GameObject(name, typeof(SpriteRenderer));
            gameObject.transform.SetParent(transform, false);
            gameObject.transform.localPosition = position;
            gameObject.transform.localRotation = rotation;
            var renderer = gameObject.GetComponent<SpriteRenderer>();
            renderer.sprite = sprite;
            // White leaves the sprite's own colours untinted.
            renderer.color = Color.white;
            renderer.sortingOrder = sortingOrder;
            Vector2 source = sprite.bounds.size;
            // Guards the division below against zero or negative bounds.
            if (source.x <= 0f || source.y <= 0f)
            {
                throw new InvalidOperationException(
                    "Home artwork has invalid sprite bounds: " + sprite.name + ".");
            }
            gameObject.transform.localScale = new Vector3(
                targetSize.x / source.x, targetSize.y / source.y, 1f);
            return renderer;
        }

        private GameObject Primitive(string name, PrimitiveType type, Vector3 position,
            Vector3 scale, Color color, Quaternion? rotation = null)
        {
            // Primitives come from Unity's built-in meshes, so the scale factors above are
            // relative to those unit sizes.
            GameObject gameObject = GameObject.CreatePrimitive(type);
            gameObject.name = name;
            gameObject.transform.SetParent(transform, false);
            gameObject.transform.localPosition = position;
            gameObject.transform.localRotation = rotation ?? Quaternion.identity;
            gameObject.transform.localScale = scale;
            var collider = gameObject.GetComponent<Collider>();
            // The collider is removed, leaving the castle with no physics. Object.Destroy takes
            // effect at the end of the frame.
            if (collider != null) Object.Destroy(collider);
            var renderer = gameObject.GetComponent<Renderer>();
            // Every primitive shares one material. The per-object colour is carried by the
            // property block, so no material instances are created.
            renderer.sharedMaterial = material;
            var block = new MaterialPropertyBlock();
            block.SetColor("_BaseColor", color);
            renderer.SetPropertyBlock(block);
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            renderer.receiveShadows = true;
            // Only primitives are recorded here, which is what StructureCount reports.
            renderers.Add(renderer);
            return gameObject;
        }
    }
}
