/*
 * Defines the caller-chosen limits that F02ClientJson enforces and the one client profile this
 * code accepts. F02ParseBudget requires six positive bounds, and Require turns a missing budget
 * into ArgumentNullException before any parse or write starts. F02ClientProfile.Create
 * fingerprints a definition and keeps it only when the SHA-256 digest equals ExpectedDefinition,
 * so every profile wraps a definition with exactly that digest. Its public properties forward to
 * that definition.
 */
using System;
using System.IO;
using System.Linq;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.OnlinePve02;

namespace IxlaLix.Tactics.OnlinePve02.Client
{
    /// <summary>Caller-supplied consistency bounds for defensive JSON parsing.</summary>
    public sealed class F02ParseBudget
    {
        public int MaximumInputBytes { get; }
        public int MaximumDepth { get; }
        public int MaximumTotalValues { get; }
        public int MaximumArrayItems { get; }
        public int MaximumStringUtf8Bytes { get; }
        public int MaximumOutputBytes { get; }

        public F02ParseBudget(
            int maximumInputBytes,
            int maximumDepth,
            int maximumTotalValues,
            int maximumArrayItems,
            int maximumStringUtf8Bytes,
            int maximumOutputBytes)
        {
            // All six bounds are checked together, and the exception names the first parameter
            // whichever bound failed.
            if (maximumInputBytes <= 0 || maximumDepth <= 0 ||
                maximumTotalValues <= 0 || maximumArrayItems <= 0 ||
                maximumStringUtf8Bytes <= 0 || maximumOutputBytes <= 0)
            {
                throw new ArgumentOutOfRangeException(
                    "maximumInputBytes",
                    "All six bounds must be positive.");
            }
            MaximumInputBytes = maximumInputBytes;
            MaximumDepth = maximumDepth;
            MaximumTotalValues = maximumTotalValues;
            MaximumArrayItems = maximumArrayItems;
            MaximumStringUtf8Bytes = maximumStringUtf8Bytes;
            MaximumOutputBytes = maximumOutputBytes;
        }

        /// <summary>
        /// Returns its argument, so callers can check and use the budget in one expression.
        /// </summary>
        internal static F02ParseBudget Require(F02ParseBudget value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            return value;
        }
    }

    /// <summary>One fully validated, caller-owned F02 profile. This is never trusted from the wire.</summary>
    public sealed class F02ClientProfile
    {
        internal const string ExpectedDefinition =
            "45BF81FEACB6747A822A760AF7F2D8A84D343B430C36393BDC219BFA89B8DD52";

        /// <summary>
        /// Every public stage property reads from this definition, so a profile reports only values
        /// of the digest-checked definition.
        /// </summary>
        internal F02Definition Trusted { get; }

        public string StageId { get { return Trusted.StageId; } }
        public int StageRevision { get { return Trusted.StageRevision; } }
        public int DefinitionVersion { get { return Trusted.DefinitionVersion; } }
        public string RulesetVersion { get { return Trusted.RulesetVersion; } }
        public string DefinitionSha256 { get; }

        private F02ClientProfile(F02Definition definition, string digest) { Trusted = definition; DefinitionSha256 = digest; }

        public static F02ClientProfile Create(F02Definition trustedDefinition)
        {
            if (trustedDefinition == null)
            {
                throw new ArgumentNullException("trustedDefinition");
            }
            // Create computes the fingerprint itself; DefinitionSha256 holds that value, never one
            // taken from input.
            string digest = F02DefinitionFingerprint.ComputeSha256(trustedDefinition);
            // Any other digest is refused, so no profile can be created for a different
            // definition.
            if (!StringComparer.Ordinal.Equals(digest, ExpectedDefinition))
            {
                throw new ArgumentException("Unsupported client profile.", "trustedDefinition");
            }
            return new F02ClientProfile(trustedDefinition, digest);
        }

        /// <summary>
        /// Linear ordinal search over the definition's snapshot units, returning the first unit
        /// whose Id matches. An unknown id raises InvalidDataException, like other F02 data errors,
        /// instead of an argument error.
        /// </summary>
        internal EncounterUnitSnapshot Unit(string id)
        {
            foreach (EncounterUnitSnapshot unit in Trusted.Snapshot.Units)
            {
                if (StringComparer.Ordinal.Equals(unit.Id, id))
                {
                    return unit;
                }
            }
            throw new InvalidDataException("Unknown profile reference.");
        }
    }
}
