/*
 * Verifies a server's battle-opening response and each later command receipt by rebuilding
 * canonical frames locally and requiring their digests to match the hashes carried in each body. A
 * reader is built once per start request: its constructor pins the account, request key, formation
 * version and the five confirmed units, and precomputes the profile and request frames. Read
 * parses an opening body, checks the context identity, resolves unit bindings, rebuilds the
 * context and seed frames, and walks the server-controlled opening activations while chaining a
 * transcript digest. CommandHead starts from a verified Opening, and each accepted receipt yields
 * a new immutable head one version higher that links back to its predecessor. In character-kit
 * mode, every check also replays the combat kernel from the opening through all earlier heads and
 * compares its state.
 */
namespace IxlaLix.Tactics.OnlinePve02.Client
{
    using System.Linq;
    using IxlaLix.Tactics.Characters.CombatKits;
    using IxlaLix.Tactics.Combat;
    using IxlaLix.Tactics.Progression;
    using System.Globalization;

    /// <summary>
    /// All fields are readonly and Read mutates none of them, so a single reader can verify the
    /// same opening more than once, for example when a retained Opening is compared with a
    /// re-fetched body.
    /// </summary>
    internal sealed class CrossroadsD1StartReader
    {
        /// <summary>
        /// Authenticated account; the response context's accountId must equal it, and it is encoded
        /// into the request frame.
        /// </summary>
        private readonly System.Guid account;
        /// <summary>
        /// Request key of the start request; the response context's requestKey must equal it.
        /// </summary>
        private readonly System.Guid key;
        private readonly long version;
        /// <summary>
        /// Private copy of the five confirmed formation units; the constructor guarantees slots 0
        /// to 4 each appear once and instance ids are distinct.
        /// </summary>
        private readonly CrossroadsD1KitResolution.ConfirmedUnit[] confirmed;
        /// <summary>
        /// Null in the P2 mode, where the kit resolution comes from the P2 library instead of this
        /// catalog.
        /// </summary>
        private readonly CrossroadsD1KitResolution.Catalog catalog;
        private readonly CrossroadsD1KitResolution.CatalogIdentity identity;
        /// <summary>
        /// A non-null value switches every method into the P2 mode: a smaller input bound,
        /// different shape checks, witness rows, replay checks and different profile and context
        /// frames.
        /// </summary>
        private readonly CrossroadsD1P2Library p2Library;
        /// <summary>
        /// Arena snapshot that supplies the ability catalog and the leaf checks; in the P2 mode it
        /// is the library's VerificationArena whenever that is non-null.
        /// </summary>
        private readonly EncounterSnapshot content;
        /// <summary>
        /// Team of each arena unit keyed by unit id with ordinal comparison; ToDictionary throws on
        /// a duplicate id, so the constructor also requires unique unit ids.
        /// </summary>
        private readonly System.Collections.Generic.IReadOnlyDictionary<string, CombatTeam> placements;
        private readonly F02ParseBudget budget;
        /// <summary>
        /// Every validation in this file goes through this one predicate, forwarded to
        /// F02ClientJson.Need.
        /// </summary>
        private static void Need(bool value) => F02ClientJson.Need(value);
        /// <summary>
        /// Read-only view of the profile frame bytes; ProfileSha256 is their digest and is embedded
        /// in the request frame.
        /// </summary>
        internal System.Collections.Generic.IReadOnlyList<byte> ProfileFrame { get; }
        /// <summary>
        /// Read-only view of the request frame; RequestFingerprint is its digest.
        /// </summary>
        internal System.Collections.Generic.IReadOnlyList<byte> RequestFrame { get; }
        internal string ProfileSha256 { get; }
        internal string RequestFingerprint { get; }

        /// <summary>
        /// Non-economic entry point: passes a null pin and no library, so the constructor builds
        /// the plain profile frame and skips the pin comparison.
        /// </summary>
        internal CrossroadsD1StartReader(string environment, System.Guid authenticatedAccount, System.Guid originalKey, long expectedFormationVersion, System.Collections.Generic.IReadOnlyList<CrossroadsD1KitResolution.ConfirmedUnit> originalFormation, CrossroadsD1KitResolution.Catalog verifiedCatalog, CrossroadsD1KitResolution.CatalogIdentity trustedIdentity, EncounterSnapshot verifiedContent, F02ParseBudget bounds)
            : this(environment, authenticatedAccount, originalKey, expectedFormationVersion, originalFormation, verifiedCatalog, trustedIdentity, verifiedContent, bounds, null, null) { }
        /// <summary>
        /// Economic entry point: the constructor builds the economic profile frame, and its digest
        /// must equal admittedProfileSha256.
        /// </summary>
        internal static CrossroadsD1StartReader ForEconomicProfile(string admittedProfileSha256, string environment, System.Guid authenticatedAccount, System.Guid originalKey, long expectedFormationVersion, System.Collections.Generic.IReadOnlyList<CrossroadsD1KitResolution.ConfirmedUnit> originalFormation, CrossroadsD1KitResolution.Catalog verifiedCatalog, CrossroadsD1KitResolution.CatalogIdentity trustedIdentity, EncounterSnapshot verifiedContent, F02ParseBudget bounds)
        { Need(admittedProfileSha256 != null); return new CrossroadsD1StartReader(environment, authenticatedAccount, originalKey, expectedFormationVersion, originalFormation, verifiedCatalog, trustedIdentity, verifiedContent, bounds, admittedProfileSha256, null); }
        /// <summary>
        /// P2 entry point: passes a null catalog and takes the identity and snapshot from
        /// verifiedArena; the non-null library selects the P2 profile frame, whose digest must
        /// equal the admitted pin.
        /// </summary>
        internal static CrossroadsD1StartReader ForEconomicP2(string admittedProfileSha256, string environment, System.Guid authenticatedAccount, System.Guid originalKey, long expectedFormationVersion, System.Collections.Generic.IReadOnlyList<CrossroadsD1KitResolution.ConfirmedUnit> originalFormation, CrossroadsD1VerifiedContent verifiedArena, CrossroadsD1P2Library library, F02ParseBudget bounds)
        { Need(admittedProfileSha256 != null && verifiedArena != null && library != null); return new CrossroadsD1StartReader(environment, authenticatedAccount, originalKey, expectedFormationVersion, originalFormation, null, verifiedArena.Identity, verifiedArena.Snapshot, bounds, admittedProfileSha256, library); }
        private CrossroadsD1StartReader(string environment, System.Guid authenticatedAccount, System.Guid originalKey, long expectedFormationVersion, System.Collections.Generic.IReadOnlyList<CrossroadsD1KitResolution.ConfirmedUnit> originalFormation, CrossroadsD1KitResolution.Catalog verifiedCatalog, CrossroadsD1KitResolution.CatalogIdentity trustedIdentity, EncounterSnapshot verifiedContent, F02ParseBudget bounds, string economicPin, CrossroadsD1P2Library library = null)
        {
            // The budget is resolved before anything else because every frame builder below takes
            // it.
            this.budget = F02ParseBudget.Require(bounds);
            // The environment must be exactly "QA" under ordinal equality, both ids non-empty, the
            // version positive, the formation exactly five units, and either a library or a
            // catalog present. The snapshot must have ten units on a 12 by 12 grid. These checks
            // apply to the snapshot that was passed in, before the next lines may replace it with
            // the library's arena.
            Need(environment == "QA" && authenticatedAccount != System.Guid.Empty && originalKey != System.Guid.Empty
                && expectedFormationVersion > 0 && originalFormation?.Count == 5 && (library != null || verifiedCatalog != null)
                && trustedIdentity.IsSupported && verifiedContent?.Units.Count == 10
                && verifiedContent.Grid.Width == 12 && verifiedContent.Grid.Depth == 12);
            this.account = authenticatedAccount; this.key = originalKey; this.version = expectedFormationVersion;
            // ToArray copies the formation, so later changes to the caller's list do not reach
            // this reader.
            this.confirmed = System.Linq.Enumerable.ToArray(originalFormation); this.catalog = verifiedCatalog; this.identity = trustedIdentity;
            this.content = library?.VerificationArena ?? verifiedContent;
            this.p2Library = library;
            // Each unit needs a slot in 0..4, a non-empty instance id, a positive revision and a
            // definition id. Five distinct slots out of five units forces exactly one unit per
            // slot: slots {0,1,2,3,3} give four distinct values and fail.
            Need(confirmed.All(u => u.Slot >= 0 && u.Slot < 5 && u.InstanceId != System.Guid.Empty
                && u.Revision > 0 && !string.IsNullOrEmpty(u.DefinitionId))
                && confirmed.Select(u => u.Slot).Distinct().Count() == 5
                && confirmed.Select(u => u.InstanceId).Distinct().Count() == 5);
            // Built from the arena that was actually selected, so in the P2 mode the teams come
            // from the library's arena.
            this.placements = content.Units.ToDictionary(u => u.Id, u => u.Team, System.StringComparer.Ordinal);
            // Picks the profile frame: P2 library flags first, then the plain profile when no pin
            // was given, otherwise the economic profile.
            byte[] profile = p2Library != null ? CrossroadsD1Frames.EconomicProfileP2(budget, p2Library.UsesCharacterKits, p2Library.UsesEquipment, p2Library.UsesBalance, p2Library.WindFloor)
                : economicPin == null ? CrossroadsD1Frames.Profile(budget) : CrossroadsD1Frames.EconomicProfile(budget);
            // The pin is compared only when one was supplied, so the plain constructor never
            // checks the profile digest.
            ProfileSha256 = CrossroadsD1Frames.Digest(profile); Need(economicPin == null || economicPin == ProfileSha256);
            ProfileFrame = System.Array.AsReadOnly(profile);
            // The request frame binds the account, key, profile digest and formation version, so
            // any change to the profile also changes RequestFingerprint.
            byte[] request = CrossroadsD1Frames.Request(budget, account, key, ProfileSha256, version);
            RequestFingerprint = CrossroadsD1Frames.Digest(request);
            RequestFrame = System.Array.AsReadOnly(request);
        }

        /// <summary>
        /// Optional arguments narrow acceptance: previouslyObservedBattle pins the battle id,
        /// retained requires a byte-identical body and the same entities, and
        /// previouslyObservedContextSha256 pins the context digest. Returns a fully checked
        /// Opening.
        /// </summary>
        internal Opening Read(byte[] utf8, System.Guid? previouslyObservedBattle = null,
            Opening retained = null, string previouslyObservedContextSha256 = null)
        {
            // The P2 bound is 262144 bytes (256 × 1024), otherwise 1048576 (1024 × 1024); the
            // budget's own maximum can lower either.
            var isP2 = p2Library != null; var inputBound = isP2 ? 262144 : 1048576;
            Need(utf8 != null && utf8.Length > 0 && utf8.Length <= System.Math.Min(budget.MaximumInputBytes, inputBound));
            // Works on a private clone, so changes to the caller's array during or after the call
            // cannot alter what is parsed and stored as OriginalBody.
            byte[] original = (byte[])utf8.Clone();
            if (retained != null) Need(System.Linq.Enumerable.SequenceEqual(original, retained.OriginalBody));
            // The order of tests matters: equipment wins over character kits, which win over plain
            // P2; without a library the base shape check is used.
            var shape = p2Library?.UsesEquipment == true ? (System.Action<F02JsonValue>)CrossroadsD1StartShape.CheckEquipment
                : p2Library?.UsesCharacterKits == true ? (System.Action<F02JsonValue>)CrossroadsD1StartShape.CheckKits
                : isP2 ? (System.Action<F02JsonValue>)CrossroadsD1StartShape.CheckP2 : CrossroadsD1StartShape.Check;
            // The shape callback and array limit are enforced while parsing, before any field
            // below is read.
            F02JsonValue root = F02ClientJson.Read(original, budget, shape, CrossroadsD1StartShape.ArrayLimit);
            F02JsonValue context = root["context"];
            var battle = F02ClientWire.Id(context["battleId"]);
            var identity = new CrossroadsD1EntityMap.ResponseIdentity(
                F02ClientWire.Id(context["accountId"]), F02ClientWire.Id(context["requestKey"]), battle);
            long contextVersion = F02ClientWire.DecimalValue(context["formationVersion"]);
            // The context must name the profile digest, account, request key and formation version
            // this reader was built with, and the previously observed battle when one is known.
            Need(context["profileSha256"].Text == ProfileSha256
                && identity.AccountId == account && identity.RequestKey == key
                && contextVersion == version && (previouslyObservedBattle == null || previouslyObservedBattle.Value == battle));
            // Bindings follow the order of the capturedUnits array; Opening later sorts its copy
            // by slot.
            var bindings = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(context["capturedUnits"].Items, u =>
                new CrossroadsD1KitResolution.Binding(F02ClientWire.Int(u["slot"]), u["actorId"].Text, F02ClientWire.Id(u["instanceId"]),
                    u["definitionId"].Text, F02ClientWire.Int(u["revision"]), u["sourceSha256"].Text, u["kitId"].Text)));
            CombatState replay = null;
            // Witness rows are read only in the P2 mode and stay aligned by index with bindings.
            var witnesses = isP2 ? ReadWitnesses(context["capturedUnits"], bindings) : null;
            // P2 resolves units through the verified library and hands back the kernel replay
            // state in replay; the other path checks bindings against the catalog and both
            // formation versions.
            var resolution = isP2 ? CrossroadsD1KitResolution.ForVerifiedP2(p2Library, confirmed, witnesses, out replay)
                : new CrossroadsD1KitResolution(catalog, this.identity, version, confirmed, contextVersion, bindings);
            var bodyEntities = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(context["entities"].Items, F02ClientProjection.Binding));
            // The entity map joins the arena placements, the resolved units and the body's entity
            // list, using the expected and received identities.
            var entities = new CrossroadsD1EntityMap(
                account, key, previouslyObservedBattle, identity, this.identity, placements, resolution, bodyEntities);
            // In the P2 mode the body must list entities in exactly the map's kernel-unit order,
            // compared ordinally.
            if (isP2) Need(System.Linq.Enumerable.SequenceEqual(bodyEntities.Select(b => b.KernelUnitId), entities.Bindings.Select(b => b.KernelUnitId), System.StringComparer.Ordinal));
            if (retained != null) entities.RequireSameEntities(retained.Entities);
            string created = context["createdAt"].Text, expires = context["expiresAt"].Text;
            // Only P2 openings have their lifetime bounded: created 10:00:00.0000000Z with expires
            // 11:00:00.0000000Z gives 36,000,000,000 ticks, exactly one hour, and is accepted; one
            // tick more is not.
            if (isP2)
            {
                long lifetimeTicks = ParseUtc(expires).Ticks - ParseUtc(created).Ticks;
                Need(lifetimeTicks <= System.TimeSpan.TicksPerHour);
            }
            // The context frame is rebuilt locally from checked data rather than read from the
            // body; P2 uses witnesses and kit/equipment flags where the other path uses bindings.
            byte[] contextBytes = isP2 ? CrossroadsD1Frames.ContextP2(budget, entities, version, ProfileSha256, created,
                    expires, witnesses, p2Library.UsesCharacterKits, p2Library.UsesEquipment)
                : CrossroadsD1Frames.Context(budget, entities, version, ProfileSha256, created, expires, bindings);
            string contextHash = CrossroadsD1Frames.Digest(contextBytes);
            // The rebuilt context digest must equal the body's contextSha256 and, when known, the
            // previously observed one.
            Need(contextHash == root["contextSha256"].Text && (previouslyObservedContextSha256 == null || contextHash == previouslyObservedContextSha256));
            var leaves = new CrossroadsD1ClientLeaves(this.identity, content, entities);
            // The initial state is projected, leaf-checked and re-encoded; its digest has to equal
            // initialStateSha256.
            F02State initial = F02ClientProjection.State(root["initialState"]); leaves.CheckState(initial);
            byte[] initialBytes = F02ClientProjection.EncodeStateFormat(initial, budget);
            string initialHash = CrossroadsD1Frames.Digest(initialBytes);
            Need(initialHash == root["initialStateSha256"].Text);
            // The P2 kernel replay must reproduce the received initial state.
            if (isP2) CheckReplayState(replay, entities, root["initialState"], initialBytes);
            // The transcript chain starts from the digest of a seed frame built from the context
            // and initial-state digests.
            byte[] seed = CrossroadsD1Frames.Seed(budget, contextHash, initialHash);
            string tip = CrossroadsD1Frames.Digest(seed);
            // Each opening root is one server-controlled activation that runs before the player's
            // first turn.
            F02State before = initial, after; var roots = new Root[root["openingRoots"].Items.Count];
            for (int index = 0; index < roots.Length; index++)
            {
                var item = root["openingRoots"].Items[index];
                var actor = F02ClientWire.Id(item["actorEntityId"]);
                // A root must sit at its own index, follow a battle that is not completed, act
                // with the entity that is active and controlled by ServerNpc, and start from the
                // previous root's state hash and activation version. From here on, initialHash
                // holds the running hash of the latest state.
                Need(F02ClientWire.Int(item["index"]) == index && !before.Completed
                    && before.ActiveEntityId == actor && entities.ByEntity(actor).Controller == "ServerNpc"
                    && initialHash == item["preStateSha256"].Text && before.ActiveActivationVersion == F02ClientWire.NullableDecimal(item["activationBefore"]));
                after = F02ClientProjection.State(item["stateAfter"]); leaves.CheckState(after);
                // Unless the battle ended, the activation version must strictly rise: 4 to 5
                // passes, 4 to 4 does not.
                Need(after.ActiveActivationVersion == F02ClientWire.NullableDecimal(item["activationAfter"]) && (after.Completed || after.ActiveActivationVersion > before.ActiveActivationVersion));
                byte[] afterBytes = F02ClientProjection.EncodeStateFormat(after, budget); string afterHash = CrossroadsD1Frames.Digest(afterBytes);
                Need(afterHash == item["postStateSha256"].Text);
                var facts = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(item["facts"].Items, F02ClientProjection.Fact));
                // Facts are first checked one by one against the leaf rules, then as a whole
                // against the before/after state difference.
                foreach (var fact in facts) leaves.CheckFactAgainstCheckedState(fact, after);
                CheckObservedFacts(actor, before, after, facts);
                if (isP2) CheckP2Root(replay, entities, actor, item["stateAfter"], afterBytes, facts);
                // Each link frame chains the previous tip, so changing any earlier root alters
                // every later transcriptSha256.
                byte[] link = CrossroadsD1Frames.Link(budget, tip, contextHash, battle, index, actor,
                    before.ActiveActivationVersion, after.ActiveActivationVersion, initialHash, afterHash, facts);
                tip = CrossroadsD1Frames.Digest(link); Need(tip == item["transcriptSha256"].Text);
                // Advancing before, initialHash and initialBytes makes the next root's pre-state
                // checks compare against this root's result.
                roots[index] = new Root(actor, after, facts, link, tip); before = after; initialHash = afterHash; initialBytes = afterBytes;
            }
            // The final state must encode to the same bytes as the last root's result, or the
            // initial state when there are no roots. Unless the battle is completed, the active
            // entity must be Account-controlled, so the opening hands the turn to the player.
            after = F02ClientProjection.State(root["state"]);
            leaves.CheckState(after);
            byte[] afterFinalBytes = F02ClientProjection.EncodeStateFormat(after, budget);
            if (isP2) CheckReplayState(replay, entities, root["state"], afterFinalBytes);
            Need(System.Linq.Enumerable.SequenceEqual(afterFinalBytes, initialBytes) && initialHash == root["stateSha256"].Text && tip == root["openingTranscriptSha256"].Text
                && (after.Completed || entities.ByEntity(after.ActiveEntityId.Value).Controller == "Account"));
            return new Opening(entities, bindings, version, created, expires, initial, after, roots, contextBytes, seed, tip, original, witnesses);
        }

        /// <summary>
        /// Accepts only UTC timestamps with exactly seven fractional digits and a trailing Z;
        /// ParseExact throws FormatException on any other form.
        /// </summary>
        private static System.DateTime ParseUtc(string time) => System.DateTime.ParseExact(time, "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal);

        /// <summary>
        /// rows and bindings both come from the same capturedUnits array, so index i of one
        /// describes the same unit as index i of the other.
        /// </summary>
        private CrossroadsD1P2Library.Witness[] ReadWitnesses(F02JsonValue rows, CrossroadsD1KitResolution.Binding[] bindings)
        {
            var witnesses = new CrossroadsD1P2Library.Witness[bindings.Length];
            for (int index = 0; index < witnesses.Length; index++)
            {
                var row = rows.Items[index]; var binding = bindings[index]; var stats = row["stats"];
                // CombatStats takes its values in this order: max HP, max MP, physical and magic
                // attack, physical and magic defense, agi and movement.
                var combat = new CombatStats(F02ClientWire.Int(stats["maxHP"]), F02ClientWire.Int(stats["maxMP"]),
                    F02ClientWire.Int(stats["physicalAttack"]), F02ClientWire.Int(stats["magicAttack"]),
                    F02ClientWire.Int(stats["physicalDefense"]), F02ClientWire.Int(stats["magicDefense"]),
                    F02ClientWire.Int(stats["agi"]), F02ClientWire.Int(stats["movement"]));
                // Identity fields are copied from the binding rather than re-read, so the witness
                // and binding cannot disagree; equipment is read only when the library uses it and
                // is null otherwise.
                witnesses[index] = new CrossroadsD1P2Library.Witness(binding.Slot, binding.KernelActorId,
                    binding.InstanceId, binding.DefinitionId, binding.Revision, binding.SourceSha256, binding.KitId,
                    F02ClientWire.Int(row["totalXp"]), F02ClientWire.Int(row["level"]), (AscensionRank)F02ClientWire.Int(row["ascensionRank"]), combat,
                    p2Library.UsesEquipment ? CrossroadsD1EquipmentWire.Read(row["equipment"], binding.InstanceId) : null);
            }
            return witnesses;
        }

        /// <summary>
        /// Projects a kernel CombatState into an F02State, with every kernel unit id mapped to its
        /// entity id through the map, then requires it to match the received JSON and the
        /// server-encoded bytes.
        /// </summary>
        private void CheckReplayState(CombatState state, CrossroadsD1EntityMap map, F02JsonValue received, byte[] bytes)
        {
            var rows = System.Linq.Enumerable.Select(state.Units, unit => {
                var rootState = state.GetRootStatus(unit.Id);
                // A root status is carried over only when the unit has one, with its source and
                // target mapped to entity ids.
                F02Root boundRoot = rootState == null ? null : new F02Root(rootState.Id, map.ByKernel(rootState.SourceUnitId).EntityId, rootState.SourceAbilityId, map.ByKernel(rootState.TargetId).EntityId, rootState.RemainingOwnActivations);
                return new F02Unit(map.ByKernel(unit.Id).EntityId, unit.Team, unit.Coordinate.X, unit.Coordinate.Z, unit.Facing, unit.CurrentHP, unit.MaxHP, unit.CurrentMP, unit.MaxMP, unit.IsAlive, unit.AbilityIds, boundRoot);
            }).ToArray();
            var gauges = System.Linq.Enumerable.Select(state.GetInitiativeGauges(), gauge => new F02Gauge(map.ByKernel(gauge.UnitId).EntityId, gauge.ChargeNumerator, gauge.ChargeDenominator, gauge.Threshold, gauge.RawRateNumerator, gauge.EffectiveRateNumerator, gauge.RateDenominator, gauge.IsReady, gauge.ReadyAtTick, gauge.ModifierPercent, gauge.RemainingOwnActivations)).ToArray();
            var turns = System.Linq.Enumerable.Select(state.GetTurnOrder(), turn => new F02Turn(map.ByKernel(turn.UnitId).EntityId, turn.ActionDelay, turn.NextActionTime)).ToArray();
            var result = state.Result == null ? null : new F02CombatResult(state.Result.WinningTeam, System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(state.Result.SurvivingUnitIds, id => map.ByKernel(id).EntityId)), System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(state.Result.DefeatedUnitIds, id => map.ByKernel(id).EntityId)));
            var replay = new F02State(state.UsesDynamicInitiative, state.UsesPeriodicStatuses, state.UsesElementalAffinity, state.ActiveUnitId == null ? (System.Guid?)null : map.ByKernel(state.ActiveUnitId).EntityId, state.ActiveActivationId, state.CurrentActionTime, state.HasActiveUnitMoved, state.CanAct, state.IsCompleted, rows, gauges, turns, result, null);
            // Gauge and turn-order entity sequences are compared on their own so that a difference
            // in order is caught directly, not only through the byte comparison.
            Need(System.Linq.Enumerable.SequenceEqual(received["gauges"].Items.Select(g => F02ClientWire.Id(g["entityId"])), gauges.Select(g => g.EntityId))
                && System.Linq.Enumerable.SequenceEqual(received["turnOrder"].Items.Select(t => F02ClientWire.Id(t["entityId"])), turns.Select(t => t.EntityId)));
            // Every received unit must exist in the replay under the same entity id (the indexer
            // throws otherwise) and list the same ability ids in the same order.
            var replayUnits = rows.ToDictionary(unit => unit.EntityId);
            foreach (var receivedUnit in received["units"].Items)
                Need(System.Linq.Enumerable.SequenceEqual(
                    receivedUnit["abilityIds"].Items.Select(ability => ability.Text),
                    replayUnits[F02ClientWire.Id(receivedUnit["entityId"])].AbilityIds,
                    System.StringComparer.Ordinal));
            // In the character-kit mode the display encodings of replay and received state must
            // match, and the kernel snapshot must equal bytes; otherwise the full state encoding
            // of the replay must equal bytes.
            if (p2Library?.UsesCharacterKits == true)
            {
                Need(System.Linq.Enumerable.SequenceEqual(
                    F02ClientProjection.EncodeDisplayStateFormat(replay, budget),
                    F02ClientProjection.EncodeDisplayStateFormat(F02ClientProjection.State(received), budget)));
                Need(System.Linq.Enumerable.SequenceEqual(AlphaKitReplaySnapshot.EncodeKernelState(state), bytes));
            }
            else
                Need(System.Linq.Enumerable.SequenceEqual(F02ClientProjection.EncodeStateFormat(replay, budget), bytes));
        }

        /// <summary>
        /// Checks one P2 opening root: the replayed active unit must be the actor, the enemy
        /// response policy must quote a response for that same unit, and the replay must match the
        /// received post-root state.
        /// </summary>
        private void CheckP2Root(CombatState replay, CrossroadsD1EntityMap map, System.Guid actor, F02JsonValue received, byte[] afterBytes, System.Collections.Generic.IReadOnlyList<F02Fact> facts)
        {
            var kernelActor = map.ByEntity(actor).KernelUnitId;
            Need(replay.ActiveUnitId == kernelActor);
            Need(EnemyResponsePolicy.TryResolve(replay, out var quotedEnemy) && quotedEnemy.EnemyUnitId == kernelActor);
            CheckReplayState(replay, map, received, afterBytes);
            // SingleOrDefault throws when more than one fact of a type is present, so each root
            // carries at most one move fact.
            var move = System.Linq.Enumerable.SingleOrDefault(System.Linq.Enumerable.OfType<F02MovedFact>(facts));
            // An accepted quoted move needs a move fact with the same total cost and the identical
            // coordinate sequence; with no accepted move, no move fact is allowed.
            if (quotedEnemy.Move?.Accepted == true)
            {
                var path = quotedEnemy.Move.Path; Need(move != null && move.TotalCost == path.TotalCost && move.Path.Count == path.Coordinates.Count);
                for (int index = 0; index < move.Path.Count; index++) Need(move.Path[index].X == path.Coordinates[index].X && move.Path[index].Z == path.Coordinates[index].Z);
            }
            else Need(move == null);
            var attack = System.Linq.Enumerable.SingleOrDefault(System.Linq.Enumerable.OfType<F02AttackResolvedFact>(facts));
            var ability = System.Linq.Enumerable.SingleOrDefault(System.Linq.Enumerable.OfType<F02AbilityResolvedFact>(facts));
            // An accepted attack takes precedence: when it is present, no ability fact may appear,
            // and target, damage, remaining HP and defeat must match the quote.
            if (quotedEnemy.Attack?.Accepted == true)
            {
                Need(ability == null && attack != null && attack.TargetEntityId == map.ByKernel(quotedEnemy.AttackedUnitId).EntityId
                    && attack.Damage == quotedEnemy.Attack.Damage && attack.TargetRemainingHP == quotedEnemy.Attack.TargetRemainingHP
                    && attack.TargetDefeated == quotedEnemy.Attack.TargetDefeated);
            }
            else if (quotedEnemy.Ability?.Accepted == true)
            {
                var answer = quotedEnemy.Ability;
                Need(attack == null && ability != null && ability.TargetEntityId == map.ByKernel(answer.TargetId).EntityId
                    && ability.AbilityId == answer.AbilityId && ability.MPSpent == answer.MPSpent && ability.Damage == answer.Damage
                    && ability.Healing == answer.Healing && ability.TargetRemainingHP == answer.TargetRemainingHP
                    && ability.TargetDefeated == answer.TargetDefeated);
            }
            else Need(attack == null && ability == null);
        }

        /// <summary>
        /// Compares the unit rows before and after a root and requires the fact list to account for
        /// every observed change, in canonical order.
        /// </summary>
        private void CheckObservedFacts(System.Guid actor, F02State before, F02State after, System.Collections.Generic.IReadOnlyList<F02Fact> facts)
        {
            var beforeUnits = before.Units.ToDictionary(u => u.EntityId); var afterUnits = after.Units.ToDictionary(u => u.EntityId);
            int facings = 0, hp = 0, mp = 0, roots = 0; bool moved = false;
            foreach (var unit in before.Units)
            {
                var other = afterUnits[unit.EntityId];
                // Only the acting entity may change position.
                if (unit.X != other.X || unit.Z != other.Z) { Need(unit.EntityId == actor); moved = true; }
                if (unit.Facing != other.Facing) facings++;
                if (unit.HP != other.HP) hp++;
                if (unit.MP != other.MP) mp++;
                if (!SameRoot(unit.Root, other.Root)) roots++;
            }
            // counts indexes fact classes 0..7; lastClass starts at -1 so any first fact is in
            // order.
            var counts = new int[8]; int lastClass = -1; string lastEntity = null;
            foreach (var fact in facts)
            {
                int factClass; System.Guid? order = null;
                switch (fact)
                {
                    case F02MovedFact move:
                        // A move needs at least two cells, must start where the actor stood before
                        // and end where it stands after.
                        factClass = 0; Need(move.EntityId == actor && moved && move.Path.Count >= 2);
                        var start = move.Path[0]; var end = move.Path[move.Path.Count - 1];
                        Need(start.X == beforeUnits[actor].X && start.Z == beforeUnits[actor].Z
                            && end.X == afterUnits[actor].X && end.Z == afterUnits[actor].Z);
                        for (int index = 1; index < move.Path.Count; index++)
                        {
                            var prior = move.Path[index - 1]; var next = move.Path[index];
                            // Each step must change exactly one coordinate by one: (3,4) to (3,5)
                            // passes, (3,4) to (4,5) does not. The long casts keep the subtraction
                            // from overflowing.
                            Need(System.Math.Abs((long)next.X - prior.X) + System.Math.Abs((long)next.Z - prior.Z) == 1);
                        }
                        break;
                    case F02FacingChangedFact facing:
                        factClass = 1; order = facing.EntityId;
                        Need(facing.Before != facing.After && beforeUnits[facing.EntityId].Facing == facing.Before
                            && afterUnits[facing.EntityId].Facing == facing.After);
                        break;
                    case F02AttackResolvedFact attack:
                        factClass = 2; Need(attack.ActorEntityId == actor);
                        // A basic attack is checked against the catalog ability with id
                        // "BasicAttack", with no healing and no MP spent.
                        CheckReportedEffect("BasicAttack", beforeUnits[actor], afterUnits[actor],
                            beforeUnits[attack.TargetEntityId], afterUnits[attack.TargetEntityId],
                            attack.Damage, 0, 0, attack.TargetRemainingHP, hp, mp);
                        break;
                    case F02AbilityResolvedFact ability:
                        factClass = 2; Need(ability.ActorEntityId == actor);
                        CheckReportedEffect(ability.AbilityId, beforeUnits[actor], afterUnits[actor],
                            beforeUnits[ability.TargetEntityId], afterUnits[ability.TargetEntityId],
                            ability.Damage, ability.Healing, ability.MPSpent, ability.TargetRemainingHP, hp, mp);
                        break;
                    case F02HpChangedFact value:
                        factClass = 3; order = value.EntityId;
                        Need(value.Before != value.After && beforeUnits[value.EntityId].HP == value.Before
                            && afterUnits[value.EntityId].HP == value.After); break;
                    case F02MpChangedFact value:
                        factClass = 4; order = value.EntityId;
                        Need(value.Before != value.After && beforeUnits[value.EntityId].MP == value.Before
                            && afterUnits[value.EntityId].MP == value.After); break;
                    case F02RootChangedFact value:
                        factClass = 5; order = value.EntityId;
                        Need(!SameRoot(value.Before, value.After) && SameRoot(beforeUnits[value.EntityId].Root, value.Before)
                            && SameRoot(afterUnits[value.EntityId].Root, value.After)); break;
                    case F02ActivationChangedFact value:
                        factClass = 6;
                        Need(value.BeforeEntityId == before.ActiveEntityId && value.AfterEntityId == after.ActiveEntityId
                            && value.BeforeActivationVersion == before.ActiveActivationVersion
                            && value.AfterActivationVersion == after.ActiveActivationVersion); break;
                    // Any fact type not matched above is accepted only as a battle-completed fact
                    // on a completed state.
                    default: factClass = 7; Need(fact is F02BattleCompletedFact && after.Completed); break;
                }
                // Facts must appear in ascending class order, and within one class in ascending
                // ordinal order of entity id. Classes without an entity cannot repeat, so an
                // attack and an ability fact in one root fail because both are class 2.
                var entity = order?.ToString("D"); Need(factClass > lastClass || (factClass == lastClass && entity != null && string.CompareOrdinal(lastEntity, entity) < 0));
                counts[factClass]++; lastClass = factClass; lastEntity = entity;
            }
            // Without an attack or ability fact, and outside the kit mode, no HP or MP may change.
            if (counts[2] == 0 && p2Library?.UsesCharacterKits != true) Need(hp == 0 && mp == 0);
            // Each class count must equal the observed differences: one move exactly when the
            // actor moved, one fact per changed facing, HP, MP and root, one activation fact when
            // the active entity or version changed, and one completion fact exactly when
            // completed.
            Need(counts[0] == (moved ? 1 : 0) && counts[1] == facings && counts[3] == hp && counts[4] == mp && counts[5] == roots
                && counts[6] == (before.ActiveEntityId != after.ActiveEntityId || before.ActiveActivationVersion != after.ActiveActivationVersion ? 1 : 0)
                && counts[7] == (after.Completed ? 1 : 0));
        }

        /// <summary>
        /// Checks a reported attack or ability against the arena catalog and the unit rows;
        /// hpChanges and mpChanges are the counts of all units whose HP or MP changed in this root.
        /// </summary>
        private void CheckReportedEffect(string abilityId, F02Unit actorBefore, F02Unit actorAfter, F02Unit targetBefore,
            F02Unit targetAfter, int damage, int healing, int spent, int reportedRemaining, int hpChanges, int mpChanges)
        {
            var ability = content.AbilityCatalog.Abilities.FirstOrDefault(a => a.Id == abilityId);
            // In the kit mode only the ability's existence and MP cost are checked; the kernel
            // replay covers the rest.
            if (p2Library?.UsesCharacterKits == true)
            {
                Need(ability != null && ability.MPCost == spent);
                return;
            }
            Need(ability != null && ability.MPCost == spent && targetBefore.IsAlive);
            long expected;
            if (ability.Effect.Kind == AbilityEffectKind.Heal)
            {
                // Healing may not exceed the missing HP: at HP 30 of 50, healing 15 gives 45,
                // while healing 25 fails.
                Need(damage == 0 && healing >= 0 && healing <= targetBefore.MaxHP - (long)targetBefore.HP);
                expected = targetBefore.HP + (long)healing;
            }
            else
            {
                Need((ability.Effect.Kind == AbilityEffectKind.PhysicalDamage || ability.Effect.Kind == AbilityEffectKind.MagicDamage)
                    && healing == 0 && damage >= 0);
                // Remaining HP is floored at zero: HP 12 taking 20 damage gives 0.
                expected = System.Math.Max(0L, (long)targetBefore.HP - (long)damage);
            }
            Need(expected == reportedRemaining && expected == targetAfter.HP && actorBefore.MP - (long)spent == actorAfter.MP);
            // Only the target may change HP, and only the actor may change MP, and only when MP
            // was spent.
            Need(hpChanges == (targetBefore.HP == targetAfter.HP ? 0 : 1) && mpChanges == (spent == 0 ? 0 : 1));
        }

        /// <summary>
        /// Two null roots are equal and a null root never equals a non-null one; otherwise every
        /// field must match.
        /// </summary>
        private static bool SameRoot(F02Root a, F02Root b) => a == null || b == null ? ReferenceEquals(a, b)
            : a.Id == b.Id && a.SourceEntityId == b.SourceEntityId && a.TargetEntityId == b.TargetEntityId
                && a.SourceAbilityId == b.SourceAbilityId && a.RemainingOwnActivations == b.RemainingOwnActivations;

        /// <summary>
        /// One verified point in a battle's command chain. Each accepted receipt produces a new
        /// head with Version one higher, and the previous head stays unchanged and can still be
        /// inspected.
        /// </summary>
        internal sealed class CommandHead
        {
            private readonly CrossroadsD1StartReader reader; private readonly Opening opening;
            private readonly CrossroadsD1ClientLeaves leaves; private readonly int maximumRoots;
            private readonly string context;
            private readonly System.Collections.Generic.IReadOnlyList<byte> originalReceipt;
            private readonly System.Guid acceptedCommandId;
            private readonly string acceptedReceiptSha256;
            /// <summary>
            /// Link to the head this one was derived from; null for the opening head.
            /// RebuildKitReplay walks it back to version 0.
            /// </summary>
            private readonly CommandHead priorKitHead;
            /// <summary>
            /// The player intent of this head's first root, replayed into the kernel when later
            /// heads rebuild the kit state.
            /// </summary>
            private readonly F02Intent kitPlayerIntent;

            internal System.Guid Battle => opening.Entities.Identity.BattleId; internal string ContextSha256 => context;
            /// <summary>
            /// Version stays 0 on the opening head because only the successor constructor assigns
            /// it.
            /// </summary>
            internal long Version { get; } internal F02State State { get; } internal string StateSha256 { get; }
            internal string Tip { get; } internal System.Collections.Generic.IReadOnlyList<Root> Roots { get; }
            /// <summary>
            /// Set only when the receipt was inspected against this client's own original command.
            /// </summary>
            internal OriginalCommand MatchedRequest { get; } internal bool OwnRequestMatched => MatchedRequest != null;

            /// <summary>
            /// Fresh object per head; OriginalCommand keeps a reference to it, so identity
            /// comparison shows which head a command was built on.
            /// </summary>
            private readonly object stamp = new object();

            /// <summary>
            /// Opening head: no roots, and the state hash is recomputed from the opening's ready
            /// state instead of being taken from the body.
            /// </summary>
            private CommandHead(CrossroadsD1StartReader reader, Opening opening, string context, int maximumRoots)
            {
                this.reader = reader; this.opening = opening; this.context = context;
                this.maximumRoots = maximumRoots;
                leaves = new CrossroadsD1ClientLeaves(reader.identity, reader.content, opening.Entities);
                State = opening.State; Tip = opening.TranscriptSha256; Roots = System.Array.AsReadOnly(System.Array.Empty<Root>());
                StateSha256 = CrossroadsD1Frames.Digest(F02ClientProjection.EncodeStateFormat(State, reader.budget));
            }

            private CommandHead(CommandHead prior, F02State state, string stateHash, string tip,
                Root[] roots, byte[] receipt, OriginalCommand request, System.Guid commandId, string receiptSha256, F02Intent replayIntent)
            {
                priorKitHead = prior; kitPlayerIntent = replayIntent;
                reader = prior.reader; opening = prior.opening; context = prior.context;
                maximumRoots = prior.maximumRoots; leaves = prior.leaves; State = state;
                // The checked increment throws OverflowException instead of wrapping; Inspect
                // already keeps Version far below that limit.
                StateSha256 = stateHash; Tip = tip; Version = checked(prior.Version + 1); Roots = System.Array.AsReadOnly(roots);
                MatchedRequest = request; originalReceipt = System.Array.AsReadOnly(receipt);
                acceptedCommandId = commandId; acceptedReceiptSha256 = receiptSha256;
            }

            /// <summary>
            /// Bounds the size and returns a private clone, so later changes by the caller cannot
            /// affect stored bytes.
            /// </summary>
            private static byte[] CopyBounded(byte[] source, F02ParseBudget budget)
            {
                Need(source != null && source.Length > 0 && source.Length <= budget.MaximumInputBytes);
                return (byte[])source.Clone();
            }

            /// <summary>
            /// The opening body must hash to the trusted receipt digest, then it is fully re-read
            /// with the known battle and context pinned.
            /// </summary>
            internal static CommandHead FromOpening(CrossroadsD1StartReader reader, byte[] openingBytes,
                System.Guid knownBattle, string knownContext, string originalReceiptSha256, int maximumRoots)
            {
                // maximumRoots must be positive and fit the budget's array limit; it caps the
                // roots a later receipt may contain.
                Need(reader != null && knownBattle != System.Guid.Empty && !string.IsNullOrEmpty(knownContext)
                    && maximumRoots > 0 && maximumRoots <= reader.budget.MaximumArrayItems);
                byte[] opening = CopyBounded(openingBytes, reader.budget);
                Need(CrossroadsD1Frames.Digest(opening) == originalReceiptSha256);
                Opening read = reader.Read(opening, knownBattle, null, knownContext);
                return new CommandHead(reader, read, knownContext, maximumRoots);
            }

            /// <summary>
            /// Encodes the player's command for the current version and active activation, then
            /// parses it back through RetainOriginal so self-built and retained bodies pass the
            /// same checks.
            /// </summary>
            internal OriginalCommand EncodeOriginal(System.Guid key, System.Guid actor, F02Intent intent)
            {
                Need(key != System.Guid.Empty && intent != null && !State.Completed
                    && State.ActiveActivationVersion != null);
                byte[] bytes = F02ClientCommands.CommandBytes(key, Version, State.ActiveActivationVersion.Value,
                    actor, intent, reader.budget);
                return RetainOriginal(bytes, key);
            }

            internal OriginalCommand RetainOriginal(byte[] originalBody, System.Guid originalKey)
                => new OriginalCommand(this, originalBody, originalKey);

            /// <summary>
            /// The original must have been built on this exact head, not an earlier or later one.
            /// </summary>
            internal CommandHead InspectOwn(OriginalCommand original, byte[] receipt, string trustedReceiptSha256)
            {
                Need(original != null && original.BelongsTo(this));
                return Inspect(receipt, trustedReceiptSha256, original);
            }

            /// <summary>
            /// Inspects a receipt without an original command, so no command id or request frame is
            /// compared.
            /// </summary>
            internal CommandHead InspectHistory(byte[] receipt, string trustedReceiptSha256)
                => Inspect(receipt, trustedReceiptSha256, null);

            /// <summary>
            /// Allowed only on a completed head that has a result and came from an inspected
            /// receipt; the opening head has no receipt and is refused.
            /// </summary>
            internal CrossroadsD1RewardReceipt ReadEconomicAttachment(byte[] bytes, int expectedLength,
                string expectedDigest, string admittedEconomicProfileSha256, CrossroadsD1RewardReceipt previous)
            {
                Need(State.Completed && State.Result != null && originalReceipt != null);
                return CrossroadsD1RewardReceipt.Read(bytes, expectedLength, expectedDigest, reader.ProfileSha256,
                    admittedEconomicProfileSha256, reader.account, Battle, reader.key, context, acceptedCommandId,
                    Version, acceptedReceiptSha256, State.Result.WinningTeam, opening.CapturedUnits, reader.budget, previous);
            }

            /// <summary>
            /// Returns this head's retained receipt again when the same original command is
            /// presented and the offered bytes are identical and hash to the trusted digest.
            /// </summary>
            internal System.Collections.Generic.IReadOnlyList<byte> RecoverOwn(OriginalCommand original, byte[] receipt, string trustedReceiptSha256)
            {
                Need(MatchedRequest != null && original != null && original.BelongsToPrevious(MatchedRequest));
                byte[] bytes = CopyBounded(receipt, reader.budget);
                Need(CrossroadsD1Frames.Digest(bytes) == trustedReceiptSha256
                    && System.Linq.Enumerable.SequenceEqual(originalReceipt, bytes));
                return originalReceipt;
            }

            /// <summary>
            /// Builds the successor head from a receipt: every root is verified in order, the
            /// transcript chain continues from this head's tip, and the final state must hand the
            /// turn back to the player.
            /// </summary>
            private CommandHead Inspect(byte[] receipt, string trustedReceiptSha256, OriginalCommand original)
            {
                // 9007199254740991 is 2^53 - 1, the largest integer a double holds exactly, so
                // Version + 1 stays exactly representable.
                Need(!State.Completed && Version < 9007199254740991);
                byte[] bytes = CopyBounded(receipt, reader.budget);
                Need(CrossroadsD1Frames.Digest(bytes) == trustedReceiptSha256);
                var root = CrossroadsD1CommandShape.Read(bytes, reader.budget, maximumRoots,
                    reader.p2Library?.UsesCharacterKits == true);
                var command = F02ClientWire.Id(root["commandId"]);
                // The receipt must be for this battle and context and report stateVersion one
                // above this head; for an own command the command id must be the original key.
                Need(F02ClientWire.Id(root["battleId"]) == Battle && root["contextSha256"].Text == context
                    && root["stateVersion"].Number == Version + 1
                    && (original == null || original.Key == command));
                F02State before = State, after = before;
                byte[] afterBytes = null;
                string afterHash = StateSha256;
                string tip = Tip;
                var acceptedRoots = new Root[root["roots"].Items.Count];
                // The kit replay is rebuilt from the opening through every earlier head on each
                // inspection.
                var replayState = reader.p2Library?.UsesCharacterKits == true ? RebuildKitReplay() : null;
                F02Intent replayIntent = null;
                for (int index = 0; index < acceptedRoots.Length; index++)
                {
                    var item = root["roots"].Items[index];
                    var actor = F02ClientWire.Id(item["actorEntityId"]);
                    var activationBefore = F02ClientWire.NullableDecimal(item["activationBefore"]);
                    var activationAfter = F02ClientWire.NullableDecimal(item["activationAfter"]);
                    // The first root must be played by an Account-controlled entity and every
                    // later one by ServerNpc, each starting from the previous root's hash and
                    // activation.
                    Need(!before.Completed && before.ActiveEntityId == actor
                        && opening.Entities.ByEntity(actor).Controller == (index == 0 ? "Account" : "ServerNpc")
                        && item["preStateSha256"].Text == afterHash
                        && before.ActiveActivationVersion == activationBefore);
                    F02Intent playerIntent = null;
                    if (index == 0)
                    {
                        // Only the first root carries the expected state and activation versions,
                        // and they must match this head.
                        Need(item["expectedStateVersion"].Number == Version
                            && F02ClientWire.NullableDecimal(item["expectedActivationVersion"])
                                == activationBefore);
                        playerIntent = CrossroadsD1CommandFrames.PlayerIntent(item["intent"], reader.budget);
                        replayIntent = playerIntent;
                        if (playerIntent.TargetEntityId != null)
                            opening.Entities.ByEntity(playerIntent.TargetEntityId.Value);
                        if (original != null)
                        {
                            // For an own command the request frame rebuilt from the receipt must
                            // equal the original's frame byte for byte.
                            byte[] expectedRequest = CrossroadsD1CommandFrames.Request(reader.budget,
                                reader.account, Battle, context, command, Version,
                                activationBefore.Value, actor, playerIntent);
                            Need(System.Linq.Enumerable.SequenceEqual(original.Frame, expectedRequest));
                        }
                    }
                    after = F02ClientProjection.State(item["stateAfter"]);
                    leaves.CheckState(after);
                    // Activation must rise unless the battle ended, with one exception: the
                    // player's first root may keep the same activation when the same actor stays
                    // active, so 7 to 7 passes for a player move, while an NPC root from 7 to 7
                    // fails.
                    Need(after.ActiveActivationVersion == activationAfter
                        && (after.Completed || activationAfter > activationBefore
                            || (index == 0 && activationAfter == activationBefore
                                && after.ActiveEntityId == actor)));
                    afterBytes = F02ClientProjection.EncodeStateFormat(after, reader.budget);
                    string postHash = CrossroadsD1Frames.Digest(afterBytes);
                    Need(postHash == item["postStateSha256"].Text);
                    var facts = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(item["facts"].Items, F02ClientProjection.Fact));
                    foreach (var fact in facts) leaves.CheckFactAgainstCheckedState(fact, after);
                    if (replayState != null)
                    {
                        ApplyKitRoot(replayState, actor, playerIntent, index == 0, facts);
                        reader.CheckReplayState(replayState, opening.Entities, item["stateAfter"], afterBytes);
                    }
                    reader.CheckObservedFacts(actor, before, after, facts);
                    // Without kit replay, the player's action is checked directly against the
                    // intent and state difference.
                    if (index == 0 && replayState == null) CheckPlayerAction(playerIntent, actor, before, after, facts, afterBytes);
                    // Expected state and activation versions go into the link only for the
                    // player's root and are null for NPC roots.
                    byte[] linkBytes = CrossroadsD1CommandFrames.Link(reader.budget, tip, context,
                        Battle, command, Version + 1, index, actor,
                        index == 0 ? Version : (long?)null, index == 0 ? activationBefore : null,
                        activationBefore, activationAfter, afterHash, postHash, playerIntent, facts);
                    tip = CrossroadsD1Frames.Digest(linkBytes);
                    Need(tip == item["transcriptSha256"].Text);
                    acceptedRoots[index] = new Root(actor, after, facts, linkBytes, tip);
                    before = after;
                    afterHash = postHash;
                }
                after = F02ClientProjection.State(root["state"]); leaves.CheckState(after);
                if (replayState != null) reader.CheckReplayState(replayState, opening.Entities, root["state"], afterBytes);
                Need(System.Linq.Enumerable.SequenceEqual(F02ClientProjection.EncodeStateFormat(after, reader.budget), afterBytes)
                    && afterHash == root["stateSha256"].Text && tip == root["transcriptSha256"].Text
                    && (after.Completed || opening.Entities.ByEntity(after.ActiveEntityId.Value).Controller == "Account"));
                // before already holds the last root's state, which the preceding check ties to
                // the receipt's final state.
                return new CommandHead(this, before, afterHash, tip,
                    acceptedRoots, bytes, original, command, trustedReceiptSha256, replayIntent);
            }

            /// <summary>
            /// Ties the player's root to the intent: the kinds of fact present must match the
            /// intent kind exactly, and a move must change nothing but the actor's cell and the
            /// moved flag.
            /// </summary>
            private void CheckPlayerAction(F02Intent intent, System.Guid actor, F02State before, F02State after,
                F02Fact[] facts, byte[] encodedAfter)
            {
                var movement = System.Linq.Enumerable.SingleOrDefault(System.Linq.Enumerable.OfType<F02MovedFact>(facts));
                var attack = System.Linq.Enumerable.SingleOrDefault(System.Linq.Enumerable.OfType<F02AttackResolvedFact>(facts));
                var ability = System.Linq.Enumerable.SingleOrDefault(System.Linq.Enumerable.OfType<F02AbilityResolvedFact>(facts));
                Need((movement != null) == (intent.Kind == "Move")
                    && (attack != null) == (intent.Kind == "BasicAttack")
                    && (ability != null) == (intent.Kind == "UseAbility"));
                if (movement != null)
                {
                    var destination = movement.Path[movement.Path.Count - 1];
                    // The destination must be the intent's cell, and the unit may not have moved
                    // earlier in this activation.
                    Need(destination.X == intent.X && destination.Z == intent.Z && !before.HasActiveUnitMoved);
                    var actorBefore = System.Linq.Enumerable.Single(before.Units, u => u.EntityId == actor);
                    Need(actorBefore.Root == null);
                    // Rebuilds the expected post-move state, with only the actor relocated and
                    // HasActiveUnitMoved set, and requires it to encode to exactly the received
                    // bytes.
                    var relocated = new F02Unit(actor, actorBefore.Team, destination.X, destination.Z,
                        actorBefore.Facing, actorBefore.HP, actorBefore.MaxHP, actorBefore.MP, actorBefore.MaxMP,
                        actorBefore.IsAlive, actorBefore.AbilityIds, actorBefore.Root);
                    var rows = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(before.Units,
                        u => u.EntityId == actor ? relocated : u));
                    Need(System.Linq.Enumerable.SequenceEqual(
                        F02ClientProjection.EncodeStateFormat(new F02State(before.UsesDynamicInitiative,
                            before.UsesPeriodicStatuses, before.UsesElementalAffinity, before.ActiveEntityId,
                            before.ActiveActivationVersion, before.CurrentActionTime, true, before.CanAct,
                            before.Completed, rows, before.Gauges, before.TurnOrder, before.Result, null), reader.budget),
                        encodedAfter));
                }
                if (attack != null) Need(attack.TargetEntityId == intent.TargetEntityId);
                if (ability != null) Need(ability.TargetEntityId == intent.TargetEntityId
                    && ability.AbilityId == intent.AbilityId);
                // Ending the turn must leave the actor facing as requested and either complete the
                // battle or advance the activation.
                if (intent.Kind == "EndTurn")
                {
                    var afterActor = System.Linq.Enumerable.Single(after.Units, u => u.EntityId == actor);
                    Need(afterActor.Facing == intent.Facing && (after.Completed || after.ActiveActivationVersion > before.ActiveActivationVersion));
                }
            }

            /// <summary>
            /// Returns a freshly rebuilt kernel state on each call, so the caller may change it
            /// without affecting this head.
            /// </summary>
            internal IxlaLix.Tactics.Combat.CombatState CreateKitPreviewState()
                => RebuildKitReplay();

            /// <summary>
            /// Replays the kernel from the captured witnesses. Each opening root must be quoted for
            /// its own actor and match its kit snapshot, and then every earlier head is applied
            /// oldest first.
            /// </summary>
            private IxlaLix.Tactics.Combat.CombatState RebuildKitReplay()
            {
                Need(reader.p2Library?.UsesCharacterKits == true);
                var state = reader.p2Library.CreateOpening(opening.CapturedWitnesses);
                foreach (var item in opening.Roots)
                {
                    Need(EnemyResponsePolicy.TryResolve(state, out var quoted)
                        && quoted.EnemyUnitId == opening.Entities.ByEntity(item.Actor).KernelUnitId);
                    Need(System.Linq.Enumerable.SequenceEqual(AlphaKitReplaySnapshot.EncodeKernelState(state), item.After.KitSnapshot));
                }
                Need(System.Linq.Enumerable.SequenceEqual(AlphaKitReplaySnapshot.EncodeKernelState(state), opening.State.KitSnapshot));
                var commands = new System.Collections.Generic.Stack<CommandHead>();
                // Heads are pushed from this one back to version 0; the count check allows at most
                // 4096 of them, so a head at version 4097 is refused.
                for (var cursor = this; cursor.Version > 0; cursor = cursor.priorKitHead)
                {
                    Need(commands.Count < 4096 && cursor.priorKitHead != null && cursor.kitPlayerIntent != null);
                    commands.Push(cursor);
                }
                while (commands.Count > 0)
                {
                    var head = commands.Pop();
                    for (int index = 0; index < head.Roots.Count; index++)
                    {
                        var item = head.Roots[index];
                        // Only the first root of each head replays a player intent; the rest
                        // follow the enemy policy. facts is null because these roots were already
                        // checked.
                        ApplyKitRoot(state, item.Actor, index == 0 ? head.kitPlayerIntent : null, index == 0, null);
                        Need(System.Linq.Enumerable.SequenceEqual(
                            AlphaKitReplaySnapshot.EncodeKernelState(state), item.After.KitSnapshot));
                    }
                }
                Need(System.Linq.Enumerable.SequenceEqual(AlphaKitReplaySnapshot.EncodeKernelState(state), State.KitSnapshot));
                return state;
            }

            /// <summary>
            /// Advances the kernel by one root. The active unit must be the actor on the Player or
            /// Enemy team as appropriate, and when facts are given, the reported move, attack and
            /// ability must match what the kernel produced.
            /// </summary>
            private void ApplyKitRoot(IxlaLix.Tactics.Combat.CombatState state, System.Guid actor,
                F02Intent intent, bool player, System.Collections.Generic.IReadOnlyList<F02Fact> facts)
            {
                var kernelActor = opening.Entities.ByEntity(actor).KernelUnitId;
                Need(state.ActiveUnitId == kernelActor && state.GetUnit(kernelActor).Team == (player ? CombatTeam.Player : CombatTeam.Enemy));
                IxlaLix.Tactics.Combat.MoveResult movedResult = null;
                IxlaLix.Tactics.Combat.AttackResult attackedResult = null;
                IxlaLix.Tactics.Combat.AbilityResult abilityResult = null;
                string attackedKernelId = null;
                if (!player)
                {
                    Need(EnemyResponsePolicy.TryResolve(state, out var quoted) && quoted.EnemyUnitId == kernelActor);
                    movedResult = quoted.Move?.Accepted == true ? quoted.Move : null;
                    attackedResult = quoted.Attack?.Accepted == true ? quoted.Attack : null;
                    attackedKernelId = quoted.AttackedUnitId;
                    // An accepted quoted ability counts only when no attack was accepted,
                    // mirroring the precedence in CheckP2Root.
                    abilityResult = attackedResult == null && quoted.Ability?.Accepted == true ? quoted.Ability : null;
                }
                else
                {
                    Need(intent != null);
                    switch (intent.Kind)
                    {
                        case "Move":
                            movedResult = state.Move(kernelActor, new IxlaLix.Tactics.Combat.GridCoordinate(intent.X.Value, intent.Z.Value));
                            Need(movedResult.Accepted); break;
                        case "BasicAttack":
                            attackedKernelId = opening.Entities.ByEntity(intent.TargetEntityId.Value).KernelUnitId;
                            attackedResult = state.BasicAttack(kernelActor, attackedKernelId);
                            Need(attackedResult.Accepted); break;
                        case "UseAbility":
                            abilityResult = state.UseAbility(kernelActor, intent.AbilityId,
                                opening.Entities.ByEntity(intent.TargetEntityId.Value).KernelUnitId);
                            Need(abilityResult.Accepted); break;
                        // EndTurn is the only intent kind whose result is not required to be
                        // accepted here.
                        case "EndTurn": state.EndTurn(kernelActor, intent.Facing.Value); break;
                        default: Need(false); break;
                    }
                }
                // A null facts list means a replay-only call, where the comparison is skipped.
                if (facts == null) return;
                var move = System.Linq.Enumerable.SingleOrDefault(System.Linq.Enumerable.OfType<F02MovedFact>(facts));
                var attack = System.Linq.Enumerable.SingleOrDefault(System.Linq.Enumerable.OfType<F02AttackResolvedFact>(facts));
                var ability = System.Linq.Enumerable.SingleOrDefault(System.Linq.Enumerable.OfType<F02AbilityResolvedFact>(facts));
                Need((movedResult != null) == (move != null) && (attackedResult != null) == (attack != null)
                    && (abilityResult != null) == (ability != null));
                if (movedResult != null)
                {
                    Need(move.EntityId == actor && move.TotalCost == movedResult.Path.TotalCost
                        && move.Path.Count == movedResult.Path.Coordinates.Count);
                    for (int index = 0; index < move.Path.Count; index++)
                        Need(move.Path[index].X == movedResult.Path.Coordinates[index].X
                            && move.Path[index].Z == movedResult.Path.Coordinates[index].Z);
                }
                if (attackedResult != null)
                {
                    Need(attack.ActorEntityId == actor && attack.TargetEntityId == opening.Entities.ByKernel(attackedKernelId).EntityId
                        && attack.Damage == attackedResult.Damage && attack.TargetRemainingHP == attackedResult.TargetRemainingHP
                        && attack.TargetDefeated == attackedResult.TargetDefeated);
                }
                if (abilityResult != null)
                {
                    Need(ability.ActorEntityId == actor && ability.TargetEntityId == opening.Entities.ByKernel(abilityResult.TargetId).EntityId
                        && ability.AbilityId == abilityResult.AbilityId && ability.MPSpent == abilityResult.MPSpent
                        && ability.Damage == abilityResult.Damage && ability.Healing == abilityResult.Healing
                        && ability.TargetRemainingHP == abilityResult.TargetRemainingHP
                        && ability.TargetDefeated == abilityResult.TargetDefeated);
                }
            }

            /// <summary>
            /// This client's own command body, parsed and checked against the head it was built
            /// for; the head's stamp is kept so later calls can tell whether it belongs to a given
            /// head.
            /// </summary>
            internal sealed class OriginalCommand
            {
                private readonly object headStamp;
                internal System.Collections.Generic.IReadOnlyList<byte> Bytes { get; }
                internal System.Collections.Generic.IReadOnlyList<byte> Frame { get; }
                internal string Fingerprint { get; }
                internal System.Guid Key { get; }
                internal System.Guid Actor { get; }
                internal F02Intent Intent { get; }

                internal OriginalCommand(CommandHead prior, byte[] bytes, System.Guid originalKey)
                {
                    Need(prior != null && originalKey != System.Guid.Empty);
                    var head = prior; headStamp = prior.stamp;
                    byte[] owned = CommandHead.CopyBounded(bytes, head.reader.budget);
                    var root = F02ClientJson.Read(owned, F02WireKind.Command, head.reader.budget);
                    Key = F02ClientWire.Id(root["commandId"]);
                    Actor = F02ClientWire.Id(root["actorEntityId"]);
                    var activation = F02ClientWire.NullableDecimal(root["expectedActivationVersion"]);
                    // The command must target the head's version and current activation, come from
                    // the active Account-controlled entity, and carry the expected key.
                    Need(Key == originalKey && !head.State.Completed && head.Version < 9007199254740991
                        && root["expectedStateVersion"].Number == head.Version && activation != null
                        && activation == head.State.ActiveActivationVersion
                        && Actor == head.State.ActiveEntityId && head.opening.Entities.ByEntity(Actor).Controller == "Account");
                    Intent = CrossroadsD1CommandFrames.PlayerIntent(root["intent"], head.reader.budget);
                    if (Intent.TargetEntityId != null) head.opening.Entities.ByEntity(Intent.TargetEntityId.Value);
                    // The request frame is rebuilt from the parsed fields; Inspect compares a
                    // receipt's rebuilt request with it, and its digest is Fingerprint.
                    byte[] request = CrossroadsD1CommandFrames.Request(head.reader.budget, head.reader.account,
                        head.Battle, head.context, Key, head.Version, activation.Value, Actor, Intent);
                    Bytes = System.Array.AsReadOnly(owned); Frame = System.Array.AsReadOnly(request);
                    Fingerprint = CrossroadsD1Frames.Digest(request);
                }

                /// <summary>
                /// Used by RecoverOwn with the head's MatchedRequest: both commands must come from
                /// the same head and share key and request frame.
                /// </summary>
                internal bool BelongsToPrevious(OriginalCommand retained)
                    => ReferenceEquals(headStamp, retained.headStamp) && Key == retained.Key
                        && System.Linq.Enumerable.SequenceEqual(Frame, retained.Frame);
                internal bool BelongsTo(CommandHead candidate) => ReferenceEquals(headStamp, candidate.stamp);
            }
        }

        /// <summary>
        /// One verified activation: the actor, its checked state, its facts, the link frame and the
        /// transcript digest that includes it.
        /// </summary>
        internal sealed class Root
        {
            internal Root(System.Guid actor, F02State after, F02Fact[] facts, byte[] frame, string digest)
            { Actor = actor; After = after; Facts = System.Array.AsReadOnly(facts); LinkFrame = System.Array.AsReadOnly(frame); TranscriptSha256 = digest; }
            internal System.Guid Actor { get; } internal F02State After { get; }
            internal System.Collections.Generic.IReadOnlyList<F02Fact> Facts { get; }
            internal System.Collections.Generic.IReadOnlyList<byte> LinkFrame { get; }
            internal string TranscriptSha256 { get; }
        }

        /// <summary>
        /// The verified opening that CommandHead starts from, with its raw body kept so a retained
        /// Opening can be compared byte for byte.
        /// </summary>
        internal sealed class Opening
        {
            internal Opening(CrossroadsD1EntityMap entities, CrossroadsD1KitResolution.Binding[] units,
                long formationVersion, string created, string expires, F02State initial, F02State ready,
                Root[] roots, byte[] context, byte[] seed, string tip, byte[] original,
                CrossroadsD1P2Library.Witness[] witnesses = null)
            {
                // Captured units are stored sorted by slot; OrderBy is stable, and slots are
                // unique after resolution.
                Entities = entities; CapturedUnits = System.Array.AsReadOnly(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(units, u => u.Slot)));
                FormationVersion = formationVersion; CreatedAt = created; ExpiresAt = expires; Initial = initial;
                State = ready; Roots = System.Array.AsReadOnly(roots); ContextFrame = System.Array.AsReadOnly(context);
                SeedFrame = System.Array.AsReadOnly(seed); TranscriptSha256 = tip; OriginalBody = System.Array.AsReadOnly(original);
                // Openings outside the P2 mode carry an empty witness list instead of null.
                CapturedWitnesses = System.Array.AsReadOnly(witnesses ?? System.Array.Empty<CrossroadsD1P2Library.Witness>());
            }
            internal CrossroadsD1EntityMap Entities { get; } internal long FormationVersion { get; }
            internal System.Collections.Generic.IReadOnlyList<CrossroadsD1KitResolution.Binding> CapturedUnits { get; }
            internal System.Collections.Generic.IReadOnlyList<CrossroadsD1P2Library.Witness> CapturedWitnesses { get; }
            internal string CreatedAt { get; } internal string ExpiresAt { get; } internal F02State Initial { get; } internal F02State State { get; }
            internal System.Collections.Generic.IReadOnlyList<Root> Roots { get; } internal System.Collections.Generic.IReadOnlyList<byte> ContextFrame { get; }
            internal System.Collections.Generic.IReadOnlyList<byte> SeedFrame { get; } internal string TranscriptSha256 { get; }
            internal System.Collections.Generic.IReadOnlyList<byte> OriginalBody { get; }
        }
    }
}
