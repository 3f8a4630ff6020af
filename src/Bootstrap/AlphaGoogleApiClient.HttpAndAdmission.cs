/*
 * Provides the client's HTTP helpers: reading response streams under cancellation, parsing small
 * JSON bodies strictly, checking URIs, tokens and expiries, and building pinned handlers. Response
 * bytes first pass HasSingleJsonObject, a byte scan that limits nesting and rejects trailing data.
 * Only then does the JSON reader run, and its fields are checked for type, count and duplicates.
 * ParsePublicAdmission ties an admission to one session through the account, a hash of the access
 * token and the expiry. EconomicCapability allows economic operations only on the same session
 * instance, before its expiry, with the authority delegate's approval and, for Start, at an
 * unchanged formation generation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace IxlaLix.Tactics.Bootstrap
{
    /// <summary>
    /// Owns the playtest HTTPS client.
    /// </summary>
    internal sealed partial class AlphaGoogleApiClient : IDisposable
    {
        /// <summary>
        /// Waits for the content stream or for cancellation, whichever comes first. When the read
        /// already finished, no registration is made and the stream is returned directly.
        /// </summary>
        private static async Task<Stream> AcquireStreamAsync(HttpContent content, CancellationToken token)
        {
            var pending = content.ReadAsStreamAsync();
            if (!pending.IsCompleted)
            {
                // RunContinuationsAsynchronously keeps the code awaiting WhenAny from running
                // inline on whichever thread calls Cancel.
                var canceled = new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                using (var registration = token.Register(() => canceled.TrySetResult(true)))
                {
                    if (await Task.WhenAny(pending, canceled.Task) != pending)
                    {
                        // After cancellation the read may still finish later. This continuation
                        // disposes a stream that arrives late, and reads the exception of a
                        // faulted read so it is observed instead of left unobserved.
                        _ = pending.ContinueWith(static task =>
                        {
                            if (task.Status == TaskStatus.RanToCompletion)
                            {
                                task.Result.Dispose();
                            }
                            else if (task.IsFaulted)
                            {
                                _ = task.Exception;
                            }
                        }, CancellationToken.None,
                            TaskContinuationOptions.ExecuteSynchronously,
                            TaskScheduler.Default);
                        throw new OperationCanceledException(token);
                    }
                }
            }
            return await pending;
        }

        /// <summary>
        /// Parses a flat JSON object of at most four members into a name-to-text map. The
        /// "simulated" member must be a JSON boolean, and every other member must be a JSON string.
        /// A body such as {} passes and yields an empty map, so callers must check the count and
        /// the names they need.
        /// </summary>
        private static Dictionary<string, string> ReadFields(
            byte[] buffer, int length)
        {
            // A maximum depth of 1 means the byte scan rejects any nested object or array before
            // the reader sees the body.
            if (!HasSingleJsonObject(buffer, length, 1))
            {
                throw new InvalidDataException("Invalid Alpha response size.");
            }
            var fields = new Dictionary<string, string>(StringComparer.Ordinal);
            var quotas = new XmlDictionaryReaderQuotas
            {
                MaxDepth = 3,
                MaxArrayLength = 8192,
                MaxStringContentLength = 8192,
            };
            try
            {
                using var reader = JsonReaderWriterFactory.CreateJsonReader(
                    buffer, 0, length, new UTF8Encoding(false, true), quotas, null);
                reader.MoveToContent();
                if (reader.GetAttribute("type") != "object") { throw InvalidJson(); }
                reader.ReadStartElement();
                while (reader.MoveToContent() == XmlNodeType.Element)
                {
                    var name = reader.LocalName;
                    var expected = name == "simulated" ? "boolean" : "string";
                    // A fifth member or a repeated name is rejected rather than ignored or
                    // overwritten. A number where a string is expected also fails, so "7" is
                    // accepted and 7 is not.
                    if (reader.GetAttribute("type") != expected || fields.Count == 4 ||
                        fields.ContainsKey(name))
                    {
                        throw InvalidJson();
                    }
                    fields.Add(name, reader.ReadElementContentAsString());
                }
                reader.ReadEndElement();
                return fields;
            }
            catch (XmlException) { throw InvalidJson(); }
            catch (FormatException) { throw InvalidJson(); }
            catch (DecoderFallbackException) { throw InvalidJson(); }
        }

        /// <summary>
        /// Throws InvalidJson when the member is absent, so a lookup doubles as a presence check.
        /// </summary>
        private static string Field(
            IReadOnlyDictionary<string, string> fields, string name)
        {
            if (!fields.TryGetValue(name, out var value)) { throw InvalidJson(); }
            return value;
        }

        private static InvalidDataException InvalidJson()
        {
            return new InvalidDataException("Invalid Alpha JSON response.");
        }

        /// <summary>
        /// Scans raw bytes and checks that they hold exactly one JSON object, allowing only
        /// whitespace before and after it. Nesting may go at most maximumDepth deep, with the outer
        /// object counting as 1. Brackets must match, and a comma may not come right before a
        /// closing bracket. Inside strings, a backslash skips the next byte, so \" does not end the
        /// string. Example: {"a":1,} fails because previous is ',' when '}' arrives, and {"a":1} x
        /// fails on the trailing x.
        /// </summary>
        private static bool HasSingleJsonObject(
            byte[] bytes, int length, int maximumDepth)
        {
            var index = 0;
            while (index < length && IsJsonSpace(bytes[index])) { index++; }
            if (index == length || bytes[index++] != (byte)'{') { return false; }

            // The stack records which closing byte each open level expects. Index 0 is the outer
            // object's '}'.
            Span<byte> expected = stackalloc byte[maximumDepth];
            expected[0] = (byte)'}';
            var depth = 1;
            var insideString = false;
            var previous = (byte)'{';
            for (; index < length; index++)
            {
                var value = bytes[index];
                if (insideString)
                {
                    if (value == (byte)'\\') { index++; }
                    else if (value == (byte)'"') { insideString = false; previous = value; }
                }
                else if (value == (byte)'"') { insideString = true; }
                else if (value is (byte)'{' or (byte)'[')
                {
                    // Opening one more level than maximumDepth allows fails at once. With
                    // maximumDepth 1, {"a":[1]} is rejected at '['.
                    if (depth == maximumDepth) { return false; }
                    expected[depth++] = value == (byte)'{' ? (byte)'}' : (byte)']';
                    previous = value;
                }
                else if (value is (byte)'}' or (byte)']')
                {
                    // Pops a level and compares the closing byte with what was opened. For
                    // example, ']' closing a '{' fails.
                    if (expected[--depth] != value || previous == (byte)',') { return false; }
                    if (depth == 0)
                    {
                        while (++index < length)
                        {
                            if (!IsJsonSpace(bytes[index])) { return false; }
                        }
                        return true;
                    }
                    previous = value;
                }
                else if (!IsJsonSpace(value))
                {
                    previous = value;
                }
            }
            // Reaching the end with levels still open, or inside a string, means the object was
            // never closed.
            return false;
        }

        private static bool IsJsonSpace(byte value)
        {
            return value == (byte)' ' || value == (byte)'\t' ||
                value == (byte)'\n' || value == (byte)'\r';
        }

        /// <summary>
        /// Builds a handler with no redirects, cookies, credentials, proxy or automatic
        /// decompression, so each request goes directly to the requested host and returns raw
        /// bodies.
        /// </summary>
        private static HttpClientHandler CreateHandler()
        {
            return new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                UseDefaultCredentials = false,
                Credentials = null,
                PreAuthenticate = false,
                UseProxy = false,
                AutomaticDecompression = DecompressionMethods.None,
            };
        }

        /// <summary>
        /// Accepts only an absolute HTTPS URI with a non-empty, non-loopback host, no user info, a
        /// path of exactly "/", and no query or fragment. A URI with any path segment after the
        /// root is rejected.
        /// </summary>
        private static bool IsHttpsRoot(Uri origin)
        {
            return origin is not null && origin.IsAbsoluteUri &&
                origin.Scheme == Uri.UriSchemeHttps && origin.Host.Length > 0 &&
                !origin.IsLoopback && origin.UserInfo.Length == 0 &&
                origin.AbsolutePath == "/" && origin.Query.Length == 0 &&
                origin.Fragment.Length == 0;
        }

        private static bool IsDesktopRedirect(Uri uri)
        {
            return uri is not null && uri.IsAbsoluteUri &&
                uri.Scheme == Uri.UriSchemeHttp && uri.Host == "127.0.0.1" &&
                !uri.IsDefaultPort && uri.Port > 0 && uri.UserInfo.Length == 0 &&
                uri.AbsolutePath == "/" && uri.Query.Length == 0 &&
                uri.Fragment.Length == 0;
        }

        /// <summary>
        /// Accepts a non-empty string of at most limit characters drawn only from '!' through '~'.
        /// Space, control characters and any non-ASCII character are rejected.
        /// </summary>
        private static bool IsAsciiValue(string value, int limit)
        {
            if (string.IsNullOrEmpty(value) || value.Length > limit) { return false; }
            foreach (var c in value)
            {
                if (c is < '!' or > '~') { return false; }
            }
            return true;
        }

        /// <summary>
        /// Checks length bounds, inclusive at both ends, and allows letters, digits, '-' and '_'.
        /// When extended is true, '.' and '~' are also allowed. Null fails.
        /// </summary>
        private static bool IsPkce(string value, int min, int max, bool extended)
        {
            if (value is null || value.Length < min || value.Length > max)
            {
                return false;
            }
            foreach (var c in value)
            {
                if ((c is >= 'A' and <= 'Z') || (c is >= 'a' and <= 'z') ||
                    (c is >= '0' and <= '9') || c is '-' or '_')
                {
                    continue;
                }
                if (!extended || c is not ('.' or '~')) { return false; }
            }
            return true;
        }

        /// <summary>
        /// Accepts exactly 64 hexadecimal characters in either case.
        /// </summary>
        private static bool IsSessionToken(string value)
        {
            if (value is null || value.Length != 64) { return false; }
            foreach (var c in value)
            {
                if (!((c is >= '0' and <= '9') || (c is >= 'A' and <= 'F') ||
                    (c is >= 'a' and <= 'f')))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Requires an explicit UTC suffix of either "Z" or "+00:00", the exact date-time pattern
        /// with up to seven optional fraction digits, and a moment later than now. Otherwise it
        /// throws rather than returning a default.
        /// </summary>
        private static DateTimeOffset ReadExpiry(string value)
        {
            if (value is null ||
                (!value.EndsWith("Z", StringComparison.Ordinal) &&
                    !value.EndsWith("+00:00", StringComparison.Ordinal)) ||
                !DateTimeOffset.TryParseExact(value, "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var result) ||
                result <= DateTimeOffset.UtcNow)
            {
                throw new InvalidDataException(
                    "The Alpha response expired or has an invalid expiry.");
            }
            return result;
        }

        public void Dispose()
        {
            client.Dispose();
        }

        /// <summary>
        /// True when any response header name starts with the reward prefix, compared without
        /// regard to case.
        /// </summary>
        private static bool HasAdmissionRewardHeaders(HttpHeaders headers)
        {
            return headers.Any(header =>
                header.Key.StartsWith("X-Dalverex-D1-Reward-", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Parses an admission object with exactly nine members. One member is the non-empty
        /// "actions" array, and every other member is a string. Each member is then checked against
        /// the given session. The result carries the checked expiry and a bit mask of the listed
        /// actions.
        /// </summary>
        private static PublicAdmission ParsePublicAdmission(
            byte[] bytes, int length, AlphaSession session)
        {
            // A depth of 2 lets the outer object hold one level of array, which is room for
            // "actions" and nothing deeper.
            if (!HasSingleJsonObject(bytes, length, 2)) { throw InvalidJson(); }
            var fields = new Dictionary<string, string>(StringComparer.Ordinal);
            var actions = 0;
            try
            {
                var quotas = new XmlDictionaryReaderQuotas
                {
                    MaxDepth = 4,
                    MaxStringContentLength = AdmissionLimit,
                    MaxArrayLength = AdmissionActions.Length,
                };
                using var reader = JsonReaderWriterFactory.CreateJsonReader(
                    bytes, 0, length, new UTF8Encoding(false, true), quotas, null);
                reader.MoveToContent();
                if (reader.GetAttribute("type") != "object") { throw InvalidJson(); }
                reader.ReadStartElement();
                while (reader.MoveToContent() == XmlNodeType.Element)
                {
                    var name = reader.LocalName;
                    if (fields.Count == 9 || fields.ContainsKey(name)) { throw InvalidJson(); }
                    var type = reader.GetAttribute("type");
                    if (name == "actions")
                    {
                        if (type != "array") { throw InvalidJson(); }
                        // An empty placeholder makes "actions" count toward the nine members and
                        // catches a repeated "actions" key.
                        fields.Add(name, "");
                        if (reader.IsEmptyElement) { throw InvalidJson(); }
                        reader.ReadStartElement();
                        var last = -1;
                        while (reader.MoveToContent() == XmlNodeType.Element)
                        {
                            if (reader.LocalName != "item" ||
                                reader.GetAttribute("type") != "string")
                            {
                                throw InvalidJson();
                            }
                            // Each action maps to its position in AdmissionActions and must come
                            // strictly after the previous one. This rejects duplicates, reordering
                            // and unknown names, since IndexOf returns -1, which is never greater
                            // than last. Example: ["Start","Command"] gives indexes 0 and 2, so
                            // actions = 1 | 4 = 5. ["Command","Start"] fails at index 0 because 0
                            // <= 2.
                            var index = Array.IndexOf(
                                AdmissionActions, reader.ReadElementContentAsString());
                            if (index <= last) { throw InvalidJson(); }
                            last = index;
                            actions |= 1 << index;
                        }
                        reader.ReadEndElement();
                    }
                    else
                    {
                        if (type != "string") { throw InvalidJson(); }
                        fields.Add(name, reader.ReadElementContentAsString());
                    }
                }
                reader.ReadEndElement();
            }
            catch (XmlException) { throw InvalidJson(); }
            catch (DecoderFallbackException) { throw InvalidJson(); }

            // Nine members that pass all of these lookups means exactly the expected names are
            // present. Field throws when any name is missing.
            if (fields.Count != 9 || actions == 0 ||
                Field(fields, "schema") != AdmissionSchema ||
                ReadAdmissionId(Field(fields, "accountId")) != session.AccountId ||
                Field(fields, "issuer") != AdmissionIssuer ||
                Field(fields, "combatProfileSha256") != CombatProfile ||
                Field(fields, "sessionBindingSha256") != SessionBinding(session.AccessToken))
            {
                throw InvalidJson();
            }
            // The publisher operation must be a canonical, non-empty GUID even though its value is
            // not kept.
            ReadAdmissionId(Field(fields, "publisherOperation"));
            var adminProfile = Field(fields, "adminProfileSha256");
            if (!IsD1Digest(adminProfile) || adminProfile == CombatProfile)
            {
                throw InvalidJson();
            }
            var expiresAt = Field(fields, "expiresAt");
            var now = DateTimeOffset.UtcNow;
            // The expiry must be in the future, no later than the session's own expiry, and at
            // most 600 seconds ahead. Example: with the session ending in five minutes, an expiry
            // eight minutes out is rejected.
            if (!DateTimeOffset.TryParseExact(expiresAt, AdmissionExpiry,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out var expiry) ||
                expiry <= now || expiry > session.ExpiresAt || expiry > now.AddSeconds(600))
            {
                throw InvalidJson();
            }
            return new PublicAdmission(session, expiry, actions);
        }

        /// <summary>
        /// Accepts only the hyphenated "D" form that matches id.ToString("D") exactly. The
        /// formatted GUID is lowercase, so an uppercase text is rejected, as is the all-zero GUID.
        /// </summary>
        private static Guid ReadAdmissionId(string text)
        {
            if (!Guid.TryParseExact(text, "D", out var id) || id == Guid.Empty ||
                text != id.ToString("D"))
            {
                throw InvalidJson();
            }
            return id;
        }

        /// <summary>
        /// Hashes the bearer's UTF-8 bytes with SHA-256 and renders the digest as uppercase hex
        /// without dashes. It then hashes the prefix line followed by that hex, and returns the
        /// second digest in the same uppercase hex form. The comparison in ParsePublicAdmission is
        /// ordinal, so a lowercase digest in the response would not match. The byte buffers are
        /// cleared in the finally blocks even when hashing throws.
        /// </summary>
        private static string SessionBinding(string bearer)
        {
            using (var sha = SHA256.Create())
            {
                var bearerBytes = Encoding.UTF8.GetBytes(bearer);
                try
                {
                    var bearerHash = BitConverter.ToString(sha.ComputeHash(bearerBytes)).Replace("-", "");
                    var bindingBytes = Encoding.UTF8.GetBytes("DALVEREX/D1/SESSION-BINDING/1\n" + bearerHash);
                    try
                    {
                        return BitConverter.ToString(sha.ComputeHash(bindingBytes)).Replace("-", "");
                    }
                    finally
                    {
                        Array.Clear(bindingBytes, 0, bindingBytes.Length);
                    }
                }
                finally
                {
                    Array.Clear(bearerBytes, 0, bearerBytes.Length);
                }
            }
        }

        /// <summary>
        /// Each of the following wrappers forwards to PublicD1AdmissionV2.ReadAsync with a fixed
        /// set of flags. Each later variant sets a superset of the earlier flags, and only the last
        /// one passes a caller-chosen floor.
        /// </summary>
        internal Task<PublicD1AdmissionV2> ReadPublicD1AdmissionV2Async(
            AlphaSession session, CrossroadsD1TransportCapability capability, CancellationToken token)
        {
            return PublicD1AdmissionV2.ReadAsync(this, capability, token, session, false, false, false, 0);
        }

        internal Task<PublicD1AdmissionV2> ReadPublicD1AdmissionKitsAsync(
            AlphaSession session, CrossroadsD1TransportCapability capability, CancellationToken token)
        {
            return PublicD1AdmissionV2.ReadAsync(this, capability, token, session, true, false, false, 0);
        }

        internal Task<PublicD1AdmissionV2> ReadPublicD1AdmissionEquipmentAsync(
            AlphaSession session, CrossroadsD1TransportCapability capability, CancellationToken token)
        {
            return PublicD1AdmissionV2.ReadAsync(this, capability, token, session, true, true, false, 0);
        }

        internal Task<PublicD1AdmissionV2> ReadPublicD1AdmissionBalanceAsync(
            AlphaSession session, CrossroadsD1TransportCapability capability, CancellationToken token)
        {
            return PublicD1AdmissionV2.ReadAsync(this, capability, token, session, true, true, true, 0);
        }

        internal Task<PublicD1AdmissionV2> ReadPublicD1AdmissionWindAsync(
            AlphaSession session, CrossroadsD1TransportCapability capability, int floor,
            CancellationToken token)
        {
            return PublicD1AdmissionV2.ReadAsync(this, capability, token, session, true, true, true, floor);
        }

        private static bool IsV2ReceiptHeader(KeyValuePair<string, IEnumerable<string>> header)
        {
            // Broader prefix than the reward headers; any X-Dalverex-D1- header matches.
            return header.Key.StartsWith("X-Dalverex-D1-", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Requires a configured service origin and builds one pinned trust from the root bytes and
        /// both pins. Storing that trust on the client lets CreatePrivateF02Transport reuse it
        /// later.
        /// </summary>
        internal static AlphaGoogleApiClient CreatePrivateQaTransport(
            byte[] root, string rootPin, string leafPin)
        {
            var qaOrigin = AlphaServiceOrigin.Current ??
                throw new InvalidOperationException("No Alpha service origin is configured.");
            var trust = new AlphaGoogleQaTlsTrust(qaOrigin, root, rootPin, leafPin);
            return new AlphaGoogleApiClient(qaOrigin, CreatePinnedQaHandler(trust))
            {
                privateQaTrust = trust,
            };
        }

        /// <summary>
        /// Works only on a client made by CreatePrivateQaTransport, and only for an origin that
        /// both matches the private QA origin and is allowed by the stored trust. Each call returns
        /// a new handler that the caller must dispose.
        /// </summary>
        internal HttpMessageHandler CreatePrivateF02Transport(Uri origin)
        {
            if (privateQaTrust is null || !AlphaGoogleQaSession.MatchesPrivateQaOrigin(origin) ||
                !privateQaTrust.AllowsDestination(origin))
            {
                throw new InvalidOperationException(
                    "The current Alpha session has no pinned transport for this QA origin.");
            }
            return CreatePinnedQaHandler(privateQaTrust);
        }

        /// <summary>
        /// The certificate callback sends relative request URIs, and absolute URIs the policy
        /// allows, to policy.Validate. A null request or URI, or a disallowed absolute URI, fails
        /// the handshake.
        /// </summary>
        private static HttpMessageHandler CreatePinnedQaHandler(AlphaGoogleQaTlsTrust policy)
        {
            var handler = CreateHandler();
            try
            {
                handler.ServerCertificateCustomValidationCallback =
                    (HttpRequestMessage request, X509Certificate2 leaf, X509Chain chain,
                        SslPolicyErrors errors) =>
                    {
                        var destination = request?.RequestUri;
                        if (destination is not null &&
                            (!destination.IsAbsoluteUri || policy.AllowsDestination(destination)))
                        {
                            return policy.Validate(leaf, chain, errors);
                        }
                        return false;
                    };
                return new QaOriginHandler(handler, policy);
            }
            catch
            {
                handler.Dispose();
                throw;
            }
        }

        private static readonly Guid FounderPackagesPolicy =
            new Guid("c3560000-0000-4000-8000-000000000036");

        internal static readonly Guid FounderCommercialPolicy =
            new Guid("c4000000-0000-4000-8000-000000000040");

        internal static readonly Guid FounderLegacyCommercialPolicy =
            new Guid("c3580000-0000-4000-8000-000000000038");

        /// <summary>
        /// FounderProducts, FounderAmounts and FounderBenefits each hold four entries, and every
        /// benefit row holds seven values.
        /// </summary>
        private static readonly string[] FounderProducts = {
            "alpha-founder-50", "alpha-founder-150",
            "alpha-founder-250", "alpha-founder-500"
        };

        private static readonly int[] FounderAmounts = {
            5000, 15000, 25000, 50000
        };

        private static readonly int[][] FounderBenefits = {
            new[] { 1, 1, 750, 20, 1, 1, 1 },
            new[] { 1, 3, 1500, 40, 1, 1, 1 },
            new[] { 2, 5, 2250, 60, 1, 2, 1 },
            new[] { 3, 10, 3750, 100, 1, 3, 2 },
        };

        /// <summary>
        /// The order here is significant. The position of each action is its bit in the admission
        /// mask, and ParsePublicAdmission requires listed actions to follow this order. The array
        /// length also caps the array quota.
        /// </summary>
        private static readonly string[] AdmissionActions = {
            "Start", "RecoverStart", "Command", "RecoverCommand", "History"
        };

        /// <summary>
        /// Check compares the object in Current by reference against the stamp captured when a
        /// capability was built. Assigning a new object to Current therefore makes every capability
        /// holding the old stamp refuse Start.
        /// </summary>
        private sealed class FormationGeneration
        {
            internal object Current = new object();
        }

        internal sealed partial class EconomicCapability
        {
            private readonly AlphaSession session;
            private readonly RequireEconomicPin authority;
            private readonly bool replayOnly;
            private readonly Action requireObservation;
            private readonly FormationGeneration formationGeneration;
            private readonly object capturedGeneration;

            internal Guid Account { get { return session.AccountId; } }
            internal bool RequiresPublicWriteAdmission
            {
                get
                {
                    return AlphaGoogleApiClient.MatchesPublicD1Origin(
                        session.ServiceOrigin);
                }
            }
            internal Guid StartKey { get; }
            internal string ProfileSha256 { get; }
            internal AlphaQaFormationSnapshot OriginalFormation { get; }
            internal object Owner { get { return session.ObservationOwner; } }

            /// <summary>
            /// Returns a copy that shares the session, pin, formation snapshot, generation and
            /// stamp, and adds an owner check. Only one owner check is allowed, so a copy cannot be
            /// wrapped again, and a null check is refused.
            /// </summary>
            internal EconomicCapability ForObservation(Action checkOwner)
            {
                if (checkOwner is null || requireObservation is not null)
                {
                    throw new InvalidOperationException("The transport requires a single observation owner.");
                }
                return new EconomicCapability(
                    session, authority, StartKey, ProfileSha256,
                    OriginalFormation, replayOnly, formationGeneration,
                    capturedGeneration, checkOwner);
            }

            private EconomicCapability(AlphaSession session,
                RequireEconomicPin authority, Guid startKey, string pin,
                AlphaQaFormationSnapshot captured, bool replayOnly,
                FormationGeneration generation, object stamp, Action requireObservation = null)
            {
                this.session = session;
                this.authority = authority;
                StartKey = startKey;
                ProfileSha256 = pin;
                OriginalFormation = captured;
                this.replayOnly = replayOnly;
                this.requireObservation = requireObservation;
                formationGeneration = generation;
                capturedGeneration = stamp;
            }

            /// <summary>
            /// Any action needs the same session instance, and that session must not have expired.
            /// Start is refused on a replay-only capability. Start and RecoverStart also need
            /// operationKey to equal StartKey, and the authority delegate must return
            /// ProfileSha256. Other actions skip these key and authority checks.
            /// </summary>
            internal void Check(AlphaSession current, EconomicAction action,
                Guid operationKey, Guid? battle)
            {
                requireObservation?.Invoke();
                if (!ReferenceEquals(session, current) || session.ExpiresAt <= DateTimeOffset.UtcNow ||
                    (action == EconomicAction.Start && replayOnly) ||
                    ((action == EconomicAction.Start ||
                        action == EconomicAction.RecoverStart) &&
                        (operationKey != StartKey ||
                        authority(session.AccountId, session.ObservationOwner,
                            StartKey, action, operationKey, battle) != ProfileSha256)))
                {
                    throw new InvalidOperationException(
                        "The session lacks current admission for the economic operation.");
                }
                // The owner check runs again after the authority delegate, so a failure at either
                // point stops the operation before the generation test.
                requireObservation?.Invoke();
                if (action == EconomicAction.Start &&
                    !ReferenceEquals(capturedGeneration,
                        Volatile.Read(ref formationGeneration.Current)))
                {
                    throw new InvalidOperationException(
                        "A new Start requires a fresh formation GET after a write.");
                }
            }

            /// <summary>
            /// The Start body must hold exactly two string members: the admitted profile hash, and
            /// the formation version as invariant-culture text. Example: with Version 7,
            /// "expectedFormationVersion":"7" matches, while a numeric 7 fails inside ReadFields.
            /// </summary>
            internal void CheckStartBody(byte[] originalBody)
            {
                var fields = ReadFields(originalBody, originalBody.Length);
                if (fields.Count != 2 ||
                    Field(fields, "profileSha256") != ProfileSha256 ||
                    Field(fields, "expectedFormationVersion") !=
                        OriginalFormation.Version.ToString(CultureInfo.InvariantCulture))
                {
                    throw new InvalidDataException(
                        "The request differs from the admitted Start.");
                }
            }
        }
    }
}
