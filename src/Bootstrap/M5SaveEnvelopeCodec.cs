/*
 * Encodes save envelopes to compact JSON with Unity's JsonUtility after canonicalizing them.
 * Decoding runs in stages: read the schema version, reject versions above 4, validate the JSON
 * structure, then deserialize and canonicalize. Both TryDecode overloads route through
 * TryDecodeVersioned, and M5SaveLoadResult holds an immutable load outcome.
 */
using System;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Persistence;
using UnityEngine;

namespace IxlaLix.Tactics.Bootstrap;

public sealed class M5SaveLoadResult
{
    public M5SaveLoadResult(
        M5SaveLoadKind kind,
        M5SaveEnvelopeDto envelope,
        string detail,
        M5SaveFailureReason failureReason = M5SaveFailureReason.None,
        bool requiresCanonicalSave = false)
    {
        Kind = kind;
        Envelope = envelope;
        // A null detail is stored as an empty string.
        Detail = detail ?? string.Empty;
        FailureReason = failureReason;
        RequiresCanonicalSave = requiresCanonicalSave;
    }

    public M5SaveLoadKind Kind { get; }
    public M5SaveEnvelopeDto Envelope { get; }
    public string Detail { get; }
    public M5SaveFailureReason FailureReason { get; }

    public bool RequiresCanonicalSave { get; }
}

public sealed class SaveDecodeInfo
{
    public SaveDecodeInfo(int sourceVersion) { SourceVersion = sourceVersion; }

    public int SourceVersion { get; }
    /// <summary>
    /// Versions 1 to 3 count as migrated; 0, which marks an unread version, and 4 do not. Example:
    /// 2 is migrated but not MigratedFromV1, and 5 is unsupported.
    /// </summary>
    public bool WasMigrated => SourceVersion > 0 && SourceVersion < 4;
    public bool MigratedFromV1 => SourceVersion == 1;
    public bool UnsupportedSaveVersion => SourceVersion > 4;
}

public sealed class M5JsonSaveCodec
{
    public string Encode(M5SaveEnvelopeDto envelope)
    {
        return JsonUtility.ToJson(M5SaveEnvelopeValidator.Canonicalize(envelope), prettyPrint: false);
    }

    public bool TryDecode(
        string payload,
        out M5SaveEnvelopeDto envelope,
        out string error)
    {
        return TryDecode(payload, out envelope, out error, out _);
    }

    public bool TryDecode(
        string payload,
        out M5SaveEnvelopeDto envelope,
        out string error,
        out bool migratedFromV1)
    {
        var decoded = TryDecodeVersioned(payload, out envelope, out error, out var info);
        // False whenever decoding fails, even when the version read was 1.
        migratedFromV1 = decoded && info.MigratedFromV1;
        return decoded;
    }

    public bool TryDecodeVersioned(
        string payload,
        out M5SaveEnvelopeDto envelope,
        out string error,
        out SaveDecodeInfo info)
    {
        envelope = null;
        // Info starts at version 0, so callers always receive an info object, even on early
        // failure.
        info = new SaveDecodeInfo(0);
        if (!IxlaLix.Tactics.Persistence.M5JsonStructureValidator.TryReadSchemaVersion(payload, out var sourceVersion, out error))
            return false;
        info = new SaveDecodeInfo(sourceVersion);
        // Newer saves are rejected before their structure is validated.
        if (info.UnsupportedSaveVersion)
        {
            error = "Unsupported local-save schema version '" + sourceVersion +
                "'. A newer client is required.";
            return false;
        }
        if (!Persistence.M5JsonStructureValidator.TryValidate(payload, out error))
            return false;
        try
        {
            // A deserialization exception becomes the error text instead of propagating, and
            // envelope stays null.
            envelope = M5SaveEnvelopeValidator.Canonicalize(JsonUtility.FromJson<M5SaveEnvelopeDto>(payload));
            return true;
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return false;
        }
    }
}
