/*
 * Sends authenticated scroll requests (inventory, scroll use, dungeon drop) to the public Alpha
 * origin and parses profile pages. Every reply goes through strict checks that reject it on any
 * deviation. SendScrollAsync holds the one network path: it checks the session, caps the wait,
 * checks status and headers, reads the body and hands the bytes to a per-endpoint parser. The
 * scroll parsers load JSON into an XElement tree through JsonReaderWriterFactory. They read exact
 * field sets with the typed helpers Text, Id, Number, Count and Boolean, and any deviation raises
 * BadScroll. Profile pages are read in a forward-only pass over an XmlDictionaryReader instead,
 * and their failures raise InvalidProfile.
 */
using IxlaLix.Tactics.Bootstrap;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization.Json;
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
        /// True only when the client is in public mode, its origin passes MatchesPublicD1Origin and
        /// a catalog has been configured, so ConfigureAlphaScrollCatalog must succeed before any
        /// scroll request can be sent.
        /// </summary>
        internal bool SupportsPublicScrolls => publicEconomicD1 &&
                                              MatchesPublicD1Origin(origin) &&
                                              scrollCatalog != null;
        /// <summary>
        /// Accepts exactly the three scroll definition constants by ordinal string equality; null
        /// or any other id gives false.
        /// </summary>
        internal static bool IsAlphaScrollDefinition(string id) =>
            id == AlphaElementalScroll ||
            id == AlphaLightDarkScroll ||
            id == AlphaCommonElementalScroll;
        /// <summary>
        /// Fails before parsing when the client is not on the public origin, so a catalog is never
        /// loaded for other origins.
        /// </summary>
        internal void ConfigureAlphaScrollCatalog(byte[] bytes)
        {
            if (!publicEconomicD1 || !MatchesPublicD1Origin(origin))
                throw new InvalidOperationException(
                    "Scrolls require the public Alpha origin."
                );
            // The bytes are always parsed, so bad catalog data throws even when a catalog is
            // already set.
            var loaded = AlphaScrollCatalog.Load(bytes);
            // The first successfully configured catalog wins; later loaded catalogs are discarded
            // without error.
            scrollCatalog ??= loaded;
        }
        /// <summary>
        /// Returns null when no catalog is configured, as well as whatever Find yields for an
        /// unknown id or revision.
        /// </summary>
        internal AlphaScrollDefinition FindAlphaDefinition(
            string id,
            int revision
        ) => scrollCatalog?.Find(id, revision);
        /// <summary>
        /// Inventory reads are GETs with no idempotency key, and the parser is bound to the
        /// session's account so a reply for another account is rejected.
        /// </summary>
        internal Task<AlphaScrollInventory> ReadScrollInventoryAsync(
            AlphaSession session,
            TimeSpan timeout,
            CancellationToken token
        ) => SendScrollAsync(
            session, HttpMethod.Get, "/inventory-v2", null, timeout,
            (bytes, length) => ReadScrollInventory(
                bytes, length, session.AccountId
            ),
            token
        );
        /// <summary>
        /// Not async, so an empty key, an empty subject or an unknown definition throws
        /// ArgumentException straight to the caller instead of faulting the returned task. With
        /// recover set, the same route gets a "/recover" suffix and is posted under the same
        /// idempotency key.
        /// </summary>
        internal Task<AlphaScrollReceipt> ReadScrollReceiptAsync(
            AlphaSession session,
            AlphaScrollRequest request,
            Guid key,
            bool recover,
            TimeSpan timeout,
            CancellationToken token
        ) => key == Guid.Empty ||
             request.Subject == Guid.Empty ||
             !IsAlphaScrollDefinition(request.DefinitionId)
            ? throw new ArgumentException("Invalid scroll operation.")
            : SendScrollAsync(
                session, HttpMethod.Post,
                request.Route + (recover ? "/recover" : ""), key, timeout,
                (bytes, length) => ReadScrollReceipt(
                    bytes, length, session.AccountId, request
                ),
                token
            );
        /// <summary>
        /// Because this method is async, the session check below surfaces as a faulted task. The
        /// parse callback receives the buffer and the count of valid bytes in it, and its result is
        /// returned only if the deadline has still not fired after parsing.
        /// </summary>
        private async Task<T> SendScrollAsync<T>(AlphaSession session,
            HttpMethod method, string suffix, Guid? key, TimeSpan timeout,
            Func<byte[], int, T> parse, CancellationToken token)
        {
            // The session must have a non-empty account, be issued for this client's exact origin
            // and carry a token that IsSessionToken accepts.
            if (!SupportsPublicScrolls ||
                session == null ||
                session.AccountId == Guid.Empty ||
                !origin.Equals(session.ServiceOrigin) ||
                !AlphaGoogleApiClient.IsSessionToken(session.AccessToken)
            ) throw new InvalidOperationException(
                "Scrolls require the current public Alpha session."
            );
            // Linking to the caller's token lets either caller cancellation or the deadline below
            // stop the request.
            using var deadline = CancellationTokenSource
                .CreateLinkedTokenSource(token);
        // The wait is the shorter of the session's remaining life and the given timeout; for
        // example, a session expiring in 20 s with a 30 s timeout gets a 20 s deadline.
        var remaining = session.ExpiresAt - DateTimeOffset.UtcNow;
        // A session that has already expired is reported as a cancellation, not as a rejected
        // session.
        if (remaining <= TimeSpan.Zero)
            throw new OperationCanceledException();
        deadline.CancelAfter(remaining < timeout ? remaining : timeout);
        // Catches a deadline that fired between CancelAfter and the send.
        deadline.Token.ThrowIfCancellationRequested();
        // ScrollRoot is joined with the endpoint suffix and resolved against the origin, so every
        // scroll route shares one prefix.
        using var request = new HttpRequestMessage(
            method, new Uri(origin, ScrollRoot + suffix)
        );
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue(
                    "Bearer", session.AccessToken
                );
            request.Headers.Accept.Add(
                new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(
                    "application/json"
                )
            );
            // Only receipt posts pass a key; it is sent in the hyphenated "D" form.
            if (key.HasValue)
                request.Headers.Add(
                    "Idempotency-Key", key.Value.ToString("D")
                );
            // ResponseHeadersRead lets the headers be checked before any body byte is read.
            using var response = await client.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead,
                deadline.Token
            ).ConfigureAwait(false);
            // An expired transport deadline is both a terminal QA error and
            // an unopened "unknown" draw outcome; never hand its body over.
            deadline.Token.ThrowIfCancellationRequested();
            // Any status other than 200 is raised as a QA exception carrying that status, and the
            // body is never read.
            if (response.StatusCode != HttpStatusCode.OK)
                throw new AlphaGoogleQaException(
                    response.StatusCode, false, null
                );
            // A reply with no content object has no content headers and is rejected by the first
            // clause below.
            var headers = response.Content?.Headers;
            // Content must be uncompressed JSON whose only parameter is charset utf-8, and the
            // reply must be no-store. Any X-Dalverex-D1- header on either collection rejects the reply.
            if (headers == null ||
                headers.Contains("Content-Encoding") ||
                headers.ContentType?.MediaType != "application/json" ||
                !string.Equals(
                    headers.ContentType.CharSet, "utf-8",
                    StringComparison.OrdinalIgnoreCase
                ) ||
                headers.ContentType.Parameters.Count != 1 ||
                !string.Equals(
                    RequireD1Header(response.Headers, "Cache-Control"),
                    "no-store", StringComparison.OrdinalIgnoreCase
                ) ||
                response.Headers.Any(h => h.Key.StartsWith(
                    "X-Dalverex-D1-", StringComparison.OrdinalIgnoreCase
                )) ||
                headers.Any(h => h.Key.StartsWith(
                    "X-Dalverex-D1-", StringComparison.OrdinalIgnoreCase
                ))
            ) throw BadScroll();
            // Stays null for replies without Content-Length, such as chunked ones; the body is
            // then bounded only by the read limit.
            int? declared = null;
            if (headers.Contains("Content-Length"))
            {
                var value = RequireD1Header(headers, "Content-Length");
                // NumberStyles.None forbids signs and whitespace, and the round trip rejects
                // leading zeros: "0120" parses to 120, formats as "120" and fails. Values outside
                // 1 through TrainingResponseLimit fail too.
                if (!int.TryParse(
                        value, NumberStyles.None,
                        CultureInfo.InvariantCulture, out var length
                    ) ||
                    length < 1 ||
                    length > TrainingResponseLimit ||
                    value != length.ToString(CultureInfo.InvariantCulture)
                ) throw BadScroll();
                declared = length;
            }
            // The body is read with TrainingResponseLimit as its limit, and the length check runs
            // inside the callback so a short or long body fails before parsing.
            var result = await ReadResponseAsync(
                response.Content, TrainingResponseLimit,
                (bytes, length) =>
                {
                    // An absent fixed-length body is still entity-checked by
                    // reading to EOF, exactly like an absent chunked terminal.
                    if (declared != null && declared != length)
                        throw BadScroll();
                    return parse(bytes, length);
                },
                deadline.Token
            ).ConfigureAwait(false);
            // A deadline that fires during the read or the parse still discards an already parsed
            // result.
            deadline.Token.ThrowIfCancellationRequested();
            return result;
        }
        /// <summary>
        /// Checks an inventory reply against the fixed rules and constants, then returns the
        /// light/dark miss count and exactly three balances, one for each accepted scroll
        /// definition.
        /// </summary>
        private static AlphaScrollInventory ReadScrollInventory(
            byte[] bytes, int length, Guid account
        )
        {
            // Duplicate keys and undeclared siblings are assertion
            // ambiguity, not tolerated provider-implementation variance.
            var top = ScrollObject(
                bytes, length, "schema", "accountId", "rulesId",
                "rulesRevision", "catalogSha256", "lightDarkMisses",
                "lightDarkHardPity", "threeBasisPoints", "fourBasisPoints",
                "fiveBasisPoints",
                "elementalRulesId", "elementalThreeBasisPoints",
                "elementalFourBasisPoints", "elementalFiveBasisPoints",
                "dungeonDropBasisPoints", "items"
            );
            // Applies the default rules id, not the elemental-common one, to the inventory's own
            // rules fields.
            ScrollRules(top);
            // Each of these fields must equal one fixed value; any other value rejects the whole
            // inventory.
            if (Text(top["schema"]) !=
                    "DALVEREX/ALPHA/SCROLL-INVENTORY/2" ||
                Id(top["accountId"]) != account ||
                Number(top["lightDarkHardPity"]) != 100 ||
                Number(top["threeBasisPoints"]) != 8500 ||
                Number(top["fourBasisPoints"]) != 1400 ||
                Number(top["fiveBasisPoints"]) != 100 ||
                Text(top["elementalRulesId"]) != "dalverex.alpha.scrolls.elemental-common.v1" ||
                Number(top["elementalThreeBasisPoints"]) != 9100 ||
                Number(top["elementalFourBasisPoints"]) != 800 ||
                Number(top["elementalFiveBasisPoints"]) != 100 ||
                Number(top["dungeonDropBasisPoints"]) != 2000
            ) throw BadScroll();
            // Number never returns a negative value, so the miss count is limited to 0 through 99.
            var misses = Number(top["lightDarkMisses"]);
            if (misses > 99) throw BadScroll();
            var items = top["items"];
            Type(items, "array");
            // Taking four is enough to tell an extra fourth element apart from the required three
            // without walking a long array.
            var balances = items.Elements().Take(4).ToArray();
            if (balances.Length != 3 ||
                balances.Any(x => x.Name != XName.Get("item")))
                throw BadScroll();
            var result = new List<AlphaScrollBalance>();
            string previous = null;
            // The ids must rise strictly in ordinal order, so the three ids are distinct and each
            // is one of the accepted definitions; a repeated id fails because CompareOrdinal
            // returns 0.
            foreach (var item in balances)
            {
                var f = ScrollFields(
                    item, "definitionId", "definitionRevision",
                    "availableCount", "firstAvailableItemId"
                );
                var id = Text(f["definitionId"]);
                var count = Count(f["availableCount"]);
                var first = OptionalId(f["firstAvailableItemId"]);
                // The count must not exceed MaximumD1HistoryVersion, and a first item id must be
                // present exactly when the count is above zero: count 0 with an id, or count 2
                // with null, is rejected.
                if (!IsAlphaScrollDefinition(id) ||
                    Number(f["definitionRevision"]) != 1 ||
                    count > MaximumD1HistoryVersion ||
                    (count == 0) != !first.HasValue ||
                    previous != null &&
                        string.CompareOrdinal(previous, id) >= 0
                ) throw BadScroll();
                previous = id;
                result.Add(
                    new AlphaScrollBalance(id, count, first)
                );
            }
            return new AlphaScrollInventory(
                account, misses, result.ToArray()
            );
        }
        /// <summary>
        /// Checks a scroll-use receipt against the request that caused it: same account, same
        /// subject item and same scroll definition. The result is either an ItemUnavailable receipt
        /// with every draw field empty, or an Applied receipt whose unit matches the catalog and
        /// whose pity values match the draw.
        /// </summary>
        private AlphaScrollReceipt ReadScrollReceipt(
            byte[] bytes,
            int length,
            Guid account,
            AlphaScrollRequest request
        )
        {
            var shared = ScrollObject(
                bytes, length, "schema", "accountId", "itemId",
                "definitionId", "outcome", "operationId", "unit",
                "rulesId", "rulesRevision", "catalogSha256",
                "lightDarkPityBefore", "lightDarkPityAfter", "hardPityApplied"
            );
            // Receipts for the common elemental scroll must carry the elemental-common rules id;
            // all other scrolls carry the default one.
            ScrollRules(shared, request.DefinitionId == AlphaCommonElementalScroll);
            if (Text(shared["schema"]) != "DALVEREX/ALPHA/SCROLL-USE-RECEIPT/1" ||
                Id(shared["accountId"]) != account ||
                Id(shared["itemId"]) != request.Subject ||
                Text(shared["definitionId"]) != request.DefinitionId
            ) throw BadScroll();
            var outcome = Text(shared["outcome"]);
            var operation = OptionalId(shared["operationId"]);
            var hard = Boolean(shared["hardPityApplied"]);
            var pityBefore = OptionalNumber(shared["lightDarkPityBefore"]);
            var pityAfter = OptionalNumber(shared["lightDarkPityAfter"]);
            // An unavailable item means nothing was drawn, so the operation, unit and pity fields
            // must all be JSON null and hard pity false.
            if (outcome == "ItemUnavailable")
            {
                if (operation != null ||
                    !IsNull(shared["unit"]) ||
                    pityBefore != null ||
                    pityAfter != null ||
                    hard
                ) throw BadScroll();
                return new AlphaScrollReceipt(
                    bytes, length,
                    AlphaScrollOutcome.ItemUnavailable,
                    operation, null, null, null, false
                );
            }
            // Any outcome other than the two known strings is rejected here. Because Number yields
            // no negatives, both pity values must lie in 0 through 99.
            if (outcome != "Applied" ||
                operation == null ||
                pityBefore == null ||
                pityBefore > 99 ||
                pityAfter == null ||
                pityAfter > 99
            ) throw BadScroll();
            var unit = ScrollFields(
                shared["unit"], "instanceId", "definitionId",
                "definitionRevision", "sourceSha256", "kitId", "displayName",
                "element", "rarity", "xp"
            );
            var instance = Id(unit["instanceId"]);
            // The catalog is non-null here because SendScrollAsync refuses to send unless
            // SupportsPublicScrolls holds.
            var definition = scrollCatalog.Find(
                Text(unit["definitionId"]),
                Number(unit["definitionRevision"])
            );
            // The unit must be a new instance, distinct from both the consumed item and the
            // operation id, start at zero xp and repeat the catalog entry's source hash, kit,
            // name, element and rarity exactly.
            if (definition == null ||
                instance == request.Subject || instance == operation ||
                Number(unit["xp"]) != 0 ||
                Text(unit["sourceSha256"]) != definition.SourceSha256 ||
                Text(unit["kitId"]) != definition.KitId ||
                Text(unit["displayName"]) != definition.DisplayName ||
                Text(unit["element"]) != definition.Element ||
                Number(unit["rarity"]) != definition.Rarity
            ) throw BadScroll();
            bool lightDark = request.DefinitionId == AlphaLightDarkScroll;
            // Light/dark scrolls must yield a Light or Dark unit of rarity 3 to 5. The other two
            // scrolls must yield Fire, Water or Wind; the elemental scroll requires rarity 5,
            // while the common elemental scroll allows 3 to 5.
            bool validRarity = lightDark
                ? (
                    (
                        definition.Element == "Light" ||
                        definition.Element == "Dark"
                    ) &&
                    definition.Rarity >= 3 &&
                    definition.Rarity <= 5
                )
                : definition.Element is "Fire" or "Water" or "Wind" &&
                    (request.DefinitionId == AlphaElementalScroll
                        ? definition.Rarity == 5
                        : definition.Rarity >= 3 &&
                            definition.Rarity <= 5);
            if (!validRarity)
                throw BadScroll();
            // Only a hard-eligible five can reset a ninety-nine pity bar.
            if (hard != (lightDark && pityBefore == 99) ||
                pityAfter !=
                    (lightDark
                        ? (definition.Rarity == 5 ? 0 : pityBefore + 1)
                        : pityBefore)
            ) throw BadScroll();
            // The receipt keeps the raw bytes and length along with the parsed fields.
            return new AlphaScrollReceipt(
                bytes, length,
                AlphaScrollOutcome.Applied,
                operation, new AlphaScrollUnit(instance, definition),
                pityBefore, pityAfter, hard
            );
        }
        /// <summary>
        /// Returns whether the given battle awarded a dungeon scroll drop, after checking the
        /// reply's schema, account, battle, rules id and drop rate.
        /// </summary>
        internal Task<bool> ReadDungeonScrollRewardAsync(
            AlphaSession session,
            Guid battle,
            TimeSpan timeout,
            CancellationToken token
        )
        {
            // Throws synchronously, before any request, because this method is not async.
            if (battle == Guid.Empty)
                throw new ArgumentException("Missing original battle.");
            return SendScrollAsync(
                session, HttpMethod.Get,
                "/dungeon-rewards/" + battle.ToString("D"), null, timeout,
                (bytes, length) =>
                {
                    var fields = ScrollObject(
                        bytes, length, "schema", "accountId", "battleId",
                        "recorded", "awarded", "itemId", "rulesId",
                        "dropBasisPoints"
                    );
                    if (Text(fields["schema"]) != "DALVEREX/ALPHA/ELEMENTAL-DROP/1" ||
                        Id(fields["accountId"]) != session.AccountId ||
                        Id(fields["battleId"]) != battle ||
                        Text(fields["rulesId"]) !=
                            "dalverex.alpha.dungeon.elemental-scroll.v1" ||
                        Number(fields["dropBasisPoints"]) != 2000
                    ) throw BadScroll();
                    var recorded = Boolean(fields["recorded"]);
                    var awarded = Boolean(fields["awarded"]);
                    var item = OptionalId(fields["itemId"]);
                    // Presence implies a recorded award.
                    if ((awarded && !recorded) || awarded != item.HasValue)
                        throw BadScroll();
                    return awarded;
                },
                token
            );
        }
        /// <summary>
        /// Checks the shared rules fields against constants: the rules id chosen by the common
        /// flag, revision 1 and one fixed catalog hash string.
        /// </summary>
        private static void ScrollRules(
            Dictionary<string, XElement> fields,
            bool common = false
        )
        {
            if (Text(fields["rulesId"]) != (common
                    ? "dalverex.alpha.scrolls.elemental-common.v1"
                    : "dalverex.alpha.scrolls.v1") ||
                Number(fields["rulesRevision"]) != 1 ||
                Text(fields["catalogSha256"]) !=
                    "20B3AF223548E1AF04AC1B1E50806BD0A7118E3E4F2F18CD9C1B3" +
                        "307873B6CDA")
                throw BadScroll();
        }
        /// <summary>
        /// Turns a reply body into a dictionary holding exactly the named top-level fields. It
        /// fails unless HasSingleJsonObject accepts the bytes and the JSON maps to XML within the
        /// quotas.
        /// </summary>
        private static Dictionary<string, XElement> ScrollObject(
            byte[] bytes, int length, params string[] fields
        )
        {
            if (!HasSingleJsonObject(bytes, length, 3))
                throw BadScroll();
            try
            {
                // A depth of 5 limits how far the mapped XML may nest; string and array lengths
                // are capped at the response limit.
                var quotas = new XmlDictionaryReaderQuotas
                {
                    MaxDepth = 5,
                    MaxArrayLength = TrainingResponseLimit,
                    MaxStringContentLength = TrainingResponseLimit,
                };
                // The encoding throws on invalid UTF-8 instead of substituting characters, which
                // is why DecoderFallbackException is caught below.
                using var reader = JsonReaderWriterFactory.CreateJsonReader(
                    bytes, 0, length, new UTF8Encoding(false, true), quotas,
                    null
                );
                return ScrollFields(XElement.Load(reader), fields);
            }
            catch (Exception error) when (
                error is XmlException || error is DecoderFallbackException
            )
            {
                throw BadScroll();
            }
        }
        /// <summary>
        /// Requires an object node whose children are exactly the named fields. An unknown name, a
        /// name in a namespace, a repeated name or a missing field each throws.
        /// </summary>
        private static Dictionary<string, XElement> ScrollFields(
            XElement node, params string[] fields
        )
        {
            Type(node, "object");
            var result = new Dictionary<string, XElement>(
                StringComparer.Ordinal
            );
            // TryAdd fails on the second child with the same name, so duplicate JSON keys are
            // rejected instead of one silently winning.
            foreach (var child in node.Elements())
            {
                if (!fields.Contains(child.Name.LocalName) ||
                    child.Name != XName.Get(child.Name.LocalName) ||
                    !result.TryAdd(child.Name.LocalName, child)
                ) throw BadScroll();
            }
            // With no unknown or duplicate names possible at this point, a smaller count means at
            // least one required field is absent.
            if (result.Count != fields.Length) throw BadScroll();
            return result;
        }
        /// <summary>
        /// The element must carry exactly one attribute, the JSON type marker, and it must equal
        /// the expected type.
        /// </summary>
        private static void Type(XElement e, string type)
        {
            if (e.Attributes().Count() != 1 || (string)e.Attribute("type") != type)
                throw BadScroll();
        }
        /// <summary>
        /// Rejects nested content, so an object or array can never be read as a scalar.
        /// </summary>
        private static string Value(XElement e, string type)
        {
            Type(e, type);
            if (e.HasElements) throw BadScroll();
            return e.Value;
        }
        private static string Text(XElement e) => Value(e, "string");
        /// <summary>
        /// Requires the lower-case hyphenated form and a non-empty value. An upper-case GUID parses
        /// but formats back in lower case, fails the round trip and is rejected.
        /// </summary>
        private static Guid Id(XElement e)
        {
            var text = Text(e);
            if (!Guid.TryParseExact(text, "D", out var id) ||
                id == Guid.Empty || id.ToString("D") != text
            ) throw BadScroll();
            return id;
        }
        /// <summary>
        /// Reads the element under its own type so that any scalar passes Value, then accepts it
        /// only if it is empty and typed null; an element with no type attribute throws instead of
        /// returning false.
        /// </summary>
        private static bool IsNull(XElement e) =>
            Value(e, (string)e.Attribute("type")) == "" &&
            (string)e.Attribute("type") == "null";
        private static Guid? OptionalId(XElement e) =>
            IsNull(e) ? null : Id(e);
        private static int? OptionalNumber(XElement e) =>
            IsNull(e) ? null : Number(e);
        /// <summary>
        /// Allows only unsigned decimal digits that fit in an int and round-trip exactly, so "007",
        /// "-1", "1.0" and "1e3" are all rejected.
        /// </summary>
        private static int Number(XElement e)
        {
            var text = Value(e, "number");
            if (!int.TryParse(
                    text, NumberStyles.None, CultureInfo.InvariantCulture,
                    out var number
                ) || text !=
                    number.ToString(CultureInfo.InvariantCulture)
            ) throw BadScroll();
            return number;
        }
        /// <summary>
        /// Same rules as Number but over the long range, used for item counts.
        /// </summary>
        private static long Count(XElement e)
        {
            var text = Value(e, "number");
            if (!long.TryParse(
                    text, NumberStyles.None, CultureInfo.InvariantCulture,
                    out var number) ||
                text != number.ToString(CultureInfo.InvariantCulture))
                throw BadScroll();
            return number;
        }
        /// <summary>
        /// Only the exact JSON literals true and false are accepted.
        /// </summary>
        private static bool Boolean(XElement e)
        {
            switch (Value(e, "boolean"))
            {
                case "true": return true;
                case "false": return false;
                default: throw BadScroll();
            }
        }
        /// <summary>
        /// Returns the exception instead of throwing it, so callers write "throw BadScroll()" and
        /// the compiler sees each branch end.
        /// </summary>
        private static InvalidDataException BadScroll() =>
            new InvalidDataException("Invalid Alpha scroll response.");
        /// <summary>
        /// Reads one profile page in a single forward pass. It requires exactly the five known
        /// fields once each and the expected account. A next cursor is allowed only on a full page,
        /// and it must equal the last unit's instance id.
        /// </summary>
        private static AlphaProfilePage ReadProfilePage(
            byte[] bytes,
            int length,
            Guid expectedAccount,
            Guid? after
        )
        {
            if (!HasSingleJsonObject(bytes, length, 3)) throw InvalidProfile();
            var quotas = new XmlDictionaryReaderQuotas
            {
                MaxDepth = 5,
                MaxArrayLength = MaximumProfileBytes,
                MaxStringContentLength = MaximumProfileBytes,
            };
            try
            {
                using var reader = JsonReaderWriterFactory.CreateJsonReader(
                    bytes, 0, length, new UTF8Encoding(false, true), quotas, null
                );
                // MoveToContent places the reader on the root element so its type attribute can be
                // checked.
                reader.MoveToContent();
                RequireProfileType(reader, "object");
                var fields = new HashSet<string>(StringComparer.Ordinal);
                Guid account = Guid.Empty;
                string displayName = null;
                long profileXp = 0;
                List<AlphaOwnedUnit> units = null;
                Guid? next = null;
                reader.ReadStartElement();
                // Each field is dispatched as it arrives, so field order is free, but a repeated
                // or unknown name fails at once.
                while (reader.MoveToContent() == XmlNodeType.Element)
                {
                    var name = reader.LocalName;
                    if (!fields.Add(name)) throw InvalidProfile();
                    switch (name)
                    {
                        case "accountId": account = ReadProfileId(reader); break;
                        case "displayName":
                            displayName = ReadProfileValue(reader, "string");
                            break;
                        case "profileXp": profileXp = ReadProfileNumber(reader); break;
                        case "ownedUnits": units = ReadOwnedUnits(reader, after); break;
                        case "nextCursor": next = ReadProfileCursor(reader); break;
                        default: throw InvalidProfile();
                    }
                }
                reader.ReadEndElement();
                // The field-count test runs first and short-circuits, so units is never null when
                // the cursor checks dereference it.
                if (fields.Count != 5 ||
                    account != expectedAccount ||
                    (next.HasValue && (
                        units.Count != ProfilePageSize ||
                        next.Value != units[units.Count - 1].InstanceId
                    )))
                    throw InvalidProfile();
                return new AlphaProfilePage(
                    account, displayName, profileXp, units, next
                );
            }
            catch (XmlException)
            {
                throw InvalidProfile();
            }
            catch (FormatException)
            {
                throw InvalidProfile();
            }
            catch (DecoderFallbackException)
            {
                throw InvalidProfile();
            }
        }
        /// <summary>
        /// Units must rise strictly by Guid ordering, starting after the previous page's cursor, so
        /// a repeated or backward unit across pages is rejected. A page holds at most
        /// ProfilePageSize units.
        /// </summary>
        private static List<AlphaOwnedUnit> ReadOwnedUnits(
            XmlDictionaryReader reader,
            Guid? after
        )
        {
            RequireProfileType(reader, "array");
            var units = new List<AlphaOwnedUnit>();
            Guid? previous = after;
            reader.ReadStartElement();
            while (reader.MoveToContent() == XmlNodeType.Element)
            {
                // The size check runs before reading, so an element that would exceed a full page
                // is rejected.
                if (reader.LocalName != "item" || units.Count == ProfilePageSize)
                    throw InvalidProfile();
                var unit = ReadOwnedUnit(reader);
                if (previous.HasValue &&
                    unit.InstanceId.CompareTo(previous.Value) <= 0)
                    throw InvalidProfile();
                units.Add(unit);
                previous = unit.InstanceId;
            }
            reader.ReadEndElement();
            return units;
        }
        /// <summary>
        /// Requires exactly the four unit fields, each present once. The revision is read as a long
        /// and must lie in 1 through int.MaxValue before it is narrowed.
        /// </summary>
        private static AlphaOwnedUnit ReadOwnedUnit(XmlDictionaryReader reader)
        {
            RequireProfileType(reader, "object");
            var fields = new HashSet<string>(StringComparer.Ordinal);
            Guid instance = Guid.Empty;
            string definition = null;
            long revision = 0;
            long xp = 0;
            reader.ReadStartElement();
            while (reader.MoveToContent() == XmlNodeType.Element)
            {
                var name = reader.LocalName;
                if (!fields.Add(name)) throw InvalidProfile();
                switch (name)
                {
                    case "instanceId": instance = ReadProfileId(reader); break;
                    case "definitionId":
                        definition = ReadProfileValue(reader, "string");
                        break;
                    case "definitionRevision": revision = ReadProfileNumber(reader); break;
                    case "xp": xp = ReadProfileNumber(reader); break;
                    default: throw InvalidProfile();
                }
            }
            reader.ReadEndElement();
            if (fields.Count != 4 || revision < 1 || revision > int.MaxValue)
                throw InvalidProfile();
            return new AlphaOwnedUnit(
                instance, definition, (int)revision, xp
            );
        }
        /// <summary>
        /// A null cursor marks the last page; any other type must be a valid id.
        /// </summary>
        private static Guid? ReadProfileCursor(XmlDictionaryReader reader)
        {
            if (reader.GetAttribute("type") != "null")
                return ReadProfileId(reader);
            ReadProfileValue(reader, "null");
            return null;
        }
        /// <summary>
        /// Any hex case is accepted here, unlike Id, but the empty GUID is still rejected.
        /// </summary>
        private static Guid ReadProfileId(XmlDictionaryReader reader)
        {
            if (!Guid.TryParseExact(
                    ReadProfileValue(reader, "string"), "D", out var id
                ) || id == Guid.Empty)
                throw InvalidProfile();
            return id;
        }
        /// <summary>
        /// NumberStyles.None forbids signs, so the result is never negative.
        /// </summary>
        private static long ReadProfileNumber(XmlDictionaryReader reader)
        {
            if (!long.TryParse(
                    ReadProfileValue(reader, "number"), NumberStyles.None,
                    CultureInfo.InvariantCulture, out var value
                ))
                throw InvalidProfile();
            return value;
        }
        /// <summary>
        /// The type is checked before ReadElementContentAsString advances the reader past the
        /// element.
        /// </summary>
        private static string ReadProfileValue(
            XmlDictionaryReader reader,
            string type
        )
        {
            RequireProfileType(reader, type);
            return reader.ReadElementContentAsString();
        }
        /// <summary>
        /// Checks only the element the reader is on, so it must be called before that element is
        /// consumed.
        /// </summary>
        private static void RequireProfileType(
            XmlDictionaryReader reader,
            string type
        )
        {
            if (reader.AttributeCount != 1 ||
                reader.GetAttribute("type") != type
            ) throw InvalidProfile();
        }
        private static InvalidDataException InvalidProfile() =>
            new InvalidDataException("Invalid Alpha profile response.");
    }
}
