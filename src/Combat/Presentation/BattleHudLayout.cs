/*
 * Splits the screen into the battle HUD's rectangles: a board viewport and two panels inside the
 * device safe area. TryCreate clamps the safe area to the screen bounds first. It then places a
 * command column on the right in landscape, or stacks the panels under the board in portrait. It
 * returns false instead of a layout whenever the input or any resulting rectangle is not finite or
 * has no area. The struct is immutable, and its equality compares every rectangle and the
 * orientation flag, so callers can test whether the geometry has changed.
 */
using System;
using UnityEngine;

namespace IxlaLix.Tactics.Combat.Presentation;

/// <summary>
/// Deterministic root-canvas geometry for the battle shell. Measure this immediately before
/// applying the canonical <see cref="RectTransform"/> anchors; the screen size alone cannot
/// describe a mobile notch/cutout.
/// </summary>
internal readonly struct BattleHudLayout : IEquatable<BattleHudLayout>
{
    internal Rect ScreenBounds { get; }
    internal Rect SafeArea { get; }
    internal Rect BoardViewport { get; }
    internal Rect InformationRegion { get; }
    internal Rect ActionRegion { get; }
    internal bool IsLandscape { get; }

    private BattleHudLayout(
        Rect screenBounds,
        Rect safeArea,
        Rect boardViewport,
        Rect informationRegion,
        Rect actionRegion,
        bool isLandscape)
    {
        ScreenBounds = screenBounds;
        SafeArea = safeArea;
        BoardViewport = boardViewport;
        InformationRegion = informationRegion;
        ActionRegion = actionRegion;
        IsLandscape = isLandscape;
    }

    /// <summary>
    /// Returns false, with layout left at its default, when the screen rect is non-finite or empty
    /// or the safe area is non-finite.
    /// </summary>
    internal static bool TryCreate(
        Rect screenBounds,
        Rect safeArea,
        out BattleHudLayout layout)
    {
        layout = default;
        if (!IsValid(screenBounds) || !IsFinite(safeArea))
        {
            return false;
        }

        // System insets can be inverted by some devices; clamping yields an explicit empty
        // interface rather than a negative viewport.
        var left = Mathf.Clamp(
            safeArea.xMin,
            screenBounds.xMin,
            screenBounds.xMax);
        var bottom = Mathf.Clamp(
            safeArea.yMin,
            screenBounds.yMin,
            screenBounds.yMax);
        var right = Mathf.Clamp(
            safeArea.xMax,
            screenBounds.xMin,
            screenBounds.xMax);
        var top = Mathf.Clamp(
            safeArea.yMax,
            screenBounds.yMin,
            screenBounds.yMax);
        // A safe area lying wholly outside the screen clamps to zero width or height and is
        // rejected here.
        if (right <= left || top <= bottom)
        {
            return false;
        }

        var safe = Rect.MinMaxRect(left, bottom, right, top);
        // A square safe area counts as landscape.
        var isLandscape = safe.width >= safe.height;
        Rect board;
        Rect status;
        Rect command;
        if (isLandscape)
        {
            // Each panel size is a fraction of the safe area, clamped to fixed limits and then
            // capped by a second, larger fraction so small screens still leave room for the board.
            // For a 1920x1080 safe area, the command column is min(clamp(576, 280, 520), 844.8) =
            // 520 wide. The status strip is min(clamp(129.6, 64, 112), 259.2) = 112 high, which
            // leaves a 1400x968 board.
            var commandWidth = Mathf.Min(
                Mathf.Clamp(safe.width * 0.30f, 280f, 520f),
                safe.width * 0.44f);
            var statusHeight = Mathf.Min(
                Mathf.Clamp(safe.height * 0.12f, 64f, 112f),
                safe.height * 0.24f);
            var boardWidth = safe.width - commandWidth;
            board = new Rect(
                safe.xMin,
                safe.yMin + statusHeight,
                boardWidth,
                safe.height - statusHeight);
            status = new Rect(
                safe.xMin,
                safe.yMin,
                boardWidth,
                statusHeight);
            command = new Rect(
                safe.xMin + boardWidth,
                safe.yMin,
                commandWidth,
                safe.height);
        }
        else
        {
            // Portrait stacks, from yMin upward, the status strip, then the command panel, then
            // the board. For a 1080x1920 safe area, the status strip is min(clamp(153.6, 72, 112),
            // 288) = 112 high. The command panel is min(clamp(633.6, 300, 600), 844.8) = 600 high,
            // and the board gets the remaining 1208.
            var statusHeight = Mathf.Min(
                Mathf.Clamp(safe.height * 0.08f, 72f, 112f),
                safe.height * 0.15f);
            var commandHeight = Mathf.Min(
                Mathf.Clamp(safe.height * 0.33f, 300f, 600f),
                safe.height * 0.44f);
            var boardHeight = safe.height - statusHeight - commandHeight;
            status = new Rect(
                safe.xMin,
                safe.yMin,
                safe.width,
                statusHeight);
            command = new Rect(
                safe.xMin,
                safe.yMin + statusHeight,
                safe.width,
                commandHeight);
            board = new Rect(
                safe.xMin,
                command.yMax,
                safe.width,
                boardHeight);
        }

        if (!IsValid(board) || !IsValid(command) || !IsValid(status))
        {
            return false;
        }

        // The layout stores the clamped safe rectangle, not the raw safe area passed in.
        layout = new BattleHudLayout(
            screenBounds,
            safe,
            board,
            command,
            status,
            isLandscape);
        return true;
    }

    public bool Equals(BattleHudLayout other) =>
        ScreenBounds == other.ScreenBounds &&
        SafeArea == other.SafeArea &&
        BoardViewport == other.BoardViewport &&
        InformationRegion == other.InformationRegion &&
        ActionRegion == other.ActionRegion &&
        IsLandscape == other.IsLandscape;

    public override bool Equals(object obj) =>
        obj is BattleHudLayout layout && Equals(layout);

    public override int GetHashCode() => HashCode.Combine(
        ScreenBounds,
        SafeArea,
        BoardViewport,
        InformationRegion,
        ActionRegion,
        IsLandscape);

    private static bool IsValid(Rect value) =>
        IsFinite(value) && value.width > 0f && value.height > 0f;

    /// <summary>
    /// Checks the min and max edges for NaN and infinity, so width and height are finite whenever
    /// this passes.
    /// </summary>
    private static bool IsFinite(Rect value) =>
        IsFinite(value.xMin) &&
        IsFinite(value.yMin) &&
        IsFinite(value.xMax) &&
        IsFinite(value.yMax);

    private static bool IsFinite(float value) =>
        !float.IsNaN(value) && !float.IsInfinity(value);
}
