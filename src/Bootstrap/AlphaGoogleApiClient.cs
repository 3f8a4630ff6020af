/*
 * Sends Crossroads D1 battle requests (history reads, command starts, commands and recoveries)
 * over HTTP and accepts a reply only when its headers and body pass strict checks. Each entry
 * point first checks that the transport is admitted for the request, either as the public economic
 * transport or as the private-QA one. It then checks the session and arguments and sets a deadline
 * from the session expiry and the capability timeout. The request is sent with a bearer token, the
 * headers are checked before the body is read to its declared length, and receipts are compared
 * with a local SHA-256 where present. All paths share the fixed origin, the HttpClient, the
 * publicEconomicD1 flag and the optional private-QA trust, and an EconomicCapability, when given,
 * is checked both before sending and after the reply is read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using UnityEngine;

namespace IxlaLix.Tactics.Bootstrap
{
    /// <summary>
    /// Alpha service client for the invite/account path and the D1 battle transport.
    /// </summary>
    internal sealed partial class AlphaGoogleApiClient : IDisposable
    {
        /// <summary>
        /// Upper bound on state versions, applied to request targets, reply headers and rejection
        /// bodies alike.
        /// </summary>
        const long MaximumD1HistoryVersion = 9007199254740991L;
        /// <summary>
        /// Set by CreatePublicEconomicD1Transport; every D1 admission check below branches on it to
        /// pick the public-origin rules or the private-QA rules.
        /// </summary>
        bool publicEconomicD1;
        const string EquipmentPath = "/api/v1/alpha/equipment";
        const string FounderTermsSha = "CAE13202D271B84B8311064D22D06D9EF69023EECE5F7BCEFAD536A17B93E3A3";
        internal const string FounderCommercialCatalogSha = "C60A453C6B8706AC11D11B4475632BA551CA542DBCB20088274FB9197182B498";
        internal const string FounderCommercialTermsSha = "6D524E2E59E1B3886A362658D057FF336E3DE3A4C09B33136C517EA50B32D2B2";
        const string FounderPackagesPin = "C2DD3D4D4DDE3EA6B8DD0D12776F31D3EEE0A00A0C59ADC3F6ED7B3C6DB84A98";
        const int PixRequestLimit = 1024;
        const int PixReplyLimit = 8192;
        const int MaximumProfileBytes = 65536;
        const int ProfilePageSize = 50;
        internal const string AlphaCommonElementalScroll = "scroll.alpha.elemental-3-5";
        internal const string AlphaElementalScroll = "scroll.alpha.elemental-five";
        internal const string AlphaLightDarkScroll = "scroll.alpha.light-dark-3-5";
        const string ScrollRoot = "/api/v1/alpha/scrolls";
        AlphaScrollCatalog scrollCatalog;
        const string TrainingRoot = "/api/v1/alpha/training";
        const int TrainingResponseLimit = 4096;
        const int TrainingExperienceCap = 240100;
        const int MaximumResponseBytes = 8192;
        readonly Uri origin;
        readonly HttpClient client;
        const string AdmissionSchema = "DALVEREX/ALPHA/D1-ADMISSION/1";
        const string AdmissionIssuer = "dalverex-alpha-invite-cloud.v1";
        const string CombatProfile = "A0069C4129D01ABBEFACE31763A44BBD9667B07DC59EE23E1BC58E3A4DA456CB";
        /// <summary>
        /// Exact layout for the Expired-At header: counting the literal T and Z, a rendered value
        /// is always 27 characters, which is the length checked before parsing.
        /// </summary>
        const string AdmissionExpiry = "yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'";
        const int AdmissionLimit = 2048;
        AlphaGoogleQaTlsTrust privateQaTrust;

        /// <summary>Returns true only for the configured service origin.</summary>
        internal static bool MatchesPublicD1Origin(Uri origin) => AlphaServiceOrigin.Matches(origin);

        /// <summary>
        /// Creates the one public adapter for admitted combat economics, on the configured origin.
        /// </summary>
        internal static AlphaGoogleApiClient CreatePublicEconomicD1Transport(Uri origin)
        {
            // The comparison is ordinal on AbsoluteUri, so only the exact configured origin is
            // accepted.
            if (!MatchesPublicD1Origin(origin)) throw new ArgumentException("The public D1 transport requires its exact HTTPS origin.", nameof(origin));
            // The flag is set in an object initializer, so it holds from the moment the instance
            // is returned.
            return new AlphaGoogleApiClient(origin) { publicEconomicD1 = true };
        }

        /// <summary>
        /// Two conditions must both hold: the session's recorded origin equals this client's
        /// origin, and that origin passes the matcher for the current mode (public or private QA).
        /// </summary>
        internal bool AcceptsD1SessionOrigin(Uri serviceOrigin)
            => origin.Equals(serviceOrigin)
            && (publicEconomicD1 ? MatchesPublicD1Origin(origin) : AlphaGoogleQaSession.MatchesPrivateQaOrigin(origin));

        /// <summary>
        /// In private mode a null privateQaTrust gives null, and null compared with true is false,
        /// so there is no D1 transport until a trust is present.
        /// </summary>
        bool SupportsEconomicD1Transport()
            => publicEconomicD1
            ? MatchesPublicD1Origin(origin)
            : AlphaGoogleQaSession.MatchesPrivateQaOrigin(origin) && privateQaTrust?.AllowsDestination(origin) == true;

        /// <summary>
        /// The public transport refuses any request without an EconomicCapability; the private-QA
        /// path ignores the capability and relies only on the trust allowing this origin.
        /// </summary>
        bool SupportsD1Request(EconomicCapability economic)
            => publicEconomicD1
            ? economic != null && MatchesPublicD1Origin(origin)
            : privateQaTrust?.AllowsDestination(origin) == true;

        /// <summary>
        /// Pins the formation profile header by mode. The public transport must not carry it in the
        /// response or content headers. The private transport must present a value exactly equal to
        /// pin, otherwise InvalidDataException is thrown.
        /// </summary>
        void RequireEconomicFormationEvidence(HttpResponseMessage response, string pin)
        {
            if (publicEconomicD1)
            {
                if (response.Headers.Contains("X-Dalverex-D1-Economic-Profile-Sha256")
                    || (response.Content?.Headers.Contains("X-Dalverex-D1-Economic-Profile-Sha256") ?? false)) throw InvalidD1Response();
            }
            else if (CrossroadsD1EconomicHeaders.ReadFormationProfile(response.Headers, response.Content?.Headers) != pin) throw InvalidD1Response();
        }

        /// <summary>
        /// Reads server-bounded canonical history through either the private endpoint
        /// or the public fixed-origin transport. The requested inclusive upper bound
        /// must match the target it was built from.
        /// </summary>
        internal Task<CrossroadsD1HistoryReply> ReadD1HistoryAsync(AlphaSession session, CrossroadsD1TransportCapability capability, Guid battle,
            string expectedContext, long afterStateVersion, CrossroadsD1HistoryTarget through, CancellationToken token)
            => ReadD1HistoryAsync(session, capability, battle, expectedContext, afterStateVersion, through, token, null);

        /// <summary>
        /// Checks run in order: transport admission, session, arguments, economic capability, then
        /// the request. The reply is accepted only if its headers match the target, and the body is
        /// read to exactly its declared length. With no target the call is a first read and
        /// afterStateVersion must be 0. With a target, afterStateVersion must lie strictly between
        /// 0 and through.Version, so a target at version 10 allows 1 through 9. The target's
        /// account, battle, context and digests must also match the arguments.
        /// </summary>
        internal async Task<CrossroadsD1HistoryReply> ReadD1HistoryAsync(AlphaSession session, CrossroadsD1TransportCapability capability, Guid battle,
            string expectedContext, long afterStateVersion, CrossroadsD1HistoryTarget through, CancellationToken token,
            EconomicCapability economic)
        {
            if (!SupportsD1Request(economic) || capability == null || session == null
                || session.AccountId == Guid.Empty || !AcceptsD1SessionOrigin(session.ServiceOrigin) || !IsSessionToken(session.AccessToken))
                throw new InvalidOperationException("Crossroads D1 History is unavailable for this session.");
            if (battle == Guid.Empty || !IsD1Digest(expectedContext)
                || (through == null
                    ? afterStateVersion != 0
                    : afterStateVersion <= 0 || afterStateVersion >= through.Version || through.Version > MaximumD1HistoryVersion || through.AccountId != session.AccountId || through.Battle != battle
                        || through.ContextSha256 != expectedContext || !IsD1Digest(through.StateSha256)
                        || !IsD1Digest(through.TranscriptSha256) || !IsD1Digest(through.ReceiptSha256)))
                throw new ArgumentException("Invalid Crossroads D1 History request.");
            // The capability is checked here before any network use and again after the body is
            // read, so a capability that stops accepting this battle during the await still fails
            // the call.
            economic?.Check(session, EconomicAction.History, Guid.Empty, battle);

            // For afterStateVersion 3 and a target at version 10 this yields
            // ?afterStateVersion=3&throughStateVersion=10&throughTranscriptSha256= followed by 64
            // hex digits. The longest query possible is 161 characters, with two 16-digit
            // versions, so the 192 cap only matters when capability.RequestBytes is smaller.
            string request = "?afterStateVersion=" + afterStateVersion.ToString(CultureInfo.InvariantCulture);
            if (through != null) request += "&throughStateVersion=" + through.Version.ToString(CultureInfo.InvariantCulture)
                + "&throughTranscriptSha256=" + through.TranscriptSha256;
            if (request.Length > Math.Min(capability.RequestBytes, 192))
                throw new ArgumentException("Crossroads D1 History request exceeds its budget.");

            using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The deadline is the smaller of the session's remaining lifetime and the capability
            // timeout: with 30 s left and a 10 s timeout, the request gets 10 s. An already
            // expired session cancels before anything is sent.
            TimeSpan tokenRemaining = session.ExpiresAt - DateTimeOffset.UtcNow;
            if (tokenRemaining <= TimeSpan.Zero) throw new OperationCanceledException();
            deadline.CancelAfter(tokenRemaining < capability.Timeout ? tokenRemaining : capability.Timeout);
            deadline.Token.ThrowIfCancellationRequested();
            string path = "/api/v1/alpha/crossroads-d1/battles/" + battle.ToString("D") + "/commands/history";
            using var message = new HttpRequestMessage(HttpMethod.Get, new Uri(origin, path + request));
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
            message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // ResponseHeadersRead lets the headers be checked and a reply refused before any body
            // bytes are buffered.
            using var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
            deadline.Token.ThrowIfCancellationRequested();
            // Every status other than 200 surfaces as the QA exception carrying that status,
            // without reading the body.
            if (response.StatusCode != HttpStatusCode.OK) throw new AlphaGoogleQaException(response.StatusCode, false, null);
            var headers = response.Content?.Headers;
            // A body is accepted only if it is unencoded, is application/json in utf-8, has
            // Cache-Control no-store and has a Content-Length of plain digits from 1 to
            // ResponseBytes. NumberStyles.None rejects signs and whitespace. A receipt header
            // marks a command reply, so its presence here makes the history reply invalid.
            if (headers == null || headers.ContentEncoding.Count != 0 || !string.Equals(headers.ContentType?.MediaType, "application/json", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(headers.ContentType.CharSet, "utf-8", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(RequireD1Header(response.Headers, "Cache-Control"), "no-store", StringComparison.OrdinalIgnoreCase)
                || !int.TryParse(RequireD1Header(headers, "Content-Length"), NumberStyles.None, CultureInfo.InvariantCulture, out int declared)
                || declared < 1 || declared > capability.ResponseBytes
                || response.Headers.Contains("X-Dalverex-D1-Receipt-Sha256"))
                throw InvalidD1Response();
            // RequireD1Header throws unless the header appears exactly once, so a repeated anchor
            // header rejects the reply rather than picking one value.
            string context = RequireD1Header(response.Headers, "X-Dalverex-D1-Context-Sha256");
            string version = RequireD1Header(response.Headers, "X-Dalverex-D1-Target-State-Version");
            string state = RequireD1Header(response.Headers, "X-Dalverex-D1-Target-State-Sha256");
            string transcript = RequireD1Header(response.Headers, "X-Dalverex-D1-Target-Transcript-Sha256");
            string receipt = RequireD1Header(response.Headers, "X-Dalverex-D1-Target-Receipt-Sha256");
            // The version must parse and render back to the same text, which rejects forms such as
            // 007. It may not be below afterStateVersion or above the maximum, and when a target
            // was given every anchor must equal it exactly.
            if (context != expectedContext
                || !long.TryParse(version, NumberStyles.None, CultureInfo.InvariantCulture, out long headerVersion)
                || version != headerVersion.ToString(CultureInfo.InvariantCulture) || headerVersion < afterStateVersion || headerVersion > MaximumD1HistoryVersion
                || !IsD1Digest(state) || !IsD1Digest(transcript) || !IsD1Digest(receipt)
                || (through != null && (through.Version != headerVersion || through.StateSha256 != state
                    || through.TranscriptSha256 != transcript || through.ReceiptSha256 != receipt))) throw InvalidD1Response();
            string expiredAt = null;
            // Expired-At is accepted only as a response header; the same name on the content
            // headers rejects the reply.
            if (headers.Contains("X-Dalverex-D1-Expired-At")) throw InvalidD1Response();
            if (response.Headers.Contains("X-Dalverex-D1-Expired-At"))
            {
                // Only a public economic first read (no target, afterStateVersion 0) may report an
                // expiry; in any other case the header invalidates the reply.
                if (!publicEconomicD1 || economic == null || through != null || afterStateVersion != 0) throw InvalidD1Response();
                expiredAt = RequireD1Header(response.Headers, "X-Dalverex-D1-Expired-At");
                // Parsing and then re-rendering must reproduce the header text exactly, so a
                // different fraction length, an offset or any other form that does not render back
                // identically is refused.
                if (expiredAt.Length != 27
                    || !DateTimeOffset.TryParseExact(expiredAt, AdmissionExpiry, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTimeOffset expiry)
                    || expiry.ToString(AdmissionExpiry, CultureInfo.InvariantCulture) != expiredAt) throw InvalidD1Response();
            }
            // Capture is told whether an economic capability is in play; the history reply carries
            // whatever it returns.
            var reward = CrossroadsD1ReplyReward.Capture(response, economic != null);
            // Without a caller target, the reply's target is built from the headers just checked,
            // so later reads can use it as their through bound.
            CrossroadsD1HistoryTarget target = through ?? new CrossroadsD1HistoryTarget(
                session.AccountId, battle, context, headerVersion, state, transcript, receipt);
            // The declared length is passed as the read limit, and the callback refuses a body
            // shorter than declared.
            CrossroadsD1HistoryReply reply = await ReadResponseAsync(response.Content, declared, (buffer, length) =>
            {
                if (length != declared) throw InvalidD1Response();
                return new CrossroadsD1HistoryReply(buffer, length, target, reward, expiredAt);
            }, deadline.Token).ConfigureAwait(false);
            deadline.Token.ThrowIfCancellationRequested();
            economic?.Check(session, EconomicAction.History, Guid.Empty, battle);
            return reply;
        }

        /// <summary>
        /// Sends or recovers one Alpha-admitted Crossroads D1 command through the
        /// private-QA or fixed-origin public economic transport.
        /// </summary>
        internal Task<CrossroadsD1TransportReply> SendD1Async(AlphaSession session, CrossroadsD1TransportCapability capability,
            CrossroadsD1RequestKind action, Guid key, Guid? battle, string expectedContext,
            byte[] body, CancellationToken token)
            => SendD1Async(session, capability, action, key, battle, expectedContext, body, token, null);

        /// <summary>
        /// This overload is not async, so an unadmitted transport throws to the caller directly
        /// instead of through a faulted Task.
        /// </summary>
        internal Task<CrossroadsD1TransportReply> SendD1Async(AlphaSession session, CrossroadsD1TransportCapability capability,
            CrossroadsD1RequestKind action, Guid key, Guid? battle, string expectedContext,
            byte[] body, CancellationToken token, EconomicCapability economic,
            CrossroadsD1WriteDispatch dispatch = null)
        {
            if (!SupportsD1Request(economic))
                throw new InvalidOperationException("Crossroads D1 requires an admitted transport for this request.");
            return SendD1WireAsync(session, capability, action, key, battle, expectedContext, body, token, economic, dispatch);
        }

        async Task<CrossroadsD1TransportReply> SendD1WireAsync(AlphaSession session, CrossroadsD1TransportCapability capability,
            CrossroadsD1RequestKind action, Guid key, Guid? battle, string expectedContext,
            byte[] body, CancellationToken token, EconomicCapability economic,
            CrossroadsD1WriteDispatch dispatch)
        {
            if (capability == null || session == null || session.AccountId == Guid.Empty || !AcceptsD1SessionOrigin(session.ServiceOrigin) || !IsSessionToken(session.AccessToken))
                throw new InvalidOperationException("Crossroads D1 transport is unavailable for this session.");
            // The body must be 1 to RequestBytes bytes, and a supplied context must already be a
            // 64-character uppercase hex digest.
            if (key == Guid.Empty || body == null || body.Length == 0 || body.Length > capability.RequestBytes
                || (expectedContext != null && !IsD1Digest(expectedContext)))
                throw new ArgumentException("Invalid Crossroads D1 request.");
            // Routes by kind and arguments. Start needs neither battle nor context. Recover needs
            // no battle. Command and RecoverCommand need a non-empty battle and a context. Any
            // other combination is refused before a deadline is created.
            string path = action switch
            {
                CrossroadsD1RequestKind.Start when !battle.HasValue && expectedContext == null => "/api/v1/alpha/crossroads-d1/start",
                CrossroadsD1RequestKind.Recover when !battle.HasValue => "/api/v1/alpha/crossroads-d1/recover",
                CrossroadsD1RequestKind.Command when battle.GetValueOrDefault() != Guid.Empty
                    && expectedContext != null => "/api/v1/alpha/crossroads-d1/battles/" + battle.Value.ToString("D") + "/commands",
                CrossroadsD1RequestKind.RecoverCommand when battle.GetValueOrDefault() != Guid.Empty
                    && expectedContext != null => "/api/v1/alpha/crossroads-d1/battles/" + battle.Value.ToString("D") + "/commands/recover",
                _ => throw new ArgumentException("Invalid Crossroads D1 destination.")
            };
            using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            TimeSpan tokenRemaining = session.ExpiresAt - DateTimeOffset.UtcNow;
            if (tokenRemaining <= TimeSpan.Zero) throw new OperationCanceledException();
            deadline.CancelAfter(tokenRemaining < capability.Timeout ? tokenRemaining : capability.Timeout);
            deadline.Token.ThrowIfCancellationRequested();
            // A private copy is sent, checked by the capability and hashed for a rejection, and
            // then wiped in finally; the caller's array is only read.
            var requestBody = (byte[])body.Clone();
            try
            {
                var economicAction = action switch
                {
                    CrossroadsD1RequestKind.Start => EconomicAction.Start,
                    CrossroadsD1RequestKind.Recover => EconomicAction.RecoverStart,
                    CrossroadsD1RequestKind.Command => EconomicAction.Command,
                    CrossroadsD1RequestKind.RecoverCommand => EconomicAction.RecoverCommand,
                    _ => throw new ArgumentOutOfRangeException(nameof(action))
                };
                // Start and Recover bodies also pass CheckStartBody; commands are checked only by
                // kind, key and battle.
                if (economic != null)
                {
                    economic.Check(session, economicAction, key, battle);
                    if (action is CrossroadsD1RequestKind.Start or CrossroadsD1RequestKind.Recover)
                        economic.CheckStartBody(requestBody);
                }
                using var message = new HttpRequestMessage(HttpMethod.Post, new Uri(origin, path));
                message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
                // The idempotency key is the same GUID that a rejection body must echo as
                // commandId.
                message.Headers.Add("Idempotency-Key", key.ToString("D"));
                message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                message.Content = new ByteArrayContent(requestBody);
                message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
                // Dispatch may be null; the send goes through CrossroadsD1WriteDispatch.PostAsync
                // either way, bounded by the combined deadline.
                using var response = await CrossroadsD1WriteDispatch.PostAsync(
                    client, message, deadline.Token, dispatch).ConfigureAwait(false);
                deadline.Token.ThrowIfCancellationRequested();
                // A 409 to a public economic command recovery may carry a closed
                // command rejection; anything else stays an error.
                if (response.StatusCode == HttpStatusCode.Conflict && publicEconomicD1 && economic != null && action == CrossroadsD1RequestKind.RecoverCommand
                    && string.Equals(response.Content?.Headers.ContentType?.MediaType, "application/json", StringComparison.OrdinalIgnoreCase))
                {
                    // Any InvalidDataException from reading or parsing the refusal becomes the
                    // same 409 QA exception a plain conflict would give, so a malformed refusal is
                    // never returned as a result.
                    try
                    {
                        var refusal = await ReadD1CommandRejectionAsync(response,
                            session.AccountId, battle.GetValueOrDefault(), key, expectedContext, requestBody,
                            capability.ResponseBytes, deadline.Token).ConfigureAwait(false);
                        deadline.Token.ThrowIfCancellationRequested();
                        // The capability is checked again after the refusal is parsed, as it is
                        // after a successful reply.
                        economic.Check(session, economicAction, key, battle);
                        return new CrossroadsD1TransportReply(refusal);
                    }
                    catch (InvalidDataException) { throw new AlphaGoogleQaException(HttpStatusCode.Conflict, false, null); }
                }
                if (response.StatusCode != HttpStatusCode.OK) throw new AlphaGoogleQaException(response.StatusCode, false, null);
                var headers = response.Content?.Headers;
                // Same header rules as history replies, but here the receipt header is required
                // rather than forbidden.
                if (headers == null || headers.ContentEncoding.Count != 0 || !string.Equals(headers.ContentType?.MediaType, "application/json", StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(headers.ContentType.CharSet, "utf-8", StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(RequireD1Header(response.Headers, "Cache-Control"), "no-store", StringComparison.OrdinalIgnoreCase)
                    || !int.TryParse(RequireD1Header(headers, "Content-Length"), NumberStyles.None, CultureInfo.InvariantCulture, out int declared)
                    || declared < 1 || declared > capability.ResponseBytes)
                    throw InvalidD1Response();
                string context = RequireD1Header(response.Headers, "X-Dalverex-D1-Context-Sha256");
                string receipt = RequireD1Header(response.Headers, "X-Dalverex-D1-Receipt-Sha256");
                // A Start has no expected context, so any well-formed context is accepted and
                // returned; other kinds must match the caller's context ordinally.
                if (!IsD1Digest(context) || !IsD1Digest(receipt) || (expectedContext != null && !StringComparer.Ordinal.Equals(expectedContext, context)))
                    throw InvalidD1Response();
                // Reward data is captured as economic only for Command and RecoverCommand replies;
                // Start and Recover replies pass false.
                var reward = CrossroadsD1ReplyReward.Capture(response,
                    economic != null && (action == CrossroadsD1RequestKind.Command || action == CrossroadsD1RequestKind.RecoverCommand));
                CrossroadsD1TransportReply reply = await ReadResponseAsync(response.Content, declared, (buffer, length) =>
                {
                    if (length != declared) throw InvalidD1Response();
                    using var hash = SHA256.Create();
                    // BitConverter gives uppercase pairs joined by dashes, such as AB-CD; removing
                    // the dashes gives the 64-character uppercase form that the receipt header
                    // must equal byte for byte.
                    string localReceipt = BitConverter.ToString(hash.ComputeHash(buffer, 0, length)).Replace("-", "");
                    if (!StringComparer.Ordinal.Equals(localReceipt, receipt)) throw InvalidD1Response();
                    return new CrossroadsD1TransportReply(buffer, length, context, receipt, reward);
                }, deadline.Token).ConfigureAwait(false);
                deadline.Token.ThrowIfCancellationRequested();
                economic?.Check(session, economicAction, key, battle);
                return reply;
            }
            finally
            {
                // Runs on success, refusal and exception alike, so the copied body never outlives
                // the call.
                Array.Clear(requestBody, 0, requestBody.Length);
            }
        }

        /// <summary>
        /// Reads a 409 refusal body under a budget of the smaller of 1536 bytes and the caller's
        /// response limit. Content-Length is optional here, but when present it must be 1 to budget
        /// and must equal the bytes read. The content type must carry exactly one parameter, the
        /// utf-8 charset. The body must then hold a single JSON object before it is parsed.
        /// </summary>
        static Task<CrossroadsD1CommandRejection> ReadD1CommandRejectionAsync(
            HttpResponseMessage response, Guid account, Guid battle, Guid key, string context,
            byte[] request, int responseLimit, CancellationToken token)
        {
            const int limit = 1536;
            int budget = Math.Min(limit, responseLimit);
            var headers = response.Content.Headers;
            if (headers.ContentEncoding.Count != 0
                || !string.Equals(RequireD1Header(response.Headers, "Cache-Control"), "no-store", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(headers.ContentType.CharSet, "utf-8", StringComparison.OrdinalIgnoreCase)
                || headers.ContentType.Parameters.Count != 1)
                throw InvalidD1Response();
            // Capture is called with false, and its result is not kept.
            CrossroadsD1ReplyReward.Capture(response, false);
            int? declared = null;
            if (headers.Contains("Content-Length"))
            {
                if (!int.TryParse(RequireD1Header(headers, "Content-Length"),
                        NumberStyles.None, CultureInfo.InvariantCulture, out int length)
                    || length <= 0 || length > budget) throw InvalidD1Response();
                declared = length;
            }
            return ReadResponseAsync(response.Content, budget, (bytes, length) =>
            {
                if ((declared.HasValue && declared.Value != length)
                    || !HasSingleJsonObject(bytes, length, 2)) throw InvalidD1Response();
                return ParseD1CommandRejection(bytes, length, account, battle, key, context, request);
            }, token);
        }

        /// <summary>
        /// The JSON is read through the XML mapping of JsonReaderWriterFactory, where each member
        /// becomes an element whose type attribute names the JSON type. The quotas limit nesting to
        /// 4 and strings to 1536 characters. Invalid UTF-8 throws DecoderFallbackException because
        /// the encoding is built to throw on invalid bytes.
        /// </summary>
        static CrossroadsD1CommandRejection ParseD1CommandRejection(
            byte[] bytes, int length, Guid account, Guid battle, Guid key, string context, byte[] request)
        {
            try
            {
                // The root object and its predecessor are closed here: fixed field
                // counts, no duplicates and no unexpected value types.
                var quotas = new XmlDictionaryReaderQuotas
                { MaxDepth = 4, MaxStringContentLength = 1536 };
                using var json = JsonReaderWriterFactory.CreateJsonReader(
                    bytes, 0, length, new UTF8Encoding(false, true), quotas, null);
                json.MoveToContent();
                var fields = ReadD1RejectionFields(json, true, out var state);
                // Exactly eight root string fields plus a four-field predecessor are required. A
                // missing predecessor leaves state null, so the null-conditional comparison fails.
                // The version must round-trip its text and stay within the maximum.
                if (fields.Count != 8 || state?.Count != 4
                    || fields["schema"] != "DALVEREX/CROSSROADS-D1/COMMAND-REJECTION/1" || fields["reason"] != "G4Rejected"
                    || fields["accountId"] != account.ToString("D")
                    || fields["battleId"] != battle.ToString("D")
                    || fields["commandId"] != key.ToString("D")
                    || fields["contextSha256"] != context
                    || !IsD1Digest(fields["commandFingerprintSha256"])
                    || !IsD1Digest(state["stateSha256"]) || !IsD1Digest(state["transcriptSha256"])
                    || !IsD1Digest(state["receiptSha256"])
                    || !long.TryParse(state["stateVersion"], NumberStyles.None,
                        CultureInfo.InvariantCulture, out long version)
                    || version > MaximumD1HistoryVersion || state["stateVersion"] != version.ToString(CultureInfo.InvariantCulture))
                    throw InvalidD1Response();
                using var hash = SHA256.Create();
                // The refusal must quote the SHA-256 of the exact bytes this client posted, which
                // ties it to this request and not merely to the same command id.
                if (fields["requestSha256"] != BitConverter.ToString(hash.ComputeHash(request)).Replace("-", ""))
                    throw InvalidD1Response();
                return new CrossroadsD1CommandRejection(bytes, length, key, fields["requestSha256"],
                    fields["commandFingerprintSha256"],
                    new CrossroadsD1HistoryTarget(account, battle, context, version,
                        state["stateSha256"], state["transcriptSha256"], state["receiptSha256"]));
            }
            catch (Exception exception) when (exception is XmlException or DecoderFallbackException or KeyNotFoundException)
            { throw InvalidD1Response(); }
        }

        /// <summary>
        /// Reads one JSON object into a name-to-text map. At the root, a single member named
        /// predecessor is read recursively as a nested object. Duplicate names, too many fields (8
        /// at the root, 4 nested) or a wrong JSON type all throw.
        /// </summary>
        static Dictionary<string, string> ReadD1RejectionFields(XmlDictionaryReader json, bool root, out Dictionary<string, string> predecessor)
        {
            predecessor = null;
            // An empty object has no content to read, so it is refused along with anything that is
            // not an object.
            if (json.GetAttribute("type") != "object" || json.IsEmptyElement) throw InvalidD1Response();
            var fields = new Dictionary<string, string>(StringComparer.Ordinal);
            json.ReadStartElement();
            while (json.MoveToContent() == XmlNodeType.Element)
            {
                string name = json.LocalName;
                if (root && name == "predecessor")
                {
                    // A second predecessor member is refused rather than overwriting the first.
                    if (predecessor != null) throw InvalidD1Response();
                    // The nested call passes root false, so a predecessor inside the predecessor
                    // is checked as an ordinary field, where its object type fails the string
                    // check.
                    predecessor = ReadD1RejectionFields(json, false, out _);
                    continue;
                }
                // Inside the predecessor, only stateVersion must be a JSON number and every other
                // field a string; at the root every field, including any named stateVersion, must
                // be a string.
                if (fields.Count >= (root ? 8 : 4) || fields.ContainsKey(name)
                    || json.GetAttribute("type") != (!root && name == "stateVersion" ? "number" : "string")) throw InvalidD1Response();
                fields.Add(name, json.ReadElementContentAsString());
            }
            json.ReadEndElement();
            return fields;
        }

        /// <summary>
        /// Returns a header's value only when it is present exactly once; a missing or repeated
        /// header throws the shared invalid-response exception.
        /// </summary>
        static string RequireD1Header(HttpHeaders headers, string name)
        {
            if (!headers.TryGetValues(name, out var values)) throw InvalidD1Response();
            using var enumerator = values.GetEnumerator();
            if (!enumerator.MoveNext()) throw InvalidD1Response();
            string value = enumerator.Current;
            if (enumerator.MoveNext()) throw InvalidD1Response();
            return value;
        }

        /// <summary>
        /// Accepts only 64 uppercase hex characters, the form produced at the receipt hash, so a
        /// lowercase digest fails.
        /// </summary>
        static bool IsD1Digest(string value)
        {
            if (value == null || value.Length != 64) return false;
            foreach (char c in value)
                if (!((c >= '0' && c <= '9') || (c >= 'A' && c <= 'F'))) return false;
            return true;
        }

        /// <summary>
        /// Every reply rejection uses this one exception type, which lets the 409 path catch
        /// InvalidDataException and map all of them to a single conflict error.
        /// </summary>
        static InvalidDataException InvalidD1Response()
            => new("Invalid Crossroads D1 response or missing server receipt anchor.");

        /// <summary>Returns true only for the public transport on the configured origin.</summary>
        internal bool SupportsPublicEquipment => publicEconomicD1 && MatchesPublicD1Origin(origin);

        /// <summary>Reads one at most 50-row profile page after an exclusive account-scoped cursor.</summary>
        internal Task<AlphaEquipmentInventory> ReadEquipmentAsync(AlphaSession session, Guid? after, TimeSpan timeout, CancellationToken token)
            => SendEquipment(session, HttpMethod.Get,
                after.HasValue ? "?after=" + after.Value.ToString("D") : "", null, null, MaximumProfileBytes, timeout,
                (bytes, length) => EquipmentInventory(bytes, length, session.AccountId, after), token);

        /// <summary>Reads source battle victories after an account-scoped cursor.</summary>
        internal Task<AlphaEquipmentVictories> ReadEquipmentVictoriesAsync(AlphaSession session, Guid? after, TimeSpan timeout, CancellationToken token)
            => SendEquipment(session, HttpMethod.Get, "/victories" + (after.HasValue ? "?after=" + after.Value.ToString("D") : ""), null, null,
                TrainingResponseLimit, timeout, (bytes, length) => EquipmentVictories(bytes, length, session.AccountId, after), token);
    }
}
