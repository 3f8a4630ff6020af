/*
 * Shows a full-screen overlay card for destinations that have no live feature. The constructor
 * builds a hidden UI tree on the canvas with a title, a details text, a back button and a Claim
 * button that is never made interactive. Open and OpenShop fill in the card, hide the Home view
 * through the supplied callback and show the overlay; Close reverses this. OpenShop returns an
 * updater that can rewrite the shop text only while that same shop visit is still on screen. Shop
 * visits are told apart by a fresh token object for each visit.
 */
using System;
using IxlaLix.Tactics.UI.Presentation;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxlaLix.Tactics.Home.Presentation
{
    /// <summary>Disabled-offline destination card; not a server Store/Check-in surface.</summary>
    internal sealed class HomePrototypePanel
    {
        readonly RectTransform root;
        readonly TextMeshProUGUI title;
        readonly TextMeshProUGUI details;
        readonly Action<bool> homeVisibility;
        /// <summary>
        /// This holds the token for the current shop visit and is null whenever the shop is not
        /// showing.
        /// </summary>
        object shopVisit;

        public Button ClaimButton { get; }
        public bool IsOpen { get { return root != null && root.gameObject.activeSelf; } }
        public HomeNavigationDestination Destination { get; private set; }

        public HomePrototypePanel(UnityEngine.RectTransform canvas, Action<bool> setHomeVisible)
        {
            if (setHomeVisible == null) throw new ArgumentNullException("setHomeVisible");
            homeVisibility = setHomeVisible;
            root = FantasyUiTheme.CreateRect(canvas, "Home Offline Destination", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            // Making the full-screen backdrop a raycast target keeps clicks from reaching the Home
            // UI underneath.
            FantasyUiTheme.AddPanel(root, FantasyUiTheme.Midnight).raycastTarget = true;
            var card = FantasyUiTheme.CreateRect(root, "Offline Destination Card", new Vector2(.08f, .12f), new Vector2(.92f, .88f), Vector2.zero, Vector2.zero);
            FantasyUiTheme.AddOutline(FantasyUiTheme.AddPanel(card, FantasyUiTheme.DeepBlue), FantasyUiTheme.Gold, 2f);
            title = FantasyUiTheme.CreateText(card, "Offline Destination Title", "", 30f, FantasyUiTheme.Gold, TextAlignmentOptions.Center);
            Place((RectTransform)title.transform, new Vector2(.06f, .77f), new Vector2(.94f, .96f)); title.enableAutoSizing = true; title.fontSizeMin = 16f;
            details = FantasyUiTheme.CreateText(card, "Offline Destination Details", "", 22f, FantasyUiTheme.Ivory, TextAlignmentOptions.Center);
            Place((RectTransform)details.transform, new Vector2(.08f, .24f), new Vector2(.92f, .76f)); details.enableAutoSizing = true; details.fontSizeMin = 13f;
            Place((RectTransform)FantasyNavigationButton.Create(card, "Offline Back Home", "BACK HOME", "<", Close).transform, new Vector2(.30f, .04f), new Vector2(.70f, .20f));
            // The claim row covers .21 to .32 of the card, which overlaps the default details
            // area. When the row is shown, Show raises the bottom of the details to .34 to make
            // room.
            var claim = FantasyUiTheme.CreateRect(card, "Daily Check-in Claim", new Vector2(.15f, .21f), new Vector2(.85f, .32f), Vector2.zero, Vector2.zero);
            ClaimButton = claim.gameObject.AddComponent<Button>();
            // Nothing in this class sets interactable to true or adds a click listener.
            ClaimButton.targetGraphic = FantasyUiTheme.AddPanel(claim, FantasyUiTheme.Disabled); ClaimButton.interactable = false;
            var label = FantasyUiTheme.CreateText(claim, "Label", "CLAIM / NOT AVAILABLE", 17f, FantasyUiTheme.Ivory, TextAlignmentOptions.Center);
            label.enableAutoSizing = true; label.fontSizeMin = 11f;
            // The overlay starts hidden, so IsOpen stays false until the first Show.
            claim.gameObject.SetActive(false); root.gameObject.SetActive(false);
        }

        public void Open(HomeNavigationDestination destination)
        {
            // Shop goes through the status path, starting with NoOffer.
            if (destination == HomeNavigationDestination.Shop) { OpenShop(AlphaShopServerStatus.NoOffer); return; }
            string body;
            switch (destination)
            {
                case HomeNavigationDestination.Missions: body = "LOCAL OBJECTIVES PREVIEW\n\nExplore the three existing activities, build a two-unit formation and inspect your collection.\nNo mission tracking or additional rewards are connected."; break;
                case HomeNavigationDestination.Events: body = "DAILY CHECK-IN / PLANNED / NOT AVAILABLE. No calendar, claims or rewards are connected.\n\nThis Alpha is local and offline. No clock or calendar is active."; break;
                case HomeNavigationDestination.Guild: body = "OFFLINE PROTOTYPE\n\nGuilds are not connected.\nNo account, multiplayer, chat or membership is created."; break;
                case HomeNavigationDestination.Mail: body = "LOCAL INBOX PREVIEW\n\nNo messages or attachments.\nThis screen cannot claim rewards or contact a server."; break;
                case HomeNavigationDestination.Codex: body = "CHARACTER INDEX\n\nThe existing collection can be inspected through Units.\nThe provisional expanded roster preview is prepared in the next content slice."; break;
                // Any other destination throws, including active ones such as Battle.
                default: throw new ArgumentOutOfRangeException("destination");
            }
            // Clearing the token makes any updater left over from an earlier shop visit do
            // nothing.
            shopVisit = null;
            Show(destination, body + "\n\nCOMING SOON — gameplay features are not connected.");
        }

        internal Action<AlphaShopServerStatus> OpenShop(AlphaShopServerStatus status)
        {
            // For example, if visit A is closed and the shop is reopened as visit B, A's updater
            // compares its token with B's and does nothing.
            var visit = new object(); shopVisit = visit;
            Show(HomeNavigationDestination.Shop, AlphaShopStatusText.Describe(status));
            return delegate(AlphaShopServerStatus updated)
            {
                // The extra checks also block updates once the card is closed or showing another
                // destination.
                if (shopVisit == visit && IsOpen && Destination == HomeNavigationDestination.Shop)
                    details.text = AlphaShopStatusText.Describe(updated);
            };
        }

        void Show(HomeNavigationDestination destination, string text)
        {
            // The Events destination doubles as the daily check-in card, which shows the claim
            // row.
            Destination = destination; var checkIn = destination == HomeNavigationDestination.Events;
            // Other titles are the enum name in upper case; for example, Mail becomes "MAIL".
            title.text = checkIn ? "DAILY CHECK-IN / PLANNED" : destination.ToString().ToUpperInvariant();
            ClaimButton.gameObject.SetActive(checkIn);
            Place((RectTransform)details.transform, new Vector2(.08f, checkIn ? .34f : .24f), new Vector2(.92f, .76f));
            details.text = text;
            // The safe area is refreshed on every show so the overlay fits the current screen.
            // Home is hidden before the overlay is activated.
            ApplySafeArea(); homeVisibility(false); root.gameObject.SetActive(true);
        }

        /// <summary>
        /// Clearing the token first keeps a pending shop updater from writing to the closed card.
        /// </summary>
        public void Close() { shopVisit = null; root.gameObject.SetActive(false); homeVisibility(true); }

        public void ApplySafeArea()
        {
            // Max(1, …) prevents division by zero, and an empty safe area falls back to the whole
            // screen. For example, a 1000×2000 screen with a safe area of (0, 100, 1000, 1800)
            // gives anchors from (0, .05) to (1, .95).
            var w = Mathf.Max(1, Screen.width); var h = Mathf.Max(1, Screen.height); var safe = Screen.safeArea;
            if (safe.width <= 0f || safe.height <= 0f) safe = new Rect(0, 0, w, h);
            root.anchorMin = new Vector2(Mathf.Clamp01(safe.xMin / w), Mathf.Clamp01(safe.yMin / h));
            root.anchorMax = new Vector2(Mathf.Clamp01(safe.xMax / w), Mathf.Clamp01(safe.yMax / h));
            root.offsetMin = root.offsetMax = Vector2.zero;
        }

        static void Place(RectTransform item, Vector2 minimum, Vector2 maximum)
        { item.anchorMin = minimum; item.anchorMax = maximum; item.offsetMin = item.offsetMax = Vector2.zero; }
    }
}
