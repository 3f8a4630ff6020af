/*
 * Validates and holds one arena's presentation identity: an enum theme, a key, a display title,
 * one of five lowercase visual element names, and a five-color palette. The constructor checks
 * every piece before assigning any of them, so a profile that exists carries only checked values.
 * The palette is cloned on the way in and again in CopyPalette, so no caller can change the stored
 * colors. Garden builds a fixed fallback profile, and TryCreate maps each of the five element keys
 * to a prebuilt profile and returns false for any other key.
 */
using System;
using UnityEngine;
namespace IxlaLix.Tactics.Combat.Presentation {
    /// <summary>Explicit non-authoritative arena presentation identity and palette.</summary>
    internal sealed class BattleArenaThemeProfile {
        /// <summary>
        /// Reachable only through CopyPalette, which hands out a fresh copy, so the validated
        /// colors cannot change after construction.
        /// </summary>
        private readonly Color[] palette;
        internal BattleArenaTheme Theme { get; }
        internal string Key { get; }
        internal string Title { get; }
        internal string VisualElement { get; }

        internal BattleArenaThemeProfile(BattleArenaTheme theme,
                                         string key, string title, string visualElement,
                                         Color[] colors) {
            // Rejects integers cast to the enum that match no declared member.
            if (!Enum.IsDefined(typeof(BattleArenaTheme), theme)) {
                throw new ArgumentOutOfRangeException("theme");
            }
            if (string.IsNullOrWhiteSpace(key)
                || string.IsNullOrWhiteSpace(title)) {
                throw new ArgumentException("Arena presentation identity is "
                    + "required.");
            }
            // The comparison is exact and case-sensitive, so "Fire" or a null value is rejected
            // here.
            if (visualElement != "fire" && visualElement != "water"
                && visualElement != "wind" && visualElement != "light"
                && visualElement != "dark") {
                throw new ArgumentException("Explicit visual palette required.",
                    "visualElement");
            }
            // A null array and any length other than five, for example four or six colors, both
            // throw.
            if (colors == null || colors.Length != 5) {
                throw new ArgumentException("Exactly five presentation colors are required.",
                    "colors");
            }
            // The copy is taken before validation, so the checks run on the exact array that is
            // kept, and later edits to the caller's array have no effect.
            palette = (Color[])colors.Clone();
            foreach (Color c in palette) {
                // Every channel, alpha included, must be finite and within 0 to 1, so Color(1.2f,
                // 0f, 0f) throws, while three-argument colors pass with alpha 1.
                foreach (float n in new[] { c.r, c.g, c.b, c.a }) {
                    if (float.IsNaN(n) || float.IsInfinity(n) || n < 0f || n > 1f) {
                        throw new ArgumentOutOfRangeException("colors");
                    }
                }
            }
            Theme = theme;
            Key = key;
            Title = title;
            VisualElement = visualElement;
        }

        /// <summary>
        /// Returns a new array on each call, so callers may edit the result freely.
        /// </summary>
        internal Color[] CopyPalette() { return (Color[])palette.Clone(); }

        /// <summary>
        /// The key "training-garden" differs from the element "wind"; the element value is what
        /// other code reads, for example to build enemy model ids.
        /// </summary>
        internal static BattleArenaThemeProfile Garden() {
            return new BattleArenaThemeProfile(BattleArenaTheme.TrainingGarden,
                "training-garden", "Training Garden", "wind", new[] {
                new Color(0.57f, 0.59f, 0.64f), new Color(0.30f, 0.54f, 0.40f),
                new Color(0.76f, 0.59f, 0.28f), new Color(0.26f, 0.30f, 0.39f),
                new Color(0.74f, 0.44f, 0.66f) });
        }

        /// <summary>
        /// The switch is case-sensitive and a null key goes to default; on false, profile stays
        /// null. On success the key is used as both Key and VisualElement, so TryCreate("dark")
        /// yields Key and VisualElement "dark".
        /// </summary>
        internal static bool TryCreate(string key,
                                       out BattleArenaThemeProfile profile) {
            profile = null;
            switch (key) {
                case "fire":
                    profile = new BattleArenaThemeProfile(BattleArenaTheme.Fire,
                        key, "Terras das Brasas", key, new[] {
                        new Color(.22f,.18f,.20f), new Color(.34f,.25f,.23f),
                        new Color(.86f,.65f,.28f), new Color(.14f,.12f,.17f),
                        new Color(.96f,.32f,.10f) });
                    return true;
                case "water":
                    profile = new BattleArenaThemeProfile(BattleArenaTheme.Water,
                        key, "Jardins das Marés", key, new[] {
                        new Color(.68f,.75f,.76f), new Color(.34f,.62f,.62f),
                        new Color(.84f,.70f,.40f), new Color(.22f,.34f,.43f),
                        new Color(.21f,.69f,.87f) });
                    return true;
                case "wind":
                    profile = new BattleArenaThemeProfile(BattleArenaTheme.Wind,
                        key, "Bosque dos Ventos", key, new[] {
                        new Color(.48f,.55f,.54f), new Color(.30f,.64f,.45f),
                        new Color(.85f,.67f,.36f), new Color(.22f,.32f,.35f),
                        new Color(.64f,.53f,.83f) });
                    return true;
                case "light":
                    profile = new BattleArenaThemeProfile(BattleArenaTheme.Light,
                        key, "Santuário do Alvorecer", key, new[] {
                        new Color(.80f,.78f,.69f), new Color(.57f,.69f,.57f),
                        new Color(.88f,.65f,.24f), new Color(.37f,.40f,.48f),
                        new Color(.93f,.76f,.37f) });
                    return true;
                case "dark":
                    profile = new BattleArenaThemeProfile(BattleArenaTheme.Dark,
                        key, "Vale do Crepúsculo", key, new[] {
                        new Color(.26f,.22f,.34f), new Color(.35f,.32f,.46f),
                        new Color(.79f,.58f,.38f), new Color(.16f,.16f,.25f),
                        new Color(.66f,.39f,.84f) });
                    return true;
                default:
                    return false;
            }
        }
    }
}
