
/*
 * Maps a shop server status to a fixed player-facing message, with an upper-case heading and an
 * explanation separated by a blank line.
 */
namespace IxlaLix.Tactics.Home.Presentation
{
    internal static class AlphaShopStatusText
    {
        /// <summary>
        /// Never returns null. Every path, including values outside the named enum members, ends in
        /// one of four constant strings.
        /// </summary>
        internal static string Describe(AlphaShopServerStatus status)
        {
            switch (status)
            {
                case AlphaShopServerStatus.NoOffer: return "NO OFFERS AVAILABLE\n\nCOMING SOON — purchases are unavailable in this build.";
                case AlphaShopServerStatus.Pending: return "DELIVERY PENDING\n\nThe service is still checking delivery. Check again later.";
                case AlphaShopServerStatus.Delivered: return "DELIVERY CONFIRMED\n\nThe service confirmed delivery to this account.";
                // Divergence and any status without its own case get the review text.
                case AlphaShopServerStatus.Divergence:
                default: return "DELIVERY NEEDS REVIEW\n\nThe service could not verify delivery. Contact support before trying again.";
            }
        }
    }
}
