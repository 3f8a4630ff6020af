/*
 * Builds and maintains a primitive-shape Unity scene for a tactical battle: a tiled board with
 * terrain markers, one transform per unit carrying hidden overlay markers, a directional light,
 * and a camera rig framed to the board. Every configuration call must come before a build, because
 * each one throws once the root exists. A build, from a combat state or a captured frame, creates
 * all objects under an inactive root, gathers board bounds from the cell volumes, builds the
 * camera rig, and only then activates the root. Later calls toggle the pre-built markers, move
 * units to match new frames, drive the camera, and ray-pick cells or units against colliders
 * recorded at build time. Dispose destroys the root and every material created here, and clears
 * the lookup tables so configuration calls are accepted again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace IxlaLix.Tactics.Combat.Presentation
{
    /// <summary>
    /// Owns every GameObject and Material it creates and releases them in Dispose, so an instance
    /// that has been built must be disposed.
    /// </summary>
    internal sealed class GreyboxBattleView : IDisposable
    {
        /// <summary>
        /// Active markers are made once per unit in BuildUnit, so the marker shape has to be chosen
        /// before any build; the root's existence is the "already built" test.
        /// </summary>
        internal void UseActiveFacingArrow()
        {
            if (root != null) throw new InvalidOperationException("Configure the facing marker before building the world.");
            useActiveFacingArrow = true;
        }

        /// <summary>
        /// True only after a build has made the root and a camera rig with a camera, and only while
        /// no unit transform has been destroyed (Unity's overloaded null test). Most show and
        /// synchronize methods quietly do nothing while this is false.
        /// </summary>
        internal bool IsReady
        {
            get
            {
                if (root == null || cameraRig == null || cameraRig.Camera == null) return false;
                foreach (var unitView in unitViews.Values)
                    if (unitView == null) return false;
                return true;
            }
        }
        /// <summary>
        /// With illustrated units off, no illustration helper is made, and a unit bound to a prefab
        /// whose profile passes IsCanonicalOracle takes the oracle 3D path in BuildUnit.
        /// </summary>
        internal void RequireThreeDimensionalUnits()
        {
            if (root != null) throw new InvalidOperationException("Require three-dimensional units before building the battle view.");
            allowIllustratedUnits = false;
        }
        /// <summary>
        /// Copies the profiles into an ordinal-keyed map. An empty key, a null profile, or a key
        /// seen earlier throws ArgumentException. A null argument leaves an empty read-only map,
        /// which later disables illustrations because its count is zero.
        /// </summary>
        internal void ConfigureIllustratedProfiles(IReadOnlyDictionary<string,BattleUnitProfile> profiles,Material template)
        {
            if (root!=null)throw new InvalidOperationException("Configure illustrated profiles before building the battle view.");
            var exact=new Dictionary<string,BattleUnitProfile>(StringComparer.Ordinal);
            if(profiles is not null)foreach(var pair in profiles)
            {if(string.IsNullOrEmpty(pair.Key)||pair.Value is null||!exact.TryAdd(pair.Key,pair.Value))throw new ArgumentException("Illustrated binding requires a unique encounter identity and immutable profile.",nameof(profiles));}
            // Both fields are assigned only after the whole loop succeeds, so a throwing call
            // leaves the earlier configuration in place.
            illustratedProfiles=new ReadOnlyDictionary<string,BattleUnitProfile>(exact);illustratedTemplate=template;
        }
        /// <summary>
        /// Does nothing when the build created no illustration helper.
        /// </summary>
        internal void AlignIllustratedProfiles(Quaternion cameraRotation,BattleActorMotion motion)=>illustrations?.Align(cameraRotation,motion);
        /// <summary>
        /// Landscape styling changes the blocked-terrain colour, lowers the board baseline (.32
        /// instead of .22 cell), enlarges unit colliders and bodies, raises the active marker, and
        /// is passed on to the arena environment.
        /// </summary>
        internal void UsePublicLandscape()                                                        
        {
            if(root!=null)throw new InvalidOperationException("Choose landscape styling before Build.");
            publicLandscape=true;
        }
        /// <summary>
        /// The stored profile is handed to the arena environment's BuildStyled during the build.
        /// </summary>
        internal void ConfigureArena(BattleArenaThemeProfile profile)                           
        {
            if(root!=null)throw new InvalidOperationException("Configure the arena before building the battle view.");
            arenaProfile=profile;
        }

        /// <summary>
        /// All four build entry points end in BuildFrameCore; the state-based ones capture a frame
        /// first, and only the "WithVisuals" ones pass prefab bindings.
        /// </summary>
        internal void Build(Transform parent,CombatState state,float cellSize,float elevationStep,Rect viewport,int screenWidth,int screenHeight)
        {BuildCore(parent,state,cellSize,elevationStep,viewport,screenWidth,screenHeight,null);}
        internal void BuildWithVisuals(Transform parent,CombatState state,float cellSize,float elevationStep,Rect viewport,int screenWidth,int screenHeight,IReadOnlyDictionary<string,GameObject> visualBindings)
        {BuildCore(parent,state,cellSize,elevationStep,viewport,screenWidth,screenHeight,visualBindings);}
        private void BuildCore(Transform parent,CombatState state,float cellSize,float elevationStep,Rect viewport,int screenWidth,int screenHeight,IReadOnlyDictionary<string,GameObject>visualBindings)
        {BuildFrameCore(parent,BattleViewFrame.Capture(state),cellSize,elevationStep,viewport,screenWidth,screenHeight,visualBindings);}
        internal void BuildFromFrame(Transform parent,BattleViewFrame frame,float cellSize,float elevationStep,Rect viewport,int screenWidth,int screenHeight)
        {BuildFrameCore(parent,frame,cellSize,elevationStep,viewport,screenWidth,screenHeight,null);}
        internal void BuildWithVisualsFromFrame(Transform parent,BattleViewFrame frame,float cellSize,float elevationStep,Rect viewport,int screenWidth,int screenHeight,IReadOnlyDictionary<string,GameObject>visualBindings)
        {BuildFrameCore(parent,frame,cellSize,elevationStep,viewport,screenWidth,screenHeight,visualBindings);}
        /// <summary>
        /// Order matters here. Materials need the shader, board bounds must be complete before the
        /// camera rig frames them, and the root stays inactive until everything exists.
        /// </summary>
        private void BuildFrameCore(Transform parent,BattleViewFrame frame,float cellSize,float elevationStep,Rect viewport,int screenWidth,int screenHeight,IReadOnlyDictionary<string,GameObject>visualBindings)
        {
            // Kept so SampleExplorationSurface can map camera points back to cells long after the
            // frame is gone.
            explorationGrid=frame.Grid;explorationCellSize=cellSize;explorationElevationStep=elevationStep;
            // Parented without keeping world position, so every layout position below is local to
            // the parent.
            root=new GameObject("Greybox_RuntimeViews");root.SetActive(false);root.transform.SetParent(parent,false);
            // Every material from Material() uses this shader, so a missing or unsupported shader
            // stops the build before any material exists.
            shader = Shader.Find("Universal Render Pipeline/Lit");if(shader==null||!shader.isSupported)throw new InvalidOperationException("Greybox presentation requires the URP Lit shader. Check the project's URP configuration and shader availability, then reload Battle.");
            var light=Material("Tile Light",new Color(.48f,.56f,.61f));
            var dark=Material("Tile Dark",new Color(.37f,.44f,.50f));var cost=Material("Costly Terrain",new Color(.72f,.52f,.24f));
            var block=Material("Blocked Terrain",publicLandscape?new Color(.47f,.45f,.39f):new Color(.24f,.28f,.34f));
            var board=Material("Board and Stripes",new Color(.09f,.13f,.18f));var white=Material("Facing and Block Markers",new Color(.91f,.94f,.96f));
            var player=Material("Player Cyan",new Color(.12f,.73f,.91f));var enemy=Material("Enemy Coral",new Color(.94f,.32f,.19f));
            var reachable=Material("Reachable Border",new Color(.2f,1f,.7f));
            // The reachable borders share this one material, so ShowReachable and
            // ShowObserverAbility recolour every highlight at once by changing its colour.
            previewRangeMaterial=reachable;
            var selected=Material("Selected Border",new Color(1f,.82f,.12f));
            var targetable=Material("Legal Target",new Color(1f,.18f,.28f));
            var staged=Material("Staged Command",new Color(.72f,.28f,1f));
            // The lowest elevation sets a shared baseline. Example: lowest elevation 0, step .5,
            // cell 1, non-landscape gives baseline 0 - .22 = -.22; a cell whose surface sits at y
            // 1.5 gets a tile 1.72 tall centred at .64.
            int floor=int.MaxValue;foreach(var cell in frame.Grid.Cells)floor=Math.Min(floor,cell.Elevation);
            float baseline=floor*elevationStep-cellSize*(publicLandscape?.32f:.22f);
            var cells=Group("Cells",root.transform);
            foreach(var cell in frame.Grid.Cells)
            {
                var collision=Group($"Cell_{cell.Coordinate.X}_{cell.Coordinate.Z}",cells);
                var surface=GreyboxViewLayout.SurfacePosition(cell,cellSize,elevationStep);
                float height=surface.y-baseline;
                // Blocked wins over costly, and costly (cost above 1) wins over the checkerboard;
                // cells whose X+Z is even get the light tile.
                var material=!cell.Walkable?block:cell.MovementCost>1?cost:(((cell.Coordinate.X+cell.Coordinate.Z)%2)==0?light:dark);
                // Each tile is a solid column from the common baseline up to its surface, so
                // elevation changes read as steps; the .94 footprint leaves a seam between tiles.
                Primitive("Tile",PrimitiveType.Cube,collision,new Vector3(surface.x,baseline+height*.5f,surface.z),
                    new Vector3(cellSize*.94f,height,cellSize*.94f),material,contributesToBoardBounds:true);
                // The pick collider sits on the cell group because Primitive strips colliders from
                // primitives. It mirrors the tile's centre and size, and its PickTarget has a null
                // unit id so that a hit reports a cell.
                var pick=collision.gameObject.AddComponent<BoxCollider>();
                pick.center=new Vector3(surface.x,baseline+height*.5f,surface.z);
                pick.size=new Vector3(cellSize*.94f,height,cellSize*.94f);
                pickTargets.Add(new PickTarget(pick,null,cell.Coordinate));
                // Reachable borders start hidden and are keyed by coordinate for the range and
                // ability previews.
                var highlight=Border("Reachable",collision,surface,cellSize,reachable);
                highlights.Add(cell.Coordinate,highlight.gameObject);highlight.gameObject.SetActive(false);
                // Drawn smaller (.78) and .035 cell higher, so it sits inside and above the
                // reachable border on the same cell.
                var stagedMove=Border("Staged Destination",collision,surface+Vector3.up*cellSize*.035f,
                    cellSize*.78f,staged);
                stagedDestinations.Add(cell.Coordinate,stagedMove.gameObject);
                stagedMove.gameObject.SetActive(false);
                // Blocked cells get an obstacle block topped by two bars turned +45 and -45
                // degrees, forming a cross.
                if(!cell.Walkable)
                {
                    Primitive("Obstacle",PrimitiveType.Cube,collision,surface+Vector3.up*cellSize*.2f,
                        new Vector3(.66f,.4f,.66f)*cellSize,block,contributesToBoardBounds:true);
                    for(int side=-1;side<=1;side+=2)
                        Primitive("Blocked Cross",PrimitiveType.Cube,collision,surface+Vector3.up*cellSize*.415f,
                            new Vector3(.69f,.03f,.09f)*cellSize,white,rotation: Quaternion.Euler(0,side*45,0),contributesToBoardBounds:true);
                }
                else if(cell.MovementCost>1)
                {
                    // Three stripes at z offsets of -.2, 0 and .2 cell mark costly ground.
                    for(int stripe=-1;stripe<=1;stripe++)
                        Primitive("Cost Stripe",PrimitiveType.Cube,collision,surface+new Vector3(0,.018f,stripe*.2f)*cellSize,
                            new Vector3(.65f,.025f,.06f)*cellSize,board,contributesToBoardBounds:true);
                }
            }

            // The board frame gives terrain steps and blocked columns common reference lines.
            Primitive("Board Plinth",PrimitiveType.Cube,root.transform,new Vector3((frame.Grid.Width-1)*cellSize*.5f,
                baseline-cellSize*.08f,(frame.Grid.Depth-1)*cellSize*.5f),
                new Vector3((frame.Grid.Width+.18f)*cellSize,cellSize*.16f,(frame.Grid.Depth+.18f)*cellSize),board,contributesToBoardBounds:true);
            // Receives the cells group and the baseline so its styling lines up with the board; it
            // is disposed in Dispose.
            arenaEnvironment=new BattleArenaEnvironment();
            arenaEnvironment.BuildStyled(root.transform,cells,frame.Grid,cellSize,elevationStep,baseline,shader,arenaProfile,publicLandscape);
            // Illustrations exist only when they are allowed, at least one profile is configured,
            // and a template material is set; otherwise BuildUnit never takes the illustrated
            // branch.
            if(allowIllustratedUnits&&illustratedProfiles is not null&&illustratedProfiles.Count>0&&illustratedTemplate!=null)
                illustrations=new BattleOracleIllustrations(cellSize,illustratedTemplate);

            var units=Group("Units",root.transform);
            // Kept so that units first appearing in a later frame, built by SynchronizeFrame,
            // reuse the same materials.
            joinWhite=white;joinPlayer=player;joinEnemy=enemy;joinSelected=selected;joinTargetable=targetable;joinStaged=staged;
            unitsRoot=units;
            // Prefab bindings apply only here; units added later by SynchronizeFrame get no
            // bindings and use an illustration or primitive body.
            foreach(var unitData in frame.Units)
                BuildUnit(unitData,units,frame.Grid,cellSize,elevationStep,white,player,enemy,selected,targetable,staged,visualBindings);

            // Parented under the root, so the light is destroyed along with the scene.
            var lightTransform=Group("Greybox Directional Light",root.transform);
            lightTransform.rotation=Quaternion.Euler(50,-30,0);var lightComponent=lightTransform.gameObject.AddComponent<Light>();
            lightComponent.type=LightType.Directional;lightComponent.color=new Color(1,.95f,.88f);
            lightComponent.intensity=1.4f;lightComponent.shadows=LightShadows.Soft;
            // Only primitives flagged contributesToBoardBounds feed the bounds. Without them the
            // camera cannot be framed, so the build throws while the root is still inactive.
            if(!hasBoardBounds)throw new InvalidOperationException("Greybox presentation did not produce board bounds for camera framing.");
            cameraRig=new TacticalCameraRig();
            cameraRig.Build(root.transform,boardBounds,viewport,screenWidth,screenHeight);
            root.SetActive(true);
        }

        /// <summary>
        /// Places the unit at its cell surface, turned to its facing. It registers a body collider
        /// and hidden markers, then picks one visual in priority order: bound prefab (oracle 3D or
        /// plain instance), illustration, primitive body. A duplicate unit id throws from
        /// Dictionary.Add before anything else is registered.
        /// </summary>
        private void BuildUnit(
            BattleViewUnit unit,
            Transform units,
            CombatGrid grid,
            float cellSize,
            float elevationStep,
            Material white,
            Material player,
            Material enemy,
            Material selected,
            Material targetable,
            Material staged,
            IReadOnlyDictionary<string,GameObject> visualBindings
        )
        {
            var unitView = Group($"Unit_{unit.Id}_{unit.Team}",units);
            unitView.localPosition = GreyboxViewLayout.SurfacePosition(grid.GetCell(unit.Coordinate),cellSize,elevationStep);
            unitView.localRotation = Quaternion.Euler(0,GreyboxViewLayout.FacingYaw(unit.Facing),0);
            unitViews.Add(unit.Id,unitView);
            // Example at cell size 1 and non-landscape: the collider is centred at .65 and 1.3
            // tall, so it spans the surface up to 1.3.
            var body=unitView.gameObject.AddComponent<BoxCollider>();
            body.center=Vector3.up*cellSize*(publicLandscape?.73f:.65f);
            body.size=(publicLandscape?new Vector3(.76f,1.46f,.76f):new Vector3(.68f,1.3f,.68f))*cellSize;
            // A unit hit reports its id with a default coordinate; callers tell unit hits from
            // cell hits by the id.
            pickTargets.Add(new PickTarget(body,unit.Id,default));

            // Facing state is a detached full arrow: a chevron's open lower wings can read as stray L corners.
            var directionMarker=Group(useActiveFacingArrow?"Active Facing Arrow":"Active Diamond",unitView);
            // The shaft and two wings sit at 1.65 cell height; the wings are turned plus and minus
            // 45 degrees ahead of the shaft, so the arrow points along the unit's local forward.
            if(useActiveFacingArrow)
            {
                // A thin shaft and two wings keep the turn cue readable; it faces the unit's own forward.
                Primitive("Shaft",PrimitiveType.Cube,directionMarker,new Vector3(0,1.65f,-.06f)*cellSize,
                    new Vector3(.10f,.07f,.40f)*cellSize,white);
                Primitive("Left arrowhead",PrimitiveType.Cube,directionMarker,new Vector3(-.10f,1.65f,.15f)*cellSize,
                    new Vector3(.10f,.07f,.29f)*cellSize,white,rotation:Quaternion.Euler(0,45,0));
                Primitive("Right arrowhead",PrimitiveType.Cube,directionMarker,new Vector3(.10f,1.65f,.15f)*cellSize,
                    new Vector3(.10f,.07f,.29f)*cellSize,white,rotation:Quaternion.Euler(0,-45,0));
            }
            else
                Primitive("Marker",PrimitiveType.Cube,directionMarker,Vector3.up*cellSize*1.55f,Vector3.one*cellSize*.20f,
                    white,rotation:Quaternion.Euler(0,0,45));
            // Landscape raises the marker by .18 cell, in step with the taller landscape collider.
            if(publicLandscape)directionMarker.localPosition+=Vector3.up*cellSize*.18f;
            // Starts hidden; SynchronizeFrame shows it only for the frame's active unit.
            activeMarkers.Add(unit.Id,directionMarker.gameObject);directionMarker.gameObject.SetActive(false);

            // The selection (.83), legal-target (1.02) and staged-target (1.18) borders grow in
            // size and height, so they nest instead of overlapping when several show at once.
            var select=Border("Selected",unitView,Vector3.zero,cellSize*.83f,selected);
            selectionMarkers.Add(unit.Id,select.gameObject);select.gameObject.SetActive(false);
            var target=Border("Legal Target",unitView,Vector3.up*cellSize*.08f,cellSize*1.02f,
                targetable);
            Primitive("Target Diamond",PrimitiveType.Cube,target,Vector3.up*cellSize*1.35f,
                Vector3.one*cellSize*.16f,targetable,rotation:Quaternion.Euler(0,45,45));
            targetMarkers.Add(unit.Id,target.gameObject);target.gameObject.SetActive(false);
            var stagedTarget=Border("Staged Target",unitView,Vector3.up*cellSize*.11f,cellSize*1.18f,
                staged);
            Primitive("Staged Diamond",PrimitiveType.Cube,stagedTarget,Vector3.up*cellSize*1.55f,
                Vector3.one*cellSize*.19f,staged,rotation:Quaternion.Euler(0,45,45));
            stagedTargetMarkers.Add(unit.Id,stagedTarget.gameObject);stagedTarget.gameObject.SetActive(false);

            // Landscape bodies are 12% larger, matching their larger collider.
            bool playerUnit=unit.Team==CombatTeam.Player;float bodyScale=publicLandscape?1.12f:1f;
            var teamMaterial=playerUnit?player:enemy;
            // Team shows in shape as well as colour: a flat cylinder for players and a thicker
            // (.11) cube for others.
            Primitive("Team Base",playerUnit?PrimitiveType.Cylinder:PrimitiveType.Cube,unitView,
                Vector3.up*cellSize*.055f,new Vector3(.64f,playerUnit?.055f:.11f,.64f)*cellSize,teamMaterial);

            // Ready illustrations ride on the same movement root; three-dimensional assets still win first.
            if(visualBindings is not null&&visualBindings.TryGetValue(unit.Id,out var visualPrefab)&&
               visualPrefab!=null)
            {
                // The prefab is checked before any instance is made.
                BattleVisualCatalog.ValidatePrefab(visualPrefab);
                // Oracle 3D treatment requires that illustrated units were disabled with
                // RequireThreeDimensionalUnits and that the profile passes IsCanonicalOracle.
                if(!allowIllustratedUnits&&illustratedProfiles is not null&&illustratedProfiles.TryGetValue(unit.Id,out var profile)&&
                   IsCanonicalOracle(profile))
                {
                    var motionRoot=Group($"Oracle 3D {unit.Id}",unitView);
                    // Prefab bounds, not origins, decide where a foot cavity lands on the board surface.
                    var model=UnityEngine.Object.Instantiate(visualPrefab,motionRoot,false);
                    // Scales the prefab's offset about a pivot .11 up: a prefab at the origin with
                    // bodyScale 1 lands at y .11 - 1.08*.11 = -.0088, times the cell size.
                    // AlignOracleFeet then corrects only y.
                    var center=Vector3.up*.11f;model.transform.localPosition=(center+1.08f*bodyScale*(model.transform.localPosition-center))*cellSize;
                    model.transform.localScale*=1.08f*bodyScale*cellSize;
                    // The foot baseline .11 cell matches the pivot used above.
                    AlignOracleFeet(model.transform,motionRoot,.11f*cellSize);
                    // The motion root, not the model, is the visual root, so the sigils move with
                    // the model; returning skips the facing marker and primitive body.
                    AddOracleSigils(motionRoot,cellSize);visualRoots.Add(unit.Id,motionRoot);
                    return;
                }
                // Plain prefabs scale about the same .11 pivot with bodyScale only and get no foot
                // alignment. Example: origin prefab, bodyScale 1.12, cell 2 gives y (.11 -
                // .1232)*2 = -.0264.
                var fallbackInstance=UnityEngine.Object.Instantiate(visualPrefab,unitView,false);visualRoots.Add(unit.Id,fallbackInstance.transform);
                var fallbackCenter=Vector3.up*.11f;
                fallbackInstance.transform.localPosition=(fallbackCenter+bodyScale*(fallbackInstance.transform.localPosition-fallbackCenter))*cellSize;
                fallbackInstance.transform.localScale*=cellSize*bodyScale;
            }
            else if(illustrations!=null&&illustratedProfiles.TryGetValue(unit.Id,out var illustratedProfile)&&
                    illustrations.TryCreate(unit.Id,unitView,illustratedProfile,out var illustrationRoot))
            {
                visualRoots.Add(unit.Id,illustrationRoot);
                // The compact facing arrow remains readable even when an illustration plane faces the apex.
                Primitive("Facing Marker",PrimitiveType.Cube,unitView,new Vector3(0,.72f,.29f)*cellSize,
                    new Vector3(.16f,.12f,.22f)*cellSize,white);
            }
            else
            {
                // Unity's capsule is two units tall and the cube one, so y scales .54 and 1.08
                // give both bodies a height of 1.08 cell, centred at .65.
                Primitive("Body",playerUnit?PrimitiveType.Capsule:PrimitiveType.Cube,unitView,
                    Vector3.up*cellSize*.65f,// Anchors both composite primitive heights to the 1.3 * cell collider.
                    new Vector3(.44f,playerUnit?.54f:1.08f,.44f)*cellSize,teamMaterial);
                // Found by name, so the child created just above must stay named "Body".
                visualRoots.Add(unit.Id,unitView.Find("Body"));
                Primitive("Facing Marker",PrimitiveType.Cube,unitView,new Vector3(0,.72f,.29f)*cellSize,
                    new Vector3(.16f,.12f,.22f)*cellSize,white);
            }
        }

        /// <summary>
        /// Requires NativeStars of exactly 5 and a DefinitionId that matches, ordinally, the id
        /// listed for the profile's Element. Element matching is case-sensitive, and any other
        /// element returns false.
        /// </summary>
        internal static bool IsCanonicalOracle(BattleUnitProfile profile)
        {
            if(profile.NativeStars!=5)return false;
            return profile.Element switch{
                "Fire"=>StringComparer.Ordinal.Equals(profile.DefinitionId,"character.legendary.oracle.fire"),
                "Water"=>StringComparer.Ordinal.Equals(profile.DefinitionId,"character.legendary.oracle.water"),
                "Wind"=>StringComparer.Ordinal.Equals(profile.DefinitionId,"character.legendary.oracle.wind"),
                "Light"=>StringComparer.Ordinal.Equals(profile.DefinitionId,"character.legendary.oracle.light"),
                "Dark"=>StringComparer.Ordinal.Equals(profile.DefinitionId,"character.legendary.oracle.dark"),
                _=>false,
            };
        }

        /// <summary>
        /// Puts the lowest point of the model at footHeight in motion-root space. It checks the
        /// eight corners of each mesh's local bounds, including meshes on inactive children. It
        /// throws if there are no mesh filters, a mesh is missing or empty, or any value is not
        /// finite. Example: lowest corner -.3 with footHeight .11 moves the model up by .41.
        /// </summary>
        private static void AlignOracleFeet(Transform model,Transform motionRoot,float footHeight)
        {
            var meshes=model.GetComponentsInChildren<MeshFilter>(true);
            if(meshes.Length==0||!IsFinite(footHeight))
                throw new InvalidOperationException($"Oracle 3D prefab '{model.name}' requires nonempty finite mesh bounds to align its feet. Repair the visual prefab before reloading Battle.");
            float lowest=float.PositiveInfinity;
            foreach(var meshFilter in meshes)
            {
                var mesh=meshFilter.sharedMesh;
                if(mesh==null||mesh.vertexCount==0)
                    throw new InvalidOperationException($"Oracle 3D prefab '{model.name}' contains a missing or empty mesh at '{meshFilter.name}'. Repair the visual prefab before reloading Battle.");
                var bounds=mesh.bounds;
                for(int signX=-1;signX<=1;signX+=2)for(int signY=-1;signY<=1;signY+=2)
                for(int signZ=-1;signZ<=1;signZ+=2)
                {
                    // Use the asset's own outer contour, including material plates, without raw foot-vertex spikes.
                    var point=bounds.center+Vector3.Scale(bounds.extents,new Vector3(signX,signY,signZ));
                    // Corners go through each filter's own transform before entering motion-root
                    // space, so nested offsets, rotations and scales are counted.
                    var local=motionRoot.InverseTransformPoint(meshFilter.transform.TransformPoint(point));
                    if(!IsFinite(local.x)||!IsFinite(local.y)||!IsFinite(local.z))
                        throw new InvalidOperationException($"Oracle 3D prefab '{model.name}' has nonfinite mesh bounds or transforms at '{meshFilter.name}'. Repair the visual prefab before reloading Battle.");
                    lowest=Math.Min(lowest,local.y);
                }
            }
            // Only y moves; the x and z placement from BuildUnit is kept.
            var position=model.localPosition;position.y+=footHeight-lowest;
            if(!IsFinite(lowest)||!IsFinite(position.y))
                throw new InvalidOperationException($"Oracle 3D prefab '{model.name}' cannot be aligned to a finite foot baseline. Repair the visual prefab before reloading Battle.");
            model.localPosition=position;
        }

        private static bool IsFinite(float value)=>!float.IsNaN(value)&&!float.IsInfinity(value);

        /// <summary>
        /// Adds five tilted cubes in gold and purple. Each call makes two new materials; they join
        /// the materials list so Dispose destroys them.
        /// </summary>
        private void AddOracleSigils(Transform motionRoot,float cellSize)
        {
            var gold=Material("Oracle Sigil Gold",new Color(.93f,.72f,.28f));
            var purple=Material("Oracle Sigil Purple",new Color(.55f,.27f,.78f));
            var tilt=Quaternion.Euler(0,0,45);
            Primitive("CrownSigil01",PrimitiveType.Cube,motionRoot,new Vector3(-.26f,.94f,.01f)*cellSize,new Vector3(.075f,.1f,.065f)*cellSize,gold,rotation:tilt);
            Primitive("CrownSigil02",PrimitiveType.Cube,motionRoot,new Vector3(.26f,.94f,.01f)*cellSize,new Vector3(.075f,.1f,.065f)*cellSize,gold,rotation:tilt);
            Primitive("CrownSigil03",PrimitiveType.Cube,motionRoot,new Vector3(-.12f,1.27f,0)*cellSize,new Vector3(.065f,.09f,.06f)*cellSize,purple,rotation:tilt);
            Primitive("CrownSigil04",PrimitiveType.Cube,motionRoot,new Vector3(.12f,1.27f,0)*cellSize,new Vector3(.065f,.09f,.06f)*cellSize,purple,rotation:tilt);
            Primitive("CrownSigil05",PrimitiveType.Cube,motionRoot,new Vector3(0,1.33f,0)*cellSize,new Vector3(.075f,.1f,.065f)*cellSize,gold,rotation:tilt);
        }

        /// <summary>
        /// Ordinal linear search; a null list contains nothing, so ShowTargets with a null list
        /// hides every target marker.
        /// </summary>
        private static bool Contains(IReadOnlyList<string> values,string value)
        {
            if (values == null)
                return false;

            for (int i = 0; i < values.Count; i++)
                if (string.Equals(values[i], value, StringComparison.Ordinal))
                    return true;

            return false;
        }
        /// <summary>
        /// The surface point is in units-root space and is turned into world space for the rig;
        /// null clears the turn focus.
        /// </summary>
        internal void SetTurnCameraCell(Vector3?localSurface)
        {
            if(cameraRig!=null)
            {
                var world=localSurface.HasValue?(Vector3?)unitsRoot.TransformPoint(localSurface.Value):null;
                // Unit transforms retain their later animation ownership; only camera framing borrows the target.
                cameraRig.SetTurnFocus(world);
            }
        }
        internal void TickTurnCamera(float unscaledDelta){cameraRig?.TickTurnFocus(unscaledDelta);}
        /// <summary>
        /// Widens the framing bounds to every active renderer under the root (arena, units, visible
        /// markers), skipping bounds whose size is not finite. It then refits the camera and hands
        /// the rig the surface sampler.
        /// </summary>
        internal void EnableTurnCameraExploration()
        {
            if(!IsReady)throw new InvalidOperationException("Build the world before camera exploration.");
            explorationBounds=boardBounds;
            foreach(var visualRenderer in root.GetComponentsInChildren<Renderer>())
            {
                var bounds=visualRenderer.bounds;
                if(!float.IsNaN(bounds.size.sqrMagnitude)&&!float.IsInfinity(bounds.size.sqrMagnitude))explorationBounds.Encapsulate(bounds);
            }
            explorationEnabled=true;
            // Refits with the camera's current pixel rect and screen size, not the viewport given
            // to Build.
            cameraRig.UpdateFit(explorationBounds,cameraRig.Camera.pixelRect,Screen.width,Screen.height);
            cameraRig.EnableExploration(SampleExplorationSurface);
        }
        /// <summary>
        /// Finds the cell whose centre (coordinate times cell size, in units-root space) is nearest
        /// horizontally and returns that cell's surface height in world space. Example at cell 1:
        /// point (1.4, 0.2) is .2 from cell (1,0) and .4 from (2,0). Ties keep the earlier cell. An
        /// empty grid yields the board centre height.
        /// </summary>
        private float SampleExplorationSurface(Vector3 world)
        {
            var local=unitsRoot.InverseTransformPoint(world);GridCell nearest=null;float distance=float.PositiveInfinity;
            foreach(var cell in explorationGrid.Cells)
            {
                float dx=local.x-cell.Coordinate.X*explorationCellSize,dz=local.z-cell.Coordinate.Z*explorationCellSize;
                float candidate=dx*dx+dz*dz;if(candidate<distance){distance=candidate;nearest=cell;}
            }
            return nearest==null?boardBounds.center.y:unitsRoot.TransformPoint(
                GreyboxViewLayout.SurfacePosition(nearest,explorationCellSize,explorationElevationStep)).y;
        }
        /// <summary>
        /// Yaw-only orbit for turn framing; the two-argument overload drives free exploration.
        /// </summary>
        internal void OrbitTurnCamera(float yawDelta)
        {
            cameraRig?.OrbitYaw(yawDelta);
        }
        internal void OrbitTurnCamera(float yawDelta,float pitchDelta){cameraRig?.ExploreOrbit(yawDelta,pitchDelta);}
        internal void PanTurnCamera(Vector2 pixels){cameraRig?.ExplorePan(pixels);}
        internal void ZoomTurnCamera(float steps){cameraRig?.ExploreZoom(steps);}
        internal void ResetTurnCameraYaw(){cameraRig?.ResetOrbitYaw();}
        /// <summary>
        /// Needs a built camera rig. Returns the board direction's normalized screen-space axis; a
        /// direction along the camera's forward projects to zero, and Unity normalizes that to the
        /// zero vector.
        /// </summary>
        internal Vector2 ProjectTurnCameraAxis(Vector3 mapDirection)
        {
            var transform=cameraRig.Camera.transform;var direction=unitsRoot.TransformDirection(mapDirection);
            return new Vector2(Vector3.Dot(transform.right,direction),Vector3.Dot(transform.up,direction)).normalized;
        }
        /// <summary>
        /// Once exploration is on, refits keep the wider exploration bounds.
        /// </summary>
        internal void UpdateCameraViewport(Rect viewport,int screenWidth,int screenHeight)
        {cameraRig?.UpdateFit(explorationEnabled?explorationBounds:boardBounds,viewport,screenWidth,screenHeight);}

        /// <summary>
        /// Raycasts each recorded collider directly instead of querying the physics scene. Each hit
        /// shrinks the maximum distance, so only closer later targets replace the result and the
        /// nearest cell or unit wins. Destroyed colliders are skipped.
        /// </summary>
        internal bool TryPick(Vector2 screenPosition,out string unitId,out GridCoordinate coordinate)
        {
            unitId=null;coordinate=default;
            if(cameraRig==null||!cameraRig.TryCreatePickingRay(screenPosition,out var ray))return false;
            // Pushes transform changes made this frame into the colliders before testing.
            Physics.SyncTransforms();
            var maximumDistance=cameraRig.Camera.farClipPlane;var found=false;
            foreach(var target in pickTargets)
            {
                if(target.Collider==null||!target.Collider.Raycast(ray,out var hit,maximumDistance))continue;
                maximumDistance=hit.distance;unitId=target.UnitId;coordinate=target.Coordinate;found=true;
            }
            return found;
        }
        internal Camera PresentationCamera => cameraRig?.Camera;
        /// <summary>
        /// Throws for an unknown id, unlike VisualRoot, which returns null.
        /// </summary>
        internal Transform UnitView(string unitId) => unitViews[unitId];
        internal Transform VisualRoot(string unitId) => visualRoots.TryGetValue(unitId,out var root)?root:null;
        /// <summary>
        /// Identity until a camera exists.
        /// </summary>
        internal Quaternion CameraRotation=>cameraRig!=null&&cameraRig.Camera!=null?cameraRig.Camera.transform.rotation:Quaternion.identity;

        internal void Synchronize(CombatState state,float cellSize,float elevationStep,string selectedId)
        {
            if(!IsReady)return;
            SynchronizeFrame(BattleViewFrame.Capture(state),cellSize,elevationStep,selectedId);
        }
        /// <summary>
        /// For each unit in the frame: builds its view if it is new, then resets scale, position
        /// and facing from the frame, shows the active and selection markers, and updates the root
        /// marker. Dead units are hidden, not destroyed, and units absent from the frame are left
        /// untouched.
        /// </summary>
        internal void SynchronizeFrame(BattleViewFrame frame,float cellSize,float elevationStep,string selectedId)
        {
            if(!IsReady)return;
            foreach(var unit in frame.Units)
            {
                if(!unitViews.ContainsKey(unit.Id))
                    BuildUnit(unit,unitsRoot,frame.Grid,cellSize,elevationStep,joinWhite,joinPlayer,joinEnemy,
                        joinSelected,joinTargetable,joinStaged,null);
                var view=unitViews[unit.Id];
                if(view==null)
                {
                    SynchronizeRootMarker(unit,null,null,cellSize);
                    continue;
                }
                // Resetting scale to one discards any scaling applied to the unit root since the
                // last sync.
                view.gameObject.SetActive(unit.IsAlive);view.localScale=Vector3.one;
                view.localPosition=GreyboxViewLayout.SurfacePosition(frame.Grid.GetCell(unit.Coordinate),
                    cellSize,elevationStep);
                view.localRotation=Quaternion.Euler(0,GreyboxViewLayout.FacingYaw(unit.Facing),0);
                activeMarkers[unit.Id].SetActive(unit.Id==frame.ActiveUnitId);
                selectionMarkers[unit.Id].SetActive(unit.Id==selectedId);
                SynchronizeRootMarker(unit,view,unit.RootRemainingOwnActivations,cellSize);
            }
        }
        /// <summary>
        /// Three cases. A dead or missing unit has its marker destroyed and forgotten. A null count
        /// hides the marker but keeps it. Any count creates the marker on first need and shows it.
        /// Only null versus non-null matters; the count itself is never displayed.
        /// </summary>
        private void SynchronizeRootMarker(BattleViewUnit unit,Transform anchor,int? remainingOwnActivations,
            float cellSize)
        {
            rootMarkers.TryGetValue(unit.Id,out var existing);
            if(!unit.IsAlive||anchor==null)
            {
                if(existing!=null)
                {
                    existing.SetActive(false);
                    DestroyOwnedObject(existing);
                }
                rootMarkers.Remove(unit.Id);return;
            }
            if(remainingOwnActivations==null)
            {
                if(existing!=null)existing.SetActive(false);
                return;
            }
            if(existing==null)
            {
                if(!IsReady)return;
                // Created once on first use and tracked for Dispose, then shared by every root
                // marker.
                if(rootMaterial==null)rootMaterial=Material("Root Containment",new Color(.76f,.48f,.2f));
                var marker=Border("Root Anchor "+unit.Id,anchor,Vector3.up*cellSize*.02f,cellSize*.76f,rootMaterial);
                // Four clamps stand at the corners, plus and minus .3 cell from the unit.
                for(int sideX=-1;sideX<=1;sideX+=2)for(int sideY=-1;sideY<=1;sideY+=2)
                    Primitive("Root Clamp",PrimitiveType.Cube,marker,
                        new Vector3(sideX*.3f,.14f,sideY*.3f)*cellSize,new Vector3(.055f,.24f,.055f)*cellSize,
                        rootMaterial);
                existing=marker.gameObject;rootMarkers[unit.Id]=existing;
            }
            existing.SetActive(true);
        }
        /// <summary>
        /// Changes rotation only; the next SynchronizeFrame restores the frame's facing.
        /// </summary>
        internal void PreviewFacing(string unitId,Facing facing)
        {
            if(IsReady&&unitId!=null&&unitViews.TryGetValue(unitId,out var view)&&view!=null)
                view.localRotation=Quaternion.Euler(0,GreyboxViewLayout.FacingYaw(facing),0);
        }
        /// <summary>
        /// Selection markers are toggled even before a build; the range step still checks
        /// readiness.
        /// </summary>
        internal void ShowObserverMovement(string selectedId,MovementRange range)
        {
            foreach(var selection in selectionMarkers)
                selection.Value.SetActive(selection.Key==selectedId);
            ShowReachable(range);
        }
        /// <summary>
        /// Restores the green colour on the shared border material, since ShowObserverAbility tints
        /// it amber; a null range hides every highlight.
        /// </summary>
        internal void ShowReachable(MovementRange range)
        {
            if(!IsReady)return;
            if(previewRangeMaterial!=null)previewRangeMaterial.color=new Color(.2f,1,.7f);
            foreach(var highlight in highlights)
                highlight.Value.SetActive(range!=null&&range.IsReachable(highlight.Key));
        }
        /// <summary>
        /// Each highlight is checked against the cell list linearly, so the cost is cells times
        /// highlights; null cells hide all and null targets hide all target markers.
        /// </summary>
        internal void ShowObserverAbility(IReadOnlyList<GridCoordinate>cells,IReadOnlyList<string>targets,string selected)
        {
            if(!IsReady)return;
            if(previewRangeMaterial!=null)previewRangeMaterial.color=new Color(1,.78f,.22f);
            foreach(var highlight in highlights)
                highlight.Value.SetActive(cells!=null&&ContainsCell(cells,highlight.Key));
            ShowTargets(targets??Array.Empty<string>(),selected);
        }
        private static bool ContainsCell(IReadOnlyList<GridCoordinate>cells,GridCoordinate coordinate)
        {
            foreach(var cell in cells)if(cell==coordinate)return true;return false;
        }
        /// <summary>
        /// Null hides every staged destination marker.
        /// </summary>
        internal void ShowStagedDestination(GridCoordinate? destination)
        {
            if(!IsReady)return;
            foreach(var marker in stagedDestinations)
                marker.Value.SetActive(destination.HasValue&&marker.Key==destination.Value);
        }
        /// <summary>
        /// Targets use ordinal matching in both loops; a null staged id hides every staged marker.
        /// </summary>
        internal void ShowTargets(IReadOnlyList<string> targetIds,string stagedTargetId)
        {
            if(!IsReady)return;
            foreach(var marker in targetMarkers)
                marker.Value.SetActive(Contains(targetIds,marker.Key));
            foreach(var marker in stagedTargetMarkers)
                marker.Value.SetActive(stagedTargetId!=null&&StringComparer.Ordinal.Equals(stagedTargetId,marker.Key));
        }

        /// <summary>
        /// Four thin bars form a square outline. At size 1 each bar sits .42 from centre and is .87
        /// long and .035 thick, so the outline reaches .4375.
        /// </summary>
        private Transform Border(string name,Transform parent,Vector3 surface,float size,Material material)
        {
            var group=Group(name,parent);
            group.localPosition=surface;
            for(int side=-1;side<=1;side+=2)
            {
                Primitive("Edge",PrimitiveType.Cube,group,new Vector3(side*.42f,.045f,0)*size,
                    new Vector3(.035f,.035f,.87f)*size,material);
                Primitive("Edge",PrimitiveType.Cube,group,new Vector3(0,.045f,side*.42f)*size,
                    new Vector3(.87f,.035f,.035f)*size,material);
            }
            return group;
        }

        /// <summary>
        /// Each material glows at 15% of its base colour and is tracked in materials so Dispose can
        /// destroy it.
        /// </summary>
        private Material Material(string name,Color color)
        {
            var material=new Material(shader){name=$"Greybox {name}"};materials.Add(material);
            material.SetColor("_BaseColor",color);material.SetFloat("_Smoothness",.15f);
            material.EnableKeyword("_EMISSION");
            material.SetColor("_EmissionColor",
                color*.15f);
            return material;
        }

        /// <summary>
        /// Parented with local coordinates kept, so callers set positions in the parent's space.
        /// </summary>
        private static Transform Group(string name,Transform parent)
        {
            var result=new GameObject(name);result.transform.SetParent(parent,false);return result.transform;
        }

        /// <summary>
        /// Every primitive comes with a collider. Here it is disabled at once, because Destroy is
        /// deferred in play mode, and then removed, so only the explicit BoxColliders for cells and
        /// unit bodies take part in picking.
        /// </summary>
        private void Primitive(string name,PrimitiveType type,Transform parent,Vector3 position,Vector3 scale,
            Material material,Quaternion? rotation=null,bool contributesToBoardBounds=false)
        {
            var item=GameObject.CreatePrimitive(type);item.name=name;item.transform.SetParent(parent,false);
            item.transform.localPosition=position;item.transform.localRotation=rotation??Quaternion.identity;
            item.transform.localScale=scale;
            var collider=item.GetComponent<Collider>();
            if(collider!=null)
            {
                // Generated cells and overlays are unused as physics. Remove primitive scaffolding completely.
                collider.enabled=false;DestroyOwnedObject(collider);
            }
            var itemRenderer=item.GetComponent<Renderer>();itemRenderer.sharedMaterial=material;
            itemRenderer.shadowCastingMode=ShadowCastingMode.On;
            if(!contributesToBoardBounds)return;
            // Only actual board cell volumes broaden framing. Shared overlays may be authored larger than a tile.
            var localBounds=item.GetComponent<MeshFilter>().sharedMesh.bounds;
            for(int signX=-1;signX<=1;signX+=2)for(int signY=-1;signY<=1;signY+=2)
            for(int signZ=-1;signZ<=1;signZ+=2)
            {
                var corner=item.transform.TransformPoint(localBounds.center+Vector3.Scale(localBounds.extents,
                    new Vector3(signX,signY,signZ)));
                if(!hasBoardBounds){boardBounds=new Bounds(corner,Vector3.zero);hasBoardBounds=true;}
                else boardBounds.Encapsulate(corner);
            }
        }

        /// <summary>
        /// Helpers are disposed before the root is destroyed, and the root is deactivated first
        /// because play-mode destruction is deferred. Only allowIllustratedUnits is restored to its
        /// default; landscape and facing-arrow choices persist.
        /// </summary>
        public void Dispose()
        {
            illustrations?.Dispose();illustrations=null;illustratedProfiles=null;illustratedTemplate=null;
            allowIllustratedUnits=true;cameraRig?.Dispose();cameraRig=null;
            arenaEnvironment?.Dispose();arenaEnvironment=null;arenaProfile=null;
            if(root!=null){root.SetActive(false);DestroyOwnedObject(root);root=null;}
            foreach(var material in materials)DestroyOwnedObject(material);materials.Clear();
            rootMaterial=null;rootMarkers.Clear();unitsRoot=null;joinWhite=joinPlayer=joinEnemy=joinSelected=joinTargetable=joinStaged=null;
            unitViews.Clear();visualRoots.Clear();activeMarkers.Clear();selectionMarkers.Clear();
            targetMarkers.Clear();stagedTargetMarkers.Clear();highlights.Clear();stagedDestinations.Clear();
            pickTargets.Clear();
            hasBoardBounds=false;explorationEnabled=false;
        }

        /// <summary>
        /// Destroy is deferred and only valid in play mode, so edit-mode teardown uses
        /// DestroyImmediate; null or already-destroyed objects are ignored.
        /// </summary>
        private static void DestroyOwnedObject(UnityEngine.Object ownedObject)
        {
            if (ownedObject == null)
                return;

            if (Application.isPlaying)
                UnityEngine.Object.Destroy(ownedObject);
            else
                UnityEngine.Object.DestroyImmediate(ownedObject);
        }

        /// <summary>
        /// Non-null exactly between a build and Dispose; the configuration methods test it to
        /// refuse changes after building.
        /// </summary>
        private GameObject root;
        /// <summary>
        /// Its local space is the coordinate space for turn focus points, surface sampling and map
        /// directions.
        /// </summary>
        private Transform unitsRoot;
        private Material joinWhite,joinPlayer,joinEnemy,joinSelected,joinTargetable,joinStaged;
        /// <summary>
        /// World-space box over board cells and the plinth only, used for the default camera fit.
        /// </summary>
        private Bounds boardBounds;
        private bool hasBoardBounds;
        private bool explorationEnabled;
        private CombatGrid explorationGrid;
        private float explorationCellSize;
        private float explorationElevationStep;
        /// <summary>
        /// Board bounds widened by active renderers when exploration was enabled; used for refits
        /// afterwards.
        /// </summary>
        private Bounds explorationBounds;
        private Shader shader;
        private Material rootMaterial;
        private TacticalCameraRig cameraRig;
        private BattleArenaEnvironment arenaEnvironment;
        private BattleArenaThemeProfile arenaProfile;
        private bool publicLandscape;
        private IReadOnlyDictionary<string,BattleUnitProfile> illustratedProfiles;
        private Material illustratedTemplate;
        private BattleOracleIllustrations illustrations;
        private bool useActiveFacingArrow;
        private Material previewRangeMaterial;
        /// <summary>
        /// Every material created by Material(), including root and sigil materials, destroyed in
        /// Dispose.
        /// </summary>
        private readonly List<Material> materials=new();
        private readonly Dictionary<string,Transform> unitViews=new(StringComparer.Ordinal);
        /// <summary>
        /// Filled on first need by SynchronizeRootMarker, unlike the other marker maps, which
        /// BuildUnit fills.
        /// </summary>
        private readonly Dictionary<string,GameObject> rootMarkers=new(StringComparer.Ordinal);
        private readonly Dictionary<string,GameObject> activeMarkers=new(StringComparer.Ordinal);
        private readonly Dictionary<string,GameObject> selectionMarkers=new(StringComparer.Ordinal);
        private readonly Dictionary<string,GameObject> targetMarkers=new(StringComparer.Ordinal);
        private readonly Dictionary<string,GameObject> stagedTargetMarkers=new(StringComparer.Ordinal);
        private readonly Dictionary<GridCoordinate,GameObject> highlights=new();
        private readonly Dictionary<GridCoordinate,GameObject> stagedDestinations=new();
        /// <summary>
        /// Cells come first, then units in build order; TryPick's distance shrinking keeps the
        /// result independent of this order except for ties.
        /// </summary>
        private readonly List<PickTarget> pickTargets=new();
        private bool allowIllustratedUnits=true;
        /// <summary>
        /// A null UnitId marks a cell target; a unit target carries a default coordinate.
        /// </summary>
        private readonly struct PickTarget
        {
            internal readonly Collider Collider;internal readonly string UnitId;
            internal readonly GridCoordinate Coordinate;
            internal PickTarget(Collider collider,string unitId,GridCoordinate coordinate)
            {
                Collider=collider;UnitId=unitId;Coordinate=coordinate;
            }
        }
        /// <summary>
        /// Maps each unit to the transform that carries its visual: motion root, prefab instance,
        /// illustration root or primitive body.
        /// </summary>
        private readonly Dictionary<string,Transform>visualRoots=new(StringComparer.Ordinal);
    }
}
