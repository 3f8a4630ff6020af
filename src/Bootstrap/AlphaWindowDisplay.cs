using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace IxlaLix.Tactics.Bootstrap
{
    /// <summary>
    /// Alpha-local presentation convenience. F11 toggles between borderless
    /// fullscreen and a smaller companion window; the first app launch seeds
    /// that preference exactly once.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class AlphaWindowDisplay : MonoBehaviour
    {
        private const string Initialized =
            "dalverex.alpha.display.initialized.v1";

        private void Awake()
        {
            if (PlayerPrefs.GetInt(Initialized, 0) != 0)
            {
                return;
            }
            // Fullscreen is applied before the flag is saved, so a failed save only means the next
            // launch seeds again.
            ApplyFullScreen(true);
            try
            {
                PlayerPrefs.SetInt(Initialized, 1);
                PlayerPrefs.Save();
            }
            catch (PlayerPrefsException)
            {
                // The current process remains full screen. Only the stable seed
                // failed, so a later ordinary launch is retried.
            }
        }

        private void Update()
        {
            Keyboard keyboard = Keyboard.current;
            // F11 is ignored while the app is unfocused or when no keyboard is present.
            if (Application.isFocused
                && keyboard != null
                && keyboard.f11Key.wasPressedThisFrame)
            {
                Toggle();
            }
        }

        /// <summary>Toggle borderless fullscreen and windowed presentation.</summary>
        public static void Toggle()
        {
            // Only Windowed switches to fullscreen. Every other mode, exclusive fullscreen
            // included, goes to windowed.
            ApplyFullScreen(Screen.fullScreenMode
                == FullScreenMode.Windowed);
        }

        private static void ApplyFullScreen(bool fullScreen)
        {
            Resolution current = Screen.currentResolution;
            int width = Math.Max(640, current.width);
            int height = Math.Max(480, current.height);
            // The window is 85% of the desktop, clamped to 640–1600 by 480–900. For example,
            // 1920×1080 gives 1632×918, clamped to 1600×900.
            if (!fullScreen)
            {
                width = Math.Max(
                    640,
                    Math.Min(1600, Mathf.RoundToInt(width * 0.85f)));
                height = Math.Max(
                    480,
                    Math.Min(900, Mathf.RoundToInt(height * 0.85f)));
            }
            Screen.SetResolution(
                width,
                height,
                fullScreen
                    ? FullScreenMode.FullScreenWindow
                    : FullScreenMode.Windowed);
        }
    }
}
