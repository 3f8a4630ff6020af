/*
 * Shows a full-screen battle entry overlay with the arena name, the objective, a changing phase
 * label and a skip button, and runs its completion callback at most once per Build. Build creates
 * the hierarchy while it is inactive, fits the panel to the board viewport, then shows it on top.
 * The owner must then call Tick with unscaled frame time so the overlay moves through its phases,
 * fades near the end and completes at DurationSeconds. The timer, Skip and the button all go
 * through Complete; Cancel stops without calling back, and Dispose also destroys the overlay.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace IxlaLix.Tactics.Combat.Presentation {
    /// <summary>Owned unscaled battle entry overlay with exactly one completion.</summary>
    internal sealed class BattleEntryIntro : IDisposable {
        /// <summary>
        /// Phase timeline: "TACTICAL BRIEFING" until 0.65 s, "FORMATION IN POSITION" until 1.45 s,
        /// then "BATTLE READY", with the fade running from 1.7 s to 2 s.
        /// </summary>
        internal const float DurationSeconds = 2f;
        private GameObject root;
        private RectTransform titlePanel;
        private CanvasGroup group;
        private TextMeshProUGUI phaseLabel;
        private GreyboxTurnButton skip;
        /// <summary>
        /// Cleared by Cancel, so the callback cannot run after a cancel or a first completion.
        /// </summary>
        private Action completed;
        private float elapsed;
        private bool running;

        internal bool IsRunning { get { return running; } }
        /// <summary>
        /// True before Build and after completion, and also while running once 1.45 s have passed,
        /// which is when the "BATTLE READY" phase begins.
        /// </summary>
        internal bool HudReady { get { return !running || elapsed >= 1.45f; } }

        internal void Build(Transform canvasParent, string arenaTitle,
                            Action onCompleted) {
            if (canvasParent == null) { throw new ArgumentNullException("canvasParent"); }
            if (string.IsNullOrWhiteSpace(arenaTitle)) {
                throw new ArgumentException("Arena title is required.", "arenaTitle");
            }
            if (onCompleted == null) { throw new ArgumentNullException("onCompleted"); }
            // Stops a second Build from orphaning the first overlay. Dispose clears root, after
            // which Build is allowed again.
            if (root != null) { throw new InvalidOperationException("Battle intro was already built."); }
            if (TMP_Settings.defaultFontAsset == null) {
                throw new InvalidOperationException("Battle intro needs the default TMP font.");
            }
            root = new GameObject("Battle Entry Intro", typeof(RectTransform));
            // Built inactive so no frame can show a half-built layout.
            root.SetActive(false);
            RectTransform rect = (RectTransform)root.transform;
            rect.SetParent(canvasParent, false);
            Stretch(rect);
            // Stretched over the whole parent and acting as a raycast target, this faint tint
            // takes clicks that would reach the UI beneath while the intro runs.
            var blocker = root.AddComponent<Image>();
            blocker.color = new Color(.015f, .020f, .040f, .12f);
            blocker.raycastTarget = true;
            // Tick fades the whole overlay through this group's alpha.
            group = root.AddComponent<CanvasGroup>();
            titlePanel = Rect("Arena Briefing", rect);
            var panelImage = titlePanel.gameObject.AddComponent<Image>();
            panelImage.color = new Color(.035f, .025f, .075f, .95f);
            panelImage.raycastTarget = false;
            var outline = titlePanel.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(.68f, .52f, .22f, 1f);
            outline.effectDistance = new Vector2(2f, -2f);
            TextMeshProUGUI name = Label("Arena Name", titlePanel, arenaTitle,
                                         30f, new Vector2(.04f, .57f),
                                         new Vector2(.96f, .96f));
            name.fontStyle = FontStyles.Bold;
            Label("Encounter Objective", titlePanel, "Defeat all enemies.", 20f,
                  new Vector2(.04f, .29f), new Vector2(.96f, .57f));
            phaseLabel = Label("Entry Phase", titlePanel, "TACTICAL BRIEFING",
                               16f, new Vector2(.04f, .04f), new Vector2(.68f, .29f));
            RectTransform skipRect = Rect("Skip Intro", titlePanel);
            Place(skipRect, new Vector2(.72f, .04f), new Vector2(.96f, .27f));
            var skipImage = skipRect.gameObject.AddComponent<Image>();
            skipImage.color = new Color(.20f, .14f, .30f, 1f);
            skip = skipRect.gameObject.AddComponent<GreyboxTurnButton>();
            skip.targetGraphic = skipImage;
            // A click follows the same path as the timer, so a click on the last frame cannot
            // complete twice.
            skip.onClick.AddListener(Complete);
            Label("Skip Label", skipRect, "SKIP", 17f, Vector2.zero, Vector2.one);
            completed = onCompleted;
            elapsed = 0f; running = true;
            // Fits the panel before the overlay is shown, so it appears in the right place on its
            // first frame.
            Refit();
            root.SetActive(true);
            // Moved to last among canvasParent's children, so it draws above them and receives
            // raycasts first.
            rect.SetAsLastSibling();
        }
        internal void Tick(float unscaledDeltaTime) {
            if (!running) { return; }
            // Negative or non-finite frame times throw instead of being clamped, but only while
            // running.
            if (float.IsNaN(unscaledDeltaTime) || float.IsInfinity(unscaledDeltaTime)
                || unscaledDeltaTime < 0f) {
                throw new ArgumentOutOfRangeException("unscaledDeltaTime");
            }
            // Capped at 2 s so the fade below never goes negative; a single 5 s step jumps
            // straight to the end.
            elapsed = Mathf.Min(DurationSeconds, elapsed + unscaledDeltaTime);
            Refit();
            phaseLabel.text = elapsed < .65f ? "TACTICAL BRIEFING"
                : elapsed < 1.45f ? "FORMATION IN POSITION" : "BATTLE READY";
            // Alpha is (2 − elapsed) / 0.3 after 1.7 s: 1.85 s gives 0.5, and 2 s gives 0.
            group.alpha = elapsed <= 1.7f ? 1f : Mathf.Clamp01((DurationSeconds - elapsed) / .3f);
            if (elapsed >= DurationSeconds) { Complete(); }
        }
        internal void Skip() { Complete(); }
        /// <summary>
        /// Can be called more than once; it only hides the overlay, and Dispose destroys it.
        /// </summary>
        internal void Cancel() {
            running = false;
            completed = null;
            if (skip != null) { skip.interactable = false; }
            if (root != null) { root.SetActive(false); }
        }

        /// <summary>
        /// The callback is read before Cancel clears it, and Cancel runs before the callback, so a
        /// callback that calls Skip or Tick finds the intro already stopped.
        /// </summary>
        private void Complete() {
            if (!running) { return; }
            Action action = completed;
            Cancel();
            if (action != null) { action(); }
        }
        /// <summary>
        /// Keeps the previous anchors if the panel is not built yet or the layout cannot be
        /// created. Width is 90% of the board, capped at 820 px; height is 28%, capped at 200 px;
        /// the panel sits below the board's top edge by min(16, 3%). For a 1000×600 board at the
        /// origin that gives 820 × 168 at y = 416, then divides by the screen size to get anchors.
        /// </summary>
        private void Refit() {
            BattleHudLayout layout;
            if (titlePanel == null || !BattleHudLayout.TryCreate(
                    new Rect(0, 0, Screen.width, Screen.height),
                    Screen.safeArea, out layout)) { return; }
            Rect board = layout.BoardViewport;
            float width = Mathf.Min(board.width * .90f, 820f);
            float height = Mathf.Min(board.height * .28f, 200f);
            var pixel = new Rect(board.center.x - width * .5f,
                                 board.yMax - height - Mathf.Min(16f, board.height * .03f),
                                 width, height);
            Place(titlePanel,
                  new Vector2(pixel.xMin / Screen.width, pixel.yMin / Screen.height),
                  new Vector2(pixel.xMax / Screen.width, pixel.yMax / Screen.height));
        }
        /// <summary>
        /// Text auto-sizes between 13 and the requested size. Rich text is off so titles render
        /// literally, and labels are not raycast targets so clicks reach the skip button.
        /// </summary>
        private static TextMeshProUGUI Label(string name, Transform parent, string text,
                                             float size, Vector2 min, Vector2 max) {
            RectTransform rect = Rect(name, parent);
            Place(rect, min, max);
            var label = rect.gameObject.AddComponent<TextMeshProUGUI>();
            label.font = TMP_Settings.defaultFontAsset;
            label.text = text;
            label.fontSize = size;
            label.enableAutoSizing = true;
            label.fontSizeMin = 13f;
            label.fontSizeMax = size;
            label.color = new Color(.96f, .93f, .84f);
            label.alignment = TextAlignmentOptions.CenterGeoAligned;
            label.raycastTarget = false;
            label.richText = false;
            return label;
        }
        private static RectTransform Rect(string name, Transform parent) {
            var rect = (RectTransform)new GameObject(name,
                                                     typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            return rect;
        }
        private static void Stretch(RectTransform rect) {
            Place(rect, Vector2.zero, Vector2.one);
        }
        /// <summary>
        /// The anchors alone set the rectangle; zero offsets remove any extra size or shift.
        /// </summary>
        private static void Place(RectTransform rect, Vector2 min, Vector2 max) {
            rect.anchorMin = min; rect.anchorMax = max;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }
        /// <summary>
        /// Cancels first so disposing never runs the callback, and clears every reference before
        /// destroying the root. DestroyImmediate is used because deferred Destroy is not allowed
        /// outside play mode.
        /// </summary>
        public void Dispose() {
            Cancel();
            if (skip != null) { skip.onClick.RemoveAllListeners(); }
            GameObject owned = root;
            root = null; titlePanel = null; phaseLabel = null; skip = null; group = null;
            if (owned == null) { return; }
            if (Application.isPlaying) { UnityEngine.Object.Destroy(owned); }
            else { UnityEngine.Object.DestroyImmediate(owned); }
        }
    }
}
