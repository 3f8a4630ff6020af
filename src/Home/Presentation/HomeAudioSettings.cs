/*
 * Builds a device-local audio panel with three volume sliders, a mute toggle and a status line,
 * all driven by the three delegates passed to the constructor. Each user change reads the current
 * preferences, falling back to the default when read returns null, replaces one value, and passes
 * the result to write. It then repaints from read again. Refresh is the only path that moves the
 * controls, and it does so without firing their listeners, so repainting never loops back into a
 * save. Dispose unhooks the listeners and destroys the panel, after which every entry point does
 * nothing.
 */
using System;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.UI.Presentation;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxlaLix.Tactics.Home.Presentation
{
    /// <summary>Local-only controls. They deliberately have no service API or economy callback.</summary>
    internal sealed class HomeAudioSettings : IDisposable
    {
        private readonly GameObject root;
        private readonly Func<PresentationAudioPreferences> read;
        private readonly Func<PresentationAudioPreferences, bool> write;
        private readonly Func<bool> isSaved;
        /// <summary>
        /// Indexed 0 master, 1 music and 2 sfx, matching the label order and Change's index
        /// mapping.
        /// </summary>
        private readonly Slider[] sliders = new Slider[3];
        private readonly TextMeshProUGUI[] values = new TextMeshProUGUI[3];
        private readonly TextMeshProUGUI muteLabel;
        private readonly TextMeshProUGUI status;
        private readonly Button mute;
        private bool disposed;

        /// <summary>
        /// All three delegates are required, though read may still return null later.
        /// </summary>
        internal HomeAudioSettings(Transform parent, Func<PresentationAudioPreferences> read, Func<PresentationAudioPreferences, bool> write, Func<bool> isSaved)
        {
            this.read = read ?? throw new ArgumentNullException(nameof(read));
            this.write = write ?? throw new ArgumentNullException(nameof(write));
            this.isSaved = isSaved ?? throw new ArgumentNullException(nameof(isSaved));
            RectTransform panel = FantasyUiTheme.CreateRect(parent, "Device Audio Settings", new Vector2(0.09f, 0.33f), new Vector2(0.91f, 0.64f), Vector2.zero, Vector2.zero);
            root = panel.gameObject;
            string[] labels = { "MASTER", "MUSIC", "SFX" };
            for (var row = 0; row < labels.Length; ++row)
            {
                // Copied on each pass so each slider's closure keeps its own row index instead of
                // sharing the loop variable.
                var index = row;
                // Rows step down by 0.24 and are 0.20 tall. Master spans 0.80 to 1.00, music 0.56
                // to 0.76 and sfx 0.32 to 0.52, leaving the bottom 0.22 for mute and status.
                float top = 1f - row * 0.24f;
                RectTransform line = FantasyUiTheme.CreateRect(panel, labels[row] + " Audio Row", new Vector2(0, top - 0.20f), new Vector2(1, top), Vector2.zero, Vector2.zero);
                Bounds(FantasyUiTheme.CreateText(line, "Label", labels[row], 17, FantasyUiTheme.Ivory, TextAlignmentOptions.Left).transform, 0, 0, 0.26f, 1);
                values[row] = FantasyUiTheme.CreateText(line, "Value", string.Empty, 17, FantasyUiTheme.Gold, TextAlignmentOptions.Right);
                Bounds(values[row].transform, 0.84f, 0, 1, 1);
                RectTransform sliderRect = FantasyUiTheme.CreateRect(line, labels[row] + " Volume", new Vector2(0.29f, 0.12f), new Vector2(0.80f, 0.88f), Vector2.zero, Vector2.zero);
                // A transparent panel makes the slider's whole area a raycast target, so presses
                // beside the thin track still reach it.
                FantasyUiTheme.AddPanel(sliderRect, Color.clear).raycastTarget = true;
                var slider = sliderRect.gameObject.AddComponent<Slider>();
                sliders[row] = slider;
                slider.minValue = 0f;
                slider.maxValue = 1f;
                RectTransform track = FantasyUiTheme.CreateRect(sliderRect, "Track", new Vector2(0, .36f), new Vector2(1, .64f), Vector2.zero, Vector2.zero);
                FantasyUiTheme.AddPanel(track, FantasyUiTheme.Midnight).raycastTarget = false;
                RectTransform fill = FantasyUiTheme.CreateRect(sliderRect, "Fill", new Vector2(0, .36f), new Vector2(1, .64f), Vector2.zero, Vector2.zero);
                FantasyUiTheme.AddPanel(fill, FantasyUiTheme.Gold).raycastTarget = false;
                // The handle's anchors start collapsed at the left edge and the slider moves them
                // with its value. sizeDelta gives a fixed 18 by 26 grip.
                RectTransform handle = FantasyUiTheme.CreateRect(sliderRect, "Handle", new Vector2(0, .5f), new Vector2(0, .5f), Vector2.zero, Vector2.zero);
                handle.sizeDelta = new Vector2(18, 26);
                Image grip = FantasyUiTheme.AddPanel(handle, FantasyUiTheme.Ivory);
                slider.fillRect = fill;
                slider.handleRect = handle;
                slider.targetGraphic = grip;
                ColorBlock colors = slider.colors;
                colors.normalColor = Color.white;
                colors.highlightedColor = FantasyUiTheme.Gold;
                colors.selectedColor = FantasyUiTheme.Gold;
                colors.pressedColor = new Color(.70f, .80f, 1f);
                slider.colors = colors;
                slider.onValueChanged.AddListener(value => Change(index, value));
            }

            RectTransform muteRect = FantasyUiTheme.CreateRect(panel, "Mute Audio", new Vector2(0, 0), new Vector2(0.40f, 0.22f), Vector2.zero, Vector2.zero);
            Image face = FantasyUiTheme.AddPanel(muteRect, FantasyUiTheme.Midnight);
            FantasyUiTheme.AddOutline(face, FantasyUiTheme.Gold, 1f);
            mute = muteRect.gameObject.AddComponent<Button>();
            mute.targetGraphic = face;
            var muteColors = mute.colors;
            muteColors.normalColor = Color.white;
            muteColors.highlightedColor = new Color(1, .86f, .56f);
            muteColors.pressedColor = new Color(.6f, .7f, .95f);
            muteColors.selectedColor = new Color(1, .9f, .64f);
            muteColors.disabledColor = new Color(.4f, .4f, .44f);
            mute.colors = muteColors;
            muteLabel = FantasyUiTheme.CreateText(muteRect, "Label", string.Empty, 16, FantasyUiTheme.Ivory, TextAlignmentOptions.Center);
            muteLabel.raycastTarget = false;
            mute.onClick.AddListener(ToggleMute);

            status = FantasyUiTheme.CreateText(panel, "Audio Preference Status", string.Empty, 12, FantasyUiTheme.Ivory, TextAlignmentOptions.Right);
            Bounds(status.transform, 0.43f, 0, 1, .22f);
            status.enableAutoSizing = true;
            status.fontSizeMin = 10;
            status.fontSizeMax = 12;
            // The first paint comes from read, so the controls show stored values without
            // triggering a save.
            Refresh();
        }

        private static void Bounds(Transform transform, float x0, float y0, float x1, float y1)
        {
            var rect = (RectTransform)transform;
            rect.anchorMin = new Vector2(x0, y0);
            rect.anchorMax = new Vector2(x1, y1);
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        private void Change(int index, float value)
        {
            if (disposed) return;
            // Only the moved slider's value changes. The other volumes and the mute flag come from
            // the latest read, not from the slider positions.
            PresentationAudioPreferences current = read() ?? PresentationAudioPreferences.Default;
            Save(new PresentationAudioPreferences(index == 0 ? value : current.Master, index == 1 ? value : current.Music, index == 2 ? value : current.Sfx, current.Muted));
        }

        private void ToggleMute()
        {
            if (disposed) return;
            PresentationAudioPreferences current = read() ?? PresentationAudioPreferences.Default;
            // Volumes are carried over unchanged, so unmuting restores the previous levels.
            Save(new PresentationAudioPreferences(current.Master, current.Music, current.Sfx, !current.Muted));
        }

        private void Save(PresentationAudioPreferences preferences)
        {
            bool saved = write(preferences);
            // Refresh runs first because it writes its own status line. The save result set
            // afterwards replaces that text.
            Refresh();
            status.text = saved ? "DEVICE AUDIO SAVED" : "ACTIVE THIS RUN\nDEVICE SAVE UNAVAILABLE";
        }

        internal void Refresh()
        {
            if (disposed) return;
            PresentationAudioPreferences current = read() ?? PresentationAudioPreferences.Default;
            float[] volumes = { current.Master, current.Music, current.Sfx };
            for (var i = 0; i < volumes.Length; ++i)
            {
                sliders[i].SetValueWithoutNotify(volumes[i]);
                // Shown as a rounded percentage; for example, 0.333 becomes 33%.
                values[i].text = Mathf.RoundToInt(volumes[i] * 100f) + "%";
            }
            muteLabel.text = current.Muted ? "MUTED — ENABLE" : "MUTE AUDIO";
            // isSaved decides whether the line says preferences persist on the device or only for
            // this run.
            status.text = isSaved() ? "DEVICE LOCAL • AUDIO ONLY" : "ACTIVE THIS RUN\nDEVICE SAVE UNAVAILABLE";
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            // Removing the listeners means the slider and button closures no longer point at this
            // instance.
            foreach (Slider slider in sliders) if (slider != null) slider.onValueChanged.RemoveAllListeners();
            if (mute != null) mute.onClick.RemoveAllListeners();
            if (root != null)
            {
                // Destroy cannot be used outside play mode, so DestroyImmediate is used there
                // instead.
                if (Application.isPlaying) UnityEngine.Object.Destroy(root);
                else UnityEngine.Object.DestroyImmediate(root);
            }
        }
    }
}
