/*
 * Checks that a save string is well-formed JSON that matches one of four schema versions, without
 * building an object tree. Static Rule trees describe each version's envelope. A Reader walks the
 * text recursively through Value, Object and Array, and throws FormatException at the first
 * mismatch. TryValidate tries the version 4 tree first, then versions 3, 2 and 1, creating a new
 * Reader for each attempt, so position and value counts never carry over. TryReadSchemaVersion
 * uses a loose tree that types only schemaVersion.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace IxlaLix.Tactics.Persistence
{
    public static class M5JsonStructureValidator
    {
        /// <summary>
        /// Compared with payload.Length, so the cap is 4 × 1024 × 1024 = 4,194,304 UTF-16 chars,
        /// not bytes.
        /// </summary>
        public const int MaximumPayloadCharacters = 4 * 1024 * 1024;
        /// <summary>
        /// Value rejects depth 33 and above, so a value may sit at most 32 levels below the root.
        /// This also bounds the recursion through Value, Object and Array.
        /// </summary>
        public const int MaximumDepth = 32;
        /// <summary>
        /// Counted per Reader: the root, every property value and every array element each add one,
        /// so the 131,073rd value fails whatever its depth.
        /// </summary>
        public const int MaximumValues = 131_072;

        /// <summary>
        /// Any accepts any JSON value and types properties and elements that a rule does not name.
        /// The Version kinds are integers that must equal exactly 1, 2, 3 or 4.
        /// </summary>
        private enum Kind
        {
            Any, Object, Array, String, Int32, Int64, Boolean,
            Version1, Version2, Version3, Version4
        }

        /// <summary>
        /// One node of the expected shape. Fields lists the required properties of an object: every
        /// key is required, order is free and extra keys are allowed. Element types each array
        /// item, and a null Element leaves items untyped.
        /// </summary>
        private sealed class Rule
        {
            internal readonly Kind Kind;
            internal readonly Dictionary<string, Rule> Fields;
            internal readonly Rule Element;
            internal Rule(Kind kind, Dictionary<string, Rule> fields = null, Rule element = null)
            { Kind = kind; Fields = fields; Element = element; }
        }

        /// <summary>
        /// Leaf rules are shared by every tree. Static initializers run in textual order, so these
        /// must stay above the envelope fields that use them, or those trees would capture null.
        /// </summary>
        private static readonly Rule Any = new Rule(Kind.Any);
        private static readonly Rule Text = new Rule(Kind.String);
        private static readonly Rule Int32 = new Rule(Kind.Int32);
        private static readonly Rule Int64 = new Rule(Kind.Int64);
        private static readonly Rule Boolean = new Rule(Kind.Boolean);
        private static readonly Rule Version1 = new Rule(Kind.Version1);
        private static readonly Rule Version2 = new Rule(Kind.Version2);

        private static readonly Rule Version3 = new Rule(Kind.Version3);
        private static readonly Rule Version4 = new Rule(Kind.Version4);
        /// <summary>
        /// Version 1 has only the common fields. CommonFields returns a new dictionary on each
        /// call, so properties that CreateCurrentEnvelope adds never reach this tree.
        /// </summary>
        private static readonly Rule LegacyEnvelope = ObjectWith(CommonFields(Version1));
        private static readonly Rule PreviousEnvelope =
            CreateCurrentEnvelope(2);
        private static readonly Rule SummonEnvelope =
            CreateCurrentEnvelope(3);
        private static readonly Rule CurrentEnvelope =
            CreateCurrentEnvelope(4);

        private static Rule ArrayOf(Rule element)
        {
            return new Rule(Kind.Array, element: element);
        }

        private static Rule ObjectWith(Dictionary<string, Rule> fields)
        {
            return new Rule(Kind.Object, fields: fields);
        }

        /// <summary>
        /// Builds the properties shared by all four versions, using the given rule for
        /// schemaVersion. Every dictionary compares ordinally, so names must match case exactly:
        /// "ProfileId" does not satisfy "profileId".
        /// </summary>
        private static Dictionary<string, Rule> CommonFields(Rule version)
        {
            Dictionary<string, Rule> fields =
                new Dictionary<string, Rule>(StringComparer.Ordinal);
            fields.Add("schemaVersion", version);
            fields.Add("profileId", Text);
            fields.Add("currencies", ArrayOf(ObjectWith(
                new Dictionary<string, Rule>(StringComparer.Ordinal)
                { {"id", Text}, {"value", Int64} })));
            fields.Add("ownedUnits", ArrayOf(ObjectWith(
                new Dictionary<string, Rule>(StringComparer.Ordinal)
                {
                    {"ownedUnitId", Text}, {"characterDefinitionId", Text},
                    {"totalExperience", Int64}, {"ascensionRank", Int32}
                })));
            fields.Add("ownedEquipment", ArrayOf(ObjectWith(
                new Dictionary<string, Rule>(StringComparer.Ordinal)
                {
                    {"ownedEquipmentId", Text}, {"equipmentDefinitionId", Text},
                    {"generatedAffixes", ArrayOf(ObjectWith(
                        new Dictionary<string, Rule>(StringComparer.Ordinal)
                        { {"stat", Int32}, {"value", Int32} }))}
                })));
            fields.Add("loadouts", ArrayOf(ObjectWith(
                new Dictionary<string, Rule>(StringComparer.Ordinal)
                {
                    { "ownedUnitId", Text },
                    { "entries", ArrayOf(ObjectWith(
                        new Dictionary<string, Rule>(StringComparer.Ordinal)
                        { {"slot", Int32}, {"ownedEquipmentId", Text} })) }
                })));
            fields.Add("selectedOwnedUnitIds", ArrayOf(Text));
            fields.Add("metaFlags", ArrayOf(ObjectWith(
                new Dictionary<string, Rule>(StringComparer.Ordinal)
                { {"id", Text}, {"value", Boolean} })));
            return fields;
        }

        /// <summary>
        /// Adds to the common set. Version 2 gains the activity, run sequence, pending run and
        /// receipt properties. Version 3 also requires m7. Version 4 also requires
        /// stageTeamActivityId on each pending run and a stageTeamPresets array. Any version other
        /// than 3 or 4 gets the Version2 rule for schemaVersion.
        /// </summary>
        private static Rule CreateCurrentEnvelope(int version)
        {
            Dictionary<string, Rule> fields = CommonFields(
                version == 4 ? Version4 :
                version == 3 ? Version3 : Version2);
            fields.Add("completedActivityIds", ArrayOf(Text));
            fields.Add("lastIssuedRunSequence", Int64);
            Dictionary<string, Rule> pendingFields =
                new Dictionary<string, Rule>(StringComparer.Ordinal)
                {
                    { "sequence", Int64 }, { "runToken", Text },
                    { "activityId", Text }, { "encounterDefinitionId", Text },
                    { "rewardDefinitionId", Text },
                    { "participants", ArrayOf(ObjectWith(
                        new Dictionary<string, Rule>(StringComparer.Ordinal)
                        { { "encounterUnitId", Text },
                          { "ownedUnitId", Text } })) }
                };
            // Checked while pendingFields is still being filled, before ArrayOf wraps it, so only
            // the version 4 pending run requires the extra key.
            if (version >= 4)
            {
                pendingFields.Add("stageTeamActivityId", Text);
            }
            fields.Add("pendingBattleRuns",
                ArrayOf(ObjectWith(pendingFields)));
            fields.Add("terminalSettlementReceipts", ArrayOf(ObjectWith(
                new Dictionary<string, Rule>(StringComparer.Ordinal)
                {
                    {"runToken", Text}, {"activityId", Text},
                    {"winningTeam", Int32}, {"rewardDefinitionId", Text},
                    {"participantOwnedUnitIds", ArrayOf(Text)},
                    {"firstClearBasis", Boolean}, {"state", Int32}
                })));
            if (version >= 3)
            {
                fields.Add("m7", ObjectWith(
                    new Dictionary<string, Rule>(StringComparer.Ordinal)
                    {
                        { "testGrantConsumed", Boolean },
                        { "seedInitialized", Boolean }, { "seedHex", Text },
                        { "algorithmId", Text },
                        { "lastSummonSequence", Int64 },
                        { "bannerPity", ArrayOf(ObjectWith(
                            new Dictionary<string, Rule>(StringComparer.Ordinal)
                            { { "bannerId", Text }, { "revision", Int32 },
                              { "consecutiveWithoutFourStar", Int32 } })) },
                        { "resonance", ArrayOf(ObjectWith(
                            new Dictionary<string, Rule>(StringComparer.Ordinal)
                            { { "characterDefinitionId", Text },
                              { "balance", Int64 } })) },
                        { "lastSummonReceipts", ArrayOf(ObjectWith(
                            new Dictionary<string, Rule>(StringComparer.Ordinal)
                            {
                                { "operationId", Text }, { "sequence", Int64 },
                                { "bannerId", Text }, { "bannerRevision", Int32 },
                                { "algorithmId", Text }, { "outcomeDefinitionId", Text },
                                { "cost", Int64 }, { "pityBefore", Int32 },
                                { "pityAfter", Int32 }, { "outcomeKind", Int32 },
                                { "newOwnedUnitId", Text }, { "resonanceAdded", Int64 },
                                { "resonanceAfter", Int64 }, { "baseFingerprint", Text },
                                { "afterFingerprint", Text }
                            })) }
                    }));
            }
            if (version >= 4)
            {
                fields.Add("stageTeamPresets", ArrayOf(ObjectWith(
                    new Dictionary<string, Rule>(StringComparer.Ordinal)
                    {
                        { "sourceKind", Int32 }, { "stageId", Text },
                        { "ownedUnitIds", ArrayOf(Text) }
                    })));
            }
            return ObjectWith(fields);
        }

        /// <summary>
        /// Returns true at the first envelope that matches, newest first. Each Version kind demands
        /// one exact number for the required schemaVersion, so at most one envelope can succeed. A
        /// failing payload is parsed up to four times.
        /// </summary>
        public static bool TryValidate(string payload, out string error)
        {
            error = string.Empty;
            // Null, empty and whitespace-only payloads fail before any parse is attempted.
            if (string.IsNullOrWhiteSpace(payload))
            {
                error = "Save payload is empty.";
                return false;
            }
            if (payload.Length > MaximumPayloadCharacters)
            {
                error = "Save JSON exceeds the versioned schema size limit.";
                return false;
            }
            string currentError;
            // The version 4 message gets its own variable because error is overwritten by each
            // fallback attempt.
            if (TryValidateRule(payload, CurrentEnvelope, out currentError))
            {
                return true;
            }
            if (TryValidateRule(payload, SummonEnvelope, out error))
            {
                return true;
            }
            if (TryValidateRule(payload, PreviousEnvelope, out error))
            {
                return true;
            }
            if (TryValidateRule(payload, LegacyEnvelope, out error))
            {
                return true;
            }
            // Only the version 4 and version 1 messages reach the caller. For a payload starting
            // {"schemaVersion":9 the result is "Invalid versioned save JSON at $.schemaVersion:
            // expected schema version 4. | Invalid versioned save JSON at $.schemaVersion:
            // expected schema version 1."
            error = currentError + " | " + error;
            return false;
        }

        /// <summary>
        /// Reads schemaVersion without checking the rest of the schema. The whole text must still
        /// be valid JSON within the limits. For example, {"schemaVersion":7,"x":[]} returns true
        /// with version 7, while {"x":1} fails because the rule still requires schemaVersion.
        /// </summary>
        public static bool TryReadSchemaVersion(
            string payload, out int version, out string error)
        {
            version = 0;
            error = string.Empty;
            if (string.IsNullOrWhiteSpace(payload)
                || payload.Length > MaximumPayloadCharacters)
            {
                error = "Save payload is empty or exceeds structural limits.";
                return false;
            }
            try
            {
                Reader reader = new Reader(payload);
                reader.Value(ObjectWith(
                    new Dictionary<string, Rule>(StringComparer.Ordinal)
                    { { "schemaVersion", Int32 } }), "$", 0);
                reader.Whitespace();
                if (!reader.AtEnd)
                {
                    throw new FormatException(
                        "Unexpected content after save JSON.");
                }
                // Reaching here means the required top-level schemaVersion parsed as Int32, which
                // is the only case where Reader sets SchemaVersion.
                version = reader.SchemaVersion;
                return true;
            }
            catch (FormatException exception)
            {
                error = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Runs one full parse against one envelope. Trailing whitespace is allowed, but any other
        /// text after the root value fails, e.g. "{...} {}". Only FormatException becomes false;
        /// any other exception propagates.
        /// </summary>
        private static bool TryValidateRule(
            string payload, Rule envelope, out string error)
        {
            error = string.Empty;
            try
            {
                Reader reader = new Reader(payload);
                reader.Value(
                    envelope,
                    "$", 0);
                reader.Whitespace();
                if (!reader.AtEnd)
                {
                    throw new FormatException(
                        "Unexpected content after save JSON.");
                }
                return true;
            }
            catch (FormatException exception)
            {
                error = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Single-use forward cursor over the payload. Each method consumes its token and leaves
        /// position just past it, so callers skip whitespace themselves before the next structural
        /// character.
        /// </summary>
        private sealed class Reader
        {
            private readonly string source;
            private int position;
            private int values;
            internal bool AtEnd => position == source.Length;
            internal int SchemaVersion { get; private set; }
            internal Reader(string source) { this.source = source; }

            /// <summary>
            /// Skips only the four JSON whitespace characters. Other spaces, such as a no-break
            /// space, are treated as content and then fail.
            /// </summary>
            internal void Whitespace()
            {
                while (!AtEnd && (source[position] == ' '
                    || source[position] == '\t' || source[position] == '\r'
                    || source[position] == '\n'))
                {
                    position++;
                }
            }

            /// <summary>
            /// Checks limits, then picks a branch by rule kind. Because &amp;&amp; binds tighter
            /// than ||, only Any looks at the next character, and a typed rule takes its branch
            /// whatever the input. A mismatch therefore surfaces in the callee: a Text property
            /// holding 5 fails with "expected '"'", and typed rules never accept null.
            /// </summary>
            internal void Value(Rule rule, string path, int depth)
            {
                if (depth > MaximumDepth || ++values > MaximumValues)
                {
                    throw new FormatException(
                        "Save JSON exceeds structural limits at " + path + ".");
                }
                Whitespace();
                if (AtEnd) Fail(path, "missing value");
                char current = source[position];
                if (rule.Kind == Kind.Object || rule.Kind == Kind.Any &&
                    current == '{') Object(rule, path, depth);
                else if (rule.Kind == Kind.Array || rule.Kind == Kind.Any &&
                    current == '[') Array(rule, path, depth);
                else if (rule.Kind == Kind.String || rule.Kind == Kind.Any &&
                    current == '"') String(path);
                else if (rule.Kind == Kind.Boolean || rule.Kind == Kind.Any &&
                    (current == 't' || current == 'f'))
                {
                    // For Boolean, any first character other than 't' is matched against "false",
                    // so "x" fails with "expected 'f'".
                    Literal(current == 't' ? "true" : "false", path);
                }
                else if (rule.Kind == Kind.Any && current == 'n')
                {
                    Literal("null", path);
                }
                else if (rule.Kind == Kind.Int32 || rule.Kind == Kind.Int64 ||
                    rule.Kind == Kind.Any || rule.Kind == Kind.Version1 ||
                    rule.Kind == Kind.Version2 ||
                    rule.Kind == Kind.Version3 ||
                    rule.Kind == Kind.Version4)
                {
                    // Every numeric and version kind lands here, as does Any with any other first
                    // character. Number then rejects anything that does not start with '-' or a
                    // digit.
                    Number(rule.Kind, path);
                }
                else Fail(path, "unexpected JSON value type");
            }

            private void Object(Rule rule, string path, int depth)
            {
                Expect('{', path);
                HashSet<string> present = new HashSet<string>(StringComparer.Ordinal);
                Whitespace();
                bool empty = Take('}');
                while (!empty)
                {
                    Whitespace();
                    string name = String(path);
                    // A repeated name fails even when both values are valid.
                    if (!present.Add(name)) Fail(path + "." + name, "duplicate property");
                    Whitespace();
                    Expect(':', path);
                    Rule member = Any;
                    if (rule.Fields != null && rule.Fields.TryGetValue(name, out Rule typed)) member = typed;
                    Value(member, path + "." + name, depth + 1);
                    Whitespace();
                    if (Take('}')) break;
                    // After a comma the loop reads another name, so a trailing comma, as in
                    // {"a":1,}, fails on the missing quote.
                    Expect(',', path);
                }
                // Required keys are checked only after the closing brace. Against a typed rule, {}
                // fails on the first key enumerated from Fields. An Any object has null Fields and
                // so no required keys.
                if (rule.Fields != null)
                {
                    foreach (string required in rule.Fields.Keys)
                    {
                        if (!present.Contains(required)) Fail(path + "." + required, "required property is absent");
                    }
                }
            }

            /// <summary>
            /// All elements share one rule and get paths like $.ownedUnits[2]. A trailing comma
            /// fails because the next Value finds ']'.
            /// </summary>
            private void Array(Rule rule, string path, int depth)
            {
                Expect('[', path);
                Whitespace();
                if (Take(']')) return;
                int index = 0;
                while (true)
                {
                    Rule element = rule.Element;
                    if (element == null) element = Any;
                    Value(element, path + "[" + index++ + "]", depth + 1);
                    Whitespace();
                    if (Take(']')) return;
                    Expect(',', path);
                }
            }

            private string String(string path)
            {
                Expect('"', path);
                StringBuilder builder = new StringBuilder();
                while (!AtEnd)
                {
                    char character = source[position++];
                    if (character == '"')
                    {
                        string value = builder.ToString();
                        // Runs on the decoded text, so pairs built from escapes and from raw chars
                        // are treated alike. A high surrogate must be followed by a low one, and a
                        // lone low surrogate fails.
                        for (int index = 0; index < value.Length; index++)
                        {
                            if (char.IsHighSurrogate(value[index]))
                            {
                                if (++index == value.Length || !char.IsLowSurrogate(value[index]))
                                    Fail(path, "invalid Unicode surrogate");
                            }
                            else if (char.IsLowSurrogate(value[index]))
                                Fail(path, "invalid Unicode surrogate");
                        }
                        return value;
                    }
                    if (character < 0x20) Fail(path, "unescaped control character");
                    if (character != '\\') { builder.Append(character); continue; }
                    if (AtEnd) Fail(path, "unterminated escape");
                    char escaped = source[position++];
                    switch (escaped)
                    {
                        case '"': builder.Append('"'); break;
                        case '\\': builder.Append('\\'); break;
                        case '/': builder.Append('/'); break;
                        case 'b': builder.Append('\b'); break;
                        case 'f': builder.Append('\f'); break;
                        case 'n': builder.Append('\n'); break;
                        case 'r': builder.Append('\r'); break;
                        case 't': builder.Append('\t'); break;
                        case 'u':
                            int value = 0;
                            // Takes exactly four hex digits in either case, accumulated base 16.
                            // For example, "00e9" gives ((0·16+0)·16+14)·16+9 = 233.
                            for (int digit = 0; digit < 4; digit++)
                            {
                                if (AtEnd) Fail(path, "incomplete Unicode escape");
                                char hex = source[position++];
                                int number = hex >= '0' && hex <= '9' ? hex - '0' :
                                    hex >= 'a' && hex <= 'f' ? hex - 'a' + 10 :
                                    hex >= 'A' && hex <= 'F' ? hex - 'A' + 10 : -1;
                                if (number < 0) Fail(path, "invalid Unicode escape");
                                value = value * 16 + number;
                            }
                            builder.Append((char)value);
                            break;
                        default: Fail(path, "invalid string escape"); break;
                    }
                }
                Fail(path, "unterminated string");
                return null;
            }

            /// <summary>
            /// Follows JSON number grammar: an optional minus, then a single 0 or a digit 1-9 with
            /// more digits, then an optional fraction and exponent that each need a digit. For "01"
            /// the parse stops after the 0, and the caller's next structural check fails on the 1.
            /// </summary>
            private void Number(Kind kind, string path)
            {
                int start = position;
                Take('-');
                if (!Take('0'))
                {
                    if (AtEnd || source[position] < '1' || source[position] > '9')
                        Fail(path, "expected JSON number");
                    Digits();
                }
                bool integerSyntax = true;
                if (Take('.')) { integerSyntax = false; RequiredDigits(path); }
                if (Take('e') || Take('E'))
                {
                    integerSyntax = false;
                    if (!Take('+')) Take('-');
                    RequiredDigits(path);
                }
                // Untyped numbers need only valid syntax, so 1.5e300 passes as Any.
                if (kind == Kind.Any) return;
                long value = 0;
                // Typed kinds require integer syntax that fits a long, so 1.0, 1e3 and
                // 9223372036854775808 all fail, while -0 parses to 0. Int32 then narrows the
                // range, and each Version kind demands one exact value.
                if (!integerSyntax || !long.TryParse(
                        source.Substring(start, position - start),
                        NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture,
                        out value)) Fail(path, "expected an exact Int64 integer");
                else if (kind == Kind.Int32 && (value < int.MinValue || value > int.MaxValue))
                    Fail(path, "integer exceeds Int32 range");
                else if (kind == Kind.Version1 && value != 1)
                    Fail(path, "expected schema version 1");
                else if (kind == Kind.Version2 && value != 2)
                    Fail(path, "expected schema version 2");
                else if (kind == Kind.Version3 && value != 3)
                    Fail(path, "expected schema version 3");
                else if (kind == Kind.Version4 && value != 4)
                    Fail(path, "expected schema version 4");
                // Records only the top-level schemaVersion. The checks above have passed by here,
                // and every rule that types this path keeps the value within int range.
                if (path == "$.schemaVersion") SchemaVersion = checked((int)value);
            }

            private void Digits()
            {
                while (!AtEnd && source[position] >= '0' && source[position] <= '9') position++;
            }

            private void RequiredDigits(string path)
            {
                int start = position;
                Digits();
                if (position == start) Fail(path, "missing number digits");
            }

            /// <summary>
            /// Matches char by char, so "tru" fails on the missing letter and "trueX" leaves X for
            /// the caller to reject.
            /// </summary>
            private void Literal(string literal, string path)
            {
                foreach (char character in literal) Expect(character, path);
            }

            /// <summary>
            /// Consumes token only when it is next and never throws. Optional syntax uses it
            /// directly, and Expect wraps it for required syntax.
            /// </summary>
            private bool Take(char token)
            {
                if (!AtEnd && source[position] == token)
                {
                    position++;
                    return true;
                }
                return false;
            }

            private void Expect(char token, string path)
            {
                if (!Take(token)) Fail(path, "expected '" + token + "'");
            }

            /// <summary>
            /// Always throws, so code after a Fail call runs only when its check passed. A message
            /// looks like "Invalid versioned save JSON at $.loadouts[0].entries[1].slot: integer
            /// exceeds Int32 range."
            /// </summary>
            private static void Fail(string path, string reason)
            {
                throw new FormatException(
                    "Invalid versioned save JSON at " + path + ": " + reason + ".");
            }
        }
    }
}
