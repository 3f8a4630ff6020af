/*
 * Maps unit instance IDs to display prefabs, using an asset-authored list of visual-key and prefab
 * entries. Each binding call first rebuilds and validates an index of every entry, then looks up
 * each unit's visual key in it. CreateBindings skips units whose key is null or unbound, while
 * CreateRequiredBindings throws on any missing, blank, whitespace-bearing or duplicate identity.
 * ValidatePrefab limits each prefab to static mesh geometry with URP materials and at least one
 * visible renderer. Both calls compare keys ordinally and return read-only dictionaries that the
 * caller cannot change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using IxlaLix.Tactics.Combat.Authoring;
using UnityEngine;

namespace IxlaLix.Tactics.Combat.Presentation
{
    [CreateAssetMenu(menuName = "IxlaLix/Presentation/Battle Visual Catalog")]
    public sealed class BattleVisualCatalog : ScriptableObject
    {
        /// <summary>
        /// Entries may have a null prefab; such keys pass indexing but never produce a binding.
        /// </summary>
        [SerializeField]
        private Entry[] entries = Array.Empty<Entry>();

        public IReadOnlyDictionary<string, GameObject> CreateBindings(EncounterPresentationData identities)
        {
            if (identities == null)
            {
                throw new ArgumentNullException(nameof(identities));
            }

            // The index is rebuilt on every call, so any invalid entry makes the call throw, even
            // if no unit uses that key.
            var visualsByKey = IndexValidatedEntries();
            var boundPrefabs = new Dictionary<string, GameObject>(StringComparer.Ordinal);
            foreach (EncounterPresentationData.UnitIdentity identity in identities.Units)
            {
                // Units with a null key, an unknown key, or a key bound to a null prefab are left
                // out rather than rejected.
                if (identity.VisualKey != null && visualsByKey.TryGetValue(identity.VisualKey, out GameObject prefab) && prefab != null)
                {
                    // Add throws ArgumentException if two units share an InstanceId.
                    boundPrefabs.Add(identity.InstanceId, prefab);
                }
            }
            return new ReadOnlyDictionary<string, GameObject>(boundPrefabs);
        }

        /// <summary>
        /// Strict variant: every pair must resolve, or nothing is returned.
        /// </summary>
        public IReadOnlyDictionary<string, GameObject> CreateRequiredBindings(
            IReadOnlyList<(string InstanceId, string VisualKey)> identities)
        {
            if (identities == null)
            {
                throw new ArgumentNullException(nameof(identities));
            }

            var visualsByKey = IndexValidatedEntries();
            var boundPrefabs = new Dictionary<string, GameObject>(StringComparer.Ordinal);
            foreach ((string instanceId, string visualKey) in identities)
            {
                // For example, ("unit 1", "knight") fails the whitespace check below, and ("u1",
                // "") fails here before any lookup.
                if (string.IsNullOrEmpty(instanceId) || string.IsNullOrEmpty(visualKey))
                {
                    throw new ArgumentException("A render identity and visual key are required.", nameof(identities));
                }
                foreach (char symbol in instanceId)
                {
                    if (char.IsWhiteSpace(symbol))
                    {
                        throw new ArgumentException("Render identities cannot contain whitespace.", nameof(identities));
                    }
                }
                if (!visualsByKey.TryGetValue(visualKey, out GameObject prefab) || prefab == null)
                {
                    throw new InvalidOperationException("Required battle visual key has no valid prefab: " + visualKey);
                }
                // TryAdd returns false on a repeated instance ID, which is turned into an error
                // instead of overwriting the first binding.
                if (!boundPrefabs.TryAdd(instanceId, prefab))
                {
                    throw new ArgumentException("Duplicate required battle render identity.", nameof(identities));
                }
            }
            return new ReadOnlyDictionary<string, GameObject>(boundPrefabs);
        }

        /// <summary>
        /// Builds the key-to-prefab index, throwing on a null entry, a blank or whitespace key, a
        /// duplicate key, or a prefab that fails ValidatePrefab.
        /// </summary>
        private Dictionary<string, GameObject> IndexValidatedEntries()
        {
            if (entries == null)
            {
                throw new InvalidOperationException("Battle visual catalog entries are missing.");
            }
            var visualsByKey = new Dictionary<string, GameObject>(StringComparer.Ordinal);
            foreach (Entry entry in entries)
            {
                if (entry == null || string.IsNullOrEmpty(entry.visualKey))
                {
                    throw new InvalidOperationException("Battle visual keys must be nonempty opaque IDs.");
                }
                foreach (char symbol in entry.visualKey)
                {
                    if (char.IsWhiteSpace(symbol))
                    {
                        throw new InvalidOperationException("Battle visual keys cannot contain whitespace: " + entry.visualKey);
                    }
                }
                // The duplicate check comes before prefab validation, so a repeated key is
                // reported even if its prefab is also invalid.
                if (!visualsByKey.TryAdd(entry.visualKey, entry.prefab))
                {
                    throw new InvalidOperationException("Duplicate ordinal battle visual key: " + entry.visualKey);
                }
                if (entry.prefab != null)
                {
                    ValidatePrefab(entry.prefab);
                }
            }
            return visualsByKey;
        }

        /// <summary>
        /// Throws unless the prefab holds only transforms, mesh renderers, skinned mesh renderers,
        /// mesh filters and LOD groups, each with valid meshes and URP materials.
        /// </summary>
        public static void ValidatePrefab(GameObject prefab)
        {
            if (prefab == null)
            {
                throw new ArgumentNullException(nameof(prefab));
            }
            bool visibleGeometry = false;
            // Inactive children are included, so hidden parts of the prefab must follow the same
            // rules.
            Component[] components = prefab.GetComponentsInChildren<Component>(includeInactive: true);
            foreach (Component component in components)
            {
                // A null component, as Unity reports for a missing script, is rejected just like a
                // disallowed type.
                if (component == null
                    || component is not Transform and not MeshRenderer and not SkinnedMeshRenderer and not MeshFilter and not LODGroup)
                {
                    throw new InvalidOperationException("Battle visual prefab must contain only static presentation geometry: " + prefab.name);
                }
                if (component is MeshFilter meshFilter && meshFilter.sharedMesh == null)
                {
                    throw new InvalidOperationException("Battle visual has an empty mesh: " + prefab.name);
                }
                if (component is Renderer renderer)
                {
                    if (renderer is SkinnedMeshRenderer skinned)
                    {
                        if (skinned.sharedMesh == null)
                        {
                            throw new InvalidOperationException("Battle visual has an empty skinned mesh: " + prefab.name);
                        }
                        // Every bone must lie inside the prefab's own hierarchy; IsChildOf also
                        // accepts the root transform itself.
                        foreach (Transform bone in skinned.bones)
                        {
                            if (bone == null || !bone.IsChildOf(prefab.transform))
                            {
                                throw new InvalidOperationException("Battle visual has a missing or externally owned skin bone: " + prefab.name);
                            }
                        }
                        // A null root bone is allowed; only one outside the prefab is rejected.
                        if (skinned.rootBone != null && !skinned.rootBone.IsChildOf(prefab.transform))
                        {
                            throw new InvalidOperationException("Battle visual has an externally owned skin root: " + prefab.name);
                        }
                    }
                    if (renderer.sharedMaterials.Length == 0)
                    {
                        throw new InvalidOperationException("Battle visual has no material: " + prefab.name);
                    }
                    foreach (Material material in renderer.sharedMaterials)
                    {
                        // Shaders are recognised as URP only by their name prefix, and they must
                        // also be supported on the current platform.
                        if (material == null || material.shader == null || !material.shader.isSupported
                            || !material.shader.name.StartsWith("Universal Render Pipeline/", StringComparison.Ordinal))
                        {
                            throw new InvalidOperationException("Battle visual requires supported URP materials: " + prefab.name);
                        }
                    }
                    // Materials are checked on every renderer, but only an enabled renderer whose
                    // whole chain up to the root is active counts as visible.
                    if (renderer.enabled && IsActiveWithinPrefab(renderer.transform, prefab.transform))
                    {
                        visibleGeometry = true;
                    }
                }
            }
            // For example, a prefab whose only renderer sits under a deactivated child passes
            // every check above but fails here.
            if (!visibleGeometry)
            {
                throw new InvalidOperationException("Battle visual has no visible geometry: " + prefab.name);
            }
        }

        /// <summary>
        /// Walks up from the item to the root and returns false as soon as any object on the way,
        /// the root included, has activeSelf off. It also returns false if the root is never
        /// reached. For example, R, then B (inactive), then C: starting at C, it reaches B and
        /// returns false.
        /// </summary>
        private static bool IsActiveWithinPrefab(Transform item, Transform root)
        {
            for (Transform current = item; current != null; current = current.parent)
            {
                if (!current.gameObject.activeSelf)
                {
                    return false;
                }
                if (current == root)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// One authored pairing of a visual key with its prefab, read only by
        /// IndexValidatedEntries.
        /// </summary>
        [Serializable]
        private sealed class Entry
        {
            [SerializeField]
            internal string visualKey;

            [SerializeField]
            internal GameObject prefab;
        }
    }
}
