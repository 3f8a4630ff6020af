/*
 * Defines the immutable records for one Battle run. BattleRunToken is an ordinal string identity,
 * and FromSequence derives it from a positive sequence number. BattleRunParticipant pairs an
 * encounter unit ID with an owned unit ID. PendingBattleRun records an accepted run and requires
 * its token to equal FromSequence of its own sequence. It may also carry Activity stage-team
 * provenance, which must name the same Activity. TerminalSettlementReceipt records a finished
 * run's winner, reward, first-clear flag, state and participants. Every constructor copies,
 * validates and ordinally sorts its input collection before assigning, so stored lists do not
 * depend on caller order or later caller changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Progression;

namespace IxlaLix.Tactics.Session;

/// <summary>
/// Opaque nonblank token for one accepted Battle run.
/// </summary>
public readonly struct BattleRunToken : IEquatable<BattleRunToken>
{
	/// <summary>
	/// Null only in default(BattleRunToken); the constructor never stores null.
	/// </summary>
	private readonly string? value;

	/// <summary>
	/// On a default token this yields null despite the non-nullable type, so check IsValid before
	/// reading it.
	/// </summary>
	public string Value => value!;

	public bool IsValid => value is not null;

	public BattleRunToken(string value)
	{
		this.value = value ?? throw new ArgumentNullException(nameof(value));
		if (string.IsNullOrWhiteSpace(value))
		{
			throw new ArgumentException("Battle-run token cannot be empty or whitespace-only.", nameof(value));
		}
	}

	/// <summary>
	/// "D20" pads the number to 20 digits. For example, 42 becomes "run.m6." followed by 18 zeros
	/// and "42". Any positive long fits in that width, so ordinal string order matches numeric
	/// order. Zero and negative values throw.
	/// </summary>
	public static BattleRunToken FromSequence(long sequence)
	{
		if (sequence <= 0)
		{
			throw new ArgumentOutOfRangeException(nameof(sequence));
		}

		return new BattleRunToken(
			"run.m6." + sequence.ToString("D20", CultureInfo.InvariantCulture));
	}

	public bool Equals(BattleRunToken other)
	{
		// Ordinal comparison, so two default tokens (both null) compare equal.
		return StringComparer.Ordinal.Equals(value, other.value);
	}

	public override bool Equals(object? obj)
	{
		return obj is BattleRunToken other && Equals(other);
	}

	public override int GetHashCode()
	{
		// A default token hashes like the empty string. This agrees with Equals, because a
		// constructed token is never empty.
		return StringComparer.Ordinal.GetHashCode(value ?? string.Empty);
	}

	public override string ToString()
	{
		return value ?? "<invalid>";
	}

	public static bool operator ==(BattleRunToken left, BattleRunToken right)
	{
		return left.Equals(right);
	}

	public static bool operator !=(BattleRunToken left, BattleRunToken right)
	{
		return !left.Equals(right);
	}
}

/// <summary>
/// One validated deterministic encounter participant and its owned identity.
/// </summary>
public readonly struct BattleRunParticipant
{
	public string EncounterUnitId { get; }

	public OwnedUnitId OwnedUnitId { get; }

	public BattleRunParticipant(string encounterUnitId, OwnedUnitId ownedUnitId)
	{
		// Rejects blank IDs only; whitespace inside an otherwise nonblank ID is accepted here.
		if (string.IsNullOrWhiteSpace(encounterUnitId))
		{
			throw new ArgumentException("Encounter-unit ID is required.", nameof(encounterUnitId));
		}

		if (!ownedUnitId.IsValid)
		{
			throw new ArgumentException("Owned-unit ID must be valid.", nameof(ownedUnitId));
		}

		EncounterUnitId = encounterUnitId;
		OwnedUnitId = ownedUnitId;
	}
}

/// <summary>
/// Immutable append-only accepted-run entity whose exact sequence defines token identity.
/// </summary>
public sealed class PendingBattleRun
{
	private readonly BattleRunParticipant[] participants;

	public long Sequence { get; }

	public BattleRunToken Token { get; }

	public ActivityId ActivityId { get; }

	public string EncounterDefinitionId { get; }

	public string RewardDefinitionId { get; }

	public IReadOnlyList<BattleRunParticipant> Participants { get; }

	/// <summary>
	/// Exact Session ownership record returned by a current-store Stage handoff.
	/// </summary>
	public StageTeamKey? StageTeamProvenance { get; }

	/// <summary>
	/// Convenience overload for runs with no stage-team provenance.
	/// </summary>
	public PendingBattleRun(
		long sequence,
		BattleRunToken token,
		ActivityId activityId,
		string encounterDefinitionId,
		string rewardDefinitionId,
		IEnumerable<BattleRunParticipant> participants)
		: this(
			sequence,
			token,
			activityId,
			encounterDefinitionId,
			rewardDefinitionId,
			participants,
			stageTeamProvenance: null)
	{
	}

	public PendingBattleRun(
		long sequence,
		BattleRunToken token,
		ActivityId activityId,
		string encounterDefinitionId,
		string rewardDefinitionId,
		IEnumerable<BattleRunParticipant> participants,
		StageTeamKey? stageTeamProvenance)
	{
		if (sequence <= 0)
		{
			throw new ArgumentOutOfRangeException(nameof(sequence));
		}

		// The sequence check comes first because FromSequence throws for non-positive input. A
		// valid token that differs from the derived one still throws: sequence 7 accepts only the
		// token FromSequence(7) produces.
		if (!token.IsValid || token != BattleRunToken.FromSequence(sequence))
		{
			throw new ArgumentException("Battle-run token must match its deterministic sequence.", nameof(token));
		}

		if (!activityId.IsValid)
		{
			throw new ArgumentException("Activity ID must be valid.", nameof(activityId));
		}

		if (string.IsNullOrWhiteSpace(encounterDefinitionId))
		{
			throw new ArgumentException(
				"Encounter-definition identity is required.",
				nameof(encounterDefinitionId));
		}

		if (string.IsNullOrWhiteSpace(rewardDefinitionId))
		{
			throw new ArgumentException("Reward-definition identity is required.", nameof(rewardDefinitionId));
		}

		if (participants is null)
		{
			throw new ArgumentNullException(nameof(participants));
		}

		List<BattleRunParticipant> copy = new();
		HashSet<string> encounterUnitIds =
			new(StringComparer.Ordinal);
		HashSet<OwnedUnitId> ownedUnitIds = new();
		foreach (BattleRunParticipant participant in participants)
		{
			// These checks are repeated because default(BattleRunParticipant) skips its
			// constructor and carries a null encounter ID and an invalid owned ID.
			if (string.IsNullOrWhiteSpace(participant.EncounterUnitId))
			{
				throw new ArgumentException(
					"Participant encounter-unit IDs must be valid.",
					nameof(participants));
			}

			if (!participant.OwnedUnitId.IsValid)
			{
				throw new ArgumentException(
					"Participant owned-unit IDs must be valid.",
					nameof(participants));
			}

			// Both sides must be unique. Each encounter slot maps to one owned unit, and no owned
			// unit fills two slots.
			if (!encounterUnitIds.Add(participant.EncounterUnitId))
			{
				throw new ArgumentException(
					$"Duplicate encounter participant '{participant.EncounterUnitId}'.",
					nameof(participants));
			}

			if (!ownedUnitIds.Add(participant.OwnedUnitId))
			{
				throw new ArgumentException(
					$"Duplicate owned participant '{participant.OwnedUnitId.Value}'.",
					nameof(participants));
			}

			copy.Add(participant);
		}

		// Checked after enumeration, so an empty sequence throws even if every other argument is
		// valid.
		if (copy.Count == 0)
		{
			throw new ArgumentException(
				"A pending Battle run requires at least one owned participant.",
				nameof(participants));
		}

		// Participants are sorted by encounter unit ID. The stored order is the same for any
		// permutation of the same input.
		copy.Sort((left, right) =>
			StringComparer.Ordinal.Compare(
				left.EncounterUnitId,
				right.EncounterUnitId));

		// When provenance is present, it must be valid, of Activity source kind, and its StageId
		// must equal activityId.Value ordinally.
		if (stageTeamProvenance is not null)
		{
			StageTeamKey provenance = stageTeamProvenance.Value;
			if (!provenance.IsValid ||
				provenance.SourceKind != StageTeamSourceKind.Activity ||
				!StringComparer.Ordinal.Equals(provenance.StageId, activityId.Value))
			{
				throw new ArgumentException(
					"Run provenance must match its exact Activity key.",
					nameof(stageTeamProvenance));
			}
		}

		// Assigned only after every check has passed.
		Sequence = sequence;
		Token = token;
		ActivityId = activityId;
		EncounterDefinitionId = encounterDefinitionId;
		RewardDefinitionId = rewardDefinitionId;
		StageTeamProvenance = stageTeamProvenance;
		this.participants = copy.ToArray();
		Participants = Array.AsReadOnly(this.participants);
	}
}

/// <summary>
/// Immutable authoritative fact sufficient to reconcile one terminal Battle run.
/// </summary>
public sealed class TerminalSettlementReceipt
{
	private readonly OwnedUnitId[] participantIds;

	public BattleRunToken RunToken { get; }

	public ActivityId ActivityId { get; }

	public CombatTeam WinningTeam { get; }

	public string RewardDefinitionId { get; }

	/// <summary>
	/// Taken as given from the caller; this class does not derive it.
	/// </summary>
	public bool FirstClearBasis { get; }

	public TerminalSettlementReceiptState State { get; }

	public IReadOnlyList<OwnedUnitId> ParticipantIds { get; }

	public TerminalSettlementReceipt(
		BattleRunToken runToken,
		ActivityId activityId,
		CombatTeam winningTeam,
		string rewardDefinitionId,
		IEnumerable<OwnedUnitId> participantIds,
		bool firstClearBasis,
		TerminalSettlementReceiptState state)
	{
		if (!runToken.IsValid)
		{
			throw new ArgumentException("Run token must be valid.", nameof(runToken));
		}

		if (!activityId.IsValid)
		{
			throw new ArgumentException("Activity ID must be valid.", nameof(activityId));
		}

		// IsDefined rejects integers cast to CombatTeam that name no member.
		if (!Enum.IsDefined(typeof(CombatTeam), winningTeam))
		{
			throw new ArgumentOutOfRangeException(nameof(winningTeam));
		}

		if (string.IsNullOrWhiteSpace(rewardDefinitionId))
		{
			throw new ArgumentException("Reward-definition identity is required.", nameof(rewardDefinitionId));
		}

		if (participantIds is null)
		{
			throw new ArgumentNullException(nameof(participantIds));
		}

		if (!Enum.IsDefined(typeof(TerminalSettlementReceiptState), state))
		{
			throw new ArgumentOutOfRangeException(nameof(state));
		}

		List<OwnedUnitId> copy = new();
		HashSet<OwnedUnitId> seen = new();
		// Default OwnedUnitId values fail IsValid here, and a repeated ID throws on its second
		// occurrence.
		foreach (OwnedUnitId id in participantIds)
		{
			if (!id.IsValid)
			{
				throw new ArgumentException("Participant IDs must be valid.", nameof(participantIds));
			}

			if (!seen.Add(id))
			{
				throw new ArgumentException($"Duplicate participant ID '{id.Value}'.", nameof(participantIds));
			}

			copy.Add(id);
		}

		// A receipt needs at least one participant; an empty sequence throws.
		if (copy.Count == 0)
		{
			throw new ArgumentException("A terminal receipt requires participants.", nameof(participantIds));
		}

		// Sorted by ordinal OwnedUnitId.Value, so receipts built from the same IDs in any order
		// store identical lists.
		copy.Sort((left, right) => StringComparer.Ordinal.Compare(left.Value, right.Value));
		RunToken = runToken;
		ActivityId = activityId;
		WinningTeam = winningTeam;
		RewardDefinitionId = rewardDefinitionId;
		FirstClearBasis = firstClearBasis;
		State = state;
		this.participantIds = copy.ToArray();
		ParticipantIds = Array.AsReadOnly(this.participantIds);
	}
}
