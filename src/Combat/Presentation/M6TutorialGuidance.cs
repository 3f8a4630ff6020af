/*
 * Shows one to three numbered guidance lines for the tutorial activity on its own overlay canvas.
 * The panel takes no input and is kept near the top of the board viewport. Build may run once per
 * instance: it creates the hierarchy hidden, lays it out and then shows it. It also subscribes to
 * canvas rendering, so ApplyLayout repositions the panel whenever the screen size or safe area
 * changes. Dispose removes that subscription and destroys the objects, which lets Build run again.
 */
using System;
using System.Collections.Generic;
using System.Text;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Session;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxlaLix.Tactics.Combat.Presentation
{
    internal sealed class M6TutorialGuidance : IDisposable
    {
        internal const string TutorialActivityId = "activity.m6.tutorial";
        private GameObject root;
        private RectTransform panel;
        /// <summary>
        /// Screen and safe area from the last successful layout. ApplyLayout compares against them
        /// so it can skip frames where nothing changed.
        /// </summary>
        private Rect lastScreen;
        private Rect lastSafeArea;

        internal static bool IsTutorial(M6ActivitySelectionEntry activity)
        {
            // The id match is ordinal. An activity with this id but no guidance still counts as
            // not a tutorial.
            return activity != null && StringComparer.Ordinal.Equals(activity.Id.Value, TutorialActivityId) &&
                activity.Guidance.Count > 0;
        }

        internal void Build(Transform parent, IReadOnlyList<string> guidance)
        {
            if (parent == null) throw new ArgumentNullException("parent");
            if (guidance == null) throw new ArgumentNullException("guidance");
            if (guidance.Count == 0 || guidance.Count > 3)
                throw new ArgumentException("Tutorial guidance requires one to three authored Battle beats.", "guidance");
            if (root != null) throw new InvalidOperationException("Tutorial guidance was built twice.");
            if (TMP_Settings.defaultFontAsset == null)
                throw new InvalidOperationException("Tutorial guidance needs the imported TMP default font.");

            root = new GameObject("M6 Tutorial Guidance");
            // The root stays inactive until the first layout is applied, so the panel never shows
            // at a default size.
            root.SetActive(false);
            root.transform.SetParent(parent, false);
            GameObject canvasObject = new GameObject("Tutorial Guidance Canvas", typeof(RectTransform));
            canvasObject.transform.SetParent(root.transform, false);
            Canvas canvas = canvasObject.AddComponent<Canvas>();
            // A sorting order of 11 draws this canvas above overlay canvases that have a lower
            // order.
            canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 11;
            CanvasScaler scaler = canvasObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1280F, 720F); scaler.matchWidthOrHeight = .5F;

            panel = CreateRect("Tutorial Guidance Panel", canvasObject.transform);
            Image background = panel.gameObject.AddComponent<Image>();
            background.color = new Color(.025F, .055F, .085F, .92F); background.raycastTarget = false;
            Outline outline = panel.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(.68F, .52F, .22F, .92F);
            outline.effectDistance = new Vector2(2F, -2F); outline.useGraphicAlpha = true;
            CanvasGroup group = panel.gameObject.AddComponent<CanvasGroup>();
            // The panel neither takes focus nor blocks raycasts, so input reaches the UI
            // underneath.
            group.interactable = false; group.blocksRaycasts = false;

            RectTransform textRoot = CreateRect("Tutorial Guidance Text", panel);
            textRoot.anchorMin = Vector2.zero; textRoot.anchorMax = Vector2.one;
            textRoot.offsetMin = new Vector2(16F, 10F); textRoot.offsetMax = new Vector2(-16F, -10F);
            TextMeshProUGUI text = textRoot.gameObject.AddComponent<TextMeshProUGUI>();
            // Format throws on a blank entry.
            text.font = TMP_Settings.defaultFontAsset; text.text = Format(guidance);
            text.fontSize = 21F; text.fontStyle = FontStyles.Bold;
            text.enableAutoSizing = true; text.fontSizeMin = 13F; text.fontSizeMax = 21F;
            text.color = new Color(.96F, .93F, .82F, 1F); text.alignment = TextAlignmentOptions.Left;
            // Rich text is off, so markup-like text in guidance shows literally.
            text.raycastTarget = false; text.richText = false;
            Canvas.willRenderCanvases += OnWillRenderCanvases;
            // Forcing bypasses the cache check so the first layout always runs.
            ApplyLayout(true);
            root.SetActive(true);
        }

        internal void SetVisible(bool visible)
        {
            if (root != null && root.activeSelf != visible) root.SetActive(visible);
        }

        private static string Format(IReadOnlyList<string> guidance)
        {
            // Two lines give "TUTORIAL\n1  first\n2  second".
            StringBuilder builder = new StringBuilder("TUTORIAL");
            for (int index = 0; index < guidance.Count; index++)
            {
                if (string.IsNullOrWhiteSpace(guidance[index]))
                    throw new ArgumentException("Tutorial guidance entries cannot be empty.", "guidance");
                builder.Append('\n').Append(index + 1).Append("  ").Append(guidance[index]);
            }
            return builder.ToString();
        }

        private void OnWillRenderCanvases()
        {
            ApplyLayout(false);
        }

        private void ApplyLayout(bool force)
        {
            if (panel == null) return;
            Rect screen = new Rect(0F, 0F, Screen.width, Screen.height);
            Rect safeArea = Screen.safeArea;
            // Runs every frame but returns early unless the screen or safe area differs from the
            // last applied layout.
            if (!force && screen == lastScreen && safeArea == lastSafeArea) return;
            BattleHudLayout layout;
            // If no layout can be made, the cache is left unchanged, so the next frame tries
            // again.
            if (!BattleHudLayout.TryCreate(screen, safeArea, out layout)) return;
            lastScreen = screen; lastSafeArea = safeArea;
            Rect viewport = layout.BoardViewport;
            float width = Mathf.Min(viewport.width * .88F, 720F);
            // Example: a viewport of 1000x600 at (100,50) gives width min(880,720) = 720, height
            // min(clamp(108,88,136), 192) = 108 and inset min(14,18) = 14. The panel spans x
            // 240..960 and y 528..636.
            float height = Mathf.Min(Mathf.Clamp(viewport.height * .18F, 88F, 136F), viewport.height * .32F);
            float inset = Mathf.Min(14F, viewport.height * .03F);
            Rect pixels = new Rect(viewport.center.x - width * .5F, viewport.yMax - height - inset, width, height);
            // Anchors are fractions of the screen and offsets are zero, so the pixel rect maps
            // straight onto the full-screen overlay. On a 1280x720 screen, the example above gives
            // anchorMin (0.1875, 0.733).
            panel.anchorMin = new Vector2(pixels.xMin / screen.width, pixels.yMin / screen.height);
            panel.anchorMax = new Vector2(pixels.xMax / screen.width, pixels.yMax / screen.height);
            panel.offsetMin = Vector2.zero; panel.offsetMax = Vector2.zero;
        }

        private static RectTransform CreateRect(string name, Transform parent)
        {
            GameObject child = new GameObject(name, typeof(RectTransform));
            child.transform.SetParent(parent, false);
            return (RectTransform)child.transform;
        }

        public void Dispose()
        {
            Canvas.willRenderCanvases -= OnWillRenderCanvases;
            // Fields are cleared before destroying, so a second Dispose returns early and Build
            // may run again.
            GameObject take = root; root = null; panel = null;
            lastScreen = default(Rect); lastSafeArea = default(Rect);
            if (take == null) return;
            // The object is hidden at once because Destroy is deferred to the end of the frame.
            // Edit mode does not allow Destroy, so DestroyImmediate is used there.
            take.SetActive(false);
            if (Application.isPlaying) UnityEngine.Object.Destroy(take);
            else UnityEngine.Object.DestroyImmediate(take);
        }
    }
}
