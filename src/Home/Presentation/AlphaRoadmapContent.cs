/*
 * Defines read-only roadmap data for display. Its type initializer builds 30 Story slots (ten
 * stages in NORMAL, HARD and HELL), a ten-slot Dungeon template and five element regions of ten
 * floors each. Every row reports IsPlayable as false, and floors are always Locked with a null
 * encounter id. The constructors validate their input and throw, so a malformed row fails type
 * initialization instead of producing a mismatched label.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace IxlaLix.Tactics.Home.Presentation
{
    /// <summary>Immutable display-only roadmap row. It has no dispatch surface.</summary>
    public sealed class BattlePlannedSlot
    {
        public int StageNumber { get; }
        public string Difficulty { get; }
        public string Label { get; }
        public bool MiniBoss { get; }
        public bool Boss { get; }
        public bool IsPlayable => false;

        internal BattlePlannedSlot(int stageNumber, string difficulty, bool miniBoss, bool boss)
        {
            // Stage numbers run from 1 to 10 inclusive.
            if (stageNumber < 1 || stageNumber > 10) throw new ArgumentOutOfRangeException(nameof(stageNumber));
            if (difficulty == null) throw new ArgumentNullException(nameof(difficulty));
            // An empty difficulty marks a Dungeon template slot; any non-empty value marks a Story
            // phase and must be NORMAL, HARD or HELL, compared ordinally.
            bool story = difficulty.Length != 0;
            if (story && !StringComparer.Ordinal.Equals(difficulty, "NORMAL") && !StringComparer.Ordinal.Equals(difficulty, "HARD") && !StringComparer.Ordinal.Equals(difficulty, "HELL"))
                throw new ArgumentException("Use one approved Story difficulty label.", nameof(difficulty));
            if (story && (miniBoss || boss)) throw new ArgumentException("No Story boss placement has been defined.");
            // A Dungeon slot must flag the mini-boss exactly at 5 and the boss exactly at 10;
            // stage 5 with miniBoss false, or stage 3 with boss true, throws.
            if (!story && (miniBoss != (stageNumber == 5) || boss != (stageNumber == 10)))
                throw new ArgumentException("The unavailable Dungeon template marks only level 5 and level 10.");
            StageNumber = stageNumber;
            Difficulty = difficulty;
            MiniBoss = miniBoss;
            Boss = boss;
            // The "00" format pads the number, so 3 becomes "03".
            string number = stageNumber.ToString("00", CultureInfo.InvariantCulture);
            // Stage 3 HARD gives "PHASE 03 / HARD / NOT AVAILABLE"; Dungeon stage 7 gives "FLOOR
            // 07 / ADVANCED ENCOUNTER / NOT AVAILABLE" and stage 5 gives "FLOOR 05 / MINI-BOSS /
            // NOT AVAILABLE".
            Label = story
                ? "PHASE " + number + " / " + difficulty + " / NOT AVAILABLE"
                : "FLOOR " + number + (miniBoss ? " / MINI-BOSS" : boss ? " / BOSS" : stageNumber >= 6 ? " / ADVANCED ENCOUNTER" : " / NORMAL ENCOUNTER") + " / NOT AVAILABLE";
        }
    }

    /// <summary>One inert Dungeon roadmap row. Inputs and commands are intentionally absent.</summary>
    public sealed class BattleDungeonFloor
    {
        public string Key { get; }
        public string Element { get; }
        public int FloorNumber { get; }
        public string Title { get; }
        public BattleDungeonFloorKind Kind { get; }
        public Session.ActivityAvailability State => Session.ActivityAvailability.Locked;
        public string EncounterId => null;
        public bool IsPlayable => false;

        internal BattleDungeonFloor(string element, int floorNumber)
        {
            // IsElement matches five exact lowercase keys, so "Fire" is rejected.
            if (!BattleDungeonRegion.IsElement(element)) throw new ArgumentException("Choose one approved lowercase element key.", nameof(element));
            if (floorNumber < 1 || floorNumber > 10) throw new ArgumentOutOfRangeException(nameof(floorNumber));
            Element = element;
            FloorNumber = floorNumber;
            // Floor 5 of wind gets the key "planned.wind.floor.05".
            Key = "planned." + element + ".floor." + floorNumber.ToString("00", CultureInfo.InvariantCulture);
            // Floor 10 is Boss and floor 5 is MiniBoss; floors 1 to 4 are Normal and 6 to 9 are
            // Advanced.
            Kind = floorNumber == 10 ? BattleDungeonFloorKind.Boss : floorNumber == 5 ? BattleDungeonFloorKind.MiniBoss : floorNumber < 6 ? BattleDungeonFloorKind.Normal : BattleDungeonFloorKind.Advanced;
            // MiniBoss gets a hyphenated label and other kinds use the uppercased enum name; floor
            // 10 of fire is titled "FIRE / FLOOR 10 / BOSS / NOT AVAILABLE".
            string kind = Kind == BattleDungeonFloorKind.MiniBoss ? "MINI-BOSS" : Kind.ToString().ToUpperInvariant();
            Title = element.ToUpperInvariant() + " / FLOOR " + floorNumber.ToString("00", CultureInfo.InvariantCulture) + " / " + kind + " / NOT AVAILABLE";
        }
    }

    /// <summary>A fixed ascending ten-floor Dungeon region for one element.</summary>
    public sealed class BattleDungeonRegion
    {
        public string ElementKey { get; }
        public string Title { get; }
        public IReadOnlyList<BattleDungeonFloor> Floors { get; }

        internal BattleDungeonRegion(string elementKey)
        {
            if (!IsElement(elementKey)) throw new ArgumentException("Choose one approved lowercase element key.", nameof(elementKey));
            ElementKey = elementKey;
            Title = elementKey.ToUpperInvariant() + " DUNGEON / ALPHA ROADMAP";
            var floors = new BattleDungeonFloor[10];
            // Floor n is stored at index n−1, so the list ascends from floor 1 to 10.
            for (int floor = 1; floor <= 10; floor++) floors[floor - 1] = new BattleDungeonFloor(elementKey, floor);
            // The read-only wrapper keeps callers from replacing floors through the returned list.
            Floors = Array.AsReadOnly(floors);
        }

        internal static bool IsElement(string value) =>
            value == "fire" || value == "water" || value == "wind" || value == "light" || value == "dark";
    }

    /// <summary>
    /// Ten Story stages in three difficulties plus five ten-floor Dungeon regions form one inert Alpha tree.
    /// Public lists are read-only collections.
    /// </summary>
    public static class BattleContentRoadmap
    {
        private static readonly IReadOnlyList<BattlePlannedSlot> story = Array.AsReadOnly(BuildStory());
        private static readonly IReadOnlyList<BattlePlannedSlot> dungeonTemplate = Array.AsReadOnly(BuildDungeonTemplate());
        private static readonly IReadOnlyList<BattleDungeonRegion> dungeonRegions = Array.AsReadOnly(BuildDungeonRegions());
        public const string DailyPlanned = "DAILY CHECK-IN / PLANNED / NOT AVAILABLE. No calendar, claims or rewards are connected.";

        public static IReadOnlyList<BattlePlannedSlot> Story => story;
        public static IReadOnlyList<BattleDungeonRegion> DungeonRegions => dungeonRegions;

        /// <summary>Compatibility view of the ten-floor Dungeon template.</summary>
        public static IReadOnlyList<BattlePlannedSlot> DungeonTemplate => dungeonTemplate;

        private static BattleDungeonRegion[] BuildDungeonRegions()
        {
            // Regions appear in this order, and each key must pass IsElement or the type
            // initializer throws.
            string[] elements = { "fire", "water", "wind", "light", "dark" };
            var regions = new BattleDungeonRegion[elements.Length];
            for (int index = 0; index < regions.Length; index++) regions[index] = new BattleDungeonRegion(elements[index]);
            return regions;
        }

        private static BattlePlannedSlot[] BuildStory()
        {
            // 30 slots are 10 stages times 3 difficulties, stored stage-major: indexes 0 to 2 are
            // stage 1 NORMAL, HARD and HELL, and index 3 is stage 2 NORMAL.
            var slots = new BattlePlannedSlot[30];
            string[] difficulties = { "NORMAL", "HARD", "HELL" };
            int index = 0;
            for (int stage = 1; stage <= 10; stage++)
                foreach (string difficulty in difficulties) slots[index++] = new BattlePlannedSlot(stage, difficulty, false, false);
            return slots;
        }

        private static BattlePlannedSlot[] BuildDungeonTemplate()
        {
            var template = new BattlePlannedSlot[10];
            for (int stage = 1; stage <= 10; stage++)
                template[stage - 1] = new BattlePlannedSlot(stage, string.Empty, stage == 5, stage == 10);
            return template;
        }
    }
}
