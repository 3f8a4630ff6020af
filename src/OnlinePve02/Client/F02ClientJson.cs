/*
 * Reads untrusted F02 JSON in two passes and writes JSON with explicit escaping. Read checks the
 * budget, clones the input, and runs a Scan state machine that enforces depth, value-count, array,
 * field-count, string-length and UTF-8 rules while building F02JsonValue nodes that carry byte
 * offsets and lexical text. The caller's validate delegate then checks the tree's shape. After
 * that, every non-null scalar is decoded again from its own byte range by
 * DataContractJsonSerializer under matching quotas and must equal the scanner's reading. Library
 * parse errors are rethrown as InvalidDataException, the same type Need throws, and F02JsonOutput
 * writes strings only with escapes the scanner accepts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace IxlaLix.Tactics.OnlinePve02.Client
{
    /// <summary>Bounded JSON reader and unambiguous JSON writer for untrusted F02 traffic.</summary>
    internal static class F02ClientJson
    {
        /// <summary>
        /// Every shape and bound check fails through here: a false condition becomes an
        /// InvalidDataException with a fixed message, so callers see one exception type and no
        /// detail taken from the input.
        /// </summary>
        internal static void Need(bool condition)
        {
            if (!condition)
            {
                throw new InvalidDataException("Invalid F02 data.");
            }
        }

        /// <summary>
        /// Generic entry point with no per-field array limits and no enlarged receipt string, so
        /// arrays are bounded only by the budget (at most 65536 items) and the tree is checked
        /// against the wire kind.
        /// </summary>
        internal static F02JsonValue Read(
            byte[] utf8,
            F02WireKind shape,
            F02ParseBudget budget)
        {
            return Read(utf8, budget, delegate(F02JsonValue root)
            {
                F02ClientWire.Validate(root, shape);
            }, null);
        }

        internal static F02JsonValue Read(
            byte[] utf8,
            F02ParseBudget budget,
            Action<F02JsonValue> validate,
            Func<string, int> arrayLimit)
        {
            return Read(utf8, budget, validate, arrayLimit, 0);
        }

        /// <summary>
        /// Bundle-history read: only an array named bundles may hold items, up to maximumBundles.
        /// Any other array must be empty, including arrays nested directly in arrays, whose field
        /// is null. A receiptBase64 string inside each bundle object may reach maximumReceiptBase64
        /// UTF-8 bytes instead of the usual 4096 cap.
        /// </summary>
        internal static F02JsonValue ReadD1History(
            byte[] utf8,
            F02ParseBudget budget,
            int maximumBundles,
            int maximumReceiptBase64)
        {
            // A zero limit would switch off the receipt exception both in Scan and in the quotas,
            // so it is refused here.
            Need(maximumReceiptBase64 > 0);
            return Read(
                utf8,
                budget,
                CrossroadsD1HistoryReader.ValidateShape,
                delegate(string field)
                {
                    return field == "bundles" ? maximumBundles : 0;
                },
                maximumReceiptBase64);
        }

        /// <summary>
        /// Reward read: only a participants array may hold items, at most 5. No receipt exception
        /// applies, and the root object may carry up to 19 members instead of 14.
        /// </summary>
        internal static F02JsonValue ReadD1Reward(
            byte[] utf8,
            F02ParseBudget budget)
        {
            return Read(
                utf8,
                budget,
                CrossroadsD1RewardReceipt.CheckShape,
                delegate(string field)
                {
                    return field == "participants" ? 5 : 0;
                },
                0,
                19);
        }

        /// <summary>
        /// The steps run in a fixed order: bounds, structural scan, the caller's shape check, then
        /// the scalar cross-check. A failure at any step stops before the tree is returned.
        /// </summary>
        private static F02JsonValue Read(
            byte[] utf8,
            F02ParseBudget budget,
            Action<F02JsonValue> validate,
            Func<string, int> arrayLimit,
            int d1ReceiptBase64Limit,
            int rootFieldLimit = 14)
        {
            F02ParseBudget.Require(budget);
            if (utf8 == null)
            {
                throw new ArgumentNullException("utf8");
            }
            // Size is checked before cloning, so an oversized input is never copied.
            Need(utf8.Length <= budget.MaximumInputBytes);
            // Both the scan and the later MemoryStream slices read this private copy, so a caller
            // changing its array mid-parse cannot make the two passes see different bytes.
            byte[] owned = (byte[])utf8.Clone();
            try
            {
                var root = new Scan(
                    owned,
                    budget,
                    arrayLimit,
                    d1ReceiptBase64Limit,
                    rootFieldLimit).Parse();
                // Runs before the cross-check, so the validator's shape errors surface first and
                // the serializer pass is spent only on accepted shapes.
                validate(root);
                // An explicit stack instead of recursion keeps tree depth off the call stack.
                // Visit order does not matter because each scalar is checked on its own.
                var stack = new Stack<F02JsonValue>();
                stack.Push(root);
                while (stack.Count != 0)
                {
                    var node = stack.Pop();
                    if (node.Kind == F02JsonKind.Object)
                    {
                        foreach (var child in node.Fields.Values)
                        {
                            stack.Push(child);
                        }
                        continue;
                    }
                    if (node.Kind == F02JsonKind.Array)
                    {
                        foreach (var child in node.Items)
                        {
                            stack.Push(child);
                        }
                        continue;
                    }
                    // JSON null has no scalar to compare; the scanner already required its bytes
                    // to be exactly null followed by a delimiter.
                    if (node.IsNull)
                    {
                        continue;
                    }
                    // Number nodes are decoded as long, matching the scanner, which admits only
                    // integer text that fits a long.
                    Type scalarType = node.Kind == F02JsonKind.String ? typeof(string)
                        : node.Kind == F02JsonKind.Boolean ? typeof(bool)
                        : typeof(long);
                    var serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(
                        scalarType,
                        new System.Runtime.Serialization.Json.DataContractJsonSerializerSettings
                        {
                            MaxItemsInObjectGraph = budget.MaximumTotalValues
                        });
                    // These quotas mirror the scanner's own caps, so the second parser cannot
                    // accept a value the first refused. Receipt strings keep their enlarged limit.
                    var quotas = new System.Xml.XmlDictionaryReaderQuotas
                    {
                        MaxDepth = Math.Min(budget.MaximumDepth, 16),
                        MaxArrayLength = Math.Min(budget.MaximumArrayItems, 65536),
                        MaxStringContentLength = node.D1ReceiptBase64Limit > 0
                            ? node.D1ReceiptBase64Limit
                            : Math.Min(budget.MaximumStringUtf8Bytes, 4096),
                        MaxBytesPerRead = Math.Max(1, Math.Min(
                            budget.MaximumInputBytes,
                            4096)),
                        MaxNameTableCharCount = 4096
                    };
                    // The stream covers only this node's bytes, from Start for Length, so each
                    // scalar is parsed as a standalone JSON document; for a string the slice
                    // includes both quotes.
                    using (var value = new MemoryStream(owned, node.Start, node.Length, false))
                    using (var reader = System.Runtime.Serialization.Json.JsonReaderWriterFactory
                        .CreateJsonReader(value, Utf8, quotas, null))
                    {
                        node.Scalar = serializer.ReadObject(reader);
                    }
                    Need(node.Scalar != null);
                    if (scalarType == typeof(string))
                    {
                        Need(StringComparer.Ordinal.Equals((string)node.Scalar, node.Lexical));
                    }
                    else if (scalarType == typeof(bool))
                    {
                        // Lexical is exactly true or false here, and the decoded flag must match
                        // the word.
                        Need((bool)node.Scalar == (node.Lexical == "true"));
                    }
                    else
                    {
                        // The scanner's text parsed again gives the reference value; for example
                        // -0 gives 0 in both readers and passes.
                        Need((long)node.Scalar == long.Parse(
                            node.Lexical,
                            NumberStyles.Integer,
                            CultureInfo.InvariantCulture));
                    }
                }
                return root;
            }
            catch (System.Runtime.Serialization.SerializationException)
            {
                throw new InvalidDataException("Invalid F02 JSON.");
            }
            catch (System.Xml.XmlException)
            {
                throw new InvalidDataException("Invalid F02 JSON.");
            }
            catch (DecoderFallbackException)
            {
                throw new InvalidDataException("Invalid F02 UTF8.");
            }
            catch (FormatException)
            {
                throw new InvalidDataException("Invalid F02 value.");
            }
            catch (OverflowException)
            {
                throw new InvalidDataException("Invalid F02 bound.");
            }
        }

        /// <summary>
        /// Bytes are counted before encoding, so an over-budget string allocates no output. The
        /// strict encoding throws on a lone surrogate rather than substituting a character.
        /// </summary>
        internal static byte[] TextBytes(string text, F02ParseBudget budget)
        {
            F02ParseBudget.Require(budget);
            Need(Utf8.GetByteCount(text) <= budget.MaximumOutputBytes);
            return Utf8.GetBytes(text);
        }

        /// <summary>
        /// Emits no byte order mark and throws on invalid bytes instead of replacing them. The
        /// serializer pass in Read also decodes with it, so bad UTF-8 there raises
        /// DecoderFallbackException and maps to the UTF-8 message.
        /// </summary>
        internal static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Parse-time bookkeeping for one open object or array; Scan keeps these in a list used as
        /// a stack.
        /// </summary>
        private sealed class Frame
        {
            internal F02JsonValue Node;
            /// <summary>
            /// 0 means just opened; 1 means a key was read and a value is expected; 2 means a value
            /// was read and a comma or close is expected; 3 means a comma was read and the next
            /// member is expected.
            /// </summary>
            internal int State;
            internal int Depth;
            /// <summary>
            /// The most items this array may hold; unused for objects.
            /// </summary>
            internal int ItemLimit;
            /// <summary>
            /// Marks the bundles array directly under the root object. D1Bundle marks each object
            /// element of that array, and only string members named receiptBase64 inside such an
            /// object get the receipt limit.
            /// </summary>
            internal bool D1Bundles;
            internal bool D1Bundle;
            /// <summary>
            /// Name of the member whose value is being read; it also selects that value's array
            /// limit.
            /// </summary>
            internal string Key;
        }

        /// <summary>
        /// Single-use forward scanner over the cloned bytes. offset only moves forward, and values
        /// counts every value and key against the budget.
        /// </summary>
        private sealed class Scan
        {
            private readonly byte[] data;
            private readonly F02ParseBudget budget;
            private int offset;
            private int values;
            private readonly Func<string, int> arrayLimit;
            private readonly int d1ReceiptBase64Limit;
            private readonly int rootFieldLimit;
            private readonly List<Frame> frames = new List<Frame>();

            internal Scan(
                byte[] data,
                F02ParseBudget budget,
                Func<string, int> arrayLimit,
                int d1ReceiptBase64Limit,
                int rootFieldLimit)
            {
                this.data = data;
                this.budget = budget;
                this.arrayLimit = arrayLimit;
                this.d1ReceiptBase64Limit = d1ReceiptBase64Limit;
                this.rootFieldLimit = rootFieldLimit;
            }

            /// <summary>
            /// Called once per value and once per key. It fails on depth beyond the budget or
            /// beyond 16, and on a total count reaching MaximumTotalValues. The root is depth 1, so
            /// with MaximumDepth 3 the deepest allowed value sits inside two containers.
            /// </summary>
            private void Tick(int depth)
            {
                Need(depth <= budget.MaximumDepth && depth <= 16 && values < budget.MaximumTotalValues);
                values = checked(values + 1);
            }

            /// <summary>
            /// Skips only the four JSON whitespace bytes: space, tab, line feed and carriage
            /// return.
            /// </summary>
            private void White()
            {
                while (offset < data.Length && (data[offset] == 32 || data[offset] == 9 || data[offset] == 10 || data[offset] == 13))
                {
                    offset++;
                }
            }

            /// <summary>
            /// Reading past the end is a data error, so truncated input fails here instead of
            /// indexing out of range.
            /// </summary>
            private byte Peek()
            {
                Need(offset < data.Length);
                return data[offset];
            }

            /// <summary>
            /// True at end of input or before whitespace, a comma, ] or }. Checked after literals
            /// and numbers, so truex, 12a and fractions or exponents such as 1.5 or 1e3 are
            /// refused.
            /// </summary>
            private bool Delimiter()
            {
                return offset == data.Length || data[offset] == 32 || data[offset] == 9 || data[offset] == 10 || data[offset] == 13 || data[offset] == 44 || data[offset] == 93 || data[offset] == 125;
            }

            /// <summary>
            /// Consumes one byte and returns its value as a hex digit, accepting 0-9, a-f and A-F.
            /// </summary>
            private int Hex()
            {
                Need(offset < data.Length);
                byte b = data[offset++];
                int value = b >= 48 && b <= 57 ? b - 48 : b >= 97 && b <= 102 ? b - 97 + 10 : b >= 65 && b <= 70 ? b - 65 + 10 : -1;
                Need(value >= 0);
                return value;
            }

            private int Unit()
            {
                // C# evaluates operands left to right, so the first digit lands in the highest
                // nibble: 00e9 gives 0xE9.
                return (Hex() << 12) | (Hex() << 8) | (Hex() << 4) | Hex();
            }

            private string String(int maximumOverride = 0)
            {
                int maximum = maximumOverride > 0
                    ? maximumOverride
                    : Math.Min(budget.MaximumStringUtf8Bytes, 4096);
                Need(Peek() == 34); offset++;
                var text = new StringBuilder();
                int bytes = 0;
                while (true)
                {
                    byte b = Peek(); offset++;
                    if (b == 34)
                    {
                        return text.ToString();
                    }
                    int scalar;
                    if (b == 92)
                    {
                        byte escape = Peek(); offset++;
                        switch (escape)
                        {
                            case 34: scalar = 34; break;
                            case 92: scalar = 92; break;
                            case 47: scalar = 47; break;
                            case 98: scalar = 8; break;
                            case 102: scalar = 12; break;
                            case 110: scalar = 10; break;
                            case 114: scalar = 13; break;
                            case 116: scalar = 9; break;
                            case 117:
                                scalar = Unit();
                                if (scalar >= 0xD800 && scalar <= 0xDBFF)
                                {
                                    Need(offset + 2 <= data.Length && data[offset] == 92 && data[offset + 1] == 117);
                                    offset += 2;
                                    int low = Unit();
                                    Need(low >= 0xDC00 && low <= 0xDFFF);
                                    scalar = 0x10000 + ((scalar - 0xD800) << 10) + (low - 0xDC00);
                                }
                                else
                                {
                                    // A low surrogate with no high surrogate before it is refused.
                                    Need(scalar < 0xDC00 || scalar > 0xDFFF);
                                }
                                break;
                            default: throw new InvalidDataException("Invalid F02 JSON.");
                        }
                    }
                    else if (b < 128)
                    {
                        // Raw control bytes below 32 are refused; inside a string they must be
                        // escaped.
                        Need(b >= 32);
                        scalar = b;
                    }
                    else
                    {
                        int extra; int minimum;
                        // Lead bytes 194-223, 224-239 and 240-244 start 2-, 3- and 4-byte forms.
                        // Bytes 128-193 and 245-255 are refused as lead bytes.
                        if (b >= 194 && b <= 223) { extra = 1; scalar = b & 31; minimum = 128; }
                        else if (b >= 224 && b <= 239) { extra = 2; scalar = b & 15; minimum = 2048; }
                        else if (b >= 240 && b <= 244) { extra = 3; scalar = b & 7; minimum = 65536; }
                        else throw new InvalidDataException("Invalid F02 UTF8.");
                        Need(offset + extra <= data.Length);
                        // Each continuation byte must have the form 10xxxxxx and adds six bits to
                        // the scalar.
                        for (int i = 0; i < extra; i++) { byte c = data[offset++]; Need((c & 192) == 128); scalar = (scalar << 6) | (c & 63); }
                        // minimum rejects overlong forms (E0 80 80 decodes to 0, below 2048). The
                        // range test rejects surrogates and values above 0x10FFFF.
                        Need(scalar >= minimum && scalar <= 0x10FFFF && (scalar < 0xD800 || scalar > 0xDFFF));
                    }
                    int count = scalar < 128 ? 1 : scalar < 2048 ? 2 : scalar < 65536 ? 3 : 4;
                    // Comparing bytes with maximum - count, rather than adding first, keeps the
                    // check free of overflow.
                    Need(bytes <= maximum - count);
                    bytes = checked(bytes + count);
                    // Scalars above 0xFFFF are stored as a UTF-16 pair: 0x1F600 appends 0xD83D,
                    // then 0xDE00.
                    if (scalar < 0x10000)
                    {
                        text.Append((char)scalar);
                    }
                    else
                    {
                        scalar -= 0x10000;
                        text.Append((char)(0xD800 + (scalar >> 10)));
                        text.Append((char)(0xDC00 + (scalar & 1023)));
                    }
                }
            }

            /// <summary>
            /// Containers are only opened here: a frame is pushed and the node is returned with its
            /// Length unset, and Parse fills the members and sets Length at the closing bracket.
            /// field is the member name that owns this value, or null at the root and inside
            /// arrays.
            /// </summary>
            private F02JsonValue Value(int depth, string field = null)
            {
                White(); Tick(depth);
                var node = new F02JsonValue { Start = offset };
                byte b = Peek();
                Frame parent = frames.Count == 0 ? null : frames[frames.Count - 1];
                if (b == 123 || b == 91)
                {
                    offset++; node.Kind = b == 123 ? F02JsonKind.Object : F02JsonKind.Array;
                    // The field's limit can only lower the budget cap, and a delegate that returns
                    // 0 makes that array accept no items.
                    int limit = Math.Min(budget.MaximumArrayItems, 65536);
                    if (b == 91 && arrayLimit != null)
                    {
                        limit = Math.Min(limit, arrayLimit(field));
                    }
                    frames.Add(new Frame
                    {
                        Node = node,
                        Depth = depth,
                        ItemLimit = limit,
                        D1Bundles = d1ReceiptBase64Limit > 0 && b == 91 && depth == 2 && field == "bundles" && parent != null && parent.Node.Kind == F02JsonKind.Object,
                        D1Bundle = b == 123 && parent != null && parent.D1Bundles
                    });
                    return node;
                }
                if (b == 34)
                {
                    node.Kind = F02JsonKind.String;
                    // parent is the object that holds this member, so the enlarged limit reaches
                    // only receiptBase64 members of bundle objects.
                    if (field == "receiptBase64" && parent != null && parent.D1Bundle)
                    {
                        node.D1ReceiptBase64Limit = d1ReceiptBase64Limit;
                    }
                    node.Lexical = String(node.D1ReceiptBase64Limit);
                }
                else if (b == 116 || b == 102 || b == 110)
                {
                    string word = b == 116 ? "true" : b == 102 ? "false" : "null";
                    // Every byte must match the word exactly, and running out of input fails.
                    for (int i = 0; i < word.Length; i++) { Need(offset < data.Length && data[offset] == word[i]); offset++; }
                    Need(Delimiter());
                    node.Kind = b == 110 ? F02JsonKind.Null : F02JsonKind.Boolean;
                    node.Lexical = word;
                }
                else
                {
                    node.Kind = F02JsonKind.Number;
                    // The number is an optional minus, then either a single 0 or a run of digits.
                    // 01 fails because the 1 after the 0 is not a delimiter, and a lone minus
                    // fails the digit check.
                    if (b == 45) { offset++; b = Peek(); }
                    Need(b >= 48 && b <= 57);
                    if (b == 48) offset++;
                    else while (offset < data.Length && data[offset] >= 48 && data[offset] <= 57) offset++;
                    // At most 20 bytes, sign included; TryParse then enforces the long range, so
                    // 9223372036854775808 passes the length test but overflows and is refused.
                    Need(Delimiter() && offset - node.Start <= 20);
                    node.Lexical = Encoding.ASCII.GetString(data, node.Start, offset - node.Start);
                    long probe; Need(long.TryParse(node.Lexical, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out probe));
                }
                // Scalar nodes are complete here; a container's Length is set when it closes.
                node.Length = offset - node.Start;
                return node;
            }

            /// <summary>
            /// Drives the open container frames as a state machine until the root closes, then
            /// allows only whitespace after it.
            /// </summary>
            internal F02JsonValue Parse()
            {
                // A leading UTF-8 byte order mark (EF BB BF) is refused, not skipped.
                Need(data.Length < 3 || data[0] != 239 || data[1] != 187 || data[2] != 191);
                var root = Value(1);
                while (frames.Count != 0)
                {
                    var frame = frames[frames.Count - 1]; White();
                    byte b = Peek();
                    bool obj = frame.Node.Kind == F02JsonKind.Object;
                    // A close is accepted only right after opening or after a value. A trailing
                    // comma therefore fails, as in [1,] or {"a":1,}: in state 3 an object expects
                    // a key and an array expects a value.
                    if ((frame.State == 0 && b == (obj ? 125 : 93)) || (frame.State == 2 && b == (obj ? 125 : 93)))
                    {
                        offset++; frame.Node.Length = offset - frame.Node.Start; frames.RemoveAt(frames.Count - 1); continue;
                    }
                    if (frame.State == 2)
                    {
                        // After a value, the next byte must be a comma or, as checked above, the
                        // matching close.
                        Need(b == 44); offset++; frame.State = 3; continue;
                    }
                    if (obj && (frame.State == 0 || frame.State == 3))
                    {
                        // The root object may hold rootFieldLimit members and nested objects 14;
                        // each key is counted as a value one level below its object.
                        Need(frame.Node.Fields.Count < (frame.Depth == 1 ? rootFieldLimit : 14)); Tick(frame.Depth + 1);
                        // Duplicate keys are refused, so Fields.Add below cannot throw and no
                        // member can shadow another. The key __type is refused as well.
                        frame.Key = String(); Need(frame.Key != "__type" && !frame.Node.Fields.ContainsKey(frame.Key));
                        White(); Need(Peek() == 58); offset++; frame.State = 1; continue;
                    }
                    // An object in state 0 or 3 was handled above, so reaching here means its key
                    // and colon were read.
                    Need(!obj || frame.State == 1);
                    if (!obj)
                    {
                        Need(frame.Node.Items.Count < frame.ItemLimit);
                    }
                    // Set before the child is read because a container child pushes its own frame
                    // and returns. When that frame closes, this frame resumes expecting a comma or
                    // close.
                    frame.State = 2;
                    var child = Value(frame.Depth + 1, obj ? frame.Key : null);
                    // Container children are attached while still empty and are filled in place
                    // later.
                    if (obj) frame.Node.Fields.Add(frame.Key, child); else frame.Node.Items.Add(child);
                }
                White(); Need(offset == data.Length);
                return root;
            }
        }
    }

    /// <summary>
    /// Builds JSON in memory and refuses any write that would push the total past the budget's
    /// output size.
    /// </summary>
    internal sealed class F02JsonOutput : IDisposable
    {
        private readonly int maximum;
        private readonly int maximumString;
        private readonly MemoryStream stream = new MemoryStream();

        internal F02JsonOutput(F02ParseBudget budget)
        {
            var resolved = F02ParseBudget.Require(budget);
            maximum = resolved.MaximumOutputBytes;
            // The same per-string cap the scanner uses, so written strings fit what it reads back.
            maximumString = Math.Min(resolved.MaximumStringUtf8Bytes, 4096);
        }

        internal void Text(string value)
        {
            int bytes = F02ClientJson.Utf8.GetByteCount(value);
            // The check comes before writing, so a refused write leaves the stream unchanged.
            F02ClientJson.Need(stream.Length <= maximum - bytes);
            byte[] data = F02ClientJson.Utf8.GetBytes(value); stream.Write(data, 0, data.Length);
        }

        internal void String(string value)
        {
            F02ClientJson.Need(value != null);
            // Under the strict encoding, a lone surrogate makes this count throw, so the loop
            // below only ever sees surrogates in pairs.
            F02ClientJson.Need(F02ClientJson.Utf8.GetByteCount(value) <= maximumString);
            Text("\"");
            foreach (char c in value)
            {
                if (c == '"' || c == '\\') Text("\\" + c);
                else if (c < 32) Text("\\u" + ((int)c).ToString("X4", CultureInfo.InvariantCulture));
                else if (char.IsSurrogate(c)) Text("\\u" + ((int)c).ToString("X4", CultureInfo.InvariantCulture));
                else Text(c.ToString());
            }
            Text("\"");
        }

        /// <summary>
        /// Returns a copy of everything written so far; the stream stays usable until Dispose.
        /// </summary>
        internal byte[] Finish() { return stream.ToArray(); }
        public void Dispose() { stream.Dispose(); }
    }
}
