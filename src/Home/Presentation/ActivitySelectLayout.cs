/*
 * Turns a screen size and safe area into fixed layout metrics for the Activity Select screen.
 * Calculate validates the inputs and clips the safe area to the screen. It then uses the clipped
 * area's aspect ratio to pick a wide or a narrow preset. The read-only struct carries the chosen
 * preset together with that clipped area.
 */
using System;
using UnityEngine;

namespace IxlaLix.Tactics.Home.Presentation;

/// <summary>
/// Immutable layout metrics for the Activity Select surface.
/// </summary>
public readonly struct ActivitySelectLayoutMetrics
{
    public bool IsWide { get; }
    public Rect SafeArea { get; }
    public int HorizontalPadding { get; }
    public int VerticalPadding { get; }
    public float Spacing { get; }
    public float HeaderHeight { get; }
    public float RowHeight { get; }
    public float FooterHeight { get; }

    public ActivitySelectLayoutMetrics(
        bool isWide,
        Rect safeArea,
        int horizontalPadding,
        int verticalPadding,
        float spacing,
        float headerHeight,
        float rowHeight,
        float footerHeight)
    {
        IsWide = isWide;
        SafeArea = safeArea;
        HorizontalPadding = horizontalPadding;
        VerticalPadding = verticalPadding;
        Spacing = spacing;
        HeaderHeight = headerHeight;
        RowHeight = rowHeight;
        FooterHeight = footerHeight;
    }
}

public static class ActivitySelectLayout
{
    public static ActivitySelectLayoutMetrics Calculate(float width, float height, Rect safeArea)
    {
        // Writing the tests as !(x > 0) rejects NaN as well as zero and negative sizes, because
        // every comparison with NaN is false.
        if (!(width > 0f) || !(height > 0f))
        {
            throw new ArgumentOutOfRangeException(nameof(width), "Activity Select requires positive screen dimensions.");
        }

        if (!(safeArea.width > 0f) || !(safeArea.height > 0f))
        {
            throw new ArgumentOutOfRangeException(nameof(safeArea), "Activity Select requires a positive safe area.");
        }

        // Parts of the safe area that lie off screen are dropped; for example, screen 1920x1080
        // with safe area (-10, 0, 2000, 1080) clips to (0, 0, 1920, 1080).
        var clippedSafeArea = Intersect(new Rect(0f, 0f, width, height), safeArea);
        if (!(clippedSafeArea.width > 0f) || !(clippedSafeArea.height > 0f))
        {
            throw new ArgumentException("Activity Select safe area does not intersect the screen.", nameof(safeArea));
        }

        // For example, 1920/1080 ≈ 1.78 gives the wide preset, and 1080/1920 ≈ 0.56 gives the
        // narrow one; a ratio of exactly 1.35 counts as wide because the test is a strict
        // less-than.
        var aspectRatio = clippedSafeArea.width / clippedSafeArea.height;
        const float minimumWideAspectRatio = 1.35f;
        if (aspectRatio < minimumWideAspectRatio)
        {
            // Narrow preset, in constructor order: paddings 24 horizontal and 28 vertical, spacing
            // 10, header 88, row 142, footer 82.
            return new ActivitySelectLayoutMetrics(
                false,
                clippedSafeArea,
                24,
                28,
                10f,
                88f,
                142f,
                82f);
        }

        return new ActivitySelectLayoutMetrics(
            true,
            clippedSafeArea,
            72,
            34,
            12f,
            76f,
            112f,
            70f);
    }

    /// <summary>
    /// When the rectangles do not overlap, a max edge ends up below a min edge, so the result has
    /// zero or negative size, which Calculate then rejects.
    /// </summary>
    private static Rect Intersect(Rect first, Rect second)
    {
        var xMin = Mathf.Max(first.xMin, second.xMin);
        var yMin = Mathf.Max(first.yMin, second.yMin);
        var xMax = Mathf.Min(first.xMax, second.xMax);
        var yMax = Mathf.Min(first.yMax, second.yMax);
        return Rect.MinMaxRect(xMin, yMin, xMax, yMax);
    }
}
