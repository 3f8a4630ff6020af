/*
 * Holds one parsed JSON node: its kind, source offsets, lexical form and scalar value, with object
 * fields keyed by ordinal comparison and array items kept in order.
 */
using System;
using System.Collections.Generic;

namespace IxlaLix.Tactics.OnlinePve02.Client;

internal sealed class F02JsonValue
{
    internal F02JsonKind Kind; internal int Start, Length, D1ReceiptBase64Limit; internal string? Lexical; internal object? Scalar;
    internal readonly Dictionary<string, F02JsonValue> Fields = new(StringComparer.Ordinal); internal readonly List<F02JsonValue> Items = new();
    /// <summary>
    /// The typed accessors cast Scalar directly, so reading the wrong type throws rather than
    /// converting.
    /// </summary>
    internal F02JsonValue this[string key] => Fields[key]; internal string Text => (string)Scalar!; internal long Number => (long)Scalar!; internal bool Boolean => (bool)Scalar!; internal bool IsNull => Kind == F02JsonKind.Null;
}
