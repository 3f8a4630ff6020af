namespace IxlaLix.Tactics.Bootstrap
{
	/// <summary>
	/// The code the loopback reply carried, with the state it answered and the PKCE verifier the
	/// server needs to redeem it.
	/// </summary>
	internal sealed class GoogleWindowsAuthorizationCode
	{
		internal GoogleWindowsAuthorizationCode(string state, string authorizationCode, string codeVerifier)
		{
			State = state;
			AuthorizationCode = authorizationCode;
			CodeVerifier = codeVerifier;
		}

		internal string State { get; }
		internal string AuthorizationCode { get; }
		internal string CodeVerifier { get; }
	}
}
