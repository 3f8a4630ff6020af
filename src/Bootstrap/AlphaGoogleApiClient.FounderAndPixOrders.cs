/*
 * Sends authenticated HTTP requests for founder orders and shops, for Pix QA orders and for
 * profile pages, and accepts only replies that pass strict checks before they are parsed. Each
 * request method checks the session first: its origin, account id, token shape and remaining
 * lifetime. It then links a cancellation deadline that is no later than session expiry and sends a
 * GET, or a POST with an Idempotency-Key when a create key is given. For the founder calls, status
 * and headers are checked before the bounded body goes through ReadResponseAsync to a parser. The
 * parsers compare schema, account, policy and pinned hashes, and share the offer, order, state and
 * time validators; the Pix path reserves a journal entry before sending and zeroes its byte
 * buffers afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Linq;
using IxlaLix.Tactics.Core;
using IxlaLix.Tactics.Progression;
using UnityEngine;

namespace IxlaLix.Tactics.Bootstrap
{
    internal sealed partial class AlphaGoogleApiClient : IDisposable
    {
        /// <summary>
        /// Reads the version 1 founder order list with a GET when createKey is null. With a key, it
        /// creates the pinned founder order with a POST and sends the key as the Idempotency-Key.
        /// </summary>
        internal async System.Threading.Tasks.Task<AlphaFounderShop> FounderShopAsync(
            AlphaSession session,
            Guid? createKey,
            TimeSpan timeout,
            System.Threading.CancellationToken token)
        {
            // A null createKey means read only, but a key that is present and equal to Guid.Empty
            // is refused. A lifted comparison of null with Guid.Empty is false, so a null key
            // passes this test.
            if (!SupportsPublicEquipment || session == null || session.AccountId == Guid.Empty ||
                !origin.Equals(session.ServiceOrigin) || !IsSessionToken(session.AccessToken) || createKey == Guid.Empty)
                throw new InvalidOperationException("Current public session required.");
            using (var deadline = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // The remaining session time is worked out before anything is sent. An already
                // expired session cancels at once and the request is never built.
                TimeSpan sessionTime = session.ExpiresAt - DateTimeOffset.UtcNow;
                if (sessionTime <= TimeSpan.Zero) throw new OperationCanceledException();
                // The deadline is the shorter of remaining session time and the caller's timeout.
                // For example, 40 s left on the session and a 15 s timeout cancel after 15 s; 5 s
                // left cancels after 5 s.
                deadline.CancelAfter(sessionTime < timeout ? sessionTime : timeout);
                // The presence of createKey alone picks POST over GET. The same path serves both
                // listing and creation.
                using (var request = new HttpRequestMessage(
                    createKey.HasValue ? HttpMethod.Post : HttpMethod.Get,
                    new Uri(origin, "/api/v1/alpha/founder/orders"))) {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    if (createKey.HasValue) {
                        // The "D" format writes the key as 36 hyphenated characters. The server
                        // can then treat a retry with the same key as the same order.
                        request.Headers.Add("Idempotency-Key", createKey.Value.ToString("D"));
                        // The JSON body is built by concatenation. It fixes the product id,
                        // revision 2 and the terms hash, so the caller cannot change what is
                        // ordered.
                        request.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(
                            "{\"productId\":\"alpha-founder-50\",\"revision\":2,\"termsSha256\":\""
                            + FounderTermsSha + "\"}"));
                        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json")
                            { CharSet = "utf-8" };
                    }
                    // ResponseHeadersRead returns as soon as headers arrive. Status and headers
                    // are therefore checked before any body bytes are read, and the body read is
                    // capped separately.
                    using (var response = await client.SendAsync(request,
                        HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false))
                    {
                        // Only 200 is accepted; every other status, including other 2xx codes,
                        // becomes an AlphaGoogleQaException.
                        if (response.StatusCode != HttpStatusCode.OK)
                            throw new AlphaGoogleQaException(response.StatusCode, false);
                        // Content can be null, which leaves headers null. The first test below
                        // then rejects the reply before any member of headers is used.
                        var headers = response.Content?.Headers;
                        // The reply must be uncompressed application/json with charset=utf-8 as
                        // its only parameter and Cache-Control exactly no-store. Any header
                        // beginning "X-Dalverex-D1-" rejects it.
                        if (headers == null || headers.Contains("Content-Encoding") ||
                            headers.ContentType?.MediaType != "application/json" ||
                            !string.Equals(headers.ContentType.CharSet, "utf-8", StringComparison.OrdinalIgnoreCase) ||
                            headers.ContentType.Parameters.Count != 1 ||
                            !string.Equals(RequireD1Header(response.Headers, "Cache-Control"),
                            "no-store", StringComparison.OrdinalIgnoreCase) ||
                            response.Headers.Any(p => p.Key.StartsWith(
                                "X-Dalverex-D1-", StringComparison.OrdinalIgnoreCase)))
                            throw BadEquipment();
                        // Stays null when no Content-Length is sent, for example with a chunked
                        // reply; the length check in the callback is then skipped.
                        int? declared = null;
                        if (headers.Contains("Content-Length"))
                        {
                            string rawLength = RequireD1Header(headers, "Content-Length");
                            // NumberStyles.None refuses signs and whitespace, and the round trip
                            // refuses leading zeros. For example, "0120" parses to 120, but 120
                            // formats as "120", so it is rejected. The range 1 to 32768 matches
                            // the read cap and excludes an empty body.
                            if (!int.TryParse(rawLength, NumberStyles.None,
                                CultureInfo.InvariantCulture, out int length) ||
                                length < 1 || length > 32768 || rawLength != length.ToString(
                                    CultureInfo.InvariantCulture)) throw BadEquipment();
                            declared = length;
                        }
                        // The read is capped at 32768 bytes. The callback gets the bytes and the
                        // count actually read, and a declared length that differs from that count
                        // is rejected before parsing.
                        var shop = await ReadResponseAsync(response.Content, 32768, (bytes, length) =>
                        {
                            if (declared.HasValue && declared.Value != length) throw BadEquipment();
                            // The session's account id goes to the parser so that a reply for
                            // another account is refused.
                            return ParseFounderShop(bytes, length, session.AccountId);
                        }, deadline.Token).ConfigureAwait(false);
                        // Checked again after parsing, so that a reply which finished only after
                        // the deadline is not returned.
                        deadline.Token.ThrowIfCancellationRequested();
                        return shop;
                    }
                }
            }
        }

        /// <summary>
        /// Reaches the commercial founder endpoints in three modes. With createKey and product it
        /// creates an order by POST, with page 0. With originalKey it does a GET of one order by
        /// its earlier request key, also with page 0. Otherwise it does a GET of page 0 or of a
        /// history page. originalPolicy picks the generation: the legacy commercial policy uses
        /// orders-v3 and schema 3, while null or the current commercial policy uses orders-v4 and
        /// schema 4.
        /// </summary>
        internal async System.Threading.Tasks.Task<AlphaFounderPackageShop> FounderCommercialAsync(
            AlphaSession session, Guid? createKey, string product, Guid? originalKey, int page,
            TimeSpan timeout, System.Threading.CancellationToken token, Guid? originalPolicy = null)
        {
            // createKey and product must come together. For example, a key without a product, or a
            // product outside FounderProducts (compared ordinally), is refused before any I/O.
            if (!SupportsPublicEquipment || session == null || session.AccountId == Guid.Empty ||
                !origin.Equals(session.ServiceOrigin) || !IsSessionToken(session.AccessToken) ||
                createKey == Guid.Empty || createKey.HasValue != (product != null) ||
                (product != null && !FounderProducts.Contains(product, StringComparer.Ordinal)))
            {
                throw new InvalidOperationException(
                    "Current public session and pinned product required.");
            }
            // Mode rules fail with BadEquipment rather than InvalidOperationException. An empty
            // originalKey, a page outside 0 to 1000000, originalKey combined with a create or a
            // nonzero page, and a create with a nonzero page are all refused.
            if (originalKey == Guid.Empty || page < 0 || page > 1000000 ||
                (originalKey.HasValue && (createKey.HasValue || page != 0)) ||
                (createKey.HasValue && page != 0))
                throw BadEquipment();
            // Legacy only when originalPolicy equals FounderLegacyCommercialPolicy; any other
            // given policy must be the current commercial policy.
            bool legacy = originalPolicy == FounderLegacyCommercialPolicy;
            if (originalPolicy.HasValue && originalPolicy != FounderCommercialPolicy &&
                !legacy) throw BadEquipment();
            // The key the reply must echo in requestedKey. It is the create key when creating, the
            // original key for a lookup, and null for a listing.
            Guid? expected = createKey ?? originalKey;
            // For example, page 3 gives "/api/v1/alpha/founder/orders-v3/history/3", and a lookup
            // gives ".../orders-v3/by-request/" followed by the hyphenated key.
            string path = !originalKey.HasValue
                ? (page == 0 ? "/api/v1/alpha/founder/orders-v3" :
                    "/api/v1/alpha/founder/orders-v3/history/" + page.ToString(CultureInfo.InvariantCulture))
                : "/api/v1/alpha/founder/orders-v3/by-request/" + originalKey.Value.ToString("D");
            // Every path is built with orders-v3 and rewritten here for the current generation.
            // Page 3 then becomes "/api/v1/alpha/founder/orders-v4/history/3".
            if (!legacy)
                path = path.Replace("orders-v3", "orders-v4");
            using (var deadline = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                TimeSpan sessionTime = session.ExpiresAt - DateTimeOffset.UtcNow;
                if (sessionTime <= TimeSpan.Zero) throw new OperationCanceledException();
                deadline.CancelAfter(sessionTime < timeout ? sessionTime : timeout);
                using (var request = new HttpRequestMessage(createKey.HasValue ? HttpMethod.Post :
                    HttpMethod.Get, new Uri(origin, path)))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    if (createKey.HasValue) {
                        request.Headers.Add("Idempotency-Key", createKey.Value.ToString("D"));
                        // The product has already been checked against FounderProducts. The terms
                        // hash sent follows the generation, so a legacy create cites
                        // FounderTermsSha and a current one FounderCommercialTermsSha.
                        request.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(
                            "{\"productId\":\"" + product + "\",\"revision\":2,\"termsSha256\":\"" +
                            (legacy ? FounderTermsSha : FounderCommercialTermsSha) + "\"}"));
                        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json")
                            { CharSet = "utf-8" };
                    }
                    using (var response = await client.SendAsync(request,
                        HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false))
                    {
                        if (response.StatusCode != HttpStatusCode.OK)
                            throw new AlphaGoogleQaException(response.StatusCode, false);
                        var headers = response.Content?.Headers;
                        if (headers == null || headers.Contains("Content-Encoding") ||
                            headers.ContentType?.MediaType != "application/json" ||
                            !string.Equals(headers.ContentType.CharSet, "utf-8", StringComparison.OrdinalIgnoreCase) ||
                            headers.ContentType.Parameters.Count != 1 ||
                            !string.Equals(RequireD1Header(response.Headers, "Cache-Control"),
                            "no-store", StringComparison.OrdinalIgnoreCase) ||
                            response.Headers.Any(p => p.Key.StartsWith(
                                "X-Dalverex-D1-", StringComparison.OrdinalIgnoreCase)))
                            throw BadEquipment();
                        int? declared = null;
                        if (headers.Contains("Content-Length"))
                        {
                            string rawLength = RequireD1Header(headers, "Content-Length");
                            if (!int.TryParse(rawLength, NumberStyles.None,
                                CultureInfo.InvariantCulture, out int length) ||
                                length < 1 || length > 32768 || rawLength != length.ToString(
                                    CultureInfo.InvariantCulture)) throw BadEquipment();
                            declared = length;
                        }
                        // expected, page and legacy pass to the parser, so the reply must echo the
                        // request and carry the matching generation's pins.
                        var shop = await ReadResponseAsync(response.Content, 32768, (bytes, length) =>
                        {
                            if (declared.HasValue && declared.Value != length) throw BadEquipment();
                            return ParseFounderCommercial(bytes, length, session.AccountId,
                                expected, page, legacy);
                        }, deadline.Token).ConfigureAwait(false);
                        deadline.Token.ThrowIfCancellationRequested();
                        return shop;
                    }
                }
            }
        }

        /// <summary>
        /// Same flow as FounderShopAsync, against the orders-v2 package endpoint. Any product in
        /// FounderProducts may be created, and the reply goes to ParseFounderPackages.
        /// </summary>
        internal async System.Threading.Tasks.Task<AlphaFounderPackageShop> FounderPackagesAsync(
            AlphaSession session,
            Guid? createKey,
            string product,
            TimeSpan timeout,
            System.Threading.CancellationToken token)
        {
            // As in FounderCommercialAsync, a create key requires a product from FounderProducts
            // and a product requires a key. With neither, the call is a plain listing.
            if (!SupportsPublicEquipment || session == null || session.AccountId == Guid.Empty ||
                !origin.Equals(session.ServiceOrigin) || !IsSessionToken(session.AccessToken) ||
                createKey == Guid.Empty || createKey.HasValue != (product != null) ||
                (product != null && !FounderProducts.Contains(product, StringComparer.Ordinal)))
            {
                throw new InvalidOperationException(
                    "Current public session and pinned product required.");
            }
            using (var deadline = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                TimeSpan sessionTime = session.ExpiresAt - DateTimeOffset.UtcNow;
                if (sessionTime <= TimeSpan.Zero) throw new OperationCanceledException();
                deadline.CancelAfter(sessionTime < timeout ? sessionTime : timeout);
                using (var request = new HttpRequestMessage(
                    createKey.HasValue ? HttpMethod.Post : HttpMethod.Get,
                    new Uri(origin, "/api/v1/alpha/founder/orders-v2"))) {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    if (createKey.HasValue) {
                        request.Headers.Add("Idempotency-Key", createKey.Value.ToString("D"));
                        request.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(
                            "{\"productId\":\"" + product +
                            "\",\"revision\":2,\"termsSha256\":\"" + FounderTermsSha + "\"}"));
                        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json")
                            { CharSet = "utf-8" };
                    }
                    using (var response = await client.SendAsync(request,
                        HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false))
                    {
                        if (response.StatusCode != HttpStatusCode.OK)
                            throw new AlphaGoogleQaException(response.StatusCode, false);
                        var headers = response.Content?.Headers;
                        if (headers == null || headers.Contains("Content-Encoding") ||
                            headers.ContentType?.MediaType != "application/json" ||
                            !string.Equals(headers.ContentType.CharSet, "utf-8", StringComparison.OrdinalIgnoreCase) ||
                            headers.ContentType.Parameters.Count != 1 ||
                            !string.Equals(RequireD1Header(response.Headers, "Cache-Control"),
                            "no-store", StringComparison.OrdinalIgnoreCase) ||
                            response.Headers.Any(p => p.Key.StartsWith(
                                "X-Dalverex-D1-", StringComparison.OrdinalIgnoreCase)))
                            throw BadEquipment();
                        int? declared = null;
                        if (headers.Contains("Content-Length"))
                        {
                            string rawLength = RequireD1Header(headers, "Content-Length");
                            if (!int.TryParse(rawLength, NumberStyles.None,
                                CultureInfo.InvariantCulture, out int length) ||
                                length < 1 || length > 32768 || rawLength != length.ToString(
                                    CultureInfo.InvariantCulture)) throw BadEquipment();
                            declared = length;
                        }
                        var shop = await ReadResponseAsync(response.Content, 32768, (bytes, length) =>
                        {
                            if (declared.HasValue && declared.Value != length) throw BadEquipment();
                            return ParseFounderPackages(bytes, length, session.AccountId);
                        }, deadline.Token).ConfigureAwait(false);
                        deadline.Token.ThrowIfCancellationRequested();
                        return shop;
                    }
                }
            }
        }

        /// <summary>
        /// Compares the seven numeric benefit fields of one offer with row index of
        /// FounderBenefits. Position i of the names matches column i of that row.
        /// </summary>
        private static void CheckFounderBenefits(XElement value, int index)
        {
            var fields = ScrollFields(value, new[] { "elementalFive", "lightDark", "gold",
                "essence", "equipmentSets", "aura", "wings" });
            // Kept in the same order as the array given to ScrollFields and as the FounderBenefits
            // columns. Reordering one without the others would compare a field against the wrong
            // pinned number.
            string[] names = { "elementalFive", "lightDark", "gold", "essence", "equipmentSets", "aura", "wings" };
            for (int i = 0; i < names.Length; i++)
                if (Number(fields[names[i]]) != FounderBenefits[index][i]) throw BadEquipment();
        }

        /// <summary>
        /// Founder orders v1: {"schema":"DALVEREX/ALPHA/FOUNDER-ORDERS/1","accountId","canCreateTest",
        /// "orders":[≤16 purchases]}, each purchase {"requestKey","orderId","state","copyAndPaste",
        /// "expiresAt","deliveryId","equipmentItemIds"}.
        /// </summary>
        private static AlphaFounderShop ParseFounderShop(byte[] bytes, int length, Guid account)
        {
            // Reads the root object, with the four named fields available by name to the checks
            // below.
            var root = EquipmentObject(bytes, length, "schema", "accountId", "canCreateTest", "orders");
            if (Text(root["schema"]) != "DALVEREX/ALPHA/FOUNDER-ORDERS/1" || Id(root["accountId"]) != account)
                throw BadEquipment();
            // At most 16 entries are passed to the parser, and each entry is checked field by
            // field.
            var orders = EquipmentArray(root["orders"], 16).Select(value =>
            {
                var order = ScrollFields(value, "requestKey", "orderId", "state", "copyAndPaste", "expiresAt",
                    "deliveryId", "equipmentItemIds");
                // FounderOrderState enforces the state rules: a code and expiry when Pending, and
                // a delivery with its distinct items.
                var (state, code, expiry, delivery, items) = FounderOrderState(order);
                return new AlphaFounderPurchase(Id(order["requestKey"]), Id(order["orderId"]), state, code,
                    expiry, delivery, items);
            }).ToArray();
            // A request key names one order only.
            if (orders.Select(o => o.RequestKey).Distinct().Count() != orders.Length) throw BadEquipment();
            // canCreateTest is read as given and does not affect validation.
            return new AlphaFounderShop(account, Boolean(root["canCreateTest"]), orders);
        }

        /// <summary>
        /// Founder test packages v2: {"schema":"DALVEREX/ALPHA/FOUNDER-PACKAGES/2","accountId","policyId",
        /// "catalogSha256","termsSha256","offers","orders"}. The policy, catalog and terms are the
        /// pinned test values; offers are the four pinned packages in order, each
        /// {"productId","revision":2,"amountMinor","canCreateTest","benefits"}.
        /// </summary>
        private static AlphaFounderPackageShop ParseFounderPackages(byte[] bytes, int length, Guid account)
        {
            var root = EquipmentObject(bytes, length, "schema", "accountId", "policyId", "catalogSha256",
                "termsSha256", "offers", "orders");
            // All five values must match. For example, a reply carrying the commercial catalog
            // hash instead of FounderPackagesPin is refused even when schema and account are
            // right.
            if (Text(root["schema"]) != "DALVEREX/ALPHA/FOUNDER-PACKAGES/2" || Id(root["accountId"]) != account ||
                Id(root["policyId"]) != FounderPackagesPolicy || Text(root["catalogSha256"]) != FounderPackagesPin ||
                Text(root["termsSha256"]) != FounderTermsSha)
                throw BadEquipment();
            // Version 2 offers carry their flag under "canCreateTest". It is passed to the offer
            // constructor as its boolean.
            var offers = FounderOffers(root["offers"], "canCreateTest",
                (product, amount, can, benefits) => new AlphaFounderPackageOffer(product, amount, can, benefits));
            // Earlier test policies stay listed, so any pinned founder policy may appear here.
            var orders = FounderOrders(root["orders"], FounderPackagesPolicy, FounderCommercialPolicy,
                FounderLegacyCommercialPolicy);
            // The first length bytes are copied into the shop alongside the parsed values; bytes
            // may be longer than the content that was read.
            return new AlphaFounderPackageShop(account, FounderPackagesPolicy, offers, orders,
                bytes.Take(length).ToArray());
        }

        /// <summary>
        /// Founder commercial v4 (v3 under the legacy policy):
        /// {"schema":"DALVEREX/ALPHA/FOUNDER-COMMERCIAL/4","accountId","policyId","catalogSha256",
        /// "termsSha256","realPaymentsEnabled","requestedKey","historyPage","hasMore","offers","orders"}.
        /// The policy, catalog and terms are the pinned values of the requested generation, the
        /// request key and page echo the request, and no offer may be purchasable while real
        /// payments are off.
        /// </summary>
        private static AlphaFounderPackageShop ParseFounderCommercial(byte[] bytes, int length, Guid account,
            Guid? expected, int page, bool legacy)
        {
            var root = EquipmentObject(bytes, length, "schema", "accountId", "policyId", "catalogSha256",
                "termsSha256", "realPaymentsEnabled", "requestedKey", "historyPage", "hasMore", "offers", "orders");
            // The policy returned with the shop is the one for the requested generation, never
            // whatever the server names.
            Guid policy = legacy ? FounderLegacyCommercialPolicy : FounderCommercialPolicy;
            // requestedKey must equal expected, including null for a listing. historyPage must
            // equal the requested page; for example, asking for page 2 and getting 1 is refused.
            if (Text(root["schema"]) != (legacy ? "DALVEREX/ALPHA/FOUNDER-COMMERCIAL/3" : "DALVEREX/ALPHA/FOUNDER-COMMERCIAL/4") ||
                Id(root["accountId"]) != account || Id(root["policyId"]) != policy ||
                Text(root["catalogSha256"]) != (legacy ? FounderPackagesPin : FounderCommercialCatalogSha) ||
                Text(root["termsSha256"]) != (legacy ? FounderTermsSha : FounderCommercialTermsSha) ||
                OptionalId(root["requestedKey"]) != expected || Number(root["historyPage"]) != page)
                throw BadEquipment();
            bool enabled = Boolean(root["realPaymentsEnabled"]);
            bool hasMore = Boolean(root["hasMore"]);
            // Commercial offers carry "canPurchase" instead of "canCreateTest". The extra true
            // argument sets the offer's final constructor parameter.
            var offers = FounderOffers(root["offers"], "canPurchase",
                (product, amount, can, benefits) => new AlphaFounderPackageOffer(product, amount, can, benefits, true));
            // Only the two commercial policies are allowed here; an order under
            // FounderPackagesPolicy makes the reply invalid.
            var orders = FounderOrders(root["orders"], FounderCommercialPolicy, FounderLegacyCommercialPolicy);
            // A lookup by request key is a single answer and never pages on.
            if ((!enabled && offers.Any(o => o.CanPurchase)) || (expected.HasValue && (hasMore || orders.Length > 1)))
                throw BadEquipment();
            // The shop records the generation's policy, the raw bytes and the echoed key, page and
            // paging flag, so callers can follow the history pages.
            return new AlphaFounderPackageShop(account, policy, offers, orders, bytes.Take(length).ToArray(),
                true, enabled, expected, page, hasMore);
        }

        /// <summary>
        /// Exactly the four pinned packages, in FounderProducts order, each at its pinned amount
        /// and benefits.
        /// </summary>
        private static AlphaFounderPackageOffer[] FounderOffers(XElement element, string flag,
            Func<string, int, bool, int[], AlphaFounderPackageOffer> create)
        {
            // Capped at the product count, then checked for exactly that count. For example, three
            // offers against four products are refused.
            var rows = EquipmentArray(element, FounderProducts.Length);
            if (rows.Length != FounderProducts.Length) throw BadEquipment();
            // An offer is matched by position. Offer index must name FounderProducts[index] at
            // FounderAmounts[index], so a correct set in another order is still refused.
            return rows.Select((value, index) =>
            {
                var offer = ScrollFields(value, "productId", "revision", "amountMinor", flag, "benefits");
                if (Text(offer["productId"]) != FounderProducts[index] || Number(offer["revision"]) != 2 ||
                    Number(offer["amountMinor"]) != FounderAmounts[index])
                    throw BadEquipment();
                CheckFounderBenefits(offer["benefits"], index);
                // The offer is built from the pinned product, amount and benefits row, which the
                // checks above have shown to be equal to what was received; only the flag comes
                // from the reply.
                return create(FounderProducts[index], FounderAmounts[index], Boolean(offer[flag]),
                    FounderBenefits[index]);
            }).ToArray();
        }

        /// <summary>
        /// At most 16 orders of the listed policies and pinned products, each request key once:
        /// {"policyId","requestKey","orderId","productId","state","createdAt","copyAndPaste",
        /// "expiresAt","deliveryId","equipmentItemIds"}.
        /// </summary>
        private static AlphaFounderPackageOrder[] FounderOrders(XElement element, params Guid[] policies)
        {
            // Each of at most 16 entries must name one of the given policies and a product from
            // FounderProducts, and must pass FounderOrderState.
            var orders = EquipmentArray(element, 16).Select(value =>
            {
                var order = ScrollFields(value, "policyId", "requestKey", "orderId", "productId", "state",
                    "createdAt", "copyAndPaste", "expiresAt", "deliveryId", "equipmentItemIds");
                var policy = Id(order["policyId"]);
                var product = Text(order["productId"]);
                // policies is the params list from the caller, so each parser decides which
                // founder policies may appear in its order list.
                if (!policies.Contains(policy) || !FounderProducts.Contains(product, StringComparer.Ordinal))
                    throw BadEquipment();
                var (state, code, expiry, delivery, items) = FounderOrderState(order);
                return new AlphaFounderPackageOrder(policy, Id(order["requestKey"]), Id(order["orderId"]), product,
                    state, code, expiry, delivery, items, FounderTime(order["createdAt"]));
            }).ToArray();
            // Two orders with the same request key make the whole list invalid.
            if (orders.Select(o => o.RequestKey).Distinct().Count() != orders.Length) throw BadEquipment();
            return orders;
        }

        /// <summary>
        /// A Pending order carries its Pix copy-and-paste code and expiry; a delivery id and its
        /// distinct equipment items come together, and only with Delivered or a later review state.
        /// </summary>
        private static (string State, string Code, DateTimeOffset? Expiry, Guid? Delivery, Guid[] Items)
            FounderOrderState(Dictionary<string, XElement> order)
        {
            // copyAndPaste and expiresAt may be JSON null; deliveryId is read through OptionalId,
            // and up to 32 item ids are read.
            var state = Text(order["state"]);
            var code = IsNull(order["copyAndPaste"]) ? null : Text(order["copyAndPaste"]);
            var expiry = IsNull(order["expiresAt"]) ? (DateTimeOffset?)null : FounderTime(order["expiresAt"]);
            var delivery = OptionalId(order["deliveryId"]);
            var items = EquipmentArray(order["equipmentItemIds"], 32).Select(Id).ToArray();
            // The state must be 1 to 32 ASCII letters. A code, when present, must be 1 to 512
            // printable ASCII characters (32 to 126). Pending needs both a code and an expiry, and
            // Delivered needs a delivery id. Items need a delivery, and no item may repeat. A
            // delivery with no items passes.
            if (state.Length == 0 || state.Length > 32 || !state.All(char.IsAsciiLetter) ||
                (code != null && (code.Length == 0 || code.Length > 512 || code.Any(c => c < 32 || c > 126))) ||
                (state == "Pending" && (code == null || expiry == null)) ||
                (state == "Delivered" && delivery == null) ||
                (delivery == null && items.Length != 0) ||
                items.Distinct().Count() != items.Length)
                throw BadEquipment();
            return (state, code, expiry, delivery, items);
        }

        /// <summary>
        /// The admission time form (yyyy-MM-ddTHH:mm:ss.ffffffZ), which must round-trip exactly.
        /// </summary>
        private static DateTimeOffset FounderTime(XElement element)
        {
            // The text must parse with AdmissionExpiry and format back to exactly the same string.
            // A value that parses but would format differently, such as one with a different
            // number of fraction digits, is refused. The result is adjusted to UTC.
            var text = Text(element);
            if (!DateTimeOffset.TryParseExact(text, AdmissionExpiry, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var value) ||
                value.ToString(AdmissionExpiry, CultureInfo.InvariantCulture) != text)
                throw BadEquipment();
            return value;
        }

        /// <summary>
        /// Creates a Pix QA order, or recovers the one recorded under requestKey when recover is
        /// true. The journal must hold an entry for the account and key before the request goes
        /// out. The call is allowed only on a private QA origin that privateQaTrust admits for this
        /// session.
        /// </summary>
        internal async System.Threading.Tasks.Task<PixQaOrderReply> SendPixQaOrderAsync(
            AlphaSession current,
            AlphaPixQaOrderJournal journal,
            Guid requestKey,
            bool recover,
            System.Threading.CancellationToken token)
        {
            if (journal == null) throw new ArgumentNullException("journal");
            if (requestKey == Guid.Empty) throw new ArgumentException("An original QA order key is required.", "requestKey");
            // The journal, session and client must all share origin. A mismatch or a missing trust
            // object is refused before any journal write.
            if (current == null || current.AccountId == Guid.Empty ||
                !origin.Equals(journal.Origin) || !IsSessionToken(current.AccessToken) ||
                !AlphaGoogleQaSession.MatchesPrivateQaOrigin(origin) ||
                !origin.Equals(current.ServiceOrigin) || privateQaTrust == null || !privateQaTrust.AllowsDestination(origin))
                throw new InvalidOperationException("The private QA transport is unavailable for this session.");
            // No fixed timeout applies here; the remaining session lifetime is the deadline.
            TimeSpan timeout = current.ExpiresAt - DateTimeOffset.UtcNow;
            if (timeout <= TimeSpan.Zero) throw new OperationCanceledException();
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // CancelAfter throws for delays above int.MaxValue milliseconds, about 24.8 days,
                // so a longer session is clamped to that limit.
                deadline.CancelAfter(timeout.TotalMilliseconds <= int.MaxValue ? timeout : TimeSpan.FromMilliseconds(int.MaxValue));
                deadline.Token.ThrowIfCancellationRequested();
                // A new order reserves its journal entry first. Recovery reads an entry that
                // already exists, so the key sent is always one the journal holds.
                if (!recover) journal.Reserve(current.AccountId, requestKey);
                AlphaPixQaOrderJournal.Entry retained = journal.Read(current.AccountId, requestKey);
                // The entry read back must carry the same account and key; otherwise the send is
                // refused with InvalidDataException.
                if (retained.AccountId != current.AccountId || retained.RequestKey != requestKey)
                    throw new InvalidDataException("The retained QA order identity changed.");
                string id = retained.RequestKey.ToString("D");
                // Recovery sends the key in the body. A new order sends a fixed product and
                // revision and carries the key only in the Idempotency-Key header.
                string body = recover ? (
                    "{\"requestKey\":\"" + id + "\"}") :
                    "{\"productId\":\"synthetic-pix-witness\",\"revision\":1}";
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                // The finally zeroes the request bytes whether the send succeeds, fails or is
                // cancelled.
                try
                {
                    if (bytes.Length > PixRequestLimit)
                        throw new InvalidDataException("QA order request is too large.");
                    using (var request = new HttpRequestMessage(
                        HttpMethod.Post,
                        new Uri(origin, recover ? "/api/v1/alpha/pix-qa/orders/recover" : "/api/v1/alpha/pix-qa/orders")))
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", current.AccessToken);
                        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        if (!recover) request.Headers.Add("Idempotency-Key", id);
                        request.Content = new ByteArrayContent(bytes);
                        request.Content.Headers.ContentType =
                            new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
                        deadline.Token.ThrowIfCancellationRequested();
                        // The last pre-I/O check stays immediately before await client.SendAsync.
                        if (current.ExpiresAt <= DateTimeOffset.UtcNow) throw new OperationCanceledException(deadline.Token);
                        using (var response = await client.SendAsync(
                            request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false))
                        {
                            deadline.Token.ThrowIfCancellationRequested();
                            // The deadline is checked on both sides of reading, so a reply that
                            // completes after cancellation is not returned.
                            var parsed = await ReadPixReplyAsync(response, deadline.Token).ConfigureAwait(false);
                            deadline.Token.ThrowIfCancellationRequested();
                            return parsed;
                        }
                    }
                }
                finally { Array.Clear(bytes, 0, bytes.Length); }
            }
        }
        /// <summary>
        /// Checks framing headers on every status, and media type and cache headers only on 200.
        /// Even for an error status it reads and bounds the body before throwing, and it parses
        /// only a 200 body.
        /// </summary>
        private static async Task<PixQaOrderReply> ReadPixReplyAsync(HttpResponseMessage response, CancellationToken token)
        {
            bool ok = response.StatusCode == HttpStatusCode.OK;
            HttpContent content = response.Content;
            if (content == null)
            {
                // A reply without content is invalid when it is a 200 or claims Transfer-Encoding;
                // for other statuses it becomes an AlphaGoogleQaException.
                if (ok || response.Headers.Contains("Transfer-Encoding")) throw InvalidPixReply();
                throw new AlphaGoogleQaException(response.StatusCode, false);
            }
            if (content.Headers.Contains("Content-Encoding")) throw InvalidPixReply();
            int? declared = null;
            IEnumerable<string> lengths;
            // Exactly one Content-Length value from 0 to 8192 is allowed. Unlike the founder
            // calls, zero is accepted here, and NumberStyles.None refuses signs and spaces.
            if (content.Headers.TryGetValues("Content-Length", out lengths))
                using (var e = lengths.GetEnumerator()) {
                    int value;
                    if (!e.MoveNext() || !int.TryParse(e.Current, NumberStyles.None,
                        CultureInfo.InvariantCulture, out value) || value < 0 || value > 8192 || e.MoveNext())
                        throw InvalidPixReply();
                    declared = value;
                }
            IEnumerable<string> encodings;
            // Transfer-Encoding may appear only without Content-Length and only as the single
            // value "chunked"; "gzip, chunked" or a second value is refused.
            if (response.Headers.TryGetValues("Transfer-Encoding", out encodings))
                using (var e = encodings.GetEnumerator())
                    if (declared.HasValue || !e.MoveNext() || !string.Equals(
                        e.Current, "chunked", StringComparison.OrdinalIgnoreCase) || e.MoveNext())
                        throw InvalidPixReply();
            if (ok) {
                MediaTypeHeaderValue media = content.Headers.ContentType;
                bool charsetSeen = false;
                // A 200 must carry Cache-Control no-store and the media type application/json,
                // compared case-insensitively.
                if (response.Headers.CacheControl?.NoStore != true ||
                    !string.Equals(media?.MediaType, "application/json", StringComparison.OrdinalIgnoreCase))
                    throw InvalidPixReply();
                // A charset parameter may be absent. When present it must appear once and be
                // utf-8, quoted or not; other parameters are not checked.
                foreach (NameValueHeaderValue parameter in media.Parameters)
                    if (string.Equals(parameter.Name, "charset", StringComparison.OrdinalIgnoreCase)) {
                        if (charsetSeen || !string.Equals(parameter.Value, "utf-8",
                            StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(parameter.Value, "\"utf-8\"", StringComparison.OrdinalIgnoreCase))
                            throw InvalidPixReply();
                        charsetSeen = true;
                    }
            }
            // One byte over the 8192 limit, so an over-long body is detected. Reading fills up to
            // 8193 bytes, and a count of 8193 is refused below.
            var buffer = new byte[8193];
            try
            {
                using (var input = await AcquireStreamAsync(content, token).ConfigureAwait(false))
                {
                    int count = 0;
                    // Reads until end of stream or until the buffer is full; a stream that is
                    // longer is not read past 8193 bytes.
                    while (count < buffer.Length)
                    {
                        int read = await input.ReadAsync(buffer, count, buffer.Length - count, token).ConfigureAwait(false);
                        if (read == 0) break;
                        count += read;
                    }
                    token.ThrowIfCancellationRequested();
                    // A body over 8192 bytes, or one whose size differs from a declared
                    // Content-Length, is refused. For example, a declared 100 with 99 bytes
                    // received is refused.
                    if (count > 8192 || (declared.HasValue && count != declared.Value))
                        throw InvalidPixReply();
                    // An error status is reported only after its body has passed the size checks.
                    if (!ok) throw new AlphaGoogleQaException(response.StatusCode, false);
                    // The finally zeroes the buffer after Read returns, so a reply that kept a
                    // reference to it would see only zeros.
                    return new PixOrderReader(buffer, count).Read();
                }
            }
            finally { Array.Clear(buffer, 0, buffer.Length); }
        }
        private static InvalidDataException InvalidPixReply() { return new InvalidDataException("Invalid QA order response."); }
        /// <summary>
        /// Reads one page of the account profile, optionally after a cursor. It is bounded by a 12
        /// s cap, the session's expiry and two tokens: the session lifetime and the caller's
        /// cancellation.
        /// </summary>
        internal async System.Threading.Tasks.Task<AlphaProfilePage> ReadProfileAsync(
            AlphaSession session,
            Guid? after,
            System.Threading.CancellationToken sessionLifetime,
            System.Threading.CancellationToken cancellationToken)
        {
            if (session == null) throw new ArgumentNullException("session");
            if (!origin.Equals(session.ServiceOrigin) || session.AccountId == Guid.Empty ||
                !IsSessionToken(session.AccessToken))
            {
                throw new ArgumentException("The Alpha session does not belong to this API origin.", "session");
            }
            // A present but empty cursor is refused; null asks for the first page.
            if (after == Guid.Empty) throw new ArgumentException("The Alpha profile cursor is invalid.", "after");
            // A token that can never be cancelled, such as CancellationToken.None, is refused, so
            // every read can be revoked with the session.
            if (!sessionLifetime.CanBeCanceled)
                throw new ArgumentException("A revocable Alpha session lifetime is required.", "sessionLifetime");

            using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(
                sessionLifetime, cancellationToken))
            {
                deadline.Token.ThrowIfCancellationRequested();
                TimeSpan sessionTime = session.ExpiresAt - DateTimeOffset.UtcNow;
                if (sessionTime <= TimeSpan.Zero) throw new InvalidOperationException("The Alpha session has expired.");
                TimeSpan timeout = TimeSpan.FromSeconds(12);
                // For example, 5 s of session left gives a 5 s deadline, and 10 min left gives 12
                // s.
                deadline.CancelAfter(sessionTime < timeout ? sessionTime : timeout);
                string path = "/api/v1/alpha/profile";
                // The cursor goes in the query in hyphenated form; without it the path has no
                // query.
                if (after.HasValue) path += "?after=" + after.Value.ToString("D");
                using (var request = new HttpRequestMessage(HttpMethod.Get, new Uri(origin, path)))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    deadline.Token.ThrowIfCancellationRequested();
                    using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
                        deadline.Token).ConfigureAwait(false))
                    {
                        deadline.Token.ThrowIfCancellationRequested();
                        // Any non-200 status is reported as AlphaProfileRejectedException, not
                        // AlphaGoogleQaException.
                        if (response.StatusCode != HttpStatusCode.OK)
                            throw new AlphaProfileRejectedException(response.StatusCode);
                        // The body is capped at MaximumProfileBytes. The cursor is passed to
                        // ReadProfilePage along with the account id.
                        AlphaProfilePage page = await ReadResponseAsync(response.Content, MaximumProfileBytes,
                            (bytes, length) => ReadProfilePage(bytes, length, session.AccountId, after), deadline.Token)
                            .ConfigureAwait(false);
                        deadline.Token.ThrowIfCancellationRequested();
                        // The session is checked once more after reading, so a page fetched as the
                        // session expired is not returned.
                        if (session.ExpiresAt <= DateTimeOffset.UtcNow) throw new InvalidOperationException(
                            "The Alpha session has expired.");
                        return page;
                    }
                }
            }
        }
    }
}
