using System;
using System.Threading;

namespace IxlaLix.Tactics.Bootstrap
{
    /// <summary>
    /// The one Alpha service origin. Sign-in, profile, formation, founder, equipment, scrolls,
    /// training, the D1 transport, their journals, the private QA transport and the F02 QA routes
    /// all compare against it. It is configured from the Home scene's serviceOrigin setting
    /// (AlphaGoogleQaSceneEntry); until then every origin-bound feature refuses.
    /// </summary>
    public static class AlphaServiceOrigin
    {
        private static Uri configured;

        /// <summary>The configured origin, or null before configuration.</summary>
        public static Uri Current => Volatile.Read(ref configured);

        /// <summary>
        /// Accepts only a bare non-loopback HTTPS root with no user info, path, query or
        /// fragment, the rule the Alpha client constructor and the scene entry apply to an
        /// origin. A refused value leaves the current origin unchanged.
        /// </summary>
        public static bool TryConfigure(string serviceOrigin)
        {
            if (!Uri.TryCreate(serviceOrigin, UriKind.Absolute, out Uri origin)
                || origin.Scheme != Uri.UriSchemeHttps || origin.Host.Length == 0
                || origin.IsLoopback || origin.UserInfo.Length != 0
                || origin.AbsolutePath != "/" || origin.Query.Length != 0
                || origin.Fragment.Length != 0)
                return false;
            Volatile.Write(ref configured, origin);
            return true;
        }

        /// <summary>
        /// Exact ordinal comparison of the absolute URI. Because AbsoluteUri adds the root slash,
        /// an origin written without a trailing slash still matches, but a different host, port,
        /// scheme or any path does not.
        /// </summary>
        public static bool Matches(Uri origin)
        {
            Uri current = Current;
            return current != null && origin != null && origin.IsAbsoluteUri &&
                string.Equals(origin.AbsoluteUri, current.AbsoluteUri, StringComparison.Ordinal);
        }
    }
}
