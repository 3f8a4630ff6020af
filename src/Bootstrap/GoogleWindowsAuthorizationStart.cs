using System;

namespace IxlaLix.Tactics.Bootstrap
{
	/// <summary>
	/// The Google request the Alpha server prepared: the authorization URL exactly as returned,
	/// its state and its expiry. GoogleWindowsAuthorization checks it before opening a browser.
	/// </summary>
	internal sealed class GoogleWindowsAuthorizationStart
	{
		internal GoogleWindowsAuthorizationStart(string authorizationUrl, string state, DateTimeOffset expiresAt)
		{
			AuthorizationUrl = authorizationUrl;
			State = state;
			ExpiresAt = expiresAt;
		}

		internal string AuthorizationUrl { get; }
		internal string State { get; }
		internal DateTimeOffset ExpiresAt { get; }
	}
}
