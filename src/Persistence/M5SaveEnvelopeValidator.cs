/*
 * Validates a stored local-save envelope and rebuilds it in the current schema. Canonicalize
 * accepts four known schema versions and checks each section in turn: currencies and meta flags,
 * owned units and equipment, loadouts, the team selection, activity progress, the run sequence,
 * the pending battle run and settlement receipt, the summon state and the stage-team presets. Each
 * section is rebuilt as fresh DTOs, and most are sorted by ordinal ID, so two saves with the same
 * content but different order canonicalize alike. Sections a given schema lacks get empty or
 * default values. Invalid input throws and no partial envelope is returned. ReadM6State runs the
 * whole canonicalization before reading progress state.
 */
using System;
using System.Collections.Generic;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.Session;

namespace IxlaLix.Tactics.Persistence
{
    /// <summary>
    /// Stateless validator: every member is static and works only on its arguments and the domain
    /// types it constructs, many of which are built only so that their constructors can reject bad
    /// values.
    /// </summary>
    public static class M5SaveEnvelopeValidator
    {
        /// <summary>
        /// Runs every section validator, then assembles a new envelope stamped with the current
        /// SchemaVersion. Activity progress, the run sequence, the pending run and the receipt go
        /// through CreateM6State and are read back from the resulting M6PersistentState rather than
        /// from the locals, so the saved values are exactly what that state object holds. The
        /// summon state and stage presets use the stored section only when the source schema has
        /// it. The input object is not modified.
        /// </summary>
        public static M5SaveEnvelopeDto Canonicalize(M5SaveEnvelopeDto source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            // Only the legacy, previous, summon and stage-team versions are accepted. Any other
            // value, including one newer than the current schema, throws NotSupportedException
            // before any section is read.
            if (source.schemaVersion != M5SaveContract.LegacySchemaVersion && source.schemaVersion != M5SaveContract.PreviousSchemaVersion && source.schemaVersion != M5SaveContract.SummonSchemaVersion &&
                source.schemaVersion != M5SaveContract.StageTeamSchemaVersion)
                throw new NotSupportedException($"Unsupported local-save schema version '{source.schemaVersion}'.");
            bool legacy = source.schemaVersion == M5SaveContract.LegacySchemaVersion;
            // ReadMeta runs first, so a malformed currency or a null meta-flags array is reported
            // before any other section's error. It also guarantees that metaFlags is non-null
            // before the Length check below.
            M5MetaState meta = ReadMeta(source);
            M5OwnedUnitDto[] units = CanonicalUnits(source.ownedUnits);
            M5OwnedEquipmentDto[] equipment = CanonicalEquipment(source.ownedEquipment);
            M5LoadoutDto[] loadouts = CanonicalLoadouts(source.loadouts);
            string[] selection = CopySelection(source.selectedOwnedUnitIds);
            // The legacy schema may carry an empty meta-flags array but never a populated one; any
            // entry throws here.
            if (legacy && source.metaFlags.Length != 0)
                throw new ArgumentException("Schema v1 has no approved persistent meta flags.", nameof(source));
            M5MetaFlagDto[] flags = CanonicalMetaFlags(source.metaFlags);
            // Legacy saves have no progress sections, so whatever those fields hold is ignored and
            // replaced with empty values rather than validated.
            string[] completedActivityIds = legacy
                ? Array.Empty<string>()
                : CanonicalActivityIds(source.completedActivityIds);
            // The sequence is forced to 0 for legacy saves before the sign check, so a negative
            // value in a legacy file is ignored rather than rejected.
            long lastIssuedRunSequence = legacy ? 0 : source.lastIssuedRunSequence;
            if (lastIssuedRunSequence < 0)
                throw new ArgumentOutOfRangeException(nameof(source), "Run sequence cannot be negative.");
            M6PendingBattleRunDto[] pendingRuns = legacy
                ? Array.Empty<M6PendingBattleRunDto>()
                : CanonicalPendingRuns(source.pendingBattleRuns, source.schemaVersion >= M5SaveContract.StageTeamSchemaVersion);
            M6TerminalSettlementReceiptDto[] receipts = legacy
                ? Array.Empty<M6TerminalSettlementReceiptDto>()
                : CanonicalReceipts(source.terminalSettlementReceipts);
            M6PersistentState m6 = CreateM6State(completedActivityIds, lastIssuedRunSequence, pendingRuns, receipts);
            // Currencies are always written as gold then crystals, whatever their order in the
            // source.
            return new M5SaveEnvelopeDto
            {
                schemaVersion = M5SaveContract.SchemaVersion,
                profileId = meta.ProfileId,
                currencies = new[]
                {
                    new M5CurrencyDto { id = "currency.gold", value = meta.Gold },
                    new M5CurrencyDto { id = "currency.crystals", value = meta.Crystals }
                },
                ownedUnits = units,
                ownedEquipment = equipment,
                loadouts = loadouts,
                selectedOwnedUnitIds = selection,
                metaFlags = flags,
                completedActivityIds = CopyActivityIds(m6.ActivityProgress.CompletedActivityIds),
                lastIssuedRunSequence = m6.LastIssuedRunSequence,
                pendingBattleRuns = CopyPending(m6.PendingRun),
                terminalSettlementReceipts = CopyReceipt(m6.TerminalReceipt),
                m7 = CanonicalM7(source.schemaVersion < M5SaveContract.SummonSchemaVersion ? EmptyM7() : source.m7),
                stageTeamPresets = CanonicalStageTeams(source.schemaVersion >= M5SaveContract.StageTeamSchemaVersion
                    ? source.stageTeamPresets
                    : null)
            };
        }

        /// <summary>
        /// Reads profile ID, currencies and meta flags into an M5MetaState. Canonicalize calls it,
        /// and it can also be called on its own. The currency array must hold exactly two entries,
        /// one with each of the two ordinal IDs, and neither may be negative. For example, [gold 5,
        /// gold 7] fails on the second entry, because gold is already set and the entry falls
        /// through to the duplicate branch.
        /// </summary>
        public static M5MetaState ReadMeta(M5SaveEnvelopeDto source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (source.currencies == null || source.currencies.Length != 2)
                throw new ArgumentException("Schema v1 requires exactly Gold and Crystals.", nameof(source));
            long? gold = null;
            long? crystals = null;
            foreach (M5CurrencyDto currency in source.currencies)
            {
                if (currency == null || currency.value < 0)
                    throw new ArgumentException("Currency entries must be non-null and nonnegative.", nameof(source));
                // The null checks on the accumulators make a repeated ID fall through to the
                // throwing else branch.
                if (StringComparer.Ordinal.Equals(currency.id, "currency.gold") && gold == null) gold = currency.value;
                else if (StringComparer.Ordinal.Equals(currency.id, "currency.crystals") && crystals == null)
                    crystals = currency.value;
                else throw new ArgumentException("Schema v1 contains an unknown or duplicate currency ID.", nameof(source));
            }
            if (!gold.HasValue || !crystals.HasValue)
                throw new ArgumentException("Schema v1 requires exactly Gold and Crystals.", nameof(source));
            // Gives this method its own error message for a null array, since CanonicalMetaFlags
            // throws without a parameter name.
            if (source.metaFlags == null)
                throw new ArgumentException("Meta flags collection cannot be null.", nameof(source));
            M5MetaFlagDto[] canonicalFlags = CanonicalMetaFlags(source.metaFlags);
            var flags = new M5MetaFlag[canonicalFlags.Length];
            for (int i = 0; i < flags.Length; i++) flags[i] = new M5MetaFlag(canonicalFlags[i].id, canonicalFlags[i].value);
            // The profile ID is passed through as stored; this method does not check it itself.
            return new M5MetaState(source.profileId, gold.Value, crystals.Value, flags);
        }

        /// <summary>
        /// Because the whole envelope is canonicalized first, an error in any section, such as a
        /// bad currency or unit, makes this call throw too. The progress state is then built a
        /// second time from the canonical DTOs.
        /// </summary>
        public static M6PersistentState ReadM6State(M5SaveEnvelopeDto source)
        {
            M5SaveEnvelopeDto canonical = Canonicalize(source);
            return CreateM6State(canonical.completedActivityIds, canonical.lastIssuedRunSequence,
                canonical.pendingBattleRuns, canonical.terminalSettlementReceipts);
        }

        /// <summary>
        /// The literals here must equal M7SummonPolicy.AlgorithmId, BannerId and
        /// BannerRevision, because Canonicalize passes this default through CanonicalM7 for schemas
        /// below 3 and any mismatch would make every such save throw. The pity count stays 0, which
        /// a zero sequence requires.
        /// </summary>
        public static M7SummonStateDto EmptyM7()
        {
            // The empty seed with seedInitialized false, the zero sequence and the empty receipt
            // array satisfy CanonicalM7's rules for a save that has never summoned.
            return new M7SummonStateDto
            {
                testGrantConsumed = false,
                seedInitialized = false,
                seedHex = string.Empty,
                algorithmId = "summon-rng.m7.v1",
                lastSummonSequence = 0,
                bannerPity = new[]
                {
                    new M7BannerPityDto
                    {
                        bannerId = "banner.m7.prototype",
                        revision = 1
                    }
                },
                resonance = Array.Empty<M7ResonanceDto>(),
                lastSummonReceipts = Array.Empty<M7SummonReceiptDto>()
            };
        }

        /// <summary>
        /// Checks the summon section against M7SummonPolicy and returns a rebuilt copy. These
        /// exceptions carry no parameter name, unlike several in the other section validators.
        /// </summary>
        private static M7SummonStateDto CanonicalM7(M7SummonStateDto source)
        {
            if (source == null) throw new ArgumentException("Required m7 state is absent.");
            if (source.algorithmId != IxlaLix.Tactics.Summon.M7SummonPolicy.AlgorithmId ||
                source.lastSummonSequence < 0)
                throw new ArgumentException("M7 algorithm or sequence is invalid.");
            // A seed that is not initialized must be exactly empty. An initialized seed must be 16
            // characters from 0-9 and a-f, so an uppercase digit is rejected even when the length
            // is right.
            if (source.seedHex == null ||
                (source.seedInitialized
                    ? !IsLowerHex(source.seedHex, 16)
                    : source.seedHex.Length != 0))
                throw new ArgumentException(
                    "M7 seedHex must be empty before initialization or exactly 16 lowercase hexadecimal characters.");
            // A completed summon needs an initialized seed, so an uninitialized seed with a
            // sequence of 3 throws.
            if (!source.seedInitialized && source.lastSummonSequence != 0)
                throw new ArgumentException("Uninitialized M7 seed cannot have a completed Summon sequence.");
            if (source.bannerPity == null || source.bannerPity.Length != 1 || source.bannerPity[0] == null)
                throw new ArgumentException("M7 bannerPity requires exactly one approved banner.");
            M7BannerPityDto pity = source.bannerPity[0];
            // The pity count must fall from 0 to 9 inclusive, and it must be 0 while no summon has
            // completed. For example, sequence 0 with pity 2 throws.
            if (pity.bannerId != IxlaLix.Tactics.Summon.M7SummonPolicy.BannerId ||
                pity.revision != IxlaLix.Tactics.Summon.M7SummonPolicy.BannerRevision ||
                pity.consecutiveWithoutFourStar < 0 || pity.consecutiveWithoutFourStar > 9 ||
                (source.lastSummonSequence == 0 && pity.consecutiveWithoutFourStar != 0))
                throw new ArgumentException("M7 bannerPity identity, revision or count is invalid.");
            if (source.resonance == null)
                throw new ArgumentException("M7 resonance cannot be null.");
            var converted = new M7ResonanceDto[source.resonance.Length];
            var ids = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < converted.Length; i++)
            {
                // Each CharacterDefinitionId is built only so that its constructor can reject the
                // ID; the instance is discarded.
                M7ResonanceDto record = source.resonance[i];
                if (record == null) throw new ArgumentException("M7 resonance entry cannot be null.");
                new CharacterDefinitionId(record.characterDefinitionId);
                // Resonance IDs must be unique, with balances from 0 to M7SummonPolicy.ResonanceCap.
                if (!ids.Add(record.characterDefinitionId) || record.balance < 0 ||
                    record.balance > IxlaLix.Tactics.Summon.M7SummonPolicy
                        .ResonanceCap)
                    throw new ArgumentException("M7 resonance ID is duplicated or balance exceeds its approved capacity.");
                converted[i] = new M7ResonanceDto
                {
                    characterDefinitionId = record.characterDefinitionId,
                    balance = record.balance
                };
            }
            // Sorting by ordinal ID makes the output order independent of the order in which the
            // file stored the entries.
            Array.Sort(converted,
                (left, right) => StringComparer.Ordinal.Compare(left.characterDefinitionId, right.characterDefinitionId));
            // == and != share one precedence level and evaluate left to right, so this compares
            // (sequence == 0) with (no receipts). Sequence 0 with no receipt passes, sequence 4
            // with one receipt passes, and sequence 4 with none gives false != true and throws.
            if (source.lastSummonReceipts == null || source.lastSummonReceipts.Length > 1 ||
                source.lastSummonSequence == 0 != (source.lastSummonReceipts.Length == 0))
                throw new ArgumentException(
                    "M7 last receipt must match the latest positive sequence.");
            var receipts = new M7SummonReceiptDto[source.lastSummonReceipts.Length];
            if (receipts.Length != 0)
            {
                M7SummonReceiptDto receipt = source.lastSummonReceipts[0];
                // The single receipt must describe the latest summon. Its sequence equals
                // lastSummonSequence, its operation ID is the one OperationId derives from that
                // sequence, and its banner, revision and algorithm match the state. Its cost
                // equals the policy SummonCost, its pityAfter equals the current pity count, and
                // both fingerprints are 64 lowercase hex characters.
                if (receipt == null ||
                    receipt.sequence != source.lastSummonSequence || receipt.operationId !=
                    IxlaLix.Tactics.Summon.SummonDeterministicRng.OperationId(receipt.sequence) ||
                    receipt.bannerId != pity.bannerId || receipt.bannerRevision != pity.revision ||
                    receipt.algorithmId != source.algorithmId || receipt.cost !=
                    IxlaLix.Tactics.Summon.M7SummonPolicy.SummonCost ||
                    receipt.pityBefore < 0 || receipt.pityBefore > 9 ||
                    receipt.pityAfter != pity.consecutiveWithoutFourStar ||
                    !IsLowerHex(receipt.baseFingerprint, 64) || !IsLowerHex(receipt.afterFingerprint, 64))
                    throw new ArgumentException(
                        "M7 receipt identity, cost, pity or fingerprint is invalid.");
                new CharacterDefinitionId(receipt.outcomeDefinitionId);
                // A new-unit receipt needs a parseable owned-unit ID and zero resonance fields. A
                // conversion receipt needs newOwnedUnitId to be exactly empty (null fails),
                // resonanceAdded equal to the three-star or four-star duplicate amount, and
                // resonanceAfter from that amount up to ResonanceCap. For example, if the
                // three-star amount is added, resonanceAfter must be at least that amount.
                if (receipt.outcomeKind == (int)IxlaLix.Tactics.Summon.SummonOutcomeKind.NewOwnedUnit)
                {
                    new OwnedUnitId(receipt.newOwnedUnitId);
                    if (receipt.resonanceAdded != 0 || receipt.resonanceAfter != 0)
                        throw new ArgumentException("M7 acquisition receipt cannot also convert Resonance.");
                }
                else if (receipt.outcomeKind == (int)IxlaLix.Tactics.Summon.SummonOutcomeKind.ResonanceConversion)
                {
                    if (receipt.newOwnedUnitId != string.Empty ||
                        (receipt.resonanceAdded != IxlaLix.Tactics.Summon.M7SummonPolicy.DuplicateResonance(NativeRarity.ThreeStar) &&
                         receipt.resonanceAdded != IxlaLix.Tactics.Summon.M7SummonPolicy.DuplicateResonance(NativeRarity.FourStar)) ||
                        receipt.resonanceAfter < receipt.resonanceAdded ||
                        receipt.resonanceAfter >
                        IxlaLix.Tactics.Summon.M7SummonPolicy.ResonanceCap)
                        throw new ArgumentException("M7 conversion receipt has an invalid shape.");
                }
                else throw new ArgumentException("M7 receipt outcome kind is unsupported.");
                // The domain SummonReceipt is built from the checked fields, and the stored DTO is
                // copied from its properties, so whatever that constructor holds is what gets
                // saved. Conversion receipts receive default(OwnedUnitId).
                var approved = new IxlaLix.Tactics.Summon.SummonReceipt(receipt.operationId, receipt.sequence,
                    receipt.bannerId, receipt.bannerRevision, receipt.algorithmId, new CharacterDefinitionId(receipt.outcomeDefinitionId),
                    receipt.cost, receipt.pityBefore, receipt.pityAfter,
                    (IxlaLix.Tactics.Summon.SummonOutcomeKind)receipt.outcomeKind,
                    receipt.outcomeKind == (int)IxlaLix.Tactics.Summon.SummonOutcomeKind.NewOwnedUnit
                        ? new OwnedUnitId(receipt.newOwnedUnitId) : default(OwnedUnitId),
                    receipt.resonanceAdded, receipt.resonanceAfter, receipt.baseFingerprint, receipt.afterFingerprint);
                // For a conversion the default OwnedUnitId's Value is mapped through ??
                // string.Empty, so a null becomes the empty string that the shape check above
                // requires on the next load.
                receipts[0] = new M7SummonReceiptDto
                {
                    operationId = approved.OperationId,
                    sequence = approved.Sequence,
                    bannerId = approved.BannerId,
                    bannerRevision = approved.BannerRevision,
                    algorithmId = approved.AlgorithmId,
                    outcomeDefinitionId = approved.OutcomeDefinitionId.Value,
                    cost = approved.Cost,
                    pityBefore = approved.PityBefore,
                    pityAfter = approved.PityAfter,
                    outcomeKind = (int)approved.OutcomeKind,
                    newOwnedUnitId = approved.NewOwnedUnitId.Value ?? string.Empty,
                    resonanceAdded = approved.ResonanceAdded,
                    resonanceAfter = approved.ResonanceAfter,
                    baseFingerprint = approved.BaseFingerprint,
                    afterFingerprint = approved.AfterFingerprint
                };
            }
            // The seed and flags are copied as they stand. The banner and both arrays are new
            // instances, so the result shares no arrays with the source.
            return new M7SummonStateDto
            {
                testGrantConsumed = source.testGrantConsumed,
                seedInitialized = source.seedInitialized,
                seedHex = source.seedHex,
                algorithmId = source.algorithmId,
                lastSummonSequence = source.lastSummonSequence,
                bannerPity = new[]
                {
                    new M7BannerPityDto
                    {
                        bannerId = pity.bannerId,
                        revision = pity.revision,
                        consecutiveWithoutFourStar = pity.consecutiveWithoutFourStar
                    }
                },
                resonance = converted,
                lastSummonReceipts = receipts
            };
        }

        /// <summary>
        /// Returns true only for a non-null string of exactly the given length made of 0-9 and a-f.
        /// A null or empty value fails whenever the length is positive.
        /// </summary>
        private static bool IsLowerHex(string value, int length)
        {
            if (value == null || value.Length != length) return false;
            foreach (char next in value)
                if (!((next >= '0' && next <= '9') || (next >= 'a' && next <= 'f'))) return false;
            return true;
        }
        /// <summary>
        /// Validates each owned unit and returns copies sorted by ownedUnitId. The experience
        /// ceiling comes from a progression table created on each call.
        /// </summary>
        private static M5OwnedUnitDto[] CanonicalUnits(M5OwnedUnitDto[] source)
        {
            if (source == null) throw new ArgumentException("Owned units collection cannot be null.");
            LevelProgressionTable table = M3InitialLevelProgression.Create();
            var ids = new HashSet<string>(StringComparer.Ordinal);
            var converted = new M5OwnedUnitDto[source.Length];
            for (int i = 0; i < source.Length; i++)
            {
                // The ID constructors only validate; the stored strings are what get copied.
                M5OwnedUnitDto record = source[i] ?? throw new ArgumentException("Owned units cannot contain null.");
                new OwnedUnitId(record.ownedUnitId);
                new CharacterDefinitionId(record.characterDefinitionId);
                if (!ids.Add(record.ownedUnitId)) throw new ArgumentException($"Duplicate owned-unit ID '{record.ownedUnitId}'.");
                // XP from 0 up to and including MaximumTotalExperience is allowed, so if the
                // maximum were 1000, then 1000 passes and 1001 throws.
                if (record.totalExperience < 0 || record.totalExperience > table.MaximumTotalExperience)
                    throw new ArgumentOutOfRangeException(nameof(source), "Owned-unit XP is outside schema v1 bounds.");
                // The stored integer must name a defined AscensionRank member, so an undeclared
                // number is rejected even though the cast would succeed.
                if (!Enum.IsDefined(typeof(AscensionRank), record.ascensionRank))
                    throw new ArgumentOutOfRangeException(nameof(source), "Owned-unit Ascension is invalid.");
                converted[i] = new M5OwnedUnitDto
                {
                    ownedUnitId = record.ownedUnitId,
                    characterDefinitionId = record.characterDefinitionId,
                    totalExperience = record.totalExperience,
                    ascensionRank = record.ascensionRank
                };
            }
            Array.Sort(converted, (left, right) => StringComparer.Ordinal.Compare(left.ownedUnitId, right.ownedUnitId));
            return converted;
        }

        /// <summary>
        /// Validates owned equipment and returns copies sorted by ownedEquipmentId. Affixes are
        /// rebuilt from an OwnedEquipment instance rather than copied straight from the input.
        /// </summary>
        private static M5OwnedEquipmentDto[] CanonicalEquipment(M5OwnedEquipmentDto[] source)
        {
            if (source == null) throw new ArgumentException("Owned equipment collection cannot be null.");
            var ids = new HashSet<string>(StringComparer.Ordinal);
            var converted = new M5OwnedEquipmentDto[source.Length];
            for (int i = 0; i < source.Length; i++)
            {
                M5OwnedEquipmentDto record = source[i] ?? throw new ArgumentException("Owned equipment cannot contain null.");
                var id = new OwnedEquipmentId(record.ownedEquipmentId);
                var definition = new EquipmentDefinitionId(record.equipmentDefinitionId);
                if (!ids.Add(record.ownedEquipmentId))
                    throw new ArgumentException($"Duplicate owned-equipment ID '{record.ownedEquipmentId}'.");
                if (record.generatedAffixes == null) throw new ArgumentException("Generated affixes cannot be null.");
                var modifiers = new EquipmentStatModifier[record.generatedAffixes.Length];
                for (int itemIndex = 0; itemIndex < modifiers.Length; itemIndex++)
                {
                    M5AffixDto affix = record.generatedAffixes[itemIndex] ?? throw new ArgumentException("Generated affixes cannot contain null.");
                    // The stat integer is cast without a defined-value check here; any rejection
                    // is left to EquipmentStatModifier or OwnedEquipment.
                    modifiers[itemIndex] = new EquipmentStatModifier((EquipmentStat)affix.stat, affix.value);
                }
                var normalized = new OwnedEquipment(id, definition, modifiers);
                // Affixes are written in the order and form that OwnedEquipment.GeneratedAffixes
                // exposes, which need not match the input order.
                var affixes = new M5AffixDto[normalized.GeneratedAffixes.Count];
                for (int j = 0; j < affixes.Length; j++)
                    affixes[j] = new M5AffixDto { stat = (int)normalized.GeneratedAffixes[j].Stat, value = normalized.GeneratedAffixes[j].Value };
                converted[i] = new M5OwnedEquipmentDto
                {
                    ownedEquipmentId = record.ownedEquipmentId,
                    equipmentDefinitionId = record.equipmentDefinitionId,
                    generatedAffixes = affixes
                };
            }
            Array.Sort(converted, (left, right) => StringComparer.Ordinal.Compare(left.ownedEquipmentId, right.ownedEquipmentId));
            return converted;
        }

        /// <summary>
        /// Validates loadouts and returns them sorted by ownedUnitId. Each unit may have at most
        /// one loadout. The equipment set is shared across all loadouts, so one item cannot sit in
        /// two slots or on two units; for example, item E on unit A and on unit B throws at B.
        /// </summary>
        private static M5LoadoutDto[] CanonicalLoadouts(M5LoadoutDto[] source)
        {
            if (source == null) throw new ArgumentException("Loadouts collection cannot be null.");
            var unitsSeen = new HashSet<string>(StringComparer.Ordinal);
            var equipmentSeen = new HashSet<string>(StringComparer.Ordinal);
            var converted = new M5LoadoutDto[source.Length];
            for (int i = 0; i < source.Length; i++)
            {
                M5LoadoutDto record = source[i] ?? throw new ArgumentException("Loadouts cannot contain null.");
                new OwnedUnitId(record.ownedUnitId);
                if (!unitsSeen.Add(record.ownedUnitId))
                    throw new ArgumentException($"Duplicate loadout unit ID '{record.ownedUnitId}'.");
                if (record.entries == null) throw new ArgumentException("Loadout entries cannot be null.");
                var entries = new EquipmentLoadoutEntry[record.entries.Length];
                for (int entryIndex = 0; entryIndex < entries.Length; entryIndex++)
                {
                    M5LoadoutEntryDto entry = record.entries[entryIndex] ?? throw new ArgumentException("Loadout entries cannot contain null.");
                    var equipmentId = new OwnedEquipmentId(entry.ownedEquipmentId);
                    // The entry is built before the duplicate check, so a bad slot or equipment ID
                    // is reported before a repeat.
                    entries[entryIndex] = new EquipmentLoadoutEntry((EquipmentSlot)entry.slot, equipmentId);
                    if (!equipmentSeen.Add(entry.ownedEquipmentId))
                        throw new ArgumentException($"Equipment '{entry.ownedEquipmentId}' is assigned more than once.");
                }
                // The saved entries come from EquipmentLoadout.Entries, so their order and form
                // follow that type rather than the input.
                var normalized = new EquipmentLoadout(new OwnedUnitId(record.ownedUnitId), entries);
                var normalizedEntries = new M5LoadoutEntryDto[normalized.Entries.Count];
                for (int entryIndex = 0; entryIndex < normalizedEntries.Length; entryIndex++)
                    normalizedEntries[entryIndex] = new M5LoadoutEntryDto
                    {
                        slot = (int)normalized.Entries[entryIndex].Slot,
                        ownedEquipmentId = normalized.Entries[entryIndex].EquipmentId.Value
                    };
                converted[i] = new M5LoadoutDto { ownedUnitId = record.ownedUnitId, entries = normalizedEntries };
            }
            Array.Sort(converted, (left, right) => StringComparer.Ordinal.Compare(left.ownedUnitId, right.ownedUnitId));
            return converted;
        }

        /// <summary>
        /// Validates the selected unit IDs and rejects repeats. Unlike the other sections, the copy
        /// keeps the input order and is not sorted.
        /// </summary>
        private static string[] CopySelection(string[] source)
        {
            if (source == null) throw new ArgumentException("Selected owned-unit IDs cannot be null.");
            var ids = new HashSet<string>(StringComparer.Ordinal);
            var copy = new string[source.Length];
            for (int i = 0; i < source.Length; i++)
            {
                new OwnedUnitId(source[i]);
                if (!ids.Add(source[i])) throw new ArgumentException($"Duplicate selected owned-unit ID '{source[i]}'.");
                copy[i] = source[i];
            }
            return copy;
        }

        /// <summary>
        /// Each flag is checked by constructing an M5MetaFlag, and repeated IDs are rejected.
        /// Copies are returned sorted by ordinal ID, so ReadMeta and Canonicalize see the same
        /// order.
        /// </summary>
        private static M5MetaFlagDto[] CanonicalMetaFlags(M5MetaFlagDto[] source)
        {
            if (source == null) throw new ArgumentException("Meta flags collection cannot be null.");
            var copy = new M5MetaFlagDto[source.Length];
            var ids = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < source.Length; i++)
            {
                M5MetaFlagDto record = source[i] ?? throw new ArgumentException("Meta flags cannot contain null.");
                new M5MetaFlag(record.id, record.value);
                if (!ids.Add(record.id)) throw new ArgumentException($"Duplicate meta flag '{record.id}'.");
                copy[i] = new M5MetaFlagDto { id = record.id, value = record.value };
            }
            Array.Sort(copy, (left, right) => StringComparer.Ordinal.Compare(left.id, right.id));
            return copy;
        }

        /// <summary>
        /// The IDs pass through ActivityProgress and are read back from CompletedActivityIds, so
        /// that type decides their final order and contents.
        /// </summary>
        private static string[] CanonicalActivityIds(string[] source)
        {
            if (source == null) throw new ArgumentException("Completed activity IDs cannot be null.");
            var activityIds = new ActivityId[source.Length];
            for (int i = 0; i < activityIds.Length; i++) activityIds[i] = new ActivityId(source[i]);
            return CopyActivityIds(new ActivityProgress(activityIds).CompletedActivityIds);
        }

        /// <summary>
        /// A null or empty string means the run has no stage-team provenance; any other value
        /// becomes an Activity-kind key. CopyPending writes string.Empty for no provenance, so the
        /// two round-trip.
        /// </summary>
        private static StageTeamKey? ReadProvenance(string value)
        {
            return string.IsNullOrEmpty(value) ? null : (StageTeamKey?)new StageTeamKey(StageTeamSourceKind.Activity, value);
        }

        /// <summary>
        /// A null array from older schemas is treated as no presets. Each row becomes a
        /// StageTeamPreset and the whole set goes through StageTeamPresets, whose Entries order is
        /// the one written out. Only the first two unit slots of each preset are written back.
        /// </summary>
        private static StageTeamPresetDto[] CanonicalStageTeams(StageTeamPresetDto[] source)
        {
            var entries = new List<StageTeamPreset>();
            foreach (StageTeamPresetDto record in source ?? Array.Empty<StageTeamPresetDto>())
            {
                if (record == null || record.ownedUnitIds == null)
                    throw new ArgumentException("Stage preset rows and slots cannot be null.");
                var slots = new OwnedUnitId[record.ownedUnitIds.Length];
                for (int i = 0; i < slots.Length; i++)
                    slots[i] = new OwnedUnitId(record.ownedUnitIds[i]);
                entries.Add(new StageTeamPreset(new StageTeamKey((StageTeamSourceKind)record.sourceKind,
                    record.stageId), slots));
            }
            var presets = new StageTeamPresets(entries);
            var copy = new StageTeamPresetDto[presets.Count];
            for (int i = 0; i < copy.Length; i++)
            {
                StageTeamPreset value = presets.Entries[i];
                copy[i] = new StageTeamPresetDto
                {
                    sourceKind = (int)value.Key.SourceKind,
                    stageId = value.Key.StageId,
                    ownedUnitIds = new[] { value.OwnedUnitIds[0].Value, value.OwnedUnitIds[1].Value }
                };
            }
            return copy;
        }

        /// <summary>
        /// Accepts zero or one pending run. The run is checked by building a PendingBattleRun and
        /// then copied back out of it. When stageTeams is false the provenance is passed as null,
        /// so the stored stageTeamActivityId becomes empty.
        /// </summary>
        private static M6PendingBattleRunDto[] CanonicalPendingRuns(M6PendingBattleRunDto[] source, bool stageTeams)
        {
            if (source == null) throw new ArgumentException("Pending Battle runs cannot be null.");
            if (source.Length > 1) throw new ArgumentException("At most one pending Battle run is supported.");
            if (source.Length == 0) return Array.Empty<M6PendingBattleRunDto>();
            M6PendingBattleRunDto record = source[0] ?? throw new ArgumentException("Pending Battle run cannot be null.");
            if (record.participants == null)
                throw new ArgumentException("Pending Battle participants cannot be null.");
            var participants = new BattleRunParticipant[record.participants.Length];
            for (int i = 0; i < participants.Length; i++)
            {
                M6BattleRunParticipantDto provenance = record.participants[i]
                    ?? throw new ArgumentException("Pending Battle participants cannot contain null.");
                participants[i] = new BattleRunParticipant(provenance.encounterUnitId,
                    new OwnedUnitId(provenance.ownedUnitId));
            }
            return CopyPending(new PendingBattleRun(record.sequence, new BattleRunToken(record.runToken),
                new ActivityId(record.activityId), record.encounterDefinitionId, record.rewardDefinitionId,
                participants, stageTeams ? ReadProvenance(record.stageTeamActivityId) : null));
        }

        /// <summary>
        /// Accepts zero or one settlement receipt. The receipt is checked by building a
        /// TerminalSettlementReceipt from the stored integers cast to their enums, and the result
        /// is copied back out.
        /// </summary>
        private static M6TerminalSettlementReceiptDto[] CanonicalReceipts(M6TerminalSettlementReceiptDto[] source)
        {
            if (source == null) throw new ArgumentException("Terminal settlement receipts cannot be null.");
            if (source.Length > 1) throw new ArgumentException("At most one terminal settlement receipt is supported.");
            if (source.Length == 0) return Array.Empty<M6TerminalSettlementReceiptDto>();
            M6TerminalSettlementReceiptDto record = source[0] ?? throw new ArgumentException("Terminal settlement receipt cannot be null.");
            if (record.participantOwnedUnitIds == null)
                throw new ArgumentException("Terminal settlement receipt participants cannot be null.");
            var participants = new OwnedUnitId[record.participantOwnedUnitIds.Length];
            for (int i = 0; i < participants.Length; i++)
                participants[i] = new OwnedUnitId(record.participantOwnedUnitIds[i]);
            return CopyReceipt(new TerminalSettlementReceipt(new BattleRunToken(record.runToken), new ActivityId(record.activityId), (IxlaLix.Tactics.Combat.CombatTeam)record.winningTeam,
                record.rewardDefinitionId, participants, record.firstClearBasis, (TerminalSettlementReceiptState)record.state));
        }

        /// <summary>
        /// Rebuilds the domain progress state from DTOs that have already been canonicalized. There
        /// are no null checks, so callers must pass output of the Canonical* methods, as both
        /// Canonicalize and ReadM6State do.
        /// </summary>
        private static M6PersistentState CreateM6State(string[] completed, long sequence,
            M6PendingBattleRunDto[] pending, M6TerminalSettlementReceiptDto[] receipts)
        {
            var activityIds = new ActivityId[completed.Length];
            for (int i = 0; i < activityIds.Length; i++) activityIds[i] = new ActivityId(completed[i]);
            PendingBattleRun run = null;
            if (pending.Length == 1)
            {
                M6PendingBattleRunDto record = pending[0];
                var participants = new BattleRunParticipant[record.participants.Length];
                for (int i = 0; i < participants.Length; i++)
                    participants[i] = new BattleRunParticipant(record.participants[i].encounterUnitId,
                        new OwnedUnitId(record.participants[i].ownedUnitId));
                run = new PendingBattleRun(record.sequence, new BattleRunToken(record.runToken),
                    new ActivityId(record.activityId), record.encounterDefinitionId, record.rewardDefinitionId,
                    participants, ReadProvenance(record.stageTeamActivityId));
            }
            TerminalSettlementReceipt receipt = null;
            if (receipts.Length == 1)
            {
                M6TerminalSettlementReceiptDto record = receipts[0];
                var participants = new OwnedUnitId[record.participantOwnedUnitIds.Length];
                for (int i = 0; i < participants.Length; i++)
                    participants[i] = new OwnedUnitId(record.participantOwnedUnitIds[i]);
                receipt = new TerminalSettlementReceipt(new BattleRunToken(record.runToken), new ActivityId(record.activityId),
                    (IxlaLix.Tactics.Combat.CombatTeam)record.winningTeam, record.rewardDefinitionId, participants,
                    record.firstClearBasis, (TerminalSettlementReceiptState)record.state);
            }
            // The activity IDs go through ActivityProgress again here, and Canonicalize reads its
            // output back from this object.
            return new M6PersistentState(new ActivityProgress(activityIds), sequence, run, receipt);
        }

        /// <summary>
        /// Converts the IDs to their string values, keeping the list order.
        /// </summary>
        private static string[] CopyActivityIds(IReadOnlyList<ActivityId> source)
        {
            var copy = new string[source.Count];
            for (int i = 0; i < copy.Length; i++) copy[i] = source[i].Value;
            return copy;
        }

        /// <summary>
        /// A null run maps to an empty array, so the envelope field is never null.
        /// </summary>
        private static M6PendingBattleRunDto[] CopyPending(PendingBattleRun source)
        {
            if (source == null) return Array.Empty<M6PendingBattleRunDto>();
            M6BattleRunParticipantDto[] participants =
                new M6BattleRunParticipantDto[source.Participants.Count];
            for (int i = 0; i < participants.Length; i++)
                participants[i] = new M6BattleRunParticipantDto
                {
                    encounterUnitId = source.Participants[i].EncounterUnitId,
                    ownedUnitId = source.Participants[i].OwnedUnitId.Value
                };
            return new[]
            {
                new M6PendingBattleRunDto
                {
                    sequence = source.Sequence,
                    runToken = source.Token.Value,
                    activityId = source.ActivityId.Value,
                    encounterDefinitionId = source.EncounterDefinitionId,
                    rewardDefinitionId = source.RewardDefinitionId,
                    participants = participants,
                    stageTeamActivityId = source.StageTeamProvenance?.StageId ?? string.Empty
                }
            };
        }

        /// <summary>
        /// A null receipt maps to an empty array; otherwise it returns a one-element array with the
        /// enums stored as integers.
        /// </summary>
        private static M6TerminalSettlementReceiptDto[] CopyReceipt(TerminalSettlementReceipt source)
        {
            if (source == null) return Array.Empty<M6TerminalSettlementReceiptDto>();
            var ids = new string[source.ParticipantIds.Count];
            for (int i = 0; i < ids.Length; i++) ids[i] = source.ParticipantIds[i].Value;
            return new[]
            {
                new M6TerminalSettlementReceiptDto
                {
                    runToken = source.RunToken.Value,
                    activityId = source.ActivityId.Value,
                    winningTeam = (int)source.WinningTeam,
                    rewardDefinitionId = source.RewardDefinitionId,
                    participantOwnedUnitIds = ids,
                    firstClearBasis = source.FirstClearBasis,
                    state = (int)source.State
                }
            };
        }
    }
}
