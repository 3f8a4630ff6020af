using System;
using System.Collections.Generic;
using IxlaLix.Tactics.Characters.Composition;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Progression;

namespace IxlaLix.Tactics.Session;

/// <summary>
/// Attests that an encounter ID is authored, non-blank, and whitespace-free.
/// </summary>
public readonly struct M3BattlePresentationIdentity
{
	/// <summary>
	/// Stable encounter identity that matches exactly one encounter-owned participant.
	/// </summary>
	public string EncounterUnitId { get; }

	/// <summary>
	/// Nonblank exact authored display name for presentation and result reporting.
	/// </summary>
	public string DisplayName { get; }

	/// <summary>
	/// Optional stable authored visual identity when distinct from the display name.
	/// When absent, presentation should use <see cref="DisplayName"/>.
	/// </summary>
	public string? VisualKey { get; }

	/// <summary>
	/// Creates caller identity. The ID must contain no whitespace, and the name must not be whitespace-only.
	/// </summary>
	public M3BattlePresentationIdentity(string encounterUnitId, string displayName)
		: this(encounterUnitId, displayName, visualKey: null)
	{
	}

	/// <summary>
	/// Creates caller identity. The ID must contain no whitespace, and the name must not be whitespace-only.
	/// </summary>
	public M3BattlePresentationIdentity(
		string encounterUnitId,
		string displayName,
		string? visualKey)
	{
		// The visual key follows the encounter ID rule: nonempty with no whitespace. It is checked
		// first, so when both are bad the visual key fails first, and its error names
		// encounterUnitId.
		if (visualKey is not null)
		{
			ValidateEncounterUnitId(visualKey);
		}

		ValidateEncounterUnitId(encounterUnitId);
		// A null name gets ArgumentNullException, separate from the blank-name case below.
		if (displayName is null)
		{
			throw new ArgumentNullException(nameof(displayName));
		}

		if (string.IsNullOrWhiteSpace(displayName))
		{
			throw new ArgumentException(
				"Display name cannot be empty or whitespace-only.",
				nameof(displayName));
		}

		EncounterUnitId = encounterUnitId;
		DisplayName = displayName;
		VisualKey = visualKey;
	}

	private static void ValidateEncounterUnitId(string encounterUnitId)
	{
		// Only emptiness is caught here. Whitespace anywhere, such as "unit 1", is caught by the
		// loop.
		if (string.IsNullOrEmpty(encounterUnitId))
		{
			throw new ArgumentException(
				"Encounter unit ID must be nonempty and contain no whitespace.",
				nameof(encounterUnitId));
		}

		foreach (char character in encounterUnitId)
		{
			if (char.IsWhiteSpace(character))
			{
				throw new ArgumentException(
					"Encounter unit ID must contain no whitespace.",
					nameof(encounterUnitId));
			}
		}
	}
}

/// <summary>
/// Immutable handoff from composition to presentation.
/// It carries zero authored data, rewards, or validation capabilities.
/// </summary>
public sealed class M3BattleStart
{
	private readonly M3BattlePresentationIdentity[] presentationIdentities;

	/// <summary>
	/// Canonical immutable composition containing its encounter snapshot and exact
	/// fully resolved participant correspondence.
	/// </summary>
	public OwnedEncounterComposition Composition { get; }

	/// <summary>
	/// Composition's immutable combat read model.
	/// </summary>
	public EncounterSnapshot Snapshot => Composition.Snapshot;

	/// <summary>
	/// Composition's immutable read-only encounter-owned correspondence.
	/// </summary>
	public EncounterOwnedUnitMap OwnedUnitMap => Composition.OwnedUnitMap;

	/// <summary>
	/// Ordinal-sorted immutable copy of caller presentation identities.
	/// </summary>
	public IReadOnlyList<M3BattlePresentationIdentity> PresentationIdentities { get; }

	/// <summary>
	/// Internal, so only this assembly can build a battle start.
	/// </summary>
	internal M3BattleStart(
		OwnedEncounterComposition composition,
		IEnumerable<M3BattlePresentationIdentity> presentationIdentities)
	{
		Composition = composition ?? throw new ArgumentNullException(nameof(composition));
		if (presentationIdentities is null)
		{
			throw new ArgumentNullException(nameof(presentationIdentities));
		}

		List<M3BattlePresentationIdentity> copy = new();
		// Uniqueness is by encounter unit ID alone. Display names and visual keys may repeat.
		HashSet<string> encounterUnitIds = new(StringComparer.Ordinal);
		foreach (M3BattlePresentationIdentity identity in presentationIdentities)
		{
			if (!encounterUnitIds.Add(identity.EncounterUnitId))
			{
				throw new ArgumentException(
					$"Presentation identities contain duplicate encounter ID '{identity.EncounterUnitId}'.",
					nameof(presentationIdentities));
			}

			copy.Add(identity);
		}

		// Stored in ordinal encounter-ID order, independent of caller order.
		copy.Sort((left, right) =>
			StringComparer.Ordinal.Compare(left.EncounterUnitId, right.EncounterUnitId));
		this.presentationIdentities = copy.ToArray();
		PresentationIdentities = Array.AsReadOnly(this.presentationIdentities);
	}
}
