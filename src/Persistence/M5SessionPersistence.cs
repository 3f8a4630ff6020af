/*
 * Converts a live application session plus meta state into a save-envelope DTO, rebuilds a session
 * from such an envelope, and derives a SHA-256 gameplay fingerprint. Capture walks the session's
 * roster, equipment, loadouts, selections, run state, summon state and stage presets into flat
 * arrays, and Reconstruct goes the other way. Reconstruct first canonicalizes the incoming
 * envelope, then checks each saved reference against the seed session's content and stops at the
 * first failure with an ArgumentException. Static content such as character definitions and
 * catalogs always comes from the seed; only player-owned state comes from the save.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.Session;
using IxlaLix.Tactics.Summon;

namespace IxlaLix.Tactics.Persistence
{
    public static class M5SessionPersistence
    {
        /// <summary>
        /// Public capture always returns the canonicalized envelope. Fingerprint uses the
        /// uncanonicalized path instead.
        /// </summary>
        public static M5SaveEnvelopeDto Capture(M3ApplicationSession session, M5MetaState meta)
        {
            return CaptureCore(session, meta, true);
        }

        /// <summary>
        /// Copies every collection element by element into new DTO arrays, turning typed
        /// identifiers into their string values and enums into ints. The canonicalize flag decides
        /// whether the result goes through M5SaveEnvelopeValidator.Canonicalize before it is
        /// returned.
        /// </summary>
        private static M5SaveEnvelopeDto CaptureCore(
            M3ApplicationSession session, M5MetaState meta, bool canonicalize)
        {
            if (session == null) throw new ArgumentNullException("session");
            if (meta == null) throw new ArgumentNullException("meta");
            // Array lengths are taken from the live collections, so an empty roster or inventory
            // produces a zero-length array rather than null.
            var units = new M5OwnedUnitDto[session.Roster.Units.Count];
            for (int i = 0; i < units.Length; i++)
            {
                var u = session.Roster.Units[i];
                units[i] = new M5OwnedUnitDto { ownedUnitId = u.OwnedUnitId.Value, characterDefinitionId = u.CharacterDefinitionId.Value, totalExperience = u.TotalExperience, ascensionRank = (int)u.AscensionRank };
            }
            var equipment = new M5OwnedEquipmentDto[session.EquipmentState.Inventory.Items.Count];
            for (int i = 0; i < equipment.Length; i++)
            {
                var o = session.EquipmentState.Inventory.Items[i];
                var affixes = new M5AffixDto[o.GeneratedAffixes.Count];
                // Affix stats are stored as their integer enum value; Reconstruct casts them back
                // with (EquipmentStat).
                for (int a = 0; a < affixes.Length; a++) affixes[a] = new M5AffixDto { stat = (int)o.GeneratedAffixes[a].Stat, value = o.GeneratedAffixes[a].Value };
                equipment[i] = new M5OwnedEquipmentDto { ownedEquipmentId = o.Id.Value, equipmentDefinitionId = o.DefinitionId.Value, generatedAffixes = affixes };
            }
            var loadouts = new M5LoadoutDto[session.EquipmentState.Loadouts.Count];
            for (int i = 0; i < loadouts.Length; i++)
            {
                var l = session.EquipmentState.Loadouts[i];
                var entries = new M5LoadoutEntryDto[l.Entries.Count];
                for (int e = 0; e < entries.Length; e++) entries[e] = new M5LoadoutEntryDto { slot = (int)l.Entries[e].Slot, ownedEquipmentId = l.Entries[e].EquipmentId.Value };
                loadouts[i] = new M5LoadoutDto { ownedUnitId = l.UnitId.Value, entries = entries };
            }
            // Selection order is kept exactly as the session holds it, because the array is filled
            // index by index.
            var selected = new string[session.SelectedOwnedUnitIds.Count];
            for (int i = 0; i < selected.Length; i++) selected[i] = session.SelectedOwnedUnitIds[i].Value;
            var flags = new M5MetaFlagDto[meta.MetaFlags.Count];
            for (int i = 0; i < flags.Length; i++) flags[i] = new M5MetaFlagDto { id = meta.MetaFlags[i].Id, value = meta.MetaFlags[i].Value };
            var m6 = session.M6State;
            var completed = new string[m6.ActivityProgress.CompletedActivityIds.Count];
            for (int i = 0; i < completed.Length; i++) completed[i] = m6.ActivityProgress.CompletedActivityIds[i].Value;
            // Only gold and crystals are written as currencies, each under a fixed id. The pending
            // run and the terminal receipt become arrays of zero or one element.
            var savedEnvelope = new M5SaveEnvelopeDto
            {
                schemaVersion = M5SaveContract.SchemaVersion, profileId = meta.ProfileId,
                currencies = new[] { new M5CurrencyDto { id = "currency.gold", value = meta.Gold }, new M5CurrencyDto { id = "currency.crystals", value = meta.Crystals } },
                ownedUnits = units, ownedEquipment = equipment, loadouts = loadouts, selectedOwnedUnitIds = selected, metaFlags = flags, completedActivityIds = completed,
                lastIssuedRunSequence = m6.LastIssuedRunSequence,
                pendingBattleRuns = CreatePendingDtos(m6.PendingRun),
                terminalSettlementReceipts = CreateReceiptDtos(m6.TerminalReceipt),
                m7 = CaptureM7(session.M7State), stageTeamPresets = CaptureStageTeams(session.StageTeamPresets)
            };
            // Canonicalization happens after the whole envelope is assembled, so any reordering or
            // normalization it performs covers every section at once.
            return canonicalize ? M5SaveEnvelopeValidator.Canonicalize(savedEnvelope) : savedEnvelope;
        }

        /// <summary>
        /// Rebuilds a full session. Content comes from canonicalSeed and player state from the
        /// envelope. Each owned unit and item must name a definition that exists in the seed.
        /// Pending and terminal run participants must exist in the rebuilt roster. The summon
        /// receipt must agree with rarity, pity and ownership. Every unit's equipment must resolve
        /// to stats. Any failure throws ArgumentException instead of returning a partial session.
        /// </summary>
        public static M3ApplicationSession Reconstruct(
            M3ApplicationSession canonicalSeed, M5SaveEnvelopeDto untrustedEnvelope)
        {
            if (canonicalSeed == null) throw new ArgumentNullException("canonicalSeed");
            // The envelope is canonicalized here, so every later read of canonical works on
            // validator output and never on the raw input.
            var canonical = M5SaveEnvelopeValidator.Canonicalize(untrustedEnvelope);
            var characterIds = new HashSet<CharacterDefinitionId>();
            foreach (var definition in canonicalSeed.CharacterDefinitions) characterIds.Add(definition.Id);
            // The progression table is rebuilt from the initial definition rather than read from
            // the save, so each unit's level comes from saved experience and current rules.
            LevelProgressionTable progressionTable = M3InitialLevelProgression.Create();
            var ownedUnits = new OwnedUnit[canonical.ownedUnits.Length];
            for (int i = 0; i < ownedUnits.Length; i++)
            {
                var dto = canonical.ownedUnits[i];
                var definitionId = new CharacterDefinitionId(dto.characterDefinitionId);
                // Unit definitions are checked before any equipment is read, so a save with both
                // kinds of bad reference reports the character first.
                if (!characterIds.Contains(definitionId))
                    throw new ArgumentException("Saved character definition '" + dto.characterDefinitionId + "' is missing from canonical content.");
                ownedUnits[i] = new OwnedUnit(new OwnedUnitId(dto.ownedUnitId), definitionId, dto.totalExperience,
                    (AscensionRank)dto.ascensionRank, progressionTable);
            }
            var selected = new OwnedUnitId[canonical.selectedOwnedUnitIds.Length];
            for (int i = 0; i < selected.Length; i++) selected[i] = new OwnedUnitId(canonical.selectedOwnedUnitIds[i]);
            var equipment = new OwnedEquipment[canonical.ownedEquipment.Length];
            // The definition found by TryGet is written into this variable but not read later; the
            // call acts only as an existence check.
            EquipmentDefinition equipmentDefinition = default(EquipmentDefinition);
            for (int i = 0; i < equipment.Length; i++)
            {
                var dto = canonical.ownedEquipment[i];
                var definitionId = new EquipmentDefinitionId(dto.equipmentDefinitionId);
                if (!canonicalSeed.EquipmentCatalog.TryGet(definitionId, out equipmentDefinition))
                    throw new ArgumentException("Saved equipment definition '" + dto.equipmentDefinitionId + "' is missing from canonical content.");
                var affixes = new EquipmentStatModifier[dto.generatedAffixes.Length];
                // Affix values are passed through unchanged; only the stat is cast back from its
                // stored int.
                for (int a = 0; a < affixes.Length; a++) affixes[a] = new EquipmentStatModifier((EquipmentStat)dto.generatedAffixes[a].stat, dto.generatedAffixes[a].value);
                equipment[i] = new OwnedEquipment(new OwnedEquipmentId(dto.ownedEquipmentId), definitionId, affixes);
            }
            var loadouts = new EquipmentLoadout[canonical.loadouts.Length];
            for (int i = 0; i < loadouts.Length; i++)
            {
                var dto = canonical.loadouts[i];
                var entries = new EquipmentLoadoutEntry[dto.entries.Length];
                for (int e = 0; e < entries.Length; e++)
                    entries[e] = new EquipmentLoadoutEntry((EquipmentSlot)dto.entries[e].slot, new OwnedEquipmentId(dto.entries[e].ownedEquipmentId));
                loadouts[i] = new EquipmentLoadout(new OwnedUnitId(dto.ownedUnitId), entries);
            }
            var roster = new OwnedRoster(ownedUnits);
            // Run state is parsed by the validator from the canonical envelope. It must be checked
            // against the roster before the session is built, so a run with missing participants
            // never reaches the session constructor.
            var m6State = M5SaveEnvelopeValidator.ReadM6State(canonical);
            ValidateM6Participants(roster, m6State);
            // CreateBattleStart is called on the seed only to borrow its presentation identities.
            // The pending-state argument is passed as null, so no in-progress state survives a
            // reload.
            var session = new M3ApplicationSession(roster, selected, canonicalSeed.CharacterDefinitions, canonicalSeed.CombatKitBindings,
                canonicalSeed.AscensionModifierTable, canonicalSeed.EncounterTemplate, canonicalSeed.CreateBattleStart().PresentationIdentities,
                canonicalSeed.EquipmentCatalog, new OwnedEquipmentState(new EquipmentInventory(equipment), loadouts), canonicalSeed.EquipmentSetCatalog, m6State, ReadM7State(canonical),
                null, ReadStageTeams(canonical));
            // Summon validation needs the constructed session for roster lookups and the canonical
            // envelope for the profile id used in identity derivation.
            ValidateM7Content(session, canonical);
            var definitions = new Dictionary<CharacterDefinitionId, CharacterDefinition>();
            // Dictionary.Add throws on a duplicate key, so two definitions sharing an id fail here
            // with an ArgumentException.
            foreach (var definition in session.CharacterDefinitions) definitions.Add(definition.Id, definition);
            foreach (var unit in session.Roster.Units)
            {
                // The indexer below finds every unit's definition because the loop near the top
                // rejected any id missing from the seed definitions.
                var baseStats = CombatStatProjection.Project(
                    definitions[unit.CharacterDefinitionId].Growth,
                    unit.Level,
                    unit.AscensionRank,
                    session.AscensionModifierTable);
                // Stat resolution is the final check: it runs each unit's projected base stats
                // through its loadout, the inventory, and both catalogs. A loadout naming unknown
                // equipment or an unusable combination surfaces here as a failed result.
                EquipmentStatResolutionResult composition = EquipmentStatResolver.Resolve(
                    baseStats,
                    session.Roster,
                    unit.OwnedUnitId,
                    session.EquipmentState,
                    session.EquipmentCatalog,
                    session.EquipmentSetCatalog);
                // The second argument to ArgumentException is the parameter name, so callers see
                // this failure attributed to untrustedEnvelope.
                if (!composition.Succeeded)
                    throw new ArgumentException(
                        "Saved equipment stat composition failed for owned unit '"
                        + unit.OwnedUnitId.Value + "': " + composition.FailureReason + ".", "untrustedEnvelope");
            }
            return session;
        }

        /// <summary>
        /// Canonicalizes the source again, so this public entry point can be called on a raw
        /// envelope. The summon DTO is converted back into the runtime state with pity, resonance
        /// and at most one receipt.
        /// </summary>
        public static M7SummonState ReadM7State(M5SaveEnvelopeDto source)
        {
            var q = M5SaveEnvelopeValidator.Canonicalize(source).m7;
            var pity = new M7BannerPity[q.bannerPity.Length];
            for (int i = 0; i < pity.Length; i++) pity[i] = new M7BannerPity(q.bannerPity[i].bannerId, q.bannerPity[i].revision, q.bannerPity[i].consecutiveWithoutFourStar);
            var resonance = new M7ResonanceBalance[q.resonance.Length];
            for (int i = 0; i < resonance.Length; i++) resonance[i] = new M7ResonanceBalance(new CharacterDefinitionId(q.resonance[i].characterDefinitionId), q.resonance[i].balance);
            SummonReceipt receipt = null;
            // Only the first receipt is read; CaptureM7 writes either zero or one, so after a
            // round trip the array never holds more.
            if (q.lastSummonReceipts.Length != 0)
            {
                var r = q.lastSummonReceipts[0];
                // An owned unit id is restored only when the outcome kind is 0; any other kind
                // gets default(OwnedUnitId). This pairs with CaptureM7, which writes an empty
                // string when the id is not valid.
                receipt = new SummonReceipt(r.operationId, r.sequence, r.bannerId, r.bannerRevision, r.algorithmId, new IxlaLix.Tactics.Progression.CharacterDefinitionId(r.outcomeDefinitionId), r.cost, r.pityBefore, r.pityAfter, (SummonOutcomeKind)r.outcomeKind, r.outcomeKind != 0 ? default(OwnedUnitId) : new OwnedUnitId(r.newOwnedUnitId), r.resonanceAdded, r.resonanceAfter, r.baseFingerprint, r.afterFingerprint);
            }
            return new M7SummonState(q.testGrantConsumed, q.seedInitialized, q.seedHex, q.algorithmId, q.lastSummonSequence, pity, resonance, receipt);
        }

        /// <summary>
        /// Mirrors ReadM7State field for field. A null LastReceipt becomes an empty receipt array,
        /// and an invalid new unit id is stored as an empty string.
        /// </summary>
        private static M7SummonStateDto CaptureM7(M7SummonState source)
        {
            var pity = new M7BannerPityDto[source.BannerPity.Count];
            for (int i = 0; i < pity.Length; i++) pity[i] = new M7BannerPityDto { bannerId = source.BannerPity[i].BannerId, revision = source.BannerPity[i].Revision, consecutiveWithoutFourStar = source.BannerPity[i].ConsecutiveWithoutFourStar };
            var resonance = new M7ResonanceDto[source.Resonance.Count];
            for (int i = 0; i < resonance.Length; i++) resonance[i] = new M7ResonanceDto { characterDefinitionId = source.Resonance[i].CharacterDefinitionId.Value, balance = source.Resonance[i].Balance };
            var r = source.LastReceipt;
            return new M7SummonStateDto { testGrantConsumed = source.TestGrantConsumed, seedInitialized = source.SeedInitialized, seedHex = source.SeedHex, algorithmId = source.AlgorithmId, lastSummonSequence = source.LastSummonSequence, bannerPity = pity, resonance = resonance, lastSummonReceipts = r == null ? new M7SummonReceiptDto[0] : new[] { new M7SummonReceiptDto { operationId = r.OperationId, sequence = r.Sequence, bannerId = r.BannerId, bannerRevision = r.BannerRevision, algorithmId = r.AlgorithmId, outcomeDefinitionId = r.OutcomeDefinitionId.Value, cost = r.Cost, pityBefore = r.PityBefore, pityAfter = r.PityAfter, outcomeKind = (int)r.OutcomeKind, newOwnedUnitId = r.NewOwnedUnitId.IsValid ? r.NewOwnedUnitId.Value : string.Empty, resonanceAdded = r.ResonanceAdded, resonanceAfter = r.ResonanceAfter, baseFingerprint = r.BaseFingerprint, afterFingerprint = r.AfterFingerprint } } };
        }

        /// <summary>
        /// Checks the restored summon state against content and roster. Every resonance entry must
        /// name a known character. If a receipt exists, its rarity and pity step must be consistent
        /// and its amount and identity must match policy. It must also point at state that exists:
        /// an owned unit for an acquisition, or prior ownership and enough banked resonance for a
        /// conversion.
        /// </summary>
        private static void ValidateM7Content(M3ApplicationSession session, M5SaveEnvelopeDto envelope)
        {
            var definitions = new Dictionary<CharacterDefinitionId, CharacterDefinition>();
            foreach (var d in session.CharacterDefinitions) definitions.Add(d.Id, d);
            foreach (var r in session.M7State.Resonance) if (!definitions.ContainsKey(r.CharacterDefinitionId)) throw new ArgumentException("Saved M7 Resonance definition '" + r.CharacterDefinitionId.Value + "' is missing from canonical content.");
            SummonReceipt receipt = session.M7State.LastReceipt;
            // With no receipt only the resonance definitions are checked, so a fresh profile
            // passes.
            if (receipt == null) return;
            CharacterDefinition definition;
            if (!definitions.TryGetValue(receipt.OutcomeDefinitionId, out definition)) throw new ArgumentException("Saved M7 outcome definition is missing from canonical content.");
            bool r5 = definition.NativeRarity == NativeRarity.FourStar;
            // Only three- and four-star outcomes are accepted. A four-star result must reset pity
            // to 0, and a three-star result must raise it by exactly one (PityBefore 3 gives
            // PityAfter 4). A receipt with PityBefore 9 must be four-star.
            if ((!r5 && definition.NativeRarity != NativeRarity.ThreeStar) || (receipt.PityBefore == 9 && !r5) || receipt.PityAfter != (r5 ? 0 : receipt.PityBefore + 1)) throw new ArgumentException("Saved M7 receipt rarity/pity transition is invalid.");
            // For a conversion, the added amount must equal what policy grants for a duplicate of
            // that rarity, so the amount cannot disagree with content.
            if (receipt.OutcomeKind == SummonOutcomeKind.ResonanceConversion && receipt.ResonanceAdded != M7SummonPolicy.DuplicateResonance(definition.NativeRarity)) throw new ArgumentException("Saved M7 receipt conversion amount disagrees with the canonical rarity.");
            // An acquired unit's id must be the one derived from the profile id and the operation
            // id, so a receipt cannot name an arbitrary unit.
            if (receipt.OutcomeKind == SummonOutcomeKind.NewOwnedUnit && receipt.NewOwnedUnitId != SummonDeterministicRng.DeriveOwnedUnitId(envelope.profileId, receipt.OperationId)) throw new ArgumentException("Saved M7 acquisition identity does not match its profile and operation.");
            // A conversion needs at least one owned unit of that character, and a current balance
            // at least as large as ResonanceAfter. For example, ResonanceAfter 10 with a stored
            // balance of 8 is rejected.
            if (receipt.OutcomeKind == SummonOutcomeKind.ResonanceConversion) { if (session.Roster.GetByCharacterDefinitionId(receipt.OutcomeDefinitionId).Count == 0 || session.M7State.GetResonance(receipt.OutcomeDefinitionId) < receipt.ResonanceAfter) throw new ArgumentException("Saved M7 conversion receipt does not resolve to prior ownership and its retained Resonance."); }
            // The unit must exist in the roster and be of the receipt's character; an id that
            // exists with a different character is also rejected.
            if (receipt.OutcomeKind == SummonOutcomeKind.NewOwnedUnit) { OwnedUnit unit; if (!session.Roster.TryGet(receipt.NewOwnedUnitId, out unit) || unit.CharacterDefinitionId != receipt.OutcomeDefinitionId) throw new ArgumentException("Saved M7 acquisition receipt does not resolve to its owned unit."); }
        }

        /// <summary>
        /// Hashes a fixed binary serialization of the uncanonicalized capture. The result depends
        /// on the in-memory order of every list, and identical state in identical order always
        /// gives the same lowercase 64-character hex string.
        /// </summary>
        public static string Fingerprint(M3ApplicationSession session, M5MetaState meta)
        {
            M5SaveEnvelopeDto envelope = CaptureCore(session, meta, false);
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, new UTF8Encoding(false), true))
            {
                // The leading label and the integer 3 are hashed first; changing either changes
                // every fingerprint.
                writer.Write("IxlaLix.M7.GameplayFingerprint.v1");
                writer.Write(3);
                writer.Write(envelope.profileId);
                // Each collection is preceded by its element count, so moving an element from one
                // list to the next alters the bytes even when the concatenated values match.
                writer.Write(envelope.currencies.Length);
                foreach (M5CurrencyDto currency in envelope.currencies)
                {
                    writer.Write(currency.id);
                    // The byte width of each write follows the declared type of the DTO field, so
                    // changing a field's numeric type changes the hash even when values are equal.
                    writer.Write(currency.value);
                }
                writer.Write(envelope.ownedUnits.Length);
                foreach (M5OwnedUnitDto unit in envelope.ownedUnits)
                {
                    writer.Write(unit.ownedUnitId);
                    writer.Write(unit.characterDefinitionId);
                    writer.Write(unit.totalExperience);
                    writer.Write(unit.ascensionRank);
                }
                writer.Write(envelope.ownedEquipment.Length);
                foreach (M5OwnedEquipmentDto equipment in envelope.ownedEquipment)
                {
                    writer.Write(equipment.ownedEquipmentId);
                    writer.Write(equipment.equipmentDefinitionId);
                    writer.Write(equipment.generatedAffixes.Length);
                    foreach (M5AffixDto affix in equipment.generatedAffixes)
                    {
                        writer.Write(affix.stat);
                        writer.Write(affix.value);
                    }
                }
                writer.Write(envelope.loadouts.Length);
                foreach (M5LoadoutDto loadout in envelope.loadouts)
                {
                    writer.Write(loadout.ownedUnitId);
                    writer.Write(loadout.entries.Length);
                    foreach (M5LoadoutEntryDto entry in loadout.entries)
                    {
                        writer.Write(entry.slot);
                        writer.Write(entry.ownedEquipmentId);
                    }
                }
                writer.Write(envelope.selectedOwnedUnitIds.Length);
                foreach (string value in envelope.selectedOwnedUnitIds) writer.Write(value);
                writer.Write(envelope.metaFlags.Length);
                foreach (M5MetaFlagDto metaFlag in envelope.metaFlags)
                {
                    writer.Write(metaFlag.id);
                    writer.Write(metaFlag.value);
                }
                writer.Write(envelope.completedActivityIds.Length);
                foreach (string id in envelope.completedActivityIds) writer.Write(id);
                writer.Write(envelope.lastIssuedRunSequence);
                writer.Write(envelope.pendingBattleRuns.Length);
                // The pending run's stage-team activity id is not written, so it does not
                // influence the fingerprint.
                foreach (M6PendingBattleRunDto pendingRun in envelope.pendingBattleRuns)
                {
                    writer.Write(pendingRun.sequence);
                    writer.Write(pendingRun.runToken);
                    writer.Write(pendingRun.activityId);
                    writer.Write(pendingRun.encounterDefinitionId);
                    writer.Write(pendingRun.rewardDefinitionId);
                    writer.Write(pendingRun.participants.Length);
                    foreach (M6BattleRunParticipantDto participant in pendingRun.participants)
                    {
                        writer.Write(participant.encounterUnitId);
                        writer.Write(participant.ownedUnitId);
                    }
                }
                writer.Write(envelope.terminalSettlementReceipts.Length);
                foreach (M6TerminalSettlementReceiptDto settlement in envelope.terminalSettlementReceipts)
                {
                    writer.Write(settlement.runToken);
                    writer.Write(settlement.activityId);
                    writer.Write(settlement.winningTeam);
                    writer.Write(settlement.rewardDefinitionId);
                    writer.Write(settlement.participantOwnedUnitIds.Length);
                    foreach (string participant in settlement.participantOwnedUnitIds) writer.Write(participant);
                    writer.Write(settlement.firstClearBasis);
                    writer.Write(settlement.state);
                }
                // Summon receipts and stage team presets are left out of the hash, as is the
                // schema version. The summon part covers only flags, seed, algorithm, sequence,
                // pity and resonance.
                writer.Write(envelope.m7.testGrantConsumed);
                writer.Write(envelope.m7.seedInitialized);
                writer.Write(envelope.m7.seedHex);
                writer.Write(envelope.m7.algorithmId);
                writer.Write(envelope.m7.lastSummonSequence);
                writer.Write(envelope.m7.bannerPity.Length);
                foreach (M7BannerPityDto pity in envelope.m7.bannerPity) { writer.Write(pity.bannerId); writer.Write(pity.revision); writer.Write(pity.consecutiveWithoutFourStar); }
                writer.Write(envelope.m7.resonance.Length);
                foreach (M7ResonanceDto balance in envelope.m7.resonance) { writer.Write(balance.characterDefinitionId); writer.Write(balance.balance); }
                // The writer is flushed before ToArray so that every buffered byte is included in
                // the hashed array.
                writer.Flush();
                using (SHA256 sha = SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(stream.ToArray())).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Each preset stores exactly two unit ids, taken from positions 0 and 1 of its list.
        /// </summary>
        private static StageTeamPresetDto[] CaptureStageTeams(StageTeamPresets source)
        {
            var result = new StageTeamPresetDto[source.Count];
            for (int i = 0; i < result.Length; i++)
            {
                StageTeamPreset p = source.Entries[i];
                result[i] = new StageTeamPresetDto { sourceKind = (int)p.Key.SourceKind, stageId = p.Key.StageId, ownedUnitIds = new[] { p.OwnedUnitIds[0].Value, p.OwnedUnitIds[1].Value } };
            }
            return result;
        }

        /// <summary>
        /// Reads positions 0 and 1 of each saved preset's id array, matching the two-id shape
        /// written by CaptureStageTeams.
        /// </summary>
        private static StageTeamPresets ReadStageTeams(M5SaveEnvelopeDto envelope)
        {
            var list = new List<StageTeamPreset>();
            foreach (StageTeamPresetDto d in envelope.stageTeamPresets)
                list.Add(new StageTeamPreset(new StageTeamKey((StageTeamSourceKind)d.sourceKind, d.stageId), new[] { new OwnedUnitId(d.ownedUnitIds[0]), new OwnedUnitId(d.ownedUnitIds[1]) }));
            return new StageTeamPresets(list);
        }

        /// <summary>
        /// Each participant of the pending run and each participant of the terminal receipt must
        /// exist in the rebuilt roster. A missing one throws with its id in the message, and the
        /// pending run is checked first.
        /// </summary>
        private static void ValidateM6Participants(
            OwnedRoster roster,
            M6PersistentState state)
        {
            if (state.PendingRun != null)
            {
                for (int i = 0; i < state.PendingRun.Participants.Count; i++)
                {
                    BattleRunParticipant participant = state.PendingRun.Participants[i];
                    OwnedUnitId ownedUnitId = participant.OwnedUnitId;
                    OwnedUnit unit;
                    if (!roster.TryGet(ownedUnitId, out unit))
                        throw new ArgumentException(
                            "Pending Battle participant '"
                            + ownedUnitId.Value + "' is missing from the authoritative roster.");
                }
            }
            if (state.TerminalReceipt != null)
            {
                for (int i = 0; i < state.TerminalReceipt.ParticipantIds.Count; i++)
                {
                    OwnedUnitId participantId = state.TerminalReceipt.ParticipantIds[i];
                    OwnedUnit unit;
                    if (!roster.TryGet(participantId, out unit))
                        throw new ArgumentException(
                            "Terminal receipt participant '"
                            + participantId.Value + "' is missing from the authoritative roster.");
                }
            }
        }

        /// <summary>
        /// Canonicalizes before reading, so meta is always taken from validator output and never
        /// straight from raw input.
        /// </summary>
        public static M5MetaState ReadMeta(M5SaveEnvelopeDto envelope)
        {
            return M5SaveEnvelopeValidator.ReadMeta(
                M5SaveEnvelopeValidator.Canonicalize(envelope));
        }

        /// <summary>
        /// Turns the optional pending run into an array of zero or one element. When there is no
        /// stage-team provenance, or its stage id is null, stageTeamActivityId becomes an empty
        /// string.
        /// </summary>
        private static M6PendingBattleRunDto[] CreatePendingDtos(PendingBattleRun pending)
        {
            if (pending == null) return new M6PendingBattleRunDto[0];
            var participants = new M6BattleRunParticipantDto[pending.Participants.Count];
            for (int i = 0; i < participants.Length; i++)
                participants[i] = new M6BattleRunParticipantDto
                {
                    encounterUnitId = pending.Participants[i].EncounterUnitId,
                    ownedUnitId = pending.Participants[i].OwnedUnitId.Value
                };
            return new[] { new M6PendingBattleRunDto {
                sequence = pending.Sequence, runToken = pending.Token.Value,
                activityId = pending.ActivityId.Value,
                encounterDefinitionId = pending.EncounterDefinitionId,
                rewardDefinitionId = pending.RewardDefinitionId,
                stageTeamActivityId = pending.StageTeamProvenance == null ? string.Empty : pending.StageTeamProvenance.Value.StageId ?? string.Empty,
                participants = participants } };
        }

        /// <summary>
        /// Turns the optional terminal receipt into an array of zero or one element. Winning team
        /// and state are stored as their integer enum values, and participant ids keep their
        /// original order.
        /// </summary>
        private static M6TerminalSettlementReceiptDto[] CreateReceiptDtos(
            TerminalSettlementReceipt receipt)
        {
            if (receipt == null) return new M6TerminalSettlementReceiptDto[0];
            var participants = new string[receipt.ParticipantIds.Count];
            for (int i = 0; i < participants.Length; i++)
                participants[i] = receipt.ParticipantIds[i].Value;
            return new[] { new M6TerminalSettlementReceiptDto {
                runToken = receipt.RunToken.Value,
                activityId = receipt.ActivityId.Value,
                winningTeam = (int)receipt.WinningTeam,
                rewardDefinitionId = receipt.RewardDefinitionId,
                participantOwnedUnitIds = participants,
                firstClearBasis = receipt.FirstClearBasis,
                state = (int)receipt.State } };
        }
    }
}
