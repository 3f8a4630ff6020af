/*
 * Fetches a per-session admission document from the service origin with an authenticated GET and
 * turns it into a parsed PublicD1AdmissionV2 (ReadAsync) or into a RequireEconomicPin delegate
 * (PrepareEconomicAuthorizationAsync). Both paths check the session first, then cap a linked token
 * at the smaller of the session's remaining lifetime and the capability timeout. They reject
 * encoded responses or ones with forbidden headers before reading any body, and turn an empty 401,
 * 403 or 503 into AlphaGoogleQaException. The body is streamed under a byte limit into a parser
 * callback. QaOriginHandler sits under the HTTP client and refuses requests aimed outside the QA
 * TLS policy's destination.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace IxlaLix.Tactics.Bootstrap
{
    internal sealed partial class AlphaGoogleApiClient : IDisposable
    {
        /// <summary>
        /// Produced only by PrepareEconomicAuthorizationAsync, which binds it to the Check method
        /// of the parsed admission; callers get no other way to build one here.
        /// </summary>
        internal delegate string RequireEconomicPin(Guid account, object currentOwner, Guid originalStart, EconomicAction action, Guid operationKey, Guid? battle);

        /// <summary>
        /// Passed through the pin delegate unchanged; this file gives the members no further
        /// meaning.
        /// </summary>
        internal enum EconomicAction
        {
            Start,
            RecoverStart,
            Command,
            RecoverCommand,
            History
        }

        internal sealed partial class PublicD1AdmissionV2
        {
            /// <summary>
            /// Picks the endpoint by precedence: a nonzero windFloor selects the campaign path,
            /// otherwise balance beats equipment, which beats kits, with v2 as the fallback. The
            /// same flags and windFloor go to Parse, so the parser matches the endpoint it asked.
            /// </summary>
            public static async Task<PublicD1AdmissionV2> ReadAsync(AlphaGoogleApiClient api, CrossroadsD1TransportCapability capability, CancellationToken token, AlphaSession session, bool kits, bool equipment, bool balance, int windFloor = 0)
            {
                // windFloor must lie in 0..ProfilePageSize inclusive; zero means an admission
                // endpoint rather than a campaign page.
                if (windFloor < 0 || windFloor > ProfilePageSize) throw new ArgumentOutOfRangeException(nameof(windFloor));
                // Fails fast, before any network call, unless the feature flag is on and the
                // session has an account, an accepted origin and a well-formed token.
                if (!api.publicEconomicD1 || capability == null || session == null || session.AccountId == Guid.Empty ||
                    !api.AcceptsD1SessionOrigin(session.ServiceOrigin) || !IsSessionToken(session.AccessToken))
                    throw new InvalidOperationException("Public D1 admission v2 requires the current invited session.");
                using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    // A session that has already expired ends as a cancellation, not as a request
                    // sent with a stale token.
                    var remainingSession = session.ExpiresAt - DateTimeOffset.UtcNow;
                    if (remainingSession <= TimeSpan.Zero) throw new OperationCanceledException();
                    // The deadline is whichever comes first. For example, 30 seconds of session
                    // left and a 10 second capability timeout cancel after 10 seconds; 4 seconds
                    // left cancels after 4.
                    linked.CancelAfter(remainingSession < capability.Timeout ? remainingSession : capability.Timeout);
                    linked.Token.ThrowIfCancellationRequested();
                    // Example: kits and balance both true with windFloor 0 request
                    // d1-admission-v5, because balance is tested first.
                    using (var request = new HttpRequestMessage(HttpMethod.Get,
                        new Uri(api.origin, windFloor != 0 ? CampaignPath(windFloor) : balance ? "/api/v1/alpha/d1-admission-v5" : equipment ? "/api/v1/alpha/d1-admission-v4" : kits ? "/api/v1/alpha/d1-admission-v3" : "/api/v1/alpha/d1-admission-v2")))
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
                        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        // Descendant DTOs stay unmaterialized. HttpCompletionOption.ResponseContentRead
                        // could allocate an unbounded private-account string before the checked parser sees it.
                        using (var response = await api.client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false))
                        {
                            linked.Token.ThrowIfCancellationRequested();
                            // Content can be null, so headers may be null; later checks treat that
                            // as a bad response on the OK path.
                            var headers = response.Content?.Headers;
                            // Reject before body allocation.
                            if (response.Headers.Any(IsV2ReceiptHeader) || (headers != null && (headers.Contains("Content-Encoding") ||
                                headers.Any(IsV2ReceiptHeader))))
                                throw InvalidJson();
                            // Only 401, 403 and 503 count as expected refusals; any other non-OK
                            // status is treated like malformed JSON.
                            if (response.StatusCode != HttpStatusCode.OK)
                            {
                                if (response.StatusCode != HttpStatusCode.Unauthorized && response.StatusCode != HttpStatusCode.Forbidden &&
                                    response.StatusCode != HttpStatusCode.ServiceUnavailable)
                                    throw InvalidJson();
                                // A refusal must carry no body. A positive Content-Length is
                                // rejected at once, and the one-byte read catches a body sent
                                // without a length, such as a chunked one.
                                var contentLength = headers?.ContentLength;
                                if (contentLength.GetValueOrDefault() > 0) throw InvalidJson();
                                if (response.Content != null)
                                {
                                    using (var stream = await AcquireStreamAsync(response.Content, linked.Token).ConfigureAwait(false))
                                    {
                                        if (await stream.ReadAsync(new byte[1], 0, 1, linked.Token).ConfigureAwait(false) != 0) throw InvalidJson();
                                    }
                                }
                                linked.Token.ThrowIfCancellationRequested();
                                // The refusal is reported with its status only, and only after the
                                // body is confirmed empty and the token is still live.
                                throw new AlphaGoogleQaException(response.StatusCode, false, null);
                            }
                            // A success must say no-store and be application/json with exactly one
                            // parameter, a utf-8 charset. For example, adding a second parameter
                            // after the charset fails the Parameters.Count test.
                            if (headers == null || !string.Equals(RequireD1Header(response.Headers, "Cache-Control"), "no-store", StringComparison.OrdinalIgnoreCase) ||
                                !MediaTypeHeaderValue.TryParse(RequireD1Header(headers, "Content-Type"), out var type) ||
                                !string.Equals(type.MediaType, "application/json", StringComparison.OrdinalIgnoreCase) || type.Parameters.Count != 1 ||
                                !string.Equals(type.CharSet?.Trim('"'), "utf-8", StringComparison.OrdinalIgnoreCase))
                                throw InvalidJson();
                            // Stays null when no Content-Length is sent, and the stream limit
                            // alone then bounds the body.
                            var declared = (int?)null;
                            // The limit is the smaller of the local cap and the capability's. For
                            // example, AdmissionLimit 2048 with ResponseBytes 4096 gives 2048.
                            var responseLimit = Math.Min(windFloor == 0 ? AdmissionLimit : TrainingResponseLimit, capability.ResponseBytes);
                            if (headers.Contains("Content-Length"))
                            {
                                var raw = RequireD1Header(headers, "Content-Length");
                                // The length must be plain digits (NumberStyles.None bars signs
                                // and spaces), positive, within the limit and in canonical form,
                                // so "0042" fails because it prints back as "42". It is also
                                // refused alongside Transfer-Encoding.
                                if (!int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var length) || length <= 0 ||
                                    length > responseLimit || raw != length.ToString(CultureInfo.InvariantCulture) ||
                                    response.Headers.Contains("Transfer-Encoding")) throw InvalidJson();
                                declared = length;
                            }
                            // ReadResponseAsync reads at most responseLimit bytes and then calls
                            // the callback, which checks that the byte count matches any declared
                            // length before parsing.
                            var body = await ReadResponseAsync(response.Content, responseLimit, (bytes, length) =>
                            {
                                if (declared != null && declared.Value != length) throw InvalidJson();
                                return Parse(bytes, length, session, kits, equipment, balance, windFloor);
                            }, linked.Token).ConfigureAwait(false);
                            linked.Token.ThrowIfCancellationRequested();
                            // If the session expired while the body was read, the parsed result is
                            // dropped and the call ends as cancelled.
                            if (session.ExpiresAt <= DateTimeOffset.UtcNow) throw new OperationCanceledException();
                            return body;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Placed between the HTTP client and its transport handler, so every request sent through
        /// it passes the destination check first.
        /// </summary>
        private sealed class QaOriginHandler : DelegatingHandler
        {
            private readonly AlphaGoogleQaTlsTrust policy;
            internal QaOriginHandler(HttpClientHandler transport, AlphaGoogleQaTlsTrust policy) : base(transport) { this.policy = policy; }
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // Requests with an explicit Host header are refused along with null requests and
                // URIs the policy disallows, so the Host sent is the one taken from the request
                // URI.
                if (request == null || request.Headers.Host != null || !policy.AllowsDestination(request.RequestUri))
                    throw new HttpRequestException("The private QA TLS request is outside its configured origin.");
                return base.SendAsync(request, cancellationToken);
            }
        }

        /// <summary>
        /// Runs the same session checks, deadline and refusal handling as ReadAsync against the
        /// fixed d1-admission path. The difference is that it returns the admission's pin check as
        /// a delegate instead of the admission itself.
        /// </summary>
        internal async Task<RequireEconomicPin> PrepareEconomicAuthorizationAsync(AlphaSession session, CrossroadsD1TransportCapability capability, CancellationToken token)
        {
            if (!publicEconomicD1 || capability == null || session == null || session.AccountId == Guid.Empty ||
                !AcceptsD1SessionOrigin(session.ServiceOrigin) || !IsSessionToken(session.AccessToken))
                throw new InvalidOperationException("The public D1 admission requires the current invited session.");
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                var remainingSession = session.ExpiresAt - DateTimeOffset.UtcNow;
                if (remainingSession <= TimeSpan.Zero) throw new OperationCanceledException();
                linked.CancelAfter(remainingSession < capability.Timeout ? remainingSession : capability.Timeout);
                linked.Token.ThrowIfCancellationRequested();
                using (var request = new HttpRequestMessage(HttpMethod.Get, new Uri(origin, "/api/v1/alpha/d1-admission")))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    // The descendant DTOs are discarded only after a cooperative parser check.
                    // Requesting string content before that check could materialize an
                    // unbounded private-account body, so keep the original network stream.
                    using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false))
                    {
                        linked.Token.ThrowIfCancellationRequested();
                        var headers = response.Content?.Headers;
                        // The forbidden-header test here is HasAdmissionRewardHeaders on both
                        // header sets, not the receipt-header test ReadAsync uses.
                        if (headers?.Contains("Content-Encoding") == true ||
                            HasAdmissionRewardHeaders(response.Headers) || (headers != null && HasAdmissionRewardHeaders(headers)))
                            throw InvalidJson();
                        if (response.StatusCode != HttpStatusCode.OK)
                        {
                            if (response.StatusCode != HttpStatusCode.Unauthorized && response.StatusCode != HttpStatusCode.Forbidden &&
                                response.StatusCode != HttpStatusCode.ServiceUnavailable)
                                throw InvalidJson();
                            var contentLength = headers?.ContentLength;
                            if (contentLength.GetValueOrDefault() > 0) throw InvalidJson();
                            if (response.Content != null)
                            {
                                using (var stream = await AcquireStreamAsync(response.Content, linked.Token).ConfigureAwait(false))
                                {
                                    if (await stream.ReadAsync(new byte[1], 0, 1, linked.Token).ConfigureAwait(false) != 0) throw InvalidJson();
                                }
                            }
                            linked.Token.ThrowIfCancellationRequested();
                            throw new AlphaGoogleQaException(response.StatusCode, false, null);
                        }
                        // Reads the media type and charset through the parsed ContentType property
                        // and does not count parameters. A missing ContentType gives a null media
                        // type, which fails the first comparison before CharSet is read.
                        if (headers == null || !string.Equals(RequireD1Header(response.Headers, "Cache-Control"), "no-store", StringComparison.OrdinalIgnoreCase) ||
                            !string.Equals(headers.ContentType?.MediaType, "application/json", StringComparison.OrdinalIgnoreCase) ||
                            !string.Equals(headers.ContentType.CharSet?.Trim('"'), "utf-8", StringComparison.OrdinalIgnoreCase))
                            throw InvalidJson();
                        var declared = (int?)null;
                        // This path always uses AdmissionLimit, capped by the capability.
                        var responseLimit = Math.Min(AdmissionLimit, capability.ResponseBytes);
                        if (headers.Contains("Content-Length"))
                        {
                            // The length must be positive, within the limit and not paired with
                            // Transfer-Encoding; unlike ReadAsync, it is not compared with its
                            // canonical printed form.
                            if (!int.TryParse(RequireD1Header(headers, "Content-Length"), NumberStyles.None, CultureInfo.InvariantCulture, out var length) || length <= 0 ||
                                length > responseLimit || response.Headers.Contains("Transfer-Encoding")) throw InvalidJson();
                            declared = length;
                        }
                        // As in ReadAsync, a declared length that differs from the bytes read is
                        // rejected before ParsePublicAdmission runs.
                        var admission = await ReadResponseAsync(response.Content, responseLimit, (bytes, length) =>
                        {
                            if (declared != null && declared.Value != length) throw InvalidJson();
                            return ParsePublicAdmission(bytes, length, session);
                        }, linked.Token).ConfigureAwait(false);
                        linked.Token.ThrowIfCancellationRequested();
                        // The delegate keeps the parsed admission alive, so later pin checks use
                        // the state read here, with no further request.
                        return new RequireEconomicPin(admission.Check);
                    }
                }
            }
        }
    }
}
