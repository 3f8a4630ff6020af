/*
 * Sends equipment actions and formation reads or writes to an HTTP service, and checks every JSON
 * reply strictly before turning it into result objects. Equipment calls go through SendEquipment.
 * It checks the session and sets a deadline, sends a bearer-token request, and checks the status,
 * headers and body length. It then passes the bytes to a parser: EquipmentReceipt,
 * EquipmentInventory or EquipmentVictories. Those parsers read fields through EquipmentObject and
 * EquipmentArray, enforce cursor paging and value ranges, and throw BadEquipment on any mismatch.
 * Formation calls go through SendFormationCoreAsync, and ReadFormation reads the reply as a
 * stream.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using IxlaLix.Tactics.Items;
namespace IxlaLix.Tactics.Bootstrap
{
    internal sealed partial class AlphaGoogleApiClient : IDisposable
    {
        /// <summary>
        /// Parses one page of battle ids for the given account. The page must continue strictly
        /// after the optional cursor.
        /// </summary>
        private static AlphaEquipmentVictories EquipmentVictories(byte[] bytes, int length, Guid account, Guid? after)
        {
            // The later lookups by these names rely on the dictionary that EquipmentObject returns
            // for this field list.
            var root = EquipmentObject(bytes, length, "schema", "accountId", "battleIds", "nextCursor", "hasMore");
            if (Text(root["schema"]) != "DALVEREX/ALPHA/EQUIPMENT-VICTORIES/1" || Id(root["accountId"]) != account)
            {
                throw BadEquipment();
            }
            // EquipmentArray throws once the array has more than 16 elements, so one page holds at
            // most 16 ids.
            var ids = EquipmentArray(root["battleIds"], 16).Select(Id).ToArray();
            var next = OptionalId(root["nextCursor"]);
            // Type checks that the JSON type is boolean. The raw value must then be exactly the
            // literal true or false.
            Type(root["hasMore"], "boolean");
            var hasMoreText = root["hasMore"].Value;
            if (hasMoreText != "true" && hasMoreText != "false")
            {
                throw BadEquipment();
            }
            var hasMore = hasMoreText == "true";
            // Ids must rise strictly by ordinal comparison of their "D" strings, and each must
            // sort after the cursor. For example, with a cursor ending in 01, the ids ...02 then
            // ...03 pass, but ...03 then ...02 fail, and so does a repeated ...02.
            for (int index = 0; index < ids.Length; index++)
            {
                if ((index > 0 && StringComparer.Ordinal.Compare(ids[index - 1].ToString("D"), ids[index].ToString("D")) >= 0) ||
                    (after.HasValue && StringComparer.Ordinal.Compare(ids[index].ToString("D"), after.Value.ToString("D")) <= 0))
                {
                    throw BadEquipment();
                }
            }
            // The conditional reads as: if hasMore is false, any cursor is an error. If hasMore is
            // true, there must be exactly 16 ids and the cursor must equal ids[15]. So a full page
            // of 16 whose cursor is its last id passes, and a page of 15 with hasMore true fails.
            if (!hasMore ? next.HasValue : ids.Length != 16 || next != ids[15]) throw BadEquipment();
            return new AlphaEquipmentVictories(account, ids, next, hasMore);
        }
        /// <summary>
        /// Posts the caller's original request body under an idempotency key, which must not be
        /// Guid.Empty. When recover is true the path is /actions/recover. The reply is capped at
        /// 8192 bytes and is checked against the session's account and that same request.
        /// </summary>
        internal Task<AlphaEquipmentReceipt> EquipmentActionAsync(AlphaSession session, AlphaEquipmentRequest original,
            Guid key, bool recover, TimeSpan timeout, CancellationToken token)
        {
            if (original == null || key == Guid.Empty) throw new ArgumentException("Original equipment request required.");
            return SendEquipment(session, HttpMethod.Post, "/actions" + (recover ? "/recover" : ""), original, key,
                8192, timeout, (bytes, length) => EquipmentReceipt(bytes, length, session.AccountId, original), token);
        }
        /// <summary>
        /// Shared send path for equipment calls. Only the parse callback differs between them, and
        /// it receives the body bytes after the header and length checks pass.
        /// </summary>
        private async Task<T> SendEquipment<T>(AlphaSession session, HttpMethod method, string suffix,
            AlphaEquipmentRequest original, Guid? key, int cap, TimeSpan timeout, Func<byte[], int, T> parse,
            CancellationToken token)
        {
            // Requires public equipment support and a session with an account id. The session must
            // also belong to this client's origin and hold a token that IsSessionToken accepts.
            if (!SupportsPublicEquipment || session == null || session.AccountId == Guid.Empty ||
                !origin.Equals(session.ServiceOrigin) || !IsSessionToken(session.AccessToken))
            {
                throw new InvalidOperationException("Equipment requires the current public session.");
            }
            // The deadline is whichever comes first, session expiry or the timeout. For example,
            // with 5 seconds of session left and a 12 second timeout, the call is cancelled after
            // 5 seconds.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            var remaining = session.ExpiresAt - DateTimeOffset.UtcNow;
            if (remaining <= TimeSpan.Zero) throw new OperationCanceledException();
            deadline.CancelAfter(remaining < timeout ? remaining : timeout);
            // Stops here if the caller's token was already cancelled before anything is sent.
            deadline.Token.ThrowIfCancellationRequested();
            using var request = new HttpRequestMessage(method, new Uri(origin, EquipmentPath + suffix));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Content and the Idempotency-Key header are attached only when a key is given.
            // Without a key the request has no body.
            if (key.HasValue)
            {
                request.Headers.Add("Idempotency-Key", key.Value.ToString("D"));
                request.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(original.Body));
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
            }
            // ResponseHeadersRead returns once headers arrive, so the status and headers are
            // checked before ReadResponseAsync reads the body under the cap.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token)
                .ConfigureAwait(false);
            deadline.Token.ThrowIfCancellationRequested();
            // Any status other than 200 becomes AlphaGoogleQaException, and the body is not read.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new AlphaGoogleQaException(response.StatusCode, false);
            }
            var headers = response.Content?.Headers;
            // The reply must be uncompressed JSON with charset utf-8 as its only parameter and
            // Cache-Control exactly no-store. No X-Dalverex-D1- header may appear in either header
            // collection.
            if (headers == null || headers.Contains("Content-Encoding") ||
                headers.ContentType?.MediaType != "application/json" ||
                !string.Equals(headers.ContentType.CharSet, "utf-8", StringComparison.OrdinalIgnoreCase) ||
                headers.ContentType.Parameters.Count != 1 ||
                !string.Equals(RequireD1Header(response.Headers, "Cache-Control"), "no-store", StringComparison.OrdinalIgnoreCase) ||
                response.Headers.Any(value => value.Key.StartsWith("X-Dalverex-D1-", StringComparison.OrdinalIgnoreCase)) ||
                headers.Any(value => value.Key.StartsWith("X-Dalverex-D1-", StringComparison.OrdinalIgnoreCase)))
            {
                throw BadEquipment();
            }
            // A Content-Length, when present, must hold only digits, be from 1 to cap, and write
            // back the same way it was read. So "0512" fails even though it parses to 512.
            int? declared = null;
            if (headers.Contains("Content-Length"))
            {
                var lengthText = RequireD1Header(headers, "Content-Length");
                if (!int.TryParse(lengthText, NumberStyles.None, CultureInfo.InvariantCulture, out var value) ||
                    value < 1 || value > cap || lengthText != value.ToString(CultureInfo.InvariantCulture))
                {
                    throw BadEquipment();
                }
                declared = value;
            }
            // The callback rejects a body whose actual length differs from the declared
            // Content-Length before the parser sees it.
            var result = await ReadResponseAsync(response.Content, cap, (bytes, length) =>
            {
                if (declared.HasValue && declared.GetValueOrDefault() != length) throw BadEquipment();
                return parse(bytes, length);
            }, deadline.Token).ConfigureAwait(false);
            deadline.Token.ThrowIfCancellationRequested();
            return result;
        }
        /// <summary>
        /// Parses one inventory page of at most 64 owned items. The catalog hash must match the
        /// fixed value shown, and the upgrade cost table is checked against AlphaEquipmentRules.
        /// </summary>
        private static AlphaEquipmentInventory EquipmentInventory(byte[] bytes, int length, Guid account,
            Guid? after)
        {
            var root = EquipmentObject(bytes, length, "schema", "accountId", "inventoryRevision", "gold", "items",
                "nextCursor", "hasMore", "catalogSha256", "upgradeCosts");
            if (Text(root["schema"]) != "DALVEREX/ALPHA/EQUIPMENT-INVENTORY/1" || Id(root["accountId"]) != account ||
                Text(root["catalogSha256"]) != "5B87C202B688E3830339B4A4A7D6DF4D85FEB9E3A5C30D39C9D31C13CFA00E38")
            {
                throw BadEquipment();
            }
            var revision = EquipmentRevision(root["inventoryRevision"]);
            var gold = EquipmentGold(root["gold"]);
            var rows = EquipmentArray(root["items"], 64);
            var items = new System.Collections.Generic.List<AlphaEquipmentOwnedItem>();
            // Seeding previous from the cursor means the first item id must sort after it. Each
            // later id must sort after the id before it.
            string previous = after?.ToString("D");
            foreach (var value in rows)
            {
                var owned = ScrollFields(value, "itemId", "definitionId", "level", "revision", "affixes", "boosts",
                    "equippedUnitId", "available");
                var id = Id(owned["itemId"]);
                if (previous != null && string.CompareOrdinal(previous, id.ToString("D")) >= 0) throw BadEquipment();
                previous = id.ToString("D");
                // Each item carries at most 4 affixes and at most 4 boosts. EquipmentArray throws
                // on a fifth.
                var affixes = EquipmentArray(owned["affixes"], 4).Select(v =>
                {
                    var f = ScrollFields(v, "stat", "basisPoints");
                    return new AlphaEquipmentAffix((EquipmentStat)Number(f["stat"]), Number(f["basisPoints"]));
                }).ToArray();
                var boosts = EquipmentArray(owned["boosts"], 4).Select(v =>
                {
                    var f = ScrollFields(v, "level", "stat", "basisPoints");
                    return new AlphaEquipmentBoost(Number(f["level"]), (EquipmentStat)Number(f["stat"]), Number(f["basisPoints"]));
                }).ToArray();
                var item = new AlphaEquipmentItem(id, Text(owned["definitionId"]), Number(owned["level"]),
                    EquipmentRevision(owned["revision"]), affixes, boosts);
                items.Add(new AlphaEquipmentOwnedItem(item, OptionalId(owned["equippedUnitId"]), Boolean(owned["available"])));
            }
            var hasMore = Boolean(root["hasMore"]);
            var next = OptionalId(root["nextCursor"]);
            // Same paging rule as for victories, with 64 in place of 16: a full page's cursor must
            // be the last item's id.
            if (!hasMore ? next.HasValue : items.Count != 64 || next != items[63].Item.Id) throw BadEquipment();
            // upgradeCosts must have exactly LevelCap entries, and each entry at index i must
            // equal NextCost(i). For example, entry 0 must equal NextCost(0).
            var costs = EquipmentArray(root["upgradeCosts"], AlphaEquipmentRules.LevelCap);
            if (costs.Length != AlphaEquipmentRules.LevelCap || costs.Where((v, i) => Number(v) != AlphaEquipmentRules.NextCost(i)).Any()) throw BadEquipment();
            return new AlphaEquipmentInventory(account, revision, gold, items.ToArray(), next, hasMore);
        }
        /// <summary>
        /// Checks that a receipt matches the request that produced it. The battleId field is
        /// expected only when the request names a battle.
        /// </summary>
        private static AlphaEquipmentReceipt EquipmentReceipt(byte[] bytes, int length, Guid account, AlphaEquipmentRequest request)
        {
            var root = EquipmentObject(bytes, length, request.Battle.HasValue
                ? new[] { "schema", "accountId", "action", "outcome", "operationId", "inventoryRevision", "goldBefore", "goldAfter", "affectedItemIds", "battleId" }
                : new[] { "schema", "accountId", "action", "outcome", "operationId", "inventoryRevision", "goldBefore", "goldAfter", "affectedItemIds" });
            // The schema, account, action and any battle id must match the request, or the receipt
            // is rejected.
            if (Text(root["schema"]) != "DALVEREX/ALPHA/EQUIPMENT-RECEIPT/1" || Id(root["accountId"]) != account ||
                Text(root["action"]) != request.Action ||
                (request.Battle.HasValue && Id(root["battleId"]) != request.Battle.Value))
            {
                throw BadEquipment();
            }
            var outcome = Text(root["outcome"]);
            var operation = OptionalId(root["operationId"]);
            var revision = EquipmentRevision(root["inventoryRevision"]);
            var before = EquipmentGold(root["goldBefore"]);
            var after = EquipmentGold(root["goldAfter"]);
            var affected = EquipmentArray(root["affectedItemIds"], 32).Select(Id).ToArray();
            // Affected item ids must be unique. A repeated id fails because the distinct count
            // falls below the length.
            if (affected.Distinct().Count() != affected.Length) throw BadEquipment();
            // An Applied outcome needs an operation id and a revision of at least 1, plus gold and
            // item rules for each action. For example, Enhance with Cost 300 and goldBefore 1000
            // needs goldAfter 700 and a single affected id equal to request.Item. SellVictory
            // instead needs gold to rise by Cost.
            if (outcome == "Applied")
            {
                var action = request.Action;
                if (!operation.HasValue || revision < 1L ||
                    (action == "SellVictory" && (affected.Length != 1 || affected[0] != request.Item || after - before != request.Cost)) ||
                    ((action == "Victory" || action == "VictoryChoice") && (affected.Length != 1 || before != after)) ||
                    (action == "Enhance" && (affected.Length != 1 || affected[0] != request.Item || before - after != request.Cost)) ||
                    (action == "Equip" && (affected.Length < 1 || affected.Length > 2 || !affected.Contains(request.Item.Value) || before != after)) ||
                    (action == "Unequip" && (affected.Length != 1 || before != after)) ||
                    (action != "SellVictory" && action != "Victory" && action != "VictoryChoice" && action != "Enhance" &&
                     action != "Equip" && action != "Unequip" &&
                     (after < before || after - before > 100000L || (after == before && affected.Length == 0))))
                {
                    throw BadEquipment();
                }
            }
            else
            {
                // Any outcome other than Applied must be on the list for the action. It must also
                // have no operation id and no affected items, and gold must not change. The last
                // list covers every action not named, such as Enhance.
                var action = request.Action;
                var allowed = action == "BattlePing" || action == "AbandonBattle"
                    ? new[] { "Active", "Legacy", "Completed", "Abandoned", "Expired", "Unavailable" }
                    : action == "SellVictory" ? new[] { "Unavailable", "Sold", "ItemChanged", "PriceChanged" }
                    : action == "VictoryChoice" ? new[] { "Unavailable", "Sold" }
                    : action == "Victory" ? new[] { "Unavailable", "AlreadyClaimed" }
                    : action == "Code" ? new[] { "Unavailable", "AlreadyRedeemed" }
                    : action == "Equip" ? new[] { "Unavailable", "InventoryChanged", "AlreadyEquipped" }
                    : action == "Unequip" ? new[] { "Unavailable", "InventoryChanged", "AlreadyUnequipped" }
                    : new[] { "Unavailable", "ItemChanged", "AtCap", "PriceChanged", "InsufficientGold" };
                if (!allowed.Contains(outcome) || operation.HasValue || affected.Length != 0 || before != after)
                {
                    throw BadEquipment();
                }
            }
            // The receipt keeps the raw bytes and length along with the checked values.
            return new AlphaEquipmentReceipt(bytes, length, request.Action, outcome, operation, revision, before, after,
                affected, request.Battle, account);
        }
        /// <summary>
        /// Reads a JSON reply through the DataContract JSON-to-XML reader. The UTF8Encoding passed
        /// throws on invalid bytes, and the reader is limited to depth 10.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, XElement> EquipmentObject(byte[] bytes, int length,
            params string[] fields)
        {
            if (!HasSingleJsonObject(bytes, length, 8)) throw BadEquipment();
            try
            {
                var quotas = new XmlDictionaryReaderQuotas
                {
                    MaxDepth = 10,
                    MaxArrayLength = MaximumProfileBytes,
                    MaxStringContentLength = MaximumProfileBytes
                };
                using var reader = JsonReaderWriterFactory.CreateJsonReader(bytes, 0, length, new UTF8Encoding(false, true), quotas, null);
                return ScrollFields(XElement.Load(reader), fields);
            }
            catch (Exception exception) when (exception is XmlException || exception is DecoderFallbackException)
            {
                throw BadEquipment();
            }
        }
        /// <summary>
        /// Taking cap + 1 elements detects an oversized array without reading all of it. With cap
        /// 16, a 17th element throws. Each element must be named "item", the name the JSON reader
        /// gives array members.
        /// </summary>
        private static XElement[] EquipmentArray(XElement element, int cap)
        {
            Type(element, "array");
            var values = element.Elements().Take(cap + 1).ToArray();
            if (values.Length > cap || values.Any(v => v.Name != XName.Get("item"))) throw BadEquipment();
            return values;
        }
        /// <summary>
        /// A revision must be plain digits, from 0 to MaximumD1HistoryVersion, with no leading
        /// zeros. "007" parses to 7 but fails the write-back comparison.
        /// </summary>
        private static long EquipmentRevision(XElement element)
        {
            var text = Text(element);
            if (!long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) ||
                value < 0 || value > MaximumD1HistoryVersion ||
                text != value.ToString(CultureInfo.InvariantCulture)) throw BadEquipment();
            return value;
        }
        /// <summary>
        /// Gold is read by Count and bounded to the same range as revisions.
        /// </summary>
        private static long EquipmentGold(XElement element)
        {
            var value = Count(element);
            if (value < 0 || value > MaximumD1HistoryVersion) throw BadEquipment();
            return value;
        }
        /// <summary>
        /// Every equipment rejection uses one InvalidDataException message, so callers can catch
        /// one type.
        /// </summary>
        private static InvalidDataException BadEquipment()
        {
            return new InvalidDataException("Invalid Alpha equipment response.");
        }
        /// <summary>
        /// Without a body this sends a GET, and with a body it sends a PUT. No preset is sent and
        /// no header observer is used.
        /// </summary>
        internal Task<AlphaQaFormationSnapshot> SendFormationAsync(AlphaSession session, byte[] body, Guid key,
            CancellationToken cancellationToken)
        {
            return SendFormationCoreAsync(session, body, key, null, cancellationToken);
        }
        /// <summary>
        /// Same as SendFormationAsync, but the preset goes in the query string and must also appear
        /// in the reply.
        /// </summary>
        internal Task<AlphaQaFormationSnapshot> SendFormationPresetAsync(AlphaSession session, byte[] body,
            Guid key, string preset, CancellationToken token)
        {
            return SendFormationCoreAsync(session, body, key, null, token, preset);
        }
        private async Task<AlphaQaFormationSnapshot> SendFormationCoreAsync(AlphaSession session, byte[] body,
            Guid key, Action<HttpResponseMessage> observeGet, CancellationToken cancellationToken,
            string preset = null)
        {
            // The session must belong to this client's origin and carry a token that
            // IsSessionToken accepts.
            if (!origin.Equals(session.ServiceOrigin) || !IsSessionToken(session.AccessToken))
            {
                throw new InvalidOperationException("The Alpha session does not belong to this API origin.");
            }
            // Only the five listed preset names are accepted. A null preset means the plain
            // formation path.
            if (preset != null && preset != "Fire" && preset != "Water" && preset != "Wind" && preset != "Light" &&
                preset != "Dark")
            {
                throw InvalidFormation();
            }
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var remaining = session.ExpiresAt - DateTimeOffset.UtcNow;
            if (remaining <= TimeSpan.Zero) throw new OperationCanceledException();
            // The deadline is whichever comes first, a fixed 12 seconds or session expiry.
            var timeout = TimeSpan.FromSeconds(12);
            deadline.CancelAfter(remaining < timeout ? remaining : timeout);
            using var request = new HttpRequestMessage(
                body == null ? HttpMethod.Get : HttpMethod.Put,
                new Uri(origin, "/api/v1/alpha/formation" + (preset == null ? "" : "?preset=" + preset)));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // The idempotency key is sent only with a PUT. For a GET the key argument goes unused.
            if (body != null)
            {
                request.Headers.Add("Idempotency-Key", key.ToString("D"));
                request.Content = new ByteArrayContent(body);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            }
            deadline.Token.ThrowIfCancellationRequested();
            // Before a PUT, the session's generation object is replaced, if one is registered.
            // Anything holding the earlier reference then sees that it no longer matches Current.
            if (body != null && formationGenerations.TryGetValue(session, out var current))
            {
                Interlocked.Exchange(ref current.Current, new object());
            }
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
            deadline.Token.ThrowIfCancellationRequested();
            if (response.StatusCode != HttpStatusCode.OK)
            {
                // A 409, or a 404 on a PUT, may carry fields that are attached to the exception.
                // An unreadable body leaves fields null, and the exception is still thrown.
                IReadOnlyDictionary<string, string> fields = null;
                if (response.StatusCode == HttpStatusCode.Conflict ||
                    (body != null && response.StatusCode == HttpStatusCode.NotFound))
                {
                    try
                    {
                        fields = await ReadResponseAsync(response.Content, 8192, ReadFields, deadline.Token).ConfigureAwait(false);
                    }
                    catch (InvalidDataException) { }
                }
                throw new AlphaGoogleQaException(response.StatusCode, false, fields);
            }
            // Without an observer no reward or profile header may be present. An observer is only
            // allowed for a GET, and a PUT with one is rejected.
            if (observeGet == null) CrossroadsD1EconomicHeaders.ReadReward(response.Headers, response.Content?.Headers, false);
            else if (body != null) throw InvalidFormation(); else observeGet(response);
            // The formation body is capped at 8192 bytes and is parsed with the preset expected in
            // the reply.
            return await ReadResponseAsync(response.Content, 8192,
                (bytes, length) => ReadFormation(bytes, length, preset), deadline.Token).ConfigureAwait(false);
        }
        /// <summary>
        /// Reads the formation object field by field. Each known field may appear once, preset is
        /// allowed only when one is expected, and any unknown field fails.
        /// </summary>
        private static AlphaQaFormationSnapshot ReadFormation(byte[] bytes, int length, string expectedPreset = null)
        {
            if (!HasSingleJsonObject(bytes, length, 3)) throw InvalidFormation();
            // These limits are tighter than the equipment reader's: depth 5 and 8192 for string
            // and array content.
            var quotas = new XmlDictionaryReaderQuotas
            {
                MaxDepth = 5,
                MaxArrayLength = 8192,
                MaxStringContentLength = 8192
            };
            try
            {
                using var reader = JsonReaderWriterFactory.CreateJsonReader(
                    bytes,
                    0,
                    length,
                    new UTF8Encoding(false, true),
                    quotas,
                    null);
                reader.MoveToContent();
                RequireProfileType(reader, "object");
                reader.ReadStartElement();
                string preset = null;
                long? version = null;
                System.Collections.Generic.List<AlphaQaFormationSlot> selection = null;
                while (reader.MoveToContent() == XmlNodeType.Element)
                {
                    switch (reader.LocalName)
                    {
                        case "preset":
                            if (expectedPreset == null || preset != null) throw InvalidFormation();
                            RequireProfileType(reader, "string");
                            preset = reader.ReadElementContentAsString();
                            break;
                        case "version":
                            if (version != null) throw InvalidFormation();
                            version = ReadProfileNumber(reader);
                            break;
                        case "selection":
                            if (selection != null) throw InvalidFormation();
                            selection = ReadFormationSelection(reader);
                            break;
                        default:
                            throw InvalidFormation();
                    }
                }
                reader.ReadEndElement();
                // The reply's preset must equal the expected one, where both may be null, and
                // version and selection must both be present. Version is 0 exactly when the
                // selection is empty. So version 0 with no slots passes, version 0 with two slots
                // fails, and version 3 with no slots fails.
                if (expectedPreset != preset || !version.HasValue || selection == null ||
                    version.Value == 0L ^ selection.Count == 0)
                {
                    throw InvalidFormation();
                }
                return new AlphaQaFormationSnapshot(version.Value, selection.AsReadOnly());
            }
            catch (XmlException)
            {
                throw InvalidFormation();
            }
            catch (DecoderFallbackException)
            {
                throw InvalidFormation();
            }
        }
        /// <summary>
        /// Reads the selection array of slot objects. Each object needs slotIndex and
        /// unitInstanceId exactly once, and no other field is allowed.
        /// </summary>
        private static System.Collections.Generic.List<AlphaQaFormationSlot> ReadFormationSelection(
            XmlDictionaryReader reader)
        {
            RequireProfileType(reader, "array");
            var selection = new System.Collections.Generic.List<AlphaQaFormationSlot>(5);
            var units = new System.Collections.Generic.HashSet<Guid>();
            reader.ReadStartElement();
            while (reader.MoveToContent() == XmlNodeType.Element)
            {
                if (reader.LocalName != "item") throw InvalidFormation();
                RequireProfileType(reader, "object");
                reader.ReadStartElement();
                long? slotIndex = null;
                // Guid.Empty marks the unit id as not yet read. The check after the inner loop
                // rejects an item that still holds it.
                var unit = Guid.Empty;
                while (reader.MoveToContent() == XmlNodeType.Element)
                {
                    switch (reader.LocalName)
                    {
                        case "slotIndex":
                            if (slotIndex != null) throw InvalidFormation();
                            slotIndex = ReadProfileNumber(reader);
                            break;
                        case "unitInstanceId":
                            if (unit != Guid.Empty) throw InvalidFormation();
                            unit = ReadProfileId(reader);
                            break;
                        default:
                            throw InvalidFormation();
                    }
                }
                reader.ReadEndElement();
                // Slot indices must be below 5 and strictly rising, and units must not repeat.
                // Slots 0, 2, 4 pass, while 2 then 1 fails, as does one unit listed in two slots.
                if (slotIndex == null || slotIndex.Value >= 5L || unit == Guid.Empty || !units.Add(unit) ||
                    (selection.Count != 0 && slotIndex.Value <= selection[selection.Count - 1].SlotIndex))
                {
                    throw InvalidFormation();
                }
                // The cast fits an int because the index was checked to be below 5.
                selection.Add(new AlphaQaFormationSlot((int)slotIndex.Value, unit));
            }
            reader.ReadEndElement();
            return selection;
        }
        private static InvalidDataException InvalidFormation()
        {
            return new InvalidDataException("Invalid Alpha formation response.");
        }
    }
}
