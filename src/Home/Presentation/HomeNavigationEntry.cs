/*
 * Defines an immutable, validated description of one Home navigation button. CreateCanonical
 * builds the fixed set of twelve entries, with Order counted separately among primary entries (0
 * to 7) and secondary entries (0 to 3). Entry's available flag maps to Active or ComingSoon.
 */
using System;
using System.Collections.Generic;

namespace IxlaLix.Tactics.Home.Presentation
{
    /// <summary>Presentation-local view of a Home navigation destination.</summary>
    public sealed class HomeNavigationEntry
    {
        public HomeNavigationDestination Destination { get; }
        public string Label { get; }
        public string Sigil { get; }
        public HomeNavigationAvailability Availability { get; }
        public bool IsPrimary { get; }
        public int Order { get; }
        public HomeNavigationEntry(HomeNavigationDestination destination, string label, string sigil, HomeNavigationAvailability availability, bool isPrimary, int order)
        {
            // Enum.IsDefined rejects integers cast to the enum that match no named member.
            if (!Enum.IsDefined(typeof(HomeNavigationDestination), destination)) throw new ArgumentOutOfRangeException("destination");
            if (string.IsNullOrWhiteSpace(label)) throw new ArgumentException("Home label is required.", "label");
            if (string.IsNullOrWhiteSpace(sigil)) throw new ArgumentException("Home sigil is required.", "sigil");
            if (!Enum.IsDefined(typeof(HomeNavigationAvailability), availability)) throw new ArgumentOutOfRangeException("availability");
            if (order < 0) throw new ArgumentOutOfRangeException("order");
            Destination = destination; Label = label; Sigil = sigil; Availability = availability;
            IsPrimary = isPrimary; Order = order;
        }
        public static IReadOnlyList<HomeNavigationEntry> CreateCanonical()
        {
            // Every call builds new entry objects, and Array.AsReadOnly stops callers from
            // replacing elements in the list.
            return Array.AsReadOnly(new[]
            {
                Entry(HomeNavigationDestination.Battle, "BATTLE", "X", true, 0, true),
                Entry(HomeNavigationDestination.Units, "UNITS", "U", true, 1, true),
                Entry(HomeNavigationDestination.Inventory, "INVENTORY", "I", true, 2, true),
                Entry(HomeNavigationDestination.Summon, "SUMMON", "S", true, 3, true),
                Entry(HomeNavigationDestination.Shop, "SHOP", "$", false, 4, true),
                Entry(HomeNavigationDestination.Missions, "MISSIONS", "M", false, 5, true),
                Entry(HomeNavigationDestination.Events, "EVENTS", "E", false, 6, true),
                Entry(HomeNavigationDestination.Guild, "GUILD", "G", false, 7, true),
                Entry(HomeNavigationDestination.Mail, "MAIL", "@", false, 0, false),
                Entry(HomeNavigationDestination.Profile, "PROFILE", "P", true, 1, false),
                Entry(HomeNavigationDestination.Settings, "SETTINGS", "O", true, 2, false),
                Entry(HomeNavigationDestination.Codex, "CODEX", "C", false, 3, false)
            });
        }
        /// <summary>
        /// This parameter order differs from the constructor's: order comes before primary here.
        /// </summary>
        static HomeNavigationEntry Entry(HomeNavigationDestination destination, string label, string sigil, bool available, int order, bool primary)
        { return new HomeNavigationEntry(destination, label, sigil, available ? HomeNavigationAvailability.Active : HomeNavigationAvailability.ComingSoon, primary, order); }
    }
}
