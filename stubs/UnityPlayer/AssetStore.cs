// The player's asset side (what Unity's asset database and Resources folders give a built game), for this
// project only; not Unity's code.
// - Assets/<path>.json is one ScriptableObject: "m_Script" names its class, the other keys are the class's own
//   serialized fields, set with JsonUtility.FromJsonOverwrite; "m_Base" names an asset whose values it starts from.
// - An object reference is written as a string: an asset path ("Content/Kits/unit.legendary.guardian"), an asset the code
//   already holds ("Code/..."), or, for art, any name: a blank placeholder (a Material's string is its shader name,
//   with "|KEYWORD" for each enabled keyword). The same string always gives the same object.
// - "Scene/<path>" names an object of the scene being built, by its path from the root ("Scene/Home"); for a
//   component field, that object's component of the field's type (a scene reference in Unity's scene file).
// - Resources.Load(name) reads Assets/Resources/<name>.json; art names give placeholders.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxlaLix.Tactics.Characters.Authoring;
using IxlaLix.Tactics.Characters.CombatKits;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Combat.Authoring;
using IxlaLix.Tactics.Progression;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityPlayer
{
    internal sealed class AssetStore
    {
        private readonly string m_Root;
        private readonly Dictionary<string, Object> m_Loaded = new Dictionary<string, Object>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Type> s_Types = new Dictionary<string, Type>(StringComparer.Ordinal);

        public AssetStore(string assetsRoot) { m_Root = assetsRoot; }

        public string Root => m_Root;

        /// <summary>The root of the scene whose fields are being set (Scenes.Build), for "Scene/..." references.</summary>
        public GameObject SceneRoot { get; set; }

        /// <summary>Resources.Load: a JSON asset under Assets/Resources, else an art placeholder, else nothing.</summary>
        public Object LoadResource(string path, Type type)
        {
            string reference = "Resources/" + path;
            if (File.Exists(FileOf(reference))) return Resolve(reference, type);
            return IsArt(type) ? Resolve(path, type) : null;
        }

        /// <summary>EngineHost.AssetReferenceResolver: the object a reference string in a JSON file names.</summary>
        public Object Resolve(string reference, Type fieldType)
        {
            if (string.IsNullOrEmpty(reference)) return null;
            if (reference.StartsWith("Scene/", StringComparison.Ordinal)) return InScene(reference.Substring(6), fieldType);
            string key = fieldType.Name + ":" + reference;
            if (IsArt(fieldType) && m_Loaded.TryGetValue(key, out Object art)) return art;
            if (m_Loaded.TryGetValue(reference, out Object loaded)) return loaded;
            if (IsArt(fieldType) && !File.Exists(FileOf(reference)))
                return m_Loaded[key] = Placeholder(reference, fieldType);
            Object created = reference.StartsWith("Code/", StringComparison.Ordinal) ? CodeContent.Create(reference) : LoadJson(reference);
            if (created != null) created.name = Path.GetFileName(reference);
            m_Loaded[reference] = created;
            return created;
        }

        private Object InScene(string path, Type fieldType)
        {
            string[] names = path.Split('/');
            Transform found = SceneRoot != null && SceneRoot.name == names[0] ? SceneRoot.transform : null;
            for (int i = 1; i < names.Length && found != null; i++) found = found.Find(names[i]);
            if (found == null) { Debug.LogError("No scene object: " + path); return null; }
            return typeof(Component).IsAssignableFrom(fieldType) ? found.GetComponents<Component>().FirstOrDefault(fieldType.IsInstanceOfType) : found.gameObject;
        }

        /// <summary>Sets a component's or asset's serialized fields from a JSON object, as Unity deserializes them.</summary>
        public static void Overwrite(Object target, string json) => JsonUtility.FromJsonOverwrite(json, target);

        private string FileOf(string reference) => Path.Combine(m_Root, reference + ".json");

        private Object LoadJson(string reference)
        {
            string file = FileOf(reference);
            if (!File.Exists(file)) { Debug.LogError("Missing asset: Assets/" + reference + ".json"); return null; }
            string json = File.ReadAllText(file);
            JObject data = JObject.Parse(json);
            ScriptableObject asset;
            if (data["m_Base"] is JToken baseReference)
            {
                Object source = Resolve((string)baseReference, typeof(ScriptableObject));
                asset = source != null ? Object.Instantiate((ScriptableObject)source, null, false) : null;
            }
            else
            {
                Type type = FindType((string)data["m_Script"]);
                asset = type != null ? ScriptableObject.CreateInstance(type) : null;
            }
            if (asset == null) { Debug.LogError("Asset Assets/" + reference + ".json names no ScriptableObject class."); return null; }
            m_Loaded[reference] = asset;
            Overwrite(asset, json);
            return asset;
        }

        public static Type FindType(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (s_Types.TryGetValue(name, out Type known)) return known;
            Type found = null;
            foreach (var assembly in new[] { typeof(CharacterDefinitionAsset).Assembly, typeof(Object).Assembly })
                foreach (Type type in assembly.GetTypes())
                    if (type.Name == name || type.FullName == name) found ??= type;
            return s_Types[name] = found;
        }

        private static bool IsArt(Type type) =>
            typeof(Sprite).IsAssignableFrom(type) || typeof(Texture).IsAssignableFrom(type) || typeof(Material).IsAssignableFrom(type)
            || typeof(AudioClip).IsAssignableFrom(type) || typeof(TMP_FontAsset).IsAssignableFrom(type) || typeof(Mesh).IsAssignableFrom(type)
            || typeof(Shader).IsAssignableFrom(type) || typeof(GameObject).IsAssignableFrom(type) || typeof(Component).IsAssignableFrom(type);

        /// <summary>Blank art: a 4x4 sprite or texture, a material on the named shader, a silent clip, the blank
        /// default font, a unit-cube mesh, or a prefab (outside every scene) holding that cube with a URP Lit
        /// material; a component reference names the prefab that holds it.</summary>
        private Object Placeholder(string name, Type type)
        {
            Object art;
            if (typeof(Sprite).IsAssignableFrom(type))
                art = Sprite.Create(new Texture2D(4, 4) { name = name }, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
            else if (typeof(Texture).IsAssignableFrom(type)) art = new Texture2D(4, 4);
            else if (typeof(Material).IsAssignableFrom(type))
            {
                string[] parts = name.Split('|');
                var material = new Material(Shader.Find(parts[0]));
                foreach (string keyword in parts.Skip(1)) material.EnableKeyword(keyword);
                art = material;
            }
            else if (typeof(AudioClip).IsAssignableFrom(type)) art = AudioClip.Create(name, 44100, 1, 44100, false);
            else if (typeof(TMP_FontAsset).IsAssignableFrom(type)) return TMP_Settings.defaultFontAsset;
            else if (typeof(Shader).IsAssignableFrom(type)) return Shader.Find(name);
            else if (typeof(Mesh).IsAssignableFrom(type)) art = Cube();
            else if (typeof(GameObject).IsAssignableFrom(type))
            {
                GameObject prefab = EngineHost.CreatePrefab(name);
                prefab.AddComponent<MeshFilter>().sharedMesh = (Mesh)Resolve(name, typeof(Mesh));
                prefab.AddComponent<MeshRenderer>().sharedMaterial = (Material)Resolve("Universal Render Pipeline/Lit", typeof(Material));
                return prefab;
            }
            else
            {
                var prefab = (GameObject)Resolve(name, typeof(GameObject));
                return prefab.GetComponents<Component>().FirstOrDefault(type.IsInstanceOfType);
            }
            art.name = name;
            return art;
        }

        private static Mesh Cube()
        {
            var mesh = new Mesh();
            var corners = new List<Vector3>();
            for (int i = 0; i < 8; i++) corners.Add(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f));
            mesh.SetVertices(corners);
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            mesh.RecalculateBounds();
            return mesh;
        }
    }

    /// <summary>
    /// Assets the code already holds (003's character kits): "Code/Characters/&lt;definition id&gt;",
    /// "Code/Kits/&lt;unit id&gt;", "Code/Abilities/&lt;ability id&gt;" and "Code/Maps/crossroads" (the 12x12 QA
    /// arena) are authored from AlphaKitProfileLibrary and AlphaCharacterKitCatalog into the assets' own
    /// serialized fields (what the editor's Create-or-Repair menus did). A character's family follows its kit's
    /// abilities (Heal: Healer, MagicBolt: Mage, AlphaPhysicalShot: Archer, else Warrior), which agrees with every
    /// family the code checks.
    /// </summary>
    internal static class CodeContent
    {
        private static readonly AlphaKitProfileLibrary s_Library = new AlphaKitProfileLibrary(AlphaKitProfileLibrary.ContentSha256);

        public static Object Create(string reference)
        {
            string[] parts = reference.Split('/', 3);
            string id = parts.Length == 3 ? parts[2] : string.Empty;
            var json = new JObject();
            ScriptableObject asset;
            switch (parts.Length == 3 ? parts[1] : string.Empty)
            {
                case "Characters":
                {
                    AlphaKitBaseDefinition definition = s_Library.Definitions.Single(d => d.Id == id);
                    AlphaCharacterKitDefinition kit = AlphaCharacterKitCatalog.All.SingleOrDefault(k => k.DefinitionId == id);
                    asset = ScriptableObject.CreateInstance<CharacterDefinitionAsset>();
                    json["characterDefinitionId"] = id;
                    json["displayName"] = kit?.DisplayName ?? string.Empty;
                    json["family"] = (int)Family(definition.LegacyAbilityIds);
                    if (kit != null) json["element"] = (int)Enum.Parse<CharacterElement>(kit.Element.ToString());
                    Stats(json, "levelOne", definition.Growth.LevelOne);
                    Stats(json, "levelFifty", definition.Growth.LevelFifty);
                    json["combatKit"] = "Code/Kits/" + definition.LegacyKitId;
                    break;
                }
                case "Kits":
                {
                    AlphaKitBaseDefinition first = s_Library.Definitions.First(d => d.LegacyKitId == id);
                    asset = ScriptableObject.CreateInstance<UnitDefinition>();
                    json["id"] = id;
                    string shortName = id.Substring(id.LastIndexOf('.') + 1);
                    json["displayName"] = char.ToUpperInvariant(shortName[0]) + shortName.Substring(1);
                    CombatStats s = first.Growth.LevelOne;
                    json["maxHP"] = s.MaxHP; json["maxMP"] = s.MaxMP; json["physicalAttack"] = s.PhysicalAttack;
                    json["magicAttack"] = s.MagicAttack; json["physicalDefense"] = s.PhysicalDefense;
                    json["magicDefense"] = s.MagicDefense; json["agi"] = s.AGI; json["movement"] = s.Movement;
                    json["abilities"] = new JArray(first.LegacyAbilityIds.Select(a => "Code/Abilities/" + a));
                    break;
                }
                case "Abilities":
                {
                    AbilitySpec spec = s_Library.Abilities.Abilities.Single(a => a.Id == id);
                    asset = ScriptableObject.CreateInstance<AbilityDefinition>();
                    json["id"] = spec.Id; json["mpCost"] = spec.MPCost;
                    json["minimumRange"] = spec.MinimumRange; json["maximumRange"] = spec.MaximumRange;
                    json["targetRelation"] = (int)spec.TargetRelation;
                    json["restrictTargetHeight"] = spec.MaximumAbsoluteTargetHeightDifference.HasValue;
                    json["maximumAbsoluteTargetHeightDifference"] = spec.MaximumAbsoluteTargetHeightDifference ?? 0;
                    json["effectKind"] = (int)spec.Effect.Kind; json["effectPower"] = spec.Effect.Power;
                    json["enemyPriority"] = spec.EnemyPriority;
                    json["requiresCasting"] = spec.RequiresCasting;
                    json["rootDurationActivations"] = spec.Root?.DurationActivations ?? 0;
                    json["silenceDurationActivations"] = spec.Silence?.DurationActivations ?? 0;
                    json["sleepDurationActivations"] = spec.Sleep?.DurationActivations ?? 0;
                    json["healingSuppressionDurationActivations"] = spec.HealingSuppression?.DurationActivations ?? 0;
                    json["removesHealingSuppression"] = spec.RemovesHealingSuppression;
                    json["initiativeModifierPercent"] = spec.InitiativeModifier?.ModifierPercent ?? 0;
                    json["periodicStatusEnabled"] = spec.PeriodicStatus != null;
                    json["periodicStatusKind"] = spec.PeriodicStatus != null ? (int)spec.PeriodicStatus.Kind : 0;
                    break;
                }
                case "Maps" when id == "crossroads":
                {
                    asset = ScriptableObject.CreateInstance<MapDefinition>();
                    json["width"] = s_Library.Grid.Width;
                    json["depth"] = s_Library.Grid.Depth;
                    json["cells"] = new JArray(s_Library.Grid.Cells.Select(c => new JObject
                    {
                        ["x"] = c.Coordinate.X, ["z"] = c.Coordinate.Z, ["elevation"] = c.Elevation,
                        ["walkable"] = c.Walkable, ["movementCost"] = c.MovementCost,
                    }));
                    break;
                }
                default:
                    Debug.LogError("No code-held asset: " + reference);
                    return null;
            }
            AssetStore.Overwrite(asset, json.ToString());
            return asset;
        }

        private static CharacterFamily Family(IReadOnlyList<string> abilities) =>
            abilities.Contains("Heal") ? CharacterFamily.Healer
            : abilities.Contains("MagicBolt") ? CharacterFamily.Mage
            : abilities.Contains("AlphaPhysicalShot") ? CharacterFamily.Archer
            : CharacterFamily.Warrior;

        private static void Stats(JObject json, string prefix, CombatStats s)
        {
            json[prefix + "MaxHP"] = s.MaxHP; json[prefix + "MaxMP"] = s.MaxMP;
            json[prefix + "PhysicalAttack"] = s.PhysicalAttack; json[prefix + "MagicAttack"] = s.MagicAttack;
            json[prefix + "PhysicalDefense"] = s.PhysicalDefense; json[prefix + "MagicDefense"] = s.MagicDefense;
            json[prefix + "AGI"] = s.AGI; json[prefix + "Movement"] = s.Movement;
        }
    }
}
