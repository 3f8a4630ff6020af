/*
 * Builds a full-screen QA panel under the given canvas with one row per magic or summon sound cue,
 * each row wired to play a cue variant through ApplicationRoot. Button presses pass through Play,
 * which asks ApplicationRoot to play the cue with this panel as owner and writes the result into
 * the status line. The panel starts hidden. Open shows it on top of its siblings and fits it to
 * the safe area, and Close releases the summon audio focus and hides it. Dispose runs Close and
 * then destroys the panel. Every button callback is gated on IsOpen, so a hidden or disposed panel
 * ignores clicks.
 */
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.UI.Presentation;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxlaLix.Tactics.Home.Presentation
{
    /// <summary>
    /// Optional QA-only comparison of Magic/Summon presentation cues.
    /// Closing releases the summon audio focus; music is not touched.
    /// </summary>
    public sealed class AlphaMagicAudioPreviewView : System.IDisposable
    {
        /// <summary>
        /// Parent of every widget; the null and disposed checks in Open, Close and RefreshLayout
        /// guard against using it after destruction.
        /// </summary>
        private readonly RectTransform root;
        private readonly TextMeshProUGUI status;
        private bool disposed;

        /// <summary>
        /// activeInHierarchy is also false when an ancestor of the canvas is inactive, so a panel
        /// under a hidden parent cannot play previews.
        /// </summary>
        public bool IsOpen => !disposed && root != null && root.gameObject.activeInHierarchy;

        public AlphaMagicAudioPreviewView(RectTransform canvas)
        {
            root = FantasyUiTheme.CreateRect(canvas, "Alpha Magic Audio Preview", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            // The backdrop is a raycast target so clicks stop here instead of reaching screens
            // behind the panel.
            FantasyUiTheme.AddPanel(root, FantasyUiTheme.Midnight).raycastTarget = true;
            Bounds(FantasyUiTheme.CreateText(root, "Audio Preview Title", "INTERNAL QA — MAGIC / SUMMON AUDIO", 26f, FantasyUiTheme.Gold, TextAlignmentOptions.Center).rectTransform, 0.03f, 0.90f, 0.97f, 0.99f);
            status = FantasyUiTheme.CreateText(root, "Audio Preview Status", "OLD / NEW compares one effect at a time. Music is preserved.\nUse Settings MUSIC = 0 for SFX-only listening; Master/SFX/Mute still apply.", 16f, FantasyUiTheme.Ivory, TextAlignmentOptions.Center);
            Bounds(status.rectTransform, 0.04f, 0.79f, 0.96f, 0.90f);

            // cues and labels are parallel arrays: labels[i] names cues[i], and the loop below
            // reads both by the same index, so they must stay the same length.
            PresentationSoundCue[] cues = {
                PresentationSoundCue.Cast, PresentationSoundCue.Magic,
                PresentationSoundCue.Heal, PresentationSoundCue.MagicImpact,
                PresentationSoundCue.SummonActivation, PresentationSoundCue.SummonConvergence,
                PresentationSoundCue.SummonReveal, PresentationSoundCue.SummonRareReveal
            };
            string[] labels = { "CAST", "MAGIC BOLT", "HEAL", "MAGIC IMPACT", "SUMMON ACTIVATION", "SUMMON CONVERGENCE", "SUMMON REVEAL", "SUMMON RARE REVEAL" };
            for (int index = 0; index < cues.Length; index++)
            {
                // Per-iteration copies, so each button lambda captures its own row's cue and
                // label.
                PresentationSoundCue cue = cues[index];
                string label = labels[index];
                // Rows step down by 0.075 from 0.78 and are 0.06 tall; row 0 spans 0.72 to 0.78,
                // and row 7 spans 0.195 to 0.255, just above the back button's 0.14 top.
                float top = 0.78f - index * 0.075f;
                TextMeshProUGUI rowLabel = FantasyUiTheme.CreateText(root, "Preview " + cue + " Label", label, 17f, FantasyUiTheme.Ivory, TextAlignmentOptions.Left);
                rowLabel.enableAutoSizing = true;
                rowLabel.fontSizeMin = 12f;
                rowLabel.fontSizeMax = 17f;
                Bounds(rowLabel.rectTransform, 0.05f, top - 0.06f, 0.50f, top);
                // Only the first three cues (Cast, Magic, Heal) get an OLD button; the other rows
                // offer NEW only.
                if (index < 3)
                {
                    Button("Preview Old " + cue, "OLD", () => Play(cue, true, label), 0.52f, top - 0.06f, 0.70f, top);
                }
                Button("Preview New " + cue, "NEW", () => Play(cue, false, label), 0.74f, top - 0.06f, 0.94f, top);
            }

            Button("Audio Preview Back", "BACK TO SETTINGS / STOP", Close, 0.14f, 0.05f, 0.86f, 0.14f);
            root.gameObject.SetActive(false);
        }

        public void Open()
        {
            if (disposed || root == null) return;
            root.gameObject.SetActive(true);
            root.SetAsLastSibling();
            RefreshLayout();
        }

        private void Play(PresentationSoundCue cue, bool legacy, string label)
        {
            if (!IsOpen) return;
            // legacy true requests the OLD variant; the panel's GameObject is passed as the owner
            // of the preview.
            bool played = ApplicationRoot.TryPlayAlphaAudioPreview(cue, root.gameObject, legacy);
            status.text = (legacy ? "OLD — " : "NEW — ") + label + (played ? "\nPlaying optional preview." : "\nNot played: muted/zero SFX, missing clip, busy owner or Home is not ready.");
        }

        public void Close()
        {
            if (disposed || root == null) return;
            // The panel's GameObject is passed as the owner whose summon focus is released, the
            // same object Play uses as owner.
            ApplicationRoot.TrySetSummonAudioFocus(root.gameObject, false);
            root.gameObject.SetActive(false);
        }

        public void RefreshLayout()
        {
            // Zero-size screens are skipped because the anchors below divide by the screen size.
            if (disposed || root == null || Screen.width < 1 || Screen.height < 1) return;
            Rect safe = Screen.safeArea;
            // Converts the pixel safe area to normalized anchors; on a 1000×500 screen with safe x
            // from 50 to 950, the x anchors become 0.05 and 0.95.
            root.anchorMin = new Vector2(safe.xMin / Screen.width, safe.yMin / Screen.height);
            root.anchorMax = new Vector2(safe.xMax / Screen.width, safe.yMax / Screen.height);
            root.offsetMin = root.offsetMax = Vector2.zero;
        }

        private void Button(string name, string label, System.Action callback, float x0, float y0, float x1, float y1)
        {
            // The click handler rechecks IsOpen so a press arriving after Close or Dispose does
            // nothing.
            Bounds(FantasyNavigationButton.Create(root, name, label, string.Empty, () => { if (IsOpen) callback(); }).transform as RectTransform, x0, y0, x1, y1);
        }

        private static void Bounds(RectTransform rect, float x0, float y0, float x1, float y1)
        {
            rect.anchorMin = new Vector2(x0, y0);
            rect.anchorMax = new Vector2(x1, y1);
            // Zero offsets make the rect fill exactly its anchor box.
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        public void Dispose()
        {
            if (disposed) return;
            // Close must run before disposed is set, because Close returns early once the view is
            // disposed and the summon focus would then never be released.
            Close();
            disposed = true;
            if (root == null) return;
            // Destroy is deferred to the end of the frame in play mode; DestroyImmediate is used
            // outside play mode, where Destroy is not allowed.
            if (Application.isPlaying) Object.Destroy(root.gameObject);
            else Object.DestroyImmediate(root.gameObject);
        }
    }
}
