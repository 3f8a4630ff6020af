/*
 * Binds the five fixed Crossroads placements to owned unit instances and their kits, and validates
 * the chunked kit snapshot carried in wire state. A CrossroadsD1KitResolution is built in one of
 * two ways. One is the public constructor, which checks captured bindings against a confirmed
 * formation and matches each against a Catalog of validated Kits. The other is ForVerifiedP2,
 * which checks library witnesses against the formation and reads stats and abilities from the
 * opening the library creates. Both fill two slot-indexed arrays that Resolve reads by kernel
 * actor id and instance. CrossroadsD1KitStateWire decodes the kitSnapshot chunks, then validates
 * the remaining state on a copy.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace IxlaLix.Tactics.OnlinePve02.Client
{
    internal sealed class CrossroadsD1KitResolution
    {
        /// <summary>
        /// Slot i always means PlacementIds[i]. Both build paths require the captured entry for
        /// slot i to name exactly this id, and Resolve uses Array.IndexOf to turn an id back into
        /// its slot.
        /// </summary>
        private static readonly string[] PlacementIds = {
            "qa5.crossroads.player.01.knight",
            "qa5.crossroads.player.02.archer",
            "qa5.crossroads.player.03.mage",
            "qa5.crossroads.player.04.priest",
            "qa5.crossroads.player.05.wolf"
        };
        private const int SlotCount = 5;
        /// <summary>
        /// The public Kit constructor rejects any revision other than this value.
        /// </summary>
        private const int SupportedRevision = 1;

        /// <summary>
        /// Identity of a catalogue export; it only counts as supported when all four parts equal
        /// the fixed values in IsSupported.
        /// </summary>
        internal readonly struct CatalogIdentity
        {
            internal CatalogIdentity(string encounterId, string exportSha256, string manifest, int revision)
            {
                EncounterId = encounterId; ExportSha256 = exportSha256; Manifest = manifest; Revision = revision;
            }

            internal string EncounterId { get; }
            internal string ExportSha256 { get; }
            internal string Manifest { get; }
            internal int Revision { get; }
            /// <summary>
            /// String == is ordinal and case-sensitive, so a lowercase hash or any other revision
            /// makes the identity unsupported.
            /// </summary>
            internal bool IsSupported
            {
                get
                {
                    return EncounterId == "encounter.qa.crossroads5v5.v1"
                        && ExportSha256 == "70A5B4249973E709369566408F9E1C0EB1440D30B809D954CF5E00D39BADEE1D"
                        && Manifest == "dalverex.alpha.crossroads.v1"
                        && Revision == 1;
                }
            }
        }

        internal sealed class Kit
        {
            /// <summary>
            /// Rejects unknown definition/kit pairs, revisions other than 1, hashes that are not 64
            /// uppercase hex digits, maxHP below 1, negative maxMP and ability counts outside 1..4;
            /// a null abilityIds counts as 0 and is rejected.
            /// </summary>
            internal Kit(string definitionId, int revision, string sourceSha256, string kitId,
                int maxHP, int maxMP, IReadOnlyList<string> abilityIds)
            {
                int count = abilityIds == null ? 0 : abilityIds.Count;
                if (!IsKnownPair(definitionId, kitId) || revision != SupportedRevision || !IsSha256(sourceSha256)
                    || maxHP < 1 || maxMP < 0 || count < 1 || count > 4)
                    throw new ArgumentException("Invalid Crossroads D1 catalogue entry.");
                // Copying means later edits to the caller's list cannot change the kit, and the
                // set catches repeats: {"BasicAttack","Heal","BasicAttack"} fails on the third
                // item when Add returns false.
                string[] copy = new string[count];
                HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
                for (int i = 0; i < copy.Length; ++i)
                {
                    string ability = abilityIds[i];
                    if ((ability != "BasicAttack" && ability != "AlphaPhysicalShot"
                        && ability != "MagicBolt" && ability != "Heal") || !names.Add(ability))
                        throw new ArgumentException("Unsupported or duplicate Crossroads D1 ability.");
                    copy[i] = ability;
                }
                // Even a list of allowed, distinct abilities is refused unless one of them is
                // BasicAttack.
                if (!names.Contains("BasicAttack")) throw new ArgumentException("BasicAttack is missing.");
                DefinitionId = definitionId; Revision = revision; SourceSha256 = sourceSha256; KitId = kitId;
                MaxHP = maxHP; MaxMP = maxMP; AbilityIds = Array.AsReadOnly(copy);
            }

            /// <summary>
            /// Used only by ResolveVerifiedP2 and skips the public constructor's checks: identity
            /// fields come from the witness, while stats and abilities come from the opening's
            /// unit, with abilities copied into a new array.
            /// </summary>
            private Kit(CrossroadsD1P2Library.Witness witness, Combat.CombatUnit actor)
            {
                DefinitionId = witness.DefinitionId; Revision = witness.Revision;
                SourceSha256 = witness.SourceSha256; KitId = witness.KitId;
                MaxHP = actor.MaxHP; MaxMP = actor.MaxMP;
                AbilityIds = Array.AsReadOnly(new List<string>(actor.AbilityIds).ToArray());
            }

            // Accepts only library-owned witnesses and their immutable kernel
            // opening; callers cannot substitute D1-owned stat or spell values.
            internal static CrossroadsD1KitResolution ResolveVerifiedP2(
                CrossroadsD1P2Library library, IReadOnlyList<ConfirmedUnit> confirmed,
                IReadOnlyList<CrossroadsD1P2Library.Witness> captured, out Combat.CombatState opening)
            {
                // Both lists must hold exactly SlotCount entries before any slot-level checks run.
                if (library == null || confirmed == null || confirmed.Count != SlotCount
                    || captured == null || captured.Count != SlotCount)
                    throw new ArgumentException("P2 requires the verified library and two complete formations.");
                // A default ConfirmedUnit has InstanceId Guid.Empty, which marks a slot as
                // unfilled. A second unit claiming the same slot is therefore rejected, and five
                // accepted entries fill all five slots.
                ConfirmedUnit[] exact = new ConfirmedUnit[SlotCount];
                for (int i = 0; i < confirmed.Count; ++i)
                {
                    ConfirmedUnit u = confirmed[i];
                    if (u.Slot < 0 || u.Slot >= SlotCount || u.InstanceId == Guid.Empty || exact[u.Slot].InstanceId != Guid.Empty)
                        throw new ArgumentException("Invalid confirmed P2 slot.");
                    exact[u.Slot] = u;
                }
                CrossroadsD1P2Library.Witness[] wits = new CrossroadsD1P2Library.Witness[SlotCount];
                // Unlike confirmed, captured must already be in slot order: captured[i].Slot must
                // equal i, and the witness must match that slot's instance, definition and
                // revision.
                for (int i = 0; i < SlotCount; ++i)
                {
                    CrossroadsD1P2Library.Witness w = captured[i]; ConfirmedUnit u = exact[i];
                    if (w.Slot != i || w.ActorId != PlacementIds[i] || w.InstanceId != u.InstanceId
                        || w.DefinitionId != u.DefinitionId || w.Revision != u.Revision)
                        throw new ArgumentException("P2 witness differs from the confirmed formation.");
                    wits[i] = w;
                }
                // The library builds the opening from the checked, ordered witnesses; it is both
                // returned through the out parameter and used below to read each unit by ActorId.
                opening = library.CreateOpening(wits);
                CrossroadsD1KitResolution result = new CrossroadsD1KitResolution();
                for (int i = 0; i < SlotCount; ++i)
                {
                    CrossroadsD1P2Library.Witness w = wits[i];
                    result.instances[i] = w.InstanceId;
                    result.resolved[i] = new Kit(w, opening.GetUnit(w.ActorId));
                }
                return result;
            }

            internal string DefinitionId { get; }
            internal int Revision { get; }
            internal string SourceSha256 { get; }
            internal string KitId { get; }
            internal int MaxHP { get; }
            internal int MaxMP { get; }
            internal IReadOnlyList<string> AbilityIds { get; }
        }

        internal sealed class Catalog
        {
            /// <summary>
            /// Keyed by DefinitionId with ordinal comparison, so lookups in Match are exact.
            /// </summary>
            private readonly Dictionary<string, Kit> byDefinition = new Dictionary<string, Kit>(StringComparer.Ordinal);
            internal Catalog(CatalogIdentity trustedIdentity, IReadOnlyList<Kit> verifiedEntries)
            {
                // Exactly five entries are required. Each must be non-null with a DefinitionId not
                // already seen; a repeat throws before Add would.
                if (!trustedIdentity.IsSupported || verifiedEntries == null || verifiedEntries.Count != 5)
                    throw new ArgumentException("Unsupported Crossroads D1 catalogue.");
                for (int i = 0; i < 5; ++i)
                {
                    Kit kit = verifiedEntries[i];
                    if (kit == null || byDefinition.ContainsKey(kit.DefinitionId))
                        throw new ArgumentException("Incomplete or duplicate Crossroads D1 catalogue entry.");
                    byDefinition.Add(kit.DefinitionId, kit);
                }
            }

            internal Kit Match(Binding binding)
            {
                Kit kit;
                // A null DefinitionId is rejected first because TryGetValue throws on a null key.
                // After that, revision, kit id and source hash must all equal the catalogue entry.
                if (binding.DefinitionId == null || !byDefinition.TryGetValue(binding.DefinitionId, out kit)
                    || kit.Revision != binding.Revision || kit.KitId != binding.KitId || kit.SourceSha256 != binding.SourceSha256)
                    throw new ArgumentException("Captured unit differs from the trusted catalogue.");
                return kit;
            }
        }

        /// <summary>
        /// A formation member as confirmed by the owner; its default value, with Guid.Empty, serves
        /// as the empty-slot marker in the constructors.
        /// </summary>
        internal readonly struct ConfirmedUnit
        {
            internal ConfirmedUnit(int slot, Guid instanceId, string definitionId, int revision)
            { Slot = slot; InstanceId = instanceId; DefinitionId = definitionId; Revision = revision; }
            internal int Slot { get; }
            internal Guid InstanceId { get; }
            internal string DefinitionId { get; }
            internal int Revision { get; }
        }

        /// <summary>
        /// One captured placement, tying a kernel actor id to an owned instance and the catalogue
        /// fields that Catalog.Match compares.
        /// </summary>
        internal readonly struct Binding
        {
            internal Binding(int slot, string kernelActorId, Guid instanceId, string definitionId,
                int revision, string sourceSha256, string kitId)
            { Slot = slot; KernelActorId = kernelActorId; InstanceId = instanceId; DefinitionId = definitionId;
                Revision = revision; SourceSha256 = sourceSha256; KitId = kitId; }
            internal int Slot { get; }
            internal string KernelActorId { get; }
            internal Guid InstanceId { get; }
            internal string DefinitionId { get; }
            internal int Revision { get; }
            internal string SourceSha256 { get; }
            internal string KitId { get; }
        }

        /// <summary>
        /// Parallel arrays indexed by slot, written only while an instance is being built and read
        /// by Resolve.
        /// </summary>
        private readonly Guid[] instances = new Guid[SlotCount];
        private readonly Kit[] resolved = new Kit[SlotCount];

        /// <summary>
        /// Private so that both fill paths are the only way to get an instance; ResolveVerifiedP2
        /// fills the arrays through it.
        /// </summary>
        private CrossroadsD1KitResolution() { }

        internal static CrossroadsD1KitResolution ForVerifiedP2(CrossroadsD1P2Library library,
            IReadOnlyList<ConfirmedUnit> confirmed, IReadOnlyList<CrossroadsD1P2Library.Witness> captured, out Combat.CombatState opening)
        { return Kit.ResolveVerifiedP2(library, confirmed, captured, out opening); }

        internal CrossroadsD1KitResolution(Catalog trustedCatalog, CatalogIdentity capturedIdentity,
            long confirmedFormationVersion, IReadOnlyList<ConfirmedUnit> confirmedUnits,
            long capturedFormationVersion, IReadOnlyList<Binding> capturedBindings)
        {
            // Formation versions must be positive and equal: 7 and 7 passes, 7 and 8 fails, and 0
            // fails even when both match.
            if (trustedCatalog == null || !capturedIdentity.IsSupported || confirmedFormationVersion <= 0
                || capturedFormationVersion != confirmedFormationVersion || confirmedUnits == null || confirmedUnits.Count != SlotCount
                || capturedBindings == null || capturedBindings.Count != SlotCount)
                throw new ArgumentException("Catalogue or confirmed formation differs from the captured opening.");
            ConfirmedUnit[] exact = new ConfirmedUnit[SlotCount];
            // Besides one unit per slot, instance ids must be distinct across slots, so one owned
            // unit cannot fill two placements.
            HashSet<Guid> ids = new HashSet<Guid>();
            for (int i = 0; i < SlotCount; ++i)
            {
                ConfirmedUnit u = confirmedUnits[i];
                if (u.Slot < 0 || u.Slot >= SlotCount || exact[u.Slot].InstanceId != Guid.Empty
                    || u.InstanceId == Guid.Empty || !ids.Add(u.InstanceId))
                    throw new ArgumentException("Confirmed formation must contain five distinct owned units.");
                exact[u.Slot] = u;
            }
            // Bindings may arrive in any order. A non-null resolved[slot] means the slot was
            // already bound, and any throw from Match aborts construction, so a partly filled
            // instance is never returned.
            for (int i = 0; i < SlotCount; ++i)
            {
                Binding b = capturedBindings[i]; int slot = b.Slot;
                if (slot < 0 || slot >= SlotCount || resolved[slot] != null || b.KernelActorId != PlacementIds[slot]
                    || b.InstanceId != exact[slot].InstanceId || b.DefinitionId != exact[slot].DefinitionId
                    || b.Revision != exact[slot].Revision)
                    throw new ArgumentException("Invalid captured placement or owned instance.");
                resolved[slot] = trustedCatalog.Match(b); instances[slot] = b.InstanceId;
            }
        }

        /// <summary>
        /// For "qa5.crossroads.player.03.mage" IndexOf gives slot 2, and the call succeeds only if
        /// instances[2] equals instanceId. Unknown ids give -1 and throw.
        /// </summary>
        internal Kit Resolve(string kernelActorId, Guid instanceId)
        {
            int slot = Array.IndexOf(PlacementIds, kernelActorId);
            if (slot < 0 || instances[slot] != instanceId) throw new ArgumentException("Unknown captured placement and instance.");
            return resolved[slot];
        }

        /// <summary>
        /// Lowercase hex digits are rejected, matching the uppercase form the identity check
        /// expects.
        /// </summary>
        private static bool IsSha256(string value)
        {
            if (value == null || value.Length != 64) return false;
            foreach (char ch in value)
                if (!((ch >= '0' && ch <= '9') || (ch >= 'A' && ch <= 'F'))) return false;
            return true;
        }
        /// <summary>
        /// Each definition is allowed exactly one kit id; any other definition yields false.
        /// </summary>
        private static bool IsKnownPair(string definitionId, string kitId)
        {
            if (definitionId == "character.alpha.knight.fire") return kitId == "unit.alpha.knight";
            if (definitionId == "character.alpha.archer.fire") return kitId == "unit.alpha.archer";
            if (definitionId == "character.alpha.mage.fire") return kitId == "unit.alpha.mage";
            if (definitionId == "character.alpha.priest.fire") return kitId == "unit.alpha.priest";
            return definitionId == "character.alpha.wolf.fire" && kitId == "unit.alpha.wolf";
        }
    }

    internal static class CrossroadsD1KitStateWire
    {
        /// <summary>
        /// Each chunk must be a non-empty string whose length is a multiple of 4 and at most 3072.
        /// Every chunk except the last must be exactly 3072 long, and there can be at most 128
        /// chunks.
        /// </summary>
        internal static byte[] Decode(F02JsonValue state)
        {
            F02ClientJson.Need(state.Kind == F02JsonKind.Object && state.Fields.ContainsKey("kitSnapshot"));
            F02JsonValue chunks = state["kitSnapshot"];
            F02ClientJson.Need(chunks.Kind == F02JsonKind.Array && chunks.Items.Count > 0 && chunks.Items.Count <= 128);
            for (int i = 0; i < chunks.Items.Count; ++i)
            {
                F02JsonValue item = chunks.Items[i];
                F02ClientJson.Need(item.Kind == F02JsonKind.String && item.Lexical.Length > 0
                    && item.Lexical.Length <= 3072 && item.Lexical.Length % 4 == 0
                    && (i == chunks.Items.Count - 1 || item.Lexical.Length == 3072));
            }
            // Chunks are joined in array order, so the encoded text is only valid if they appear
            // in sequence.
            string text = string.Concat(System.Linq.Enumerable.Select(chunks.Items, c => c.Lexical));
            // 349528 is the base64 length of 262144 bytes (87382 groups of 4), the same byte cap
            // checked after decoding.
            F02ClientJson.Need(text.Length <= 349528);
            byte[] bytes;
            // A malformed base64 string surfaces as InvalidDataException rather than
            // FormatException.
            try { bytes = Convert.FromBase64String(text); }
            catch (FormatException) { throw new InvalidDataException("Invalid kit state."); }
            // Re-encoding must give back the exact text, so only the canonical encoding of the
            // bytes is accepted.
            F02ClientJson.Need(bytes.Length > 0 && bytes.Length <= 262144
                && Convert.ToBase64String(bytes) == text);
            return bytes;
        }

        internal static void Check(F02JsonValue state)
        {
            // Decoding is run only for its checks here; the bytes are discarded.
            Decode(state);
            F02ClientJson.Need(state["usesPeriodicStatuses"].Kind == F02JsonKind.Boolean
                && state["usesPeriodicStatuses"].Lexical == "true");
            // Overlay only on the copied JSON tree; never publish this replacement.
            F02JsonValue sandbox = new F02JsonValue { Kind = F02JsonKind.Object };
            // The copy keeps every field except kitSnapshot; field values are added as they are,
            // and state itself is not changed.
            foreach (KeyValuePair<string, F02JsonValue> field in state.Fields)
                if (field.Key != "kitSnapshot") sandbox.Fields.Add(field.Key, field.Value);
            // Only the copy's entry is replaced, so the original state still reports
            // usesPeriodicStatuses as true.
            sandbox.Fields["usesPeriodicStatuses"] = new F02JsonValue
            { Kind = F02JsonKind.Boolean, Lexical = "false", Scalar = false };
            // The remaining state must pass the general State wire validation with the flag set to
            // false.
            F02ClientWire.Validate(sandbox, F02WireKind.State);
        }
    }
}
