/*
 * Holds pure layout maths for the Home screen. Calculate clips the safe area to the screen and
 * picks a wide or tall preset from its aspect ratio. CalculatePrimaryCellSize then divides an area
 * into that preset's grid of primary cells. HomeLayoutMetrics only carries the chosen values.
 */
using System;
using UnityEngine;

namespace IxlaLix.Tactics.Home.Presentation
{
    /// <summary>Pure responsive metrics for the offline Alpha Home entry.</summary>
    public readonly struct HomeLayoutMetrics
    {
        public bool IsWide { get; }
        public float TopFraction { get; }
        public float CastleFraction { get; }
        public float NavigationFraction { get; }
        public int PrimaryColumns { get; }
        public int PrimaryRows { get; }
        public Rect SafeArea { get; }
        public HomeLayoutMetrics(bool isWide, float topFraction, float castleFraction, float navigationFraction, int primaryColumns, int primaryRows, Rect safeArea)
        {
            IsWide = isWide; TopFraction = topFraction; CastleFraction = castleFraction;
            NavigationFraction = navigationFraction; PrimaryColumns = primaryColumns;
            PrimaryRows = primaryRows; SafeArea = safeArea;
        }
    }

    public static class HomeLayout
    {
        const float WideAspect = 1.35f;
        public static HomeLayoutMetrics Calculate(float width, float height, Rect safeArea)
        {
            // Writing the test as !(x > 0f) also rejects NaN, which a plain x <= 0f would let
            // through.
            if (!(width > 0f) || !(height > 0f)) throw new ArgumentOutOfRangeException("width", "Home layout requires positive dimensions.");
            if (!(safeArea.width > 0f) || !(safeArea.height > 0f)) throw new ArgumentOutOfRangeException("safeArea", "Home layout requires a positive safe area.");
            var safe = Intersect(new Rect(0f, 0f, width, height), safeArea);
            // A safe area lying wholly off-screen leaves MinMaxRect with a zero or negative size,
            // which is caught here.
            if (!(safe.width > 0f) || !(safe.height > 0f)) throw new ArgumentException("Home safe area does not intersect the screen.", "safeArea");
            // For example, a 1920×1080 safe area gives 1.78, which is wide, so the layout uses 8
            // columns in 1 row. A 1080×1920 area gives 0.56, so it uses 4 columns in 2 rows. In
            // both presets the top, castle and navigation fractions add up to 1.
            var wide = safe.width / safe.height >= WideAspect;
            return wide ? new HomeLayoutMetrics(true, .13f, .71f, .16f, 8, 1, safe)
                        : new HomeLayoutMetrics(false, .22f, .46f, .32f, 4, 2, safe);
        }
        public static Vector2 CalculatePrimaryCellSize(float availableWidth, float availableHeight, HomeLayoutMetrics metrics, Vector2 spacing)
        {
            if (!(availableWidth > 0f) || !(availableHeight > 0f)) throw new ArgumentOutOfRangeException("availableWidth", "Primary navigation requires positive available dimensions.");
            if (metrics.PrimaryColumns <= 0 || metrics.PrimaryRows <= 0) throw new ArgumentOutOfRangeException("metrics", "Primary navigation requires positive row and column counts.");
            if (spacing.x < 0f || spacing.y < 0f) throw new ArgumentOutOfRangeException("spacing", "Primary navigation spacing cannot be negative.");
            // Spacing is subtracted only between cells. For example, a width of 800 with 4 columns
            // and spacing 10 gives (800 − 30) / 4 = 192.5. The result is floored at 1 when spacing
            // takes up all the room.
            return new Vector2(
                Mathf.Max(1f, (availableWidth - spacing.x * (metrics.PrimaryColumns - 1)) / metrics.PrimaryColumns),
                Mathf.Max(1f, (availableHeight - spacing.y * (metrics.PrimaryRows - 1)) / metrics.PrimaryRows));
        }
        static Rect Intersect(Rect first, Rect second)
        {
            var minX = Mathf.Max(first.xMin, second.xMin); var minY = Mathf.Max(first.yMin, second.yMin);
            var maxX = Mathf.Min(first.xMax, second.xMax); var maxY = Mathf.Min(first.yMax, second.yMax);
            return Rect.MinMaxRect(minX, minY, maxX, maxY);
        }
    }
}
