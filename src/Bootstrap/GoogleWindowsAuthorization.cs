/*
 * Runs a browser-based Google authorization-code request with a PKCE verifier and returns the
 * issued code with its state and verifier. It creates a random verifier and its SHA-256 challenge,
 * then passes the loopback redirect URI and challenge to the caller's start delegate. It checks
 * the returned request URL field by field, opens it in the browser and waits on the loopback
 * callback for the code. The running flag allows only one run at a time. A linked token combines
 * the caller's cancellation, a three-minute ceiling and the start's expiry, and cancelling it
 * disposes the callback listener.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace IxlaLix.Tactics.Bootstrap
{
	internal sealed class GoogleWindowsAuthorization
	{
		/// <summary>
		/// Ceiling for the whole run, and also for the callback wait even when the start's expiry
		/// is later.
		/// </summary>
		static readonly TimeSpan MaximumDuration = TimeSpan.FromMinutes(3);
		/// <summary>
		/// Throws on malformed UTF-8 instead of substituting characters, so TryDecode can reject
		/// such input.
		/// </summary>
		static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
		/// <summary>
		/// Authorization URLs must begin with exactly this prefix, and the text after it is parsed
		/// as the query.
		/// </summary>
		const string GoogleEndpoint = "https://accounts.google.com/o/oauth2/v2/auth?";
		readonly Action<Uri> openBrowser;
		/// <summary>
		/// Holds 1 while AuthorizeAsync runs and 0 otherwise; the compare-exchange makes a
		/// concurrent second call throw instead of sharing state.
		/// </summary>
		int running;

		internal GoogleWindowsAuthorization() : this(OpenDefaultBrowser) { }
		internal GoogleWindowsAuthorization(Action<Uri> openBrowser)
		{
			this.openBrowser = openBrowser ?? throw new ArgumentNullException(nameof(openBrowser));
		}

		internal async Task<GoogleWindowsAuthorizationCode> AuthorizeAsync(
			Func<string,string,CancellationToken,Task<GoogleWindowsAuthorizationStart>> start,
			CancellationToken cancellationToken)
		{
			if (start == null) throw new ArgumentNullException(nameof(start));
			cancellationToken.ThrowIfCancellationRequested();
			if (Interlocked.CompareExchange(ref running,1,0) != 0) throw new InvalidOperationException("A Google authorization is already in progress.");
			try
			{
				using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
				{
					deadline.CancelAfter(MaximumDuration);
					using (var callback = new GoogleWindowsLoopbackCallback())
					using (deadline.Token.Register(callback.Dispose))
					{
						// 32 random bytes encode to 44 base64 characters with one '=' of padding,
						// leaving a 43-character verifier.
						byte[] random=new byte[32];
						using(var generator=RandomNumberGenerator.Create())generator.GetBytes(random);
						string verifier=Base64Url(random);
						using(var sha=SHA256.Create())
						{
							// The challenge is the base64url SHA-256 of the ASCII verifier, and
							// ValidateStart requires the URL to carry this exact value with method
							// S256.
							string challenge=Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
							deadline.Token.ThrowIfCancellationRequested();
							// AwaitStartAsync lets the deadline abandon the start task even if the
							// delegate ignores the token.
							var response=await AwaitStartAsync(start(callback.RedirectUri,challenge,deadline.Token),deadline.Token).ConfigureAwait(false);
							Uri authorization=ValidateStart(response,callback.RedirectUri,challenge);
							TimeSpan duration=response.ExpiresAt-DateTimeOffset.UtcNow;
							if(duration<=TimeSpan.Zero)throw new InvalidOperationException("Google authorization has expired.");
							using(var expires=CancellationTokenSource.CreateLinkedTokenSource(deadline.Token))
							{
								expires.CancelAfter(duration<MaximumDuration?duration:MaximumDuration);
								expires.Token.ThrowIfCancellationRequested();
								// Any exception from the browser delegate is replaced by one
								// generic InvalidOperationException.
								try{openBrowser(authorization);} catch(Exception){throw new InvalidOperationException("Could not open the default browser for Google authorization.");}
								string issuedCode=await callback.ReceiveAsync(response.State,expires.Token).ConfigureAwait(false);
								expires.Token.ThrowIfCancellationRequested();
								// Expiry is checked again because the callback can arrive just as
								// the start's lifetime runs out.
								if(response.ExpiresAt<=DateTimeOffset.UtcNow)throw new InvalidOperationException("Google authorization has expired.");
								return new GoogleWindowsAuthorizationCode(response.State,issuedCode,verifier);
							}
						}
					}
				}
			}
			finally{Volatile.Write(ref running,0);}
		}

		/// <summary>
		/// Races the start task against the token. If cancellation wins, a continuation reads any
		/// later fault so it is observed, and OperationCanceledException is thrown. A null task
		/// throws InvalidOperationException.
		/// </summary>
		static async Task<GoogleWindowsAuthorizationStart> AwaitStartAsync(Task<GoogleWindowsAuthorizationStart> start,CancellationToken token)
		{
			if(start==null)throw new InvalidOperationException("Alpha authorization start did not return a task.");
			var canceled=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
			using(token.Register(()=>canceled.TrySetResult(true)))
			{
				if(await Task.WhenAny(start,canceled.Task).ConfigureAwait(false)!=start)
				{
					start.ContinueWith(failed=>{var ignored=failed.Exception;},CancellationToken.None,
						TaskContinuationOptions.OnlyOnFaulted|TaskContinuationOptions.ExecuteSynchronously,TaskScheduler.Default);
					token.ThrowIfCancellationRequested();
				}
				// Checking again after the start wins means a cancellation that fires at the same
				// moment still takes precedence.
				token.ThrowIfCancellationRequested();
				return await start.ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Returns the parsed URL only if every listed query value matches and the state and nonce
		/// are opaque. A response_mode may be absent, but if present it must be "query".
		/// </summary>
		static Uri ValidateStart(GoogleWindowsAuthorizationStart start, string redirect, string challenge)
		{
			if (start == null || !IsOpaque(start.State) || start.ExpiresAt <= DateTimeOffset.UtcNow
				|| start.AuthorizationUrl == null || start.AuthorizationUrl.Length > 4096
				|| !start.AuthorizationUrl.StartsWith(GoogleEndpoint, StringComparison.Ordinal)
				|| !Uri.TryCreate(start.AuthorizationUrl, UriKind.Absolute, out Uri authorization)
				|| !TryReadQuery(start.AuthorizationUrl.Substring(GoogleEndpoint.Length), out var values)
				|| !Has(values, "state", start.State) || !Has(values, "redirect_uri", redirect)
				|| !Has(values, "code_challenge", challenge) || !Has(values, "code_challenge_method", "S256")
				|| !Has(values, "response_type", "code") || !values.TryGetValue("client_id", out string client)
				|| string.IsNullOrWhiteSpace(client) || !values.TryGetValue("nonce", out string nonce)
				|| !IsOpaque(nonce) || !values.TryGetValue("scope", out string scope)
				|| !HasOnlyIdentityScopes(scope) || values.TryGetValue("response_mode", out string responseMode)
				&& responseMode != "query")
				throw new InvalidOperationException("Alpha authorization start returned an invalid Google request.");
			return authorization;
		}
		/// <summary>
		/// "openid email" passes, "email profile" fails without openid, and "openid drive" fails;
		/// repeated scopes are allowed.
		/// </summary>
		static bool HasOnlyIdentityScopes(string scopes)
		{
			bool openIdentity=false;
			string[] parts=scopes.Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries);
			for(int i=0;i<parts.Length;i++)
			{
				if(parts[i]=="openid")openIdentity=true;
				else if(parts[i]!="email" && parts[i]!="profile")return false;
			}
			return openIdentity;
		}
		/// <summary>
		/// Requires 1 to 512 characters of printable ASCII with no space.
		/// </summary>
		static bool IsOpaque(string value)
		{
			if (string.IsNullOrEmpty(value) || value.Length > 512) return false;
			foreach (char c in value) if (c < 33 || c > 126) return false;
			return true;
		}
		static bool Has(Dictionary<string,string> values,string key,string expected)
		{
			string value;
			return values.TryGetValue(key,out value)&&StringComparer.Ordinal.Equals(value,expected);
		}
		/// <summary>
		/// Keys compare ordinally and empty values are allowed. An empty query, an input over 4096
		/// characters, an empty segment, a missing '=', an empty key or any repeated key fails the
		/// whole query.
		/// </summary>
		internal static bool TryReadQuery(string query,out Dictionary<string,string> values)
		{
			values=new Dictionary<string,string>(StringComparer.Ordinal);
			if(string.IsNullOrEmpty(query)||query.Length>4096)return false;
			foreach(string pair in query.Split('&'))
			{
				int separator=pair.IndexOf('=');
				string key,value;
				if(separator<=0||!TryDecode(pair.Substring(0,separator),out key)
					||!TryDecode(pair.Substring(separator+1),out value)||values.ContainsKey(key))return false;
				values.Add(key,value);
			}
			return true;
		}
		/// <summary>
		/// Percent-escapes and plain ASCII become bytes, '+' becomes a space, and the result is
		/// decoded as strict UTF-8. For example, "a%20b+c" gives "a b c". Raw spaces, controls,
		/// non-ASCII and '#' fail, and so does a decoded control character such as "%0A".
		/// </summary>
		static bool TryDecode(string text,out string decoded)
		{
			decoded=null;
			byte[] bytes=new byte[text.Length];
			int length=0;
			for(int i=0;i<text.Length;i++)
			{
				char c=text[i];
				if(c<=32||c>=127||c=='#')return false;
				if(c=='%')
				{
					// Two characters must follow '%'; for "%4", i is 0, i+2 equals the length, and
					// decoding fails.
					if(i+2>=text.Length)return false;
					int high=HexValue(text[++i]),low=HexValue(text[++i]);
					if(high<0||low<0)return false;
					// The buffer has the text's length because each character yields at most one
					// byte.
					bytes[length++]=(byte)((high<<4)|low);
				}
				else bytes[length++]=(byte)(c=='+'?' ':c);
			}
			try{decoded=StrictUtf8.GetString(bytes,0,length);} catch(DecoderFallbackException){return false;}
			foreach(char c in decoded)if(char.IsControl(c))return false;
			return true;
		}
		static int HexValue(char c)
		{
			if(c>='0'&&c<='9')return c-'0';
			if(c>='a'&&c<='f')return c-'a'+10;
			if(c>='A'&&c<='F')return c-'A'+10;
			return -1;
		}
		/// <summary>
		/// Standard base64 with '+' and '/' mapped to '-' and '_' and the '=' padding removed.
		/// </summary>
		static string Base64Url(byte[] bytes)
		{
			return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+','-').Replace('/','_');
		}
		/// <summary>
		/// UseShellExecute hands the URL to the system's default handler; the process object is
		/// disposed at once without waiting.
		/// </summary>
		static void OpenDefaultBrowser(Uri uri)
		{
			var start=new ProcessStartInfo(uri.AbsoluteUri){UseShellExecute=true};
			using(var process=Process.Start(start)){}
		}
	}
}
