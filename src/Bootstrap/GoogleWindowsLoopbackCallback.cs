/*
 * Accepts HTTP callbacks on an OS-chosen IPv4 loopback port until one carries the expected state.
 * Each connection gets one bounded header read, a strict parse of a GET with the exact Host, and a
 * short plain-text reply. A non-matching request gets a 400 reply and the loop keeps accepting. A
 * matching code is returned, and a matching error throws. Dispose stops the listener, and both
 * cancellation and a match use it to end any pending accept.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace IxlaLix.Tactics.Bootstrap
{
	internal sealed class GoogleWindowsLoopbackCallback:IDisposable
	{
		/// <summary>
		/// Per-connection budget for reading and replying, so a stalled client cannot hold up the
		/// accept loop.
		/// </summary>
		static readonly TimeSpan RequestTimeout=TimeSpan.FromSeconds(2);
		readonly TcpListener listener;
		readonly string host;
		/// <summary>
		/// Stays 0 until Dispose first runs.
		/// </summary>
		int disposed;

		internal GoogleWindowsLoopbackCallback()
		{
			listener=new TcpListener(IPAddress.Loopback,0);
			try
			{
				listener.ExclusiveAddressUse=true;
				// The backlog is 8, and if starting fails the listener is stopped before
				// rethrowing.
				listener.Start(8);
				host="127.0.0.1:"+((IPEndPoint)listener.LocalEndpoint).Port.ToString(CultureInfo.InvariantCulture);
				RedirectUri="http://"+host+"/";
			}
			catch{listener.Stop();throw;}
		}
		internal string RedirectUri{get;}
		internal async Task<string> ReceiveAsync(string expectedState,CancellationToken cancellationToken)
		{
			// The state is kept as UTF-8 bytes for the fixed-time comparison in TryReadCallback.
			byte[] expected=Encoding.UTF8.GetBytes(expectedState);
			// Cancellation stops the listener so a pending accept fails, and that socket failure
			// is rethrown as OperationCanceledException.
			using(cancellationToken.Register(Dispose))
			while(true)
			{
				cancellationToken.ThrowIfCancellationRequested();
				TcpClient client;
				try{client=await listener.AcceptTcpClientAsync().ConfigureAwait(false);}
				catch(Exception error)when(cancellationToken.IsCancellationRequested&&IsSocketFailure(error))
				{throw new OperationCanceledException(cancellationToken);}
				using(client)using(var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
				using(timeout.Token.Register(((IDisposable)client).Dispose))
				{
					// The timeout disposes the client, which makes a pending read or write fail;
					// that failure is ignored unless the outer token is cancelled, and the loop
					// moves on.
					timeout.CancelAfter(RequestTimeout);string code=null;bool denied=false;
					try
					{
						using(var stream=client.GetStream())
						{
							string headers=await ReadHeadersAsync(stream,timeout.Token).ConfigureAwait(false);
							timeout.Token.ThrowIfCancellationRequested();
							// On a match the listener stops before the reply is written, so no
							// later connection is accepted.
							if(TryReadCallback(headers,expected,out code,out denied))Dispose();
							await WriteResponseAsync(stream,code!=null,denied,timeout.Token).ConfigureAwait(false);
						}
					}
					catch(Exception error)when(IsSocketFailure(error)||error is OperationCanceledException)
					{cancellationToken.ThrowIfCancellationRequested();}
					cancellationToken.ThrowIfCancellationRequested();
					if(denied)throw new InvalidOperationException("Google authorization was declined or failed. Return to the game to try again.");
					// Code and denied are read outside the try, so a failed reply after a match
					// still returns the code or throws.
					if(code!=null)return code;
				}
			}
		}
		static bool IsSocketFailure(Exception error)
		{
			return error is IOException||error is SocketException||error is ObjectDisposedException||error is InvalidOperationException;
		}
		/// <summary>
		/// Reads into an 8 KB buffer until CRLFCRLF, restarting the scan 3 bytes back so a
		/// terminator split across reads is found. It returns null on end of stream, a full buffer,
		/// any byte after the blank line, or a byte outside printable ASCII plus tab, CR and LF.
		/// </summary>
		static async Task<string> ReadHeadersAsync(NetworkStream stream,CancellationToken token)
		{
			var buffer=new byte[8192];int length=0;
			while(length<buffer.Length)
			{
				int count=await stream.ReadAsync(buffer,length,buffer.Length-length,token).ConfigureAwait(false);
				if(count==0)return null;
				int start=length;length+=count;
				for(int i=Math.Max(start-3,0);i+3<length;i++)
				if(buffer[i]==13&&buffer[i+1]==10&&buffer[i+2]==13&&buffer[i+3]==10)
				{
					if(i+4!=length)return null;
					for(int j=0;j<i;j++){byte value=buffer[j];
						if(value>126||(value<32&&value!=9&&value!=13&&value!=10))return null;}
					return Encoding.ASCII.GetString(buffer,0,i);
				}
			}
			return null;
		}
		/// <summary>
		/// For "GET /?state=s&amp;code=c HTTP/1.1" with the right Host and state, code becomes "c".
		/// The result is true for a code or an error, with denied telling them apart. It requires
		/// exactly one of the two and rejects unlisted keys, a different iss, and error details
		/// that come with a code.
		/// </summary>
		bool TryReadCallback(string headers,byte[] expectedState,out string code,out bool denied)
		{
			code=null;denied=false;if(headers==null)return false;
			string[] lines=headers.Split(new[]{"\r\n"},StringSplitOptions.None);
			string[] request=lines[0].Split(' ');
			if(request.Length!=3||request[0]!="GET"||request[2]!="HTTP/1.1"||!request[1].StartsWith("/?",StringComparison.Ordinal)||!HasExactHost(lines))return false;
			if(!GoogleWindowsAuthorization.TryReadQuery(request[1].Substring(2),out var values)
				||!values.TryGetValue("state",out string state)
				||!CryptographicOperations.FixedTimeEquals(expectedState,Encoding.UTF8.GetBytes(state)))return false;
			foreach(string key in values.Keys)switch(key){case "state":case "code":case "error":case "error_description":case "error_uri":case "scope":case "authuser":case "prompt":case "hd":case "iss":break;default:return false;}
			if(values.TryGetValue("iss",out string issuer)&&issuer!="https://accounts.google.com")return false;
			bool hasCode=values.TryGetValue("code",out string issuedCode),hasError=values.TryGetValue("error",out string error);
			if((hasCode==hasError)||(hasError&&!IsVisibleAscii(error))||(hasCode&&(!IsVisibleAscii(issuedCode)||values.ContainsKey("error_description")||values.ContainsKey("error_uri"))))return false;
			code=issuedCode;denied=hasError;return true;
		}
		/// <summary>
		/// Every header line needs a colon after a token-character name. Transfer-Encoding fails,
		/// Content-Length may appear once and only as 0, and exactly one Host equal to host is
		/// required.
		/// </summary>
		bool HasExactHost(string[] lines)
		{
			bool foundHost=false,foundContentLength=false;
			for(int i=1;i<lines.Length;i++)
			{
				string header=lines[i];int separator=header.IndexOf(':');
				if(separator<=0||header.IndexOfAny(new[]{'\r','\n'})>=0)return false;
				for(int j=0;j<separator;j++)if(!IsHeaderNameCharacter(header[j]))return false;
				string name=header.Substring(0,separator);
				if(name.Equals("Transfer-Encoding",StringComparison.OrdinalIgnoreCase))return false;
				if(name.Equals("Content-Length",StringComparison.OrdinalIgnoreCase)){if(foundContentLength||header.Substring(separator+1).Trim(' ','\t')!="0")return false;foundContentLength=true;}
				if(name.Equals("Host",StringComparison.OrdinalIgnoreCase))
				{
					if(foundHost||header.Substring(separator+1).Trim(' ','\t')!=host)return false;
					foundHost=true;
				}
			}
			return foundHost;
		}
		static bool IsHeaderNameCharacter(char c)
		{
			return (c>='a'&&c<='z')||(c>='A'&&c<='Z')||(c>='0'&&c<='9')||"!#$%&'*+-.^_`|~".IndexOf(c)>=0;
		}
		/// <summary>
		/// Requires 1 to 2048 printable, non-space ASCII characters.
		/// </summary>
		static bool IsVisibleAscii(string value)
		{
			if(string.IsNullOrEmpty(value)||value.Length>2048)return false;
			foreach(char c in value)if(c<'!'||c>'~')return false;
			return true;
		}
		/// <summary>
		/// Status is 200 for a code, 403 for an error and 400 otherwise. The Content-Length is the
		/// message's character count, which equals its byte count because the messages are ASCII.
		/// </summary>
		static Task WriteResponseAsync(NetworkStream stream,bool success,bool denied,CancellationToken token)
		{
			string status=success?"200 OK":denied?"403 Forbidden":"400 Bad Request";
			string message=success?"Return to IxlaLix: Tactics to continue.":
				denied?"Google authorization did not complete. Return to IxlaLix: Tactics.":
				"This request did not match the current authorization.";
			string response="HTTP/1.1 "+status+"\r\nContent-Type: text/plain; charset=utf-8\r\n"+
				"Cache-Control: no-store\r\nReferrer-Policy: no-referrer\r\n"+
				"X-Content-Type-Options: nosniff\r\nConnection: close\r\nContent-Length: "+
				message.Length.ToString(CultureInfo.InvariantCulture)+"\r\n\r\n"+message;
			byte[] bytes=Encoding.ASCII.GetBytes(response);
			return stream.WriteAsync(bytes,0,bytes.Length,token);
		}
		/// <summary>
		/// The exchange makes Stop run once even when cancellation and a match call Dispose
		/// together.
		/// </summary>
		public void Dispose()
		{
			if(Interlocked.Exchange(ref disposed,1)==0)listener.Stop();
		}
	}
}
