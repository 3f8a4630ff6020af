/*
 * Validates a JSON admission document byte for byte and turns it into a PublicD1AdmissionV2 bound
 * to the given AlphaSession, throwing InvalidJson() on any deviation. Parse loads the bytes
 * through the JSON-to-XML reader and checks a fixed field set with ObjectFields. It then checks
 * each string with Text, walks arrays through Items and decodes action lists with RetainedActions.
 * The kits, equipment, balance and windFloor arguments choose one admission variant, which fixes
 * the expected schema, the start profile, which retained profiles are allowed and the size limits.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Net.Http;
using System.Xml;
using System.Xml.Linq;
using System.Runtime.Serialization.Json;

namespace IxlaLix.Tactics.Bootstrap
{
    internal sealed partial class AlphaGoogleApiClient : IDisposable
    {
        internal sealed partial class PublicD1AdmissionV2
        {
            /// <summary>
            /// Pinned profile digests used by the wind and element variants. A digest's position in
            /// this array is its slot in windRetained, and that position plus one is what
            /// SameCampaign receives. The admin profile may never equal any entry.
            /// </summary>
            private static readonly string[] WindPins =
            {
                "BD2B8F2EF975C568933A6580034889F4A276D2A9961CA2A84148E1ACF0E8C355",
                "D098F4F4F6D85BA18B746EF73D2E80082BDE68587990C867819491D29386B38A",
                "7180F3CC4E7F85D92D8EC84CF77CA2501CF9B4F2A7F9C80900689901060C88DC",
                "7665BD6511ABA4BD6F8186B6C35AD2C726A8FBFCC8CB1CC469F187BD2AB6A4DF",
                "E789611CDC63ED1949A324E83E53236D4685E96E21EBBC862CAC0163E262AEC4",
                "AB30CB205D011B70719383BAA88D68750AB400717758E043D498535329ABA2DB",
                "56F5E2561B450CFBA36D17C83FCC016C82B631E7CFC215E1BD53766381D93A1D",
                "397586AD94976D544BA79DCB98C247B3D42F1B538F93FB04F249362D524DDF36",
                "9192AB9C10EBAB0D44195EF2E4172921B2D431CB47E6AA568840C96C880638A2",
                "8CBD90AC3B579CA64A04916AF56641E44097E6C6E7B4F11C9349CD3239FD4563",
                "245DBB38A1AED7DDB09FB95EC839A8B4F1E14AD05E9C9B363A32A3988A37C307",
                "DB08A71C91F4E731761577323EB820FBCCB402C92D7513394F0A14E013817BCA",
                "383D73708265E6CE65D12E70B45678EA57A9F42B610B8033DDE4182ADF04C39D",
                "2211F3731EBEF319EA0E76E2A91C01690762DB605D86CAFAA4173E6ED8AA5C47",
                "A86153B706933EEAB207B8D010F8AA2BBC401EAEA0DB45CDBB0023F95FB33CCD",
                "6817C94D06916B15A0C992D7121BD126BA36DA127F73436A9AE2D948F427B2C2",
                "D19EDFCF34061EF400F8A3A938F1DC1932FED2ACD6508C43095D0C84235A85EA",
                "CBFE2F0012C2686051E7BE63B2F868EB31C61BA2ECD96C4630DB5645AD4EF7DF",
                "A52192B786DC9805C77A943E1B267F3DD1965416D9EC4FE78957F43EC4C7E064",
                "2597A1DCFE5FE75BB22FC6318BC7E87CDAEBEF5036367BC26F337F009A61AD61",
                "5B20D982A1C3763FF2717AB8D4F78489C812542B4C383F18C65B8359A27B19B6",
                "3FBC1E4104031B2C1A804E3F4C4A71C6983E9C4AFCD7AF4821CF5AAA14878234",
                "3B4A4938CFEFDE8AEFED2DAA031F1D7399218B4A4AF88638A4EA9ED054CBE623",
                "C088C659018D1827DDFCEEE5EAE12410506B79E363AF3DA0D9A3F273D459146B",
                "FF933DF72D73702A9EEF33785E8D34D714262C52A7D44B311FD74773CFA67088",
                "6FE22B40B612436E2AE2D5C143278292C983FD2E7EFFE6CA39CB8949BE2B8FD5",
                "B6D20349213412ABFEB5BB83EFCB007D84991760669202167769E1679F250824",
                "0EA3ED987A7A4E290AD72A0436EAB73481071B17A62EE4CD8FB98DFB36AE80F7",
                "1C4FC7C808242E5A64FB7B757D04EB29B1B1A9F86E76BD9ECCCEE58603EABC00",
                "4878BF2DF0F45F7BE9F45435A1F06E91D69354184C7B5360E65221DEECE65735",
                "F49036DD8C161DDA505C7FEAB27FC55A0A5324B0421B9D9158FB9B06441C5E7A",
                "C1499DDDA0E8A91C71D50259B9E9E980C8A8CFCEB7F77A230D9988D77AD35D6B",
                "8E171666F0EF955FE59A2C0031510E6A1D61F6A2C0EBA53A8875918029B6D460",
                "CEE4D518222C2781F98B0D45A9D0F7D9008F134C88A0037BCEC2EDE8ADD44912",
                "7E8412FCFCD9D32C3B403D5AE0FC9DCD6CF73EADA4CC5372550C3FD914AAA238",
                "9B28C1C1954A07F0F922A6DB740EE0A59D1F04EE84D35297EDDAF3654516FCA4",
                "747C4D9B35CC7DA58F7D03DE864E6872D10128302630357EBD8AC77EE26EC125",
                "BB80D521B402FC476CBDB5890951AEFEB08B11A5154DD1BFC0A9D45CC2FEFB9D",
                "32BCE14910D57C7780114F2AADD164AE35B5012A0B3BEDBCF9CE72A08DB6145C",
                "E3624FE6695B56ED47B83547BAB1AA5F656F02B8CD36E420B81A797105B14024",
                "97CF43892DC1D0CD297A817E6818A6C5F2A76B40A49F02A8A63B363A7034B2AD",
                "2D40098486359FDF49964B69918AF04F74C9A6D503F3E000ADBBE357CF21D5D8",
                "F6C9111723F47690479C91B63A83ABAAA50CB6C03558D8D230E78594C39DB499",
                "EDADFA938BEBBC145F72146E946F50D5E47C44383B6347E352999BA01C1BC656",
                "C7FFB1F802A95E98067ECB93B3A7487D7D1B6F1DFA23CC924ED773849BAB8A73",
                "D92EA016FC9774A1F0A4C9931CD2133515C21EC93513D128C5761B8A6F70322E",
                "DC857DEFC5B055633E22D1C25A52F0AF53D30C7F65578BBC78BF7AA0EFDC82EF",
                "58DF9141B9A4A6459473AFC5B6B6699AF23D3E14404E2F2D01EA4A8921E33189",
                "2521E4F785FAE0C4FDA8746C0B4776BB887854953B566F9994CB5EEC33198E1A",
                "8E82356ACD9212048354FB78CFBF0B30FF12A2CC539B84A945AD80AF644767F8"
            };
            /// <summary>
            /// windFloor of 0 means no wind variant, and values above 10 select the element
            /// variant. Every rejection, including malformed XML or invalid UTF-8 met while
            /// reading, surfaces as InvalidJson().
            /// </summary>
            private static PublicD1AdmissionV2 Parse(byte[] bytes, int length, AlphaSession session, bool kits, bool equipment = false, bool balance = false, int windFloor = 0)
            {
                // The size ceiling depends on the variant: AdmissionLimit for plain admissions,
                // TrainingResponseLimit once windFloor is set. The same choice is repeated in the
                // reader quotas below.
                if (length <= 0 || length > (windFloor == 0 ? AdmissionLimit : TrainingResponseLimit) || !HasSingleJsonObject(bytes, length, 4))
                {
                    throw InvalidJson();
                }
                // A depth of 8 is enough for object, retainedProfiles array, profile object,
                // actions array and item. Deeper input makes the reader throw XmlException, which
                // is mapped to InvalidJson().
                var quotas = new XmlDictionaryReaderQuotas { MaxDepth = 8, MaxArrayLength = windFloor == 0 ? AdmissionLimit : TrainingResponseLimit, MaxStringContentLength = windFloor == 0 ? AdmissionLimit : TrainingResponseLimit };
                try
                {
                    // With throwOnInvalidBytes set to true, malformed UTF-8 raises
                    // DecoderFallbackException instead of being replaced silently. That exception
                    // is caught at the end of this method.
                    using (XmlDictionaryReader reader = JsonReaderWriterFactory.CreateJsonReader(bytes, 0, length, new UTF8Encoding(false, true), quotas, null))
                    {
                        // The nine base fields are always required. Wind variants add exactly one
                        // more, windClearedThrough for windFloor 1–10 or elementClearedThrough
                        // above 10. ObjectFields then demands exactly this set.
                        string[] names = windFloor == 0
                            ? new[] { "schema", "accountId", "sessionBindingSha256", "publisherOperation", "issuer", "adminProfileSha256", "expiresAt", "startProfileSha256", "retainedProfiles" }
                            : System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Concat(new[] { "schema", "accountId", "sessionBindingSha256", "publisherOperation", "issuer", "adminProfileSha256", "expiresAt", "startProfileSha256", "retainedProfiles" }, new[] { windFloor > 10 ? "elementClearedThrough" : "windClearedThrough" }));
                        XElement label = System.Xml.Linq.XElement.Load(reader);
                        var fields = ObjectFields(label, names);
                        int declaredClearedThrough = 0;
                        if (windFloor != 0)
                        {
                            XElement cleared = fields[windFloor > 10 ? "elementClearedThrough" : "windClearedThrough"];
                            // The counter must be a bare JSON number from 0 to 10 in canonical
                            // form. NumberStyles.None rejects signs and spaces, and the round-trip
                            // comparison rejects forms such as "07", which parses to 7 but prints
                            // as "7".
                            if ((string)cleared.Attribute("type") != "number" || cleared.HasElements || !int.TryParse(cleared.Value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out declaredClearedThrough) || declaredClearedThrough < 0 || declaredClearedThrough > 10 || cleared.Value != declaredClearedThrough.ToString(System.Globalization.CultureInfo.InvariantCulture)) throw InvalidJson();
                        }
                        // Schema precedence follows the flags in order: windFloor above 10, any
                        // windFloor, balance, equipment, kits, then the default Schema. The
                        // account must match the session, and the binding must equal
                        // SessionBinding of this session's access token.
                        if (Text(fields["schema"]) != (windFloor > 10 ? "DALVEREX/ALPHA/D1-ADMISSION/8" : windFloor != 0 ? "DALVEREX/ALPHA/D1-ADMISSION/7" : balance ? "DALVEREX/ALPHA/D1-ADMISSION/5" : equipment ? "DALVEREX/ALPHA/D1-ADMISSION/4" : kits ? "DALVEREX/ALPHA/D1-ADMISSION/3" : Schema) || ReadAdmissionId(Text(fields["accountId"])) != session.AccountId || Text(fields["sessionBindingSha256"]) != SessionBinding(session.AccessToken) || Text(fields["issuer"]) != AdmissionIssuer) throw InvalidJson();
                        // Its result is not kept. This call exists only to run ReadAdmissionId
                        // over the operation id.
                        ReadAdmissionId(Text(fields["publisherOperation"]));
                        string adminProfile = Text(fields["adminProfileSha256"]);
                        // The admin profile must be a D1 digest that differs from every known
                        // profile digest, including all wind pins.
                        if (!IsD1Digest(adminProfile) || adminProfile == CombatProfile || adminProfile == P2EconomicProfile || adminProfile == KitsEconomicProfile || adminProfile == EquipmentEconomicProfile || adminProfile == BalanceEconomicProfile || Array.IndexOf(WindPins, adminProfile) >= 0) throw InvalidJson();
                        XElement startElement = fields["startProfileSha256"];
                        // startProfileSha256 may be JSON null. Otherwise it must be exactly the
                        // profile of the selected variant.
                        bool hasStart = !IsNull(startElement);
                        if (hasStart)
                        {
                            string expected = windFloor != 0 ? WindProfile(windFloor) : balance ? BalanceEconomicProfile : equipment ? EquipmentEconomicProfile : kits ? KitsEconomicProfile : P2EconomicProfile;
                            if (Text(startElement) != expected) throw InvalidJson();
                        }
                        int combatRetained = 0, p2Retained = 0, kitsRetained = 0, equipmentRetained = 0, balanceRetained = 0;
                        // Indexed by each pin's position in WindPins, so a retained wind profile
                        // lands in the slot matching its pin.
                        var windRetained = new int[ProfilePageSize];
                        // A start may sit at most one floor past what has been cleared. For
                        // example, with declaredClearedThrough 3, a LocalFloor of 4 passes and 5
                        // is rejected.
                        if (hasStart && windFloor != 0 && LocalFloor(windFloor) > declaredClearedThrough + 1) throw InvalidJson();
                        string lastProfile = null;
                        // The maximum list length is 15 for wind variants, then 5, 4, 3 or 2 in
                        // the same flag order as the schema choice.
                        foreach (XElement profile in Items(fields["retainedProfiles"], windFloor != 0 ? 15 : balance ? 5 : equipment ? 4 : kits ? 3 : 2))
                        {
                            var profileFields = ObjectFields(profile, "profileSha256", "actions");
                            string digest = Text(profileFields["profileSha256"]);
                            // Combat and P2 digests are accepted in every variant. Kits, equipment
                            // and balance digests are accepted only when their flag is set, and
                            // wind pins only when SameCampaign accepts the pin for this floor.
                            // Digests must rise strictly in ordinal order, which also rejects
                            // duplicates.
                            if (digest != CombatProfile && digest != P2EconomicProfile && (!kits || digest != KitsEconomicProfile) && (!equipment || digest != EquipmentEconomicProfile) && (!balance || digest != BalanceEconomicProfile) && (windFloor == 0 || Array.IndexOf(WindPins, digest) < 0 || !SameCampaign(windFloor, Array.IndexOf(WindPins, digest) + 1)) || lastProfile is not null && string.CompareOrdinal(lastProfile, digest) >= 0) throw InvalidJson();
                            lastProfile = digest;
                            int retained = RetainedActions(profileFields["actions"]);
                            if (digest == CombatProfile) combatRetained = retained; else if (digest == P2EconomicProfile) p2Retained = retained; else if (digest == KitsEconomicProfile) kitsRetained = retained; else if (digest == EquipmentEconomicProfile) equipmentRetained = retained; else if (digest == BalanceEconomicProfile) balanceRetained = retained; else windRetained[Array.IndexOf(WindPins, digest)] = retained;
                        }
                        // RetainedActions never returns 0, so this check fires only when there is
                        // no start and retainedProfiles is empty. Such an admission would grant
                        // nothing.
                        if (!hasStart && combatRetained == 0 && p2Retained == 0 && kitsRetained == 0 && equipmentRetained == 0 && balanceRetained == 0 && Array.TrueForAll(windRetained, m => m == 0)) throw InvalidJson();
                        string expires = Text(fields["expiresAt"]);
                        // The clock is read once, so the "still valid" test and the 600-second cap
                        // are measured from the same instant.
                        DateTimeOffset now = DateTimeOffset.UtcNow;
                        // The expiry must use the exact AdmissionExpiry format, read as UTC, and
                        // reformat to the identical string. It must also lie in the future, not
                        // outlast the session, and be at most ten minutes ahead.
                        if (!DateTimeOffset.TryParseExact(expires, AdmissionExpiry, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTimeOffset expiry) || expires != expiry.ToString(AdmissionExpiry, System.Globalization.CultureInfo.InvariantCulture) || expiry <= now || expiry > session.ExpiresAt || expiry > now.AddSeconds(600))
                            throw InvalidJson();
                        return new PublicD1AdmissionV2(session, expiry, hasStart, combatRetained, p2Retained, kitsRetained, kits, equipmentRetained, equipment, balanceRetained, balance, windFloor, declaredClearedThrough, windRetained);
                    }
                }
                catch (XmlException) { throw InvalidJson(); }
                catch (DecoderFallbackException) { throw InvalidJson(); }
            }
            /// <summary>
            /// Requires an element whose only attribute is type="object" and whose children are
            /// exactly the listed names, each once, with no namespace.
            /// </summary>
            private static Dictionary<string, XElement> ObjectFields(XElement element, params string[] names)
            {
                var first = element.FirstAttribute;
                if (first is null || first.Name != "type" || first.Value != "object" || first.NextAttribute is not null) throw InvalidJson();
                var fields = new Dictionary<string, XElement>(StringComparer.Ordinal);
                foreach (XElement child in element.Elements())
                {
                    // TryAdd fails on a repeated key, so a duplicated JSON member is rejected
                    // rather than overwritten.
                    if (child.Name.Namespace != XNamespace.None || Array.IndexOf(names, child.Name.LocalName) < 0 || !fields.TryAdd(child.Name.LocalName, child)) throw InvalidJson();
                }
                // No extras have been seen at this point, so an equal count means every required
                // name is present.
                if (fields.Count != names.Length) throw InvalidJson();
                return fields;
            }
            /// <summary>
            /// This is a lazy iterator, so the array type check and the item limit run only while
            /// the caller enumerates. With maximum 2, a third item throws after the first two have
            /// already been yielded and processed.
            /// </summary>
            private static IEnumerable<XElement> Items(XElement array, int maximum)
            {
                if ((string)array.Attribute("type") != "array") throw InvalidJson();
                int count = 0;
                foreach (XElement child in array.Elements())
                {
                    if (child.Name != "item" || ++count > maximum) throw InvalidJson();
                    yield return child;
                }
            }
            /// <summary>
            /// Builds a bit mask from action names by their index in AdmissionActions. The list may
            /// not be empty.
            /// </summary>
            private static int RetainedActions(XElement array)
            {
                int previous = 0, retained = 0;
                // Index 0 can never pass the check below, so at most Length - 1 items can be
                // valid.
                foreach (XElement child in Items(array, AdmissionActions.Length - 1))
                {
                    int next = Array.IndexOf(AdmissionActions, Text(child));
                    // previous starts at 0, so unknown names (index -1) and index 0 are rejected.
                    // Indices must strictly rise, which also rules out repeats and wrong order.
                    if (next <= previous) throw InvalidJson();
                    previous = next;
                    // For example, actions at indices 1 and 3 give 0b1010, which is 10.
                    retained |= 1 << next;
                }
                if (retained == 0) throw InvalidJson();
                return retained;
            }
            private static string Text(XElement element)
            {
                // A value that is not a JSON string, such as a number, null or an object, is
                // rejected here. This makes every Text call a type check as well.
                if ((string)element.Attribute("type") != "string" || element.HasElements) throw InvalidJson();
                return element.Value;
            }
            private static bool IsNull(XElement element)
            {
                // Accepts only a genuine JSON null. Anything else is treated as present and must
                // then pass the start profile check in Parse.
                return (string)element.Attribute("type") == "null" && !element.HasElements && element.Value.Length == 0;
            }
        }
    }
}
