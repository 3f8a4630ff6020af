using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxlaLix.Tactics.Combat.Presentation
{
    /// <summary>
    /// Illustrated stand-ins for the legendary Oracles: each is a portrait billboard drawn with the
    /// shared billboard material, on a movement root that is the unit view's direct child (so
    /// BattleActorMotion can drive it like any other visual). Align turns every billboard to the
    /// camera and then applies the figure's motion pose.
    /// </summary>
    internal sealed class BattleOracleIllustrations : IDisposable
    {
        private readonly float cellSize;
        private readonly Material template;
        private readonly Dictionary<string, Transform> billboards = new(StringComparer.Ordinal);
        private readonly List<GameObject> roots = new();
        private bool disposed;

        internal BattleOracleIllustrations(float cellSize, Material template)
        {
            if (float.IsNaN(cellSize) || float.IsInfinity(cellSize) || cellSize <= 0f)
                throw new ArgumentOutOfRangeException(nameof(cellSize));
            if (template == null) throw new ArgumentNullException(nameof(template));
            this.cellSize = cellSize;
            this.template = template;
        }

        /// <summary>
        /// Builds the billboard only for a canonical Oracle profile whose portrait has a usable
        /// size; anything else returns false and the caller builds its own body.
        /// </summary>
        internal bool TryCreate(string id, Transform unitView, BattleUnitProfile profile, out Transform root)
        {
            root = null;
            if (disposed || string.IsNullOrEmpty(id) || unitView == null || profile == null
                || billboards.ContainsKey(id) || !GreyboxBattleView.IsCanonicalOracle(profile))
                return false;
            Vector2 source = profile.Portrait.bounds.size;
            if (source.x <= 0f || source.y <= 0f) return false;
            var motionRoot = new GameObject($"Oracle Illustration {id}").transform;
            motionRoot.SetParent(unitView, false);
            // The holder sits at the body's centre (.65 cells, as the primitive body does), so the
            // billboard turns about the middle of the figure.
            var holder = new GameObject("Billboard").transform;
            holder.SetParent(motionRoot, false);
            holder.localPosition = Vector3.up * cellSize * .65f;
            var renderer = new GameObject("Portrait", typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
            renderer.transform.SetParent(holder, false);
            renderer.sprite = profile.Portrait;
            renderer.sharedMaterial = template;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // 1.3 cells tall, the height of the unit's body collider, centred on the holder.
            float scale = cellSize * 1.3f / source.y;
            renderer.transform.localScale = new Vector3(scale, scale, 1f);
            renderer.transform.localPosition = -profile.Portrait.bounds.center * scale;
            billboards.Add(id, holder);
            roots.Add(motionRoot.gameObject);
            root = motionRoot;
            return true;
        }

        /// <summary>
        /// Called after the motion has posed its figures, so the pose (lean, hop, hit) is kept on
        /// top of the camera-facing rotation.
        /// </summary>
        internal void Align(Quaternion cameraRotation, BattleActorMotion motion)
        {
            if (disposed) return;
            foreach (var pair in billboards)
            {
                if (pair.Value == null) continue;
                Quaternion pose = Quaternion.identity;
                motion?.TryGetPoseDelta(pair.Key, out pose);
                pair.Value.rotation = cameraRotation * pose;
            }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            foreach (var root in roots)
            {
                if (root == null) continue;
                if (Application.isPlaying) UnityEngine.Object.Destroy(root);
                else UnityEngine.Object.DestroyImmediate(root);
            }
            roots.Clear();
            billboards.Clear();
        }
    }
}
