/*
 * Builds a verified two-way index between entity ids and kernel unit ids for a Crossroads opening
 * of ten entities, five of them player-owned. The constructor first matches the response identity
 * against the expected account, request key and optional battle. It then copies the trusted
 * placements and checks each binding against its placement team, controller, ownership and
 * uniqueness. Kits are resolved for player entities during this check. Bindings are stored sorted
 * by kernel id and can be looked up by entity or by kernel id. RequireSameEntities compares the
 * map with a prior one during recovery.
 */
using System;
using IxlaLix.Tactics.Combat;
using System.Collections.Generic;

namespace IxlaLix.Tactics.OnlinePve02.Client
{
	internal sealed class CrossroadsD1EntityMap
	{
		internal readonly struct ResponseIdentity
		{
			internal ResponseIdentity(Guid accountId, Guid requestKey, Guid battleId) { AccountId = accountId; RequestKey = requestKey; BattleId = battleId; }
			internal Guid AccountId { get; }
			internal Guid RequestKey { get; }
			internal Guid BattleId { get; }
		}
		/// <summary>
		/// Ten entities in all, and exactly five of them must be player-owned.
		/// </summary>
		private const int Entities = 10, Players = 5;
		internal ResponseIdentity Identity { get; }
		internal IReadOnlyList<F02Binding> Bindings { get; }
		private readonly CrossroadsD1KitResolution kits;
		private readonly Dictionary<Guid, F02Binding> byEntity = new Dictionary<Guid, F02Binding>(Entities);
		private readonly Dictionary<string, F02Binding> byKernel = new Dictionary<string, F02Binding>(Entities, StringComparer.Ordinal);

		internal CrossroadsD1EntityMap(Guid expectedAccount, Guid expectedKey, Guid? knownBattle, ResponseIdentity response,
			CrossroadsD1KitResolution.CatalogIdentity placementProfile,
			IReadOnlyDictionary<string, CombatTeam> verifiedPlacements,
			CrossroadsD1KitResolution resolvedKits,
			IReadOnlyList<F02Binding> entityBindings)
		{
			// If knownBattle is null, any non-empty battle id is accepted. If it is set, the
			// response must carry that exact battle id.
			if (expectedAccount == Guid.Empty || expectedKey == Guid.Empty || response.AccountId != expectedAccount || response.RequestKey != expectedKey || response.BattleId == Guid.Empty || knownBattle.HasValue && knownBattle.Value != response.BattleId) throw new ArgumentException("Crossroads opening does not match the expected account, request or battle.");
			if (!placementProfile.IsSupported || verifiedPlacements == null || verifiedPlacements.Count != Entities || resolvedKits == null || entityBindings == null || entityBindings.Count != Entities) throw new ArgumentException("Crossroads requires the supported profile and all ten placements.");
			var placements = new Dictionary<string, CombatTeam>(Entities, StringComparer.Ordinal);
			foreach (var pair in verifiedPlacements)
			{
				// Each placement team must be Player or Enemy, and keys must be non-empty.
				// Dictionary.Add rejects a repeated key.
				if (placements.Count == Entities || string.IsNullOrEmpty(pair.Key) || pair.Value != CombatTeam.Player && pair.Value != CombatTeam.Enemy) throw new ArgumentException("Invalid trusted Crossroads placement.");
				placements.Add(pair.Key, pair.Value);
			}
			var owned = new HashSet<Guid>();
			var bindings = new F02Binding[Entities];
			for (var index = 0; index < Entities; index++)
			{
				var binding = entityBindings[index];
				CombatTeam placedTeam;
				// An entity id may not reuse the account, request or battle id. Its kernel id must
				// name a placement with the same team, and neither id may repeat. Ten bindings
				// over ten placements with unique kernel ids therefore use each placement exactly
				// once.
				if (binding == null || binding.EntityId == Guid.Empty || binding.EntityId == response.AccountId || binding.EntityId == response.RequestKey || binding.EntityId == response.BattleId || string.IsNullOrEmpty(binding.KernelUnitId) || !placements.TryGetValue(binding.KernelUnitId, out placedTeam) || placedTeam != binding.Team || byEntity.ContainsKey(binding.EntityId) || byKernel.ContainsKey(binding.KernelUnitId)) throw new ArgumentException("Invalid or duplicate Crossroads entity binding.");
				if (placedTeam == CombatTeam.Player)
				{
					// Player entities must be controlled by "Account" and carry an owned unit
					// instance id that no other binding uses.
					if (binding.Controller != "Account" || !binding.OwnedUnitInstanceId.HasValue || !owned.Add(binding.OwnedUnitInstanceId.Value)) throw new ArgumentException("Invalid owned Crossroads entity.");
					// Runs kit resolution for every player entity during construction. The
					// returned kit is not kept; PlayerKit resolves it again on each call.
					resolvedKits.Resolve(binding.KernelUnitId, binding.OwnedUnitInstanceId.Value);
				}
				else if (binding.Controller != "ServerNpc" || binding.OwnedUnitInstanceId.HasValue) throw new ArgumentException("Invalid Crossroads NPC entity.");
				byEntity.Add(binding.EntityId, binding);
				byKernel.Add(binding.KernelUnitId, binding);
				bindings[index] = binding;
			}
			// The owned-instance count must be exactly five. For example, placements with six
			// Player teams give six owned ids and are rejected. An owned instance id may also
			// never equal any entity id.
			if (owned.Count != Players || owned.Overlaps(byEntity.Keys)) throw new ArgumentException("Invalid Crossroads ownership count or entity/instance collision.");
			// Ordinal sorting makes Bindings independent of input order. For example, "E10" sorts
			// before "E2".
			Array.Sort(bindings, (left, right) => string.CompareOrdinal(left.KernelUnitId, right.KernelUnitId));
			Identity = response; kits = resolvedKits; Bindings = Array.AsReadOnly(bindings);
		}

		internal F02Binding ByEntity(Guid entityId)
		{ if (!byEntity.TryGetValue(entityId, out var b)) throw new ArgumentException("Unknown Crossroads entity."); return b; }
		internal F02Binding ByKernel(string kernelUnitId)
		{ if (kernelUnitId == null || !byKernel.TryGetValue(kernelUnitId, out var b)) throw new ArgumentException("Unknown Crossroads placement."); return b; }
		internal CrossroadsD1KitResolution.Kit PlayerKit(Guid entityId)
		{ var binding = ByEntity(entityId); if (!binding.OwnedUnitInstanceId.HasValue) throw new ArgumentException("The entity is an NPC."); return kits.Resolve(binding.KernelUnitId, binding.OwnedUnitInstanceId.Value); }

		/// <summary>
		/// Used during recovery. The identity must match the prior map, and every kernel id must
		/// map to the same entity, team, controller and owned instance. ByKernel rejects a kernel
		/// id that the prior map lacks.
		/// </summary>
		internal void RequireSameEntities(CrossroadsD1EntityMap prior)
		{
			if (prior == null || prior.Identity.AccountId != Identity.AccountId || prior.Identity.RequestKey != Identity.RequestKey || prior.Identity.BattleId != Identity.BattleId) throw new ArgumentException("Different Crossroads opening.");
			foreach (var b in Bindings)
			{
				var o = prior.ByKernel(b.KernelUnitId);
				if (b.EntityId != o.EntityId || b.Team != o.Team || b.Controller != o.Controller || b.OwnedUnitInstanceId != o.OwnedUnitInstanceId) throw new ArgumentException("Crossroads entity mapping changed during recovery.");
			}
		}
	}
}
