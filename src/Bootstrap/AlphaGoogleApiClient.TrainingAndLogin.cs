/*
 * Sends the HTTP calls for an Alpha account: Google OAuth sign-in (StartAsync, then CompleteAsync
 * with the returned state), logout, and training and battle-automation reads under TrainingRoot.
 * Every call goes through one HttpClient bound to a single HTTPS origin, and each gets a linked
 * cancellation deadline. Bodies are read by ReadResponseAsync into a bounded buffer that is zeroed
 * afterward, and a parse callback runs while the bytes are still present. Training JSON is mapped
 * by JsonReaderWriterFactory into an XElement tree and checked field by field against fixed
 * schemas. Any deviation throws the InvalidDataException built by BadTrainingResponse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using UnityEngine;

namespace IxlaLix.Tactics.Bootstrap
{
    internal sealed partial class AlphaGoogleApiClient : IDisposable
    {
        /// <summary>
        /// Logs an AlphaSession out at the API. The call succeeds only when the server answers 204;
        /// any other status raises AlphaLoginRejectedException.
        /// </summary>
        internal async Task RevokeSessionAsync(AlphaSession session, CancellationToken cancellationToken)
        {
            if (session == null) throw new ArgumentNullException(nameof(session));
            // The session must carry this client's exact origin, a non-empty account id and a
            // token accepted by IsSessionToken, so a session from another origin is refused before
            // any bearer token is sent.
            if (!origin.Equals(session.ServiceOrigin) || session.AccountId == Guid.Empty || !IsSessionToken(session.AccessToken))
                throw new ArgumentException("The Alpha session does not belong to this API origin.", nameof(session));
            cancellationToken.ThrowIfCancellationRequested();
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The 12-second limit is linked to the caller's token, so whichever fires first
            // cancels the send.
            deadline.CancelAfter(TimeSpan.FromSeconds(12));
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(origin, "/api/v1/alpha/auth/google/logout"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
            // Re-checking after the send means a deadline that fires as the headers arrive still
            // counts as a cancellation, not as a success.
            deadline.Token.ThrowIfCancellationRequested();
            if (response.StatusCode != HttpStatusCode.NoContent)
                throw new AlphaLoginRejectedException(response.StatusCode);
        }

        /// <summary>
        /// Training is offered only when the publicEconomicD1 flag is set and the origin also
        /// passes MatchesPublicD1Origin; SendTrainingAsync checks this on every call.
        /// </summary>
        internal bool SupportsPublicTraining { get { return publicEconomicD1 && MatchesPublicD1Origin(origin); } }

        /// <summary>
        /// Reads whether battle automation is unlocked for the session's account. The parse is
        /// stricter than TrainingObject: both the root and every member must have exactly one
        /// attribute, and no namespace is allowed.
        /// </summary>
        internal Task<AutomationAccess> ReadBattleAutomationAsync(
            AlphaSession session, TimeSpan timeout, CancellationToken token)
        {
            return SendTrainingAsync(session, HttpMethod.Get, "/automation", null, timeout, (bytes, length) =>
            {
                if (!HasSingleJsonObject(bytes, length, 2)) throw BadTrainingResponse();
                // Depth and length quotas bound the XML reader, so deep nesting or an oversized
                // string fails while the input is read, not later.
                var quotas = new XmlDictionaryReaderQuotas
                {
                    MaxDepth = 4,
                    MaxArrayLength = TrainingResponseLimit,
                    MaxStringContentLength = TrainingResponseLimit,
                };
                using (var reader = JsonReaderWriterFactory.CreateJsonReader(bytes, 0, length, new UTF8Encoding(false, true), quotas, null))
                {
                    var root = XElement.Load(reader);
                    // In the JSON-to-XML mapping, the one attribute allowed on the root is its
                    // type, and that type must be "object".
                    if (root.Attributes().Count() != 1 || (string)root.Attribute("type") != "object"
                        || root.Name.Namespace != XNamespace.None)
                        throw BadTrainingResponse();
                    string[] schema = { "schema", "accountId", "phaseId", "unlocked", "unlockReason" };
                    var values = new Dictionary<string, XElement>(StringComparer.Ordinal);
                    foreach (var child in root.Elements())
                    {
                        // Each member must be a scalar with only its type attribute and no child
                        // elements, must be named in the schema, and must not repeat. TryAdd
                        // returns false on a duplicate name.
                        if (child.Name.Namespace != XNamespace.None || child.Attributes().Count() != 1
                            || child.HasElements || !schema.Contains(child.Name.LocalName)
                            || !values.TryAdd(child.Name.LocalName, child))
                            throw BadTrainingResponse();
                    }
                    // With five distinct known names, a count of five means every schema field is
                    // present; the account must also match the session.
                    if (values.Count != schema.Length || TrainingText(values["schema"]) != "DALVEREX/ALPHA/BATTLE-AUTOMATION/1"
                        || TrainingId(values["accountId"]) != session.AccountId
                        || TrainingText(values["phaseId"]) != "crossroads-d1")
                        throw BadTrainingResponse();
                    string unlockedText = TrainingValue(values["unlocked"], "boolean"), reason = TrainingText(values["unlockReason"]);
                    // Only these pairs are valid: unlocked true with reason Victory or
                    // DirectorTest, or unlocked false with reason Locked. For example, "true" with
                    // "Locked" is rejected.
                    if ((unlockedText != "true" && unlockedText != "false") || (unlockedText == "true"
                        ? reason != "Victory" && reason != "DirectorTest" : reason != "Locked"))
                        throw BadTrainingResponse();
                    return new AutomationAccess(session, unlockedText == "true", reason);
                }
            }, token);
        }

        /// <summary>
        /// The empty suffix sends the GET to TrainingRoot itself; the account id is passed so the
        /// parser can check the body belongs to this session.
        /// </summary>
        internal Task<AlphaTrainingInventory> ReadTrainingInventoryAsync(
            AlphaSession session, TimeSpan timeout, CancellationToken token)
        {
            return SendTrainingAsync(session, HttpMethod.Get, "", null, timeout, (b, l) =>
                ReadTrainingInventory(b, l, session.AccountId), token);
        }

        internal Task<AlphaTrainingReceipt> ReadTrainingReceiptAsync(
            AlphaSession session, AlphaTrainingRequest request, Guid key,
            bool recover, TimeSpan timeout, CancellationToken token)
        {
            // An empty key or subject is refused before any network call, since both are later
            // matched or sent as identifiers.
            if (key == Guid.Empty || request.Subject == Guid.Empty)
                throw new ArgumentException("Invalid training operation.");
            // With recover set, "/recover" is appended to the request's route. The same key is
            // sent as the Idempotency-Key header in both cases.
            return SendTrainingAsync(session, HttpMethod.Post, request.Route + (recover ? "/recover" : ""), key,
                timeout, (b, l) => ReadTrainingReceipt(b, l, session.AccountId, request), token);
        }

        /// <summary>
        /// Shared transport for every training call. It checks the session, bounds the wait, sends
        /// the request, enforces strict response headers, and hands the bounded body to parse. A
        /// non-200 status raises AlphaGoogleQaException; any other mismatch raises the error from
        /// BadTrainingResponse.
        /// </summary>
        private async Task<T> SendTrainingAsync<T>(AlphaSession session, HttpMethod method,
            string suffix, Guid? key, TimeSpan timeout, Func<byte[], int, T> parse, CancellationToken token)
        {
            if (!SupportsPublicTraining || session == null || session.AccountId == Guid.Empty
                || !origin.Equals(session.ServiceOrigin) || !IsSessionToken(session.AccessToken))
                throw new InvalidOperationException("Training requires the current public Alpha session.");
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The deadline is the shorter of the session's remaining life and the timeout. For
            // example, a session that expires in 5 s with a 12 s timeout is cancelled after 5 s.
            // An already expired session throws OperationCanceledException without sending
            // anything.
            TimeSpan remaining = session.ExpiresAt - DateTimeOffset.UtcNow;
            if (remaining <= TimeSpan.Zero) throw new OperationCanceledException();
            deadline.CancelAfter(remaining < timeout ? remaining : timeout);
            deadline.Token.ThrowIfCancellationRequested();
            using var request = new HttpRequestMessage(method, new Uri(origin, TrainingRoot + suffix));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // The "D" format gives the hyphenated 36-character form.
            if (key != null) request.Headers.Add("Idempotency-Key", ((Guid)key).ToString("D"));
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
            deadline.Token.ThrowIfCancellationRequested();
            if (response.StatusCode != HttpStatusCode.OK)
                throw new AlphaGoogleQaException(response.StatusCode, false, null);
            var headers = response.Content?.Headers;
            // Encoded bodies are refused, since the length checks assume raw bytes. The content
            // type must be exactly "application/json; charset=utf-8" with no other parameter, the
            // response must be no-store, and any X-Dalverex-D1- header in either collection fails the
            // response.
            if (headers == null || headers.Contains("Content-Encoding")
                || !string.Equals(headers.ContentType?.MediaType, "application/json", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(headers.ContentType.CharSet, "utf-8", StringComparison.OrdinalIgnoreCase)
                || headers.ContentType.Parameters.Count != 1
                || !string.Equals(RequireD1Header(response.Headers, "Cache-Control"), "no-store", StringComparison.OrdinalIgnoreCase)
                || response.Headers.Any(h => h.Key.StartsWith("X-Dalverex-D1-", StringComparison.OrdinalIgnoreCase))
                || headers.Any(h => h.Key.StartsWith("X-Dalverex-D1-", StringComparison.OrdinalIgnoreCase)))
                throw BadTrainingResponse();
            // The declared length, when present, must be plain digits (NumberStyles.None rejects
            // signs and spaces) between 1 and TrainingResponseLimit. It is then held until the
            // body has been read.
            int? declared = null;
            if (headers.Contains("Content-Length"))
            {
                if (!int.TryParse(RequireD1Header(headers, "Content-Length"), NumberStyles.None,
                    CultureInfo.InvariantCulture, out int expected) || expected < 1 || expected > TrainingResponseLimit)
                    throw BadTrainingResponse();
                declared = expected;
            }
            var result = await ReadResponseAsync(response.Content, TrainingResponseLimit, (bytes, length) =>
            {
                // A body whose real length differs from Content-Length is rejected before parse
                // sees it.
                if (declared != null && (int)declared != length) throw BadTrainingResponse();
                return parse(bytes, length);
            }, deadline.Token).ConfigureAwait(false);
            deadline.Token.ThrowIfCancellationRequested();
            return result;
        }

        /// <summary>
        /// Checks the schema, account, definition id and revision 1, then reads the count, an
        /// optional representative item and a page of up to 16 unclaimed battle ids.
        /// </summary>
        private static AlphaTrainingInventory ReadTrainingInventory(byte[] response, int length, Guid account)
        {
            Dictionary<string, XElement> v = TrainingObject(response, length,
                "schema", "accountId", "definitionId", "definitionRevision",
                "availableCount", "firstAvailableItemId", "unclaimedBattleIds", "hasMore");
            if (TrainingText(v["schema"]) != "DALVEREX/ALPHA/TRAINING-INVENTORY/1"
                || TrainingId(v["accountId"]) != account
                || TrainingText(v["definitionId"]) != "material.alpha.training-essence"
                || TrainingNumber(v["definitionRevision"]) != 1)
                throw BadTrainingResponse();
            long count = TrainingCount(v["availableCount"]);
            Guid? representative = TrainingOptionalId(v["firstAvailableItemId"]);
            Guid[] battles = TrainingIds(v["unclaimedBattleIds"], 16);
            // Each id must sort after the previous one by ordinal comparison of its canonical
            // text, so the page is strictly ascending and holds no duplicates.
            for (int i = 1; i < battles.Length; i++)
                if (string.CompareOrdinal(
                        battles[i - 1].ToString("D"), battles[i].ToString("D")) >= 0)
                    throw BadTrainingResponse();
            string more = TrainingValue(v["hasMore"], "boolean");
            // The count may not exceed MaximumD1HistoryVersion. A representative item must be
            // present exactly when the count is above zero. hasMore may be true only on a full
            // page of 16.
            if (count > MaximumD1HistoryVersion
                || representative.HasValue != count > 0 || ((more != "true" && more != "false")
                || more == "true" && battles.Length != 16))
                throw BadTrainingResponse();
            return new AlphaTrainingInventory(account, count, representative,
                battles, more == "true");
        }

        /// <summary>
        /// A request without a Unit is read as a battle-claim receipt, and a request with one as an
        /// item-use receipt on that unit. The account and subject ids must echo the request. A
        /// claim receipt carries an xp delta of 0, and a use receipt carries no item ids.
        /// </summary>
        private static AlphaTrainingReceipt ReadTrainingReceipt(byte[] response,
            int length, Guid account, AlphaTrainingRequest request)
        {
            if (request.Unit == null)
            {
                Dictionary<string, XElement> v = TrainingObject(response, length,
                    "schema", "accountId", "battleId", "outcome", "operationId",
                    "victoryReceiptSha256", "itemIds");
                if (TrainingText(v["schema"]) != "DALVEREX/ALPHA/TRAINING-CLAIM-RECEIPT/1"
                    || TrainingId(v["accountId"]) != account
                    || TrainingId(v["battleId"]) != request.Subject)
                    throw BadTrainingResponse();
                Guid[] items = TrainingIds(v["itemIds"], 2);
                Guid? operation = TrainingOptionalId(v["operationId"]);
                // The digest field may be JSON null; any other value must be a string.
                string receipt = TrainingValueTypeIsNull(v["victoryReceiptSha256"])
                    ? null : TrainingText(v["victoryReceiptSha256"]);
                AlphaTrainingOutcome outcome;
                switch (TrainingText(v["outcome"]))
                {
                    case "Granted":
                        // Granted needs an operation id, a digest accepted by IsD1Digest, and
                        // exactly two different item ids.
                        if (!operation.HasValue || receipt == null || !IsD1Digest(receipt)
                            || items.Length != 2 || items[0] == items[1])
                            throw BadTrainingResponse();
                        outcome = AlphaTrainingOutcome.Granted; break;
                    case "Unavailable":
                        // Unavailable must carry no operation, no digest and an empty item list.
                        if (operation.HasValue || receipt != null || items.Length != 0)
                            throw BadTrainingResponse();
                        outcome = AlphaTrainingOutcome.Unavailable; break;
                    default: throw BadTrainingResponse();
                }
                return new AlphaTrainingReceipt(response, length,
                    operation, items, 0, outcome);
            }
            Dictionary<string, XElement> u = TrainingObject(response, length,
                "schema", "accountId", "itemId", "unitId", "outcome",
                "operationId", "previousXp", "xpDelta");
            if (TrainingText(u["schema"]) != "DALVEREX/ALPHA/TRAINING-USE-RECEIPT/1"
                || TrainingId(u["accountId"]) != account || TrainingId(u["itemId"]) != request.Subject
                || TrainingId(u["unitId"]) != request.Unit.Value) throw BadTrainingResponse();
            Guid? use = TrainingOptionalId(u["operationId"]);
            // previousXp may be null. If it is not null, it must be a plain non-negative integer.
            int? previous = TrainingValueTypeIsNull(u["previousXp"])
                ? (int?)null : TrainingNumber(u["previousXp"]);
            int delta = TrainingNumber(u["xpDelta"]);
            AlphaTrainingOutcome useOutcome;
            switch (TrainingText(u["outcome"]))
            {
                case "Applied":
                    // Applied needs an operation and previous XP below the cap, and the delta must
                    // be min(25, cap − previous). At 30 below the cap the delta must be 25; at 10
                    // below it must be 10.
                    if (!use.HasValue || previous == null || previous < 0
                        || (int)previous >= TrainingExperienceCap
                        || delta != Math.Min(25, TrainingExperienceCap - (int)previous))
                        throw BadTrainingResponse();
                    useOutcome = AlphaTrainingOutcome.Applied; break;
                case "AtCap":
                    // AtCap has no operation, previous XP exactly at the cap, and a zero delta.
                    if (use != null || previous != TrainingExperienceCap || delta != 0) throw BadTrainingResponse();
                    useOutcome = AlphaTrainingOutcome.AtCap; break;
                case "BattleActive":
                    // BattleActive has no operation, a known previous XP from 0 to the cap
                    // inclusive, and a zero delta.
                    if (use != null || previous == null || previous < 0
                        || previous > TrainingExperienceCap || delta != 0)
                        throw BadTrainingResponse();
                    useOutcome = AlphaTrainingOutcome.BattleActive; break;
                case "TargetUnavailable":
                    // TargetUnavailable has no operation, a null previous XP and a zero delta.
                    if (use != null || previous != null || delta != 0) throw BadTrainingResponse();
                    useOutcome = AlphaTrainingOutcome.TargetUnavailable; break;
                default: throw BadTrainingResponse();
            }
            return new AlphaTrainingReceipt(response, length,
                use, Array.Empty<Guid>(), delta, useOutcome);
        }

        /// <summary>
        /// Parses a single JSON object into a map from member name to element. It requires each
        /// listed field exactly once and no other field. Value types are not checked here; the
        /// Training* readers check them per field.
        /// </summary>
        private static Dictionary<string, XElement> TrainingObject(
            byte[] response, int length, params string[] fields)
        {
            if (!HasSingleJsonObject(response, length, 2)) throw BadTrainingResponse();
            try
            {
                var quotas = new XmlDictionaryReaderQuotas
                {
                    MaxDepth = 4,
                    MaxArrayLength = TrainingResponseLimit,
                    MaxStringContentLength = TrainingResponseLimit,
                };
                using (var reader = JsonReaderWriterFactory.CreateJsonReader(
                    response, 0, length, new UTF8Encoding(false, true), quotas, null))
                {
                    XElement root = XElement.Load(reader);
                    // Unlike the automation parser, this does not check attribute counts or
                    // namespaces on the root.
                    if ((string)root.Attribute("type") != "object") throw BadTrainingResponse();
                    var values = new Dictionary<string, XElement>(StringComparer.Ordinal);
                    foreach (XElement field in root.Elements())
                        if (!fields.Contains(field.Name.LocalName) || !values.TryAdd(field.Name.LocalName, field))
                            throw BadTrainingResponse();
                    // Unknown and duplicate names were already rejected, so an equal count means
                    // no listed field is missing.
                    if (values.Count != fields.Length) throw BadTrainingResponse();
                    return values;
                }
            }
            catch (Exception exception) when (exception is XmlException || exception is DecoderFallbackException)
            {
                // Malformed JSON and invalid UTF-8 surface as the same training error, so callers
                // see one exception type.
                throw BadTrainingResponse();
            }
        }

        /// <summary>
        /// The element must carry the given JSON type and no child elements, which keeps arrays and
        /// objects out of scalar fields.
        /// </summary>
        private static string TrainingValue(XElement element, string type)
        {
            if ((string)element.Attribute("type") != type || element.HasElements) throw BadTrainingResponse();
            return element.Value;
        }

        private static string TrainingText(XElement element)
        {
            return TrainingValue(element, "string");
        }

        private static Guid TrainingId(XElement element)
        {
            string text = TrainingText(element);
            // The id must be non-empty and canonical. Guid.ToString("D") is lowercase, so "ABC…"
            // parses but fails the round-trip comparison.
            if (!Guid.TryParseExact(text, "D", out Guid value) || value == Guid.Empty || text != value.ToString("D"))
                throw BadTrainingResponse();
            return value;
        }

        private static Guid? TrainingOptionalId(XElement value)
        {
            return TrainingValueTypeIsNull(value) ? null : (Guid?)TrainingId(value);
        }

        /// <summary>
        /// This is true only for a JSON null. A field of any other type returns false, and its own
        /// reader then checks the type.
        /// </summary>
        private static bool TrainingValueTypeIsNull(XElement value)
        {
            return (string)value.Attribute("type") == "null" && TrainingValue(value, "null") == "";
        }

        private static int TrainingNumber(XElement element)
        {
            string text = TrainingValue(element, "number");
            // Plain digits only, with no leading zeros: "007" parses to 7 but fails the round-trip
            // comparison. Values beyond int.MaxValue fail TryParse.
            if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int value)
                || text != value.ToString(CultureInfo.InvariantCulture)) throw BadTrainingResponse();
            return value;
        }

        /// <summary>
        /// Same digit and round-trip rules as TrainingNumber, widened to long for counts.
        /// </summary>
        private static long TrainingCount(XElement element)
        {
            string text = TrainingValue(element, "number");
            if (!long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out long value)
                || text != value.ToString(CultureInfo.InvariantCulture)) throw BadTrainingResponse();
            return value;
        }
        private static Guid[] TrainingIds(XElement element, int maximum)
        {
            if ((string)element.Attribute("type") != "array")
                throw BadTrainingResponse();
            // Taking at most maximum + 1 elements is enough to detect an overflow without reading
            // the rest. With maximum 16, a 17-element array is rejected.
            XElement[] children = element.Elements().Take(maximum + 1).ToArray();
            // Array entries in the JSON mapping are elements named "item". Each entry must also be
            // a canonical non-empty guid.
            if (children.Length > maximum || children.Any(child => child.Name != XName.Get("item")))
                throw BadTrainingResponse();
            return children.Select(TrainingId).ToArray();
        }

        /// <summary>
        /// Returns a fresh exception rather than throwing it, so every call site writes "throw
        /// BadTrainingResponse()".
        /// </summary>
        private static InvalidDataException BadTrainingResponse()
        {
            return new InvalidDataException("Invalid Alpha training response.");
        }

        /// <summary>
        /// Uses the handler from CreateHandler; the two-argument constructor does the origin check.
        /// </summary>
        internal AlphaGoogleApiClient(Uri origin)
            : this(origin, CreateHandler())
        {
        }

        internal AlphaGoogleApiClient(Uri origin, HttpMessageHandler handler)
        {
            if (handler == null)
                throw new ArgumentNullException(nameof(handler));
            if (!IsHttpsRoot(origin))
            {
                // The handler is disposed when the origin is rejected, because no HttpClient was
                // created to take ownership of it.
                handler.Dispose();
                throw new ArgumentException("An explicit HTTPS Alpha API origin is required.", nameof(origin));
            }
            this.origin = origin;
            client = new HttpClient(handler);
        }

        /// <summary>
        /// Begins Google sign-in. The callback must pass IsDesktopRedirect and the challenge must
        /// be exactly 43 characters. The state returned in BrowserRequest is what CompleteAsync
        /// later takes back.
        /// </summary>
        internal async Task<BrowserRequest> StartAsync(Uri redirectUri, string codeChallenge, CancellationToken token)
        {
            if (!IsDesktopRedirect(redirectUri) || !IsPkce(codeChallenge, 43, 43, false))
                throw new ArgumentException("Invalid Alpha OAuth callback or challenge.");
            var response = await PostAsync("/api/v1/alpha/auth/google/start", new StartBody
            {
                RedirectUri = redirectUri.AbsoluteUri,
                CodeChallenge = codeChallenge,
            }, token);
            string state = Field(response, "state");
            // The response must have exactly three fields. The authorization URL must be HTTPS on
            // accounts.google.com (compared through IdnHost) with the default port, no user info
            // and no fragment.
            if (response.Count != 3 || !Uri.TryCreate(Field(response, "authorizationUrl"), UriKind.Absolute, out Uri authorization)
                || authorization.Scheme != Uri.UriSchemeHttps || authorization.IdnHost != "accounts.google.com"
                || !authorization.IsDefaultPort || authorization.UserInfo.Length != 0
                || authorization.Fragment.Length != 0 || !IsAsciiValue(state, 512))
                throw new InvalidDataException("Invalid Alpha OAuth start response.");
            return new BrowserRequest(authorization, state, ReadExpiry(Field(response, "expiresAt")));
        }

        internal async Task<AlphaSession> CompleteAsync(
            string state, string authorizationCode, string codeVerifier, string inviteCode, CancellationToken token)
        {
            // The verifier may be 43 to 128 characters. The invite code is optional; when given,
            // it must pass IsAsciiValue with a 512 limit.
            if (!IsAsciiValue(state, 512) || !IsAsciiValue(authorizationCode, TrainingResponseLimit) || !IsPkce(codeVerifier, 43, 128, true)
                || inviteCode != null && !IsAsciiValue(inviteCode, 512))
                throw new ArgumentException("Invalid Alpha OAuth completion data.");
            var response = await PostAsync("/api/v1/alpha/auth/google/complete", new CompleteBody
            {
                State = state,
                AuthorizationCode = authorizationCode,
                CodeVerifier = codeVerifier,
                InviteCode = inviteCode,
            }, token);
            string accessToken = Field(response, "accessToken");
            // Exactly four fields are accepted, and the "simulated" field must be the text
            // "false". The account must be a non-empty guid and the token must pass
            // IsSessionToken.
            if (response.Count != 4 || Field(response, "simulated") != "false"
                || !Guid.TryParseExact(Field(response, "accountId"), "D", out Guid account)
                || account == Guid.Empty || !IsSessionToken(accessToken))
                throw new InvalidDataException("Invalid Alpha game session.");
            return new AlphaSession(origin, account, accessToken, ReadExpiry(Field(response, "expiresAt")));
        }

        /// <summary>
        /// Serializes the body as JSON, posts it with a 12-second linked deadline, and returns the
        /// response fields read by ReadFields from at most 8192 bytes. Any status other than 200
        /// raises AlphaLoginRejectedException.
        /// </summary>
        private async Task<Dictionary<string, string>> PostAsync<TBody>(
            string path, TBody body, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(TimeSpan.FromSeconds(12));
            using (var output = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(TBody)).WriteObject(output, body);
                // GetBuffer exposes the stream's internal array, which can be longer than the
                // data, so only output.Length bytes are sent.
                var requestBody = output.GetBuffer();
                try
                {
                    using (var request = new HttpRequestMessage(HttpMethod.Post, new Uri(origin, path)))
                    {
                        request.Content = new ByteArrayContent(requestBody, 0, checked((int)output.Length));
                        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                        using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token))
                        {
                            if (response.StatusCode != HttpStatusCode.OK)
                                throw new AlphaLoginRejectedException(response.StatusCode);
                            return await ReadResponseAsync<Dictionary<string, string>>(response.Content, 8192, ReadFields, deadline.Token);
                        }
                    }
                }
                finally
                {
                    // The whole array is zeroed after the exchange ends, whether it succeeded or
                    // failed, which wipes the serialized state, code and verifier.
                    Array.Clear(requestBody, 0, requestBody.Length);
                }
            }
        }

        /// <summary>
        /// A ConditionalWeakTable does not keep its AlphaSession keys alive, so an entry goes away
        /// with its session.
        /// </summary>
        private readonly ConditionalWeakTable<AlphaSession, FormationGeneration> formationGenerations
            = new ConditionalWeakTable<AlphaSession, FormationGeneration>();

        /// <summary>
        /// Reads at most byteLimit bytes of JSON content and passes them to read. It rejects
        /// missing content, a media type other than application/json, and a declared length over
        /// the limit.
        /// </summary>
        private static async Task<T> ReadResponseAsync<T>(HttpContent content, int byteLimit, Func<byte[], int, T> read, CancellationToken token)
        {
            if (content == null)
                throw new InvalidDataException("Invalid Alpha response content.");
            if (!StringComparer.OrdinalIgnoreCase.Equals(content.Headers.ContentType?.MediaType, "application/json")
                || content.Headers.ContentLength > byteLimit)
                throw new InvalidDataException("Invalid Alpha response content.");
            // One spare byte detects an oversized body. With a limit of 8192, a 9000-byte body
            // fills 8193 bytes, the loop stops, and the size check rejects it.
            byte[] buffer = new byte[byteLimit + 1];
            try
            {
                using (var stream = await AcquireStreamAsync(content, token))
                {
                    int length = 0;
                    while (length < buffer.Length)
                    {
                        int bytesRead = await stream.ReadAsync(buffer, length, buffer.Length - length, token);
                        if (bytesRead == 0) break;
                        length += bytesRead;
                    }
                    token.ThrowIfCancellationRequested();
                    // An empty body is rejected along with an oversized one.
                    if (length == 0 || length > byteLimit)
                        throw new InvalidDataException("Invalid Alpha response size.");
                    return read(buffer, length);
                }
            }
            finally
            {
                // The buffer is zeroed once read returns or throws, so read must finish with the
                // bytes during its call.
                Array.Clear(buffer, 0, buffer.Length);
            }
        }
    }
}
