/*
 * Defines the validated records behind Activity selection and rewards. M6FixedEquipmentReward ties
 * an equipment definition and an affix with a positive value to one owned equipment ID.
 * M6RewardDefinition holds non-negative experience per participant and gold, plus an optional
 * first-clear equipment reward. M6RewardCatalog indexes those definitions by exact ordinal ID and
 * exposes them sorted by that ID; it shares M6RewardDefinition.ValidateId, so construction and
 * lookup reject the same blank IDs. M6ActivitySelectionEntry carries one activity's display text,
 * availability and zero to three guidance lines, and checks every argument before assigning
 * anything.
 */
using System;
using System.Collections.Generic;
using IxlaLix.Tactics.Items;

namespace IxlaLix.Tactics.Session;

public sealed class M6FixedEquipmentReward
{
	public EquipmentDefinitionId DefinitionId { get; }

	public EquipmentAffixDefinitionId AffixDefinitionId { get; }

	public int AffixValue { get; }

	public OwnedEquipmentId OwnedEquipmentId { get; }

	/// <summary>
	/// String views of the three wrapped IDs. The constructor has already checked each with
	/// IsValid, so these read only accepted IDs.
	/// </summary>
	public string DefinitionIdValue => DefinitionId.Value;

	public string AffixDefinitionIdValue => AffixDefinitionId.Value;

	public string OwnedEquipmentIdValue => OwnedEquipmentId.Value;

	public M6FixedEquipmentReward(
		EquipmentDefinitionId definitionId,
		EquipmentAffixDefinitionId affixDefinitionId,
		int affixValue,
		OwnedEquipmentId ownedEquipmentId)
	{
		if (!definitionId.IsValid)
		{
			throw new ArgumentException("Equipment definition ID must be valid.", nameof(definitionId));
		}

		if (!affixDefinitionId.IsValid)
		{
			throw new ArgumentException("Affix definition ID must be valid.", nameof(affixDefinitionId));
		}

		// Accepts 1 and above. A value of 0 or any negative throws ArgumentOutOfRangeException.
		if (affixValue <= 0)
		{
			throw new ArgumentOutOfRangeException(nameof(affixValue));
		}

		if (!ownedEquipmentId.IsValid)
		{
			throw new ArgumentException("Owned equipment ID must be valid.", nameof(ownedEquipmentId));
		}

		DefinitionId = definitionId;
		AffixDefinitionId = affixDefinitionId;
		AffixValue = affixValue;
		OwnedEquipmentId = ownedEquipmentId;
	}
}

public sealed class M6RewardDefinition
{
	public string Id { get; }

	public long ExperiencePerParticipant { get; }

	public long Gold { get; }

	/// <summary>
	/// Null when the reward grants no equipment on first clear. A non-null value was already
	/// validated by its own constructor.
	/// </summary>
	public M6FixedEquipmentReward? FirstClearEquipment { get; }

	public M6RewardDefinition(
		string id,
		long experiencePerParticipant,
		long gold,
		M6FixedEquipmentReward? firstClearEquipment = null)
	{
		ValidateId(id, nameof(id));
		// Zero is accepted for both experience and gold; only negative amounts throw.
		if (experiencePerParticipant < 0)
		{
			throw new ArgumentOutOfRangeException(nameof(experiencePerParticipant));
		}

		if (gold < 0)
		{
			throw new ArgumentOutOfRangeException(nameof(gold));
		}

		Id = id;
		ExperiencePerParticipant = experiencePerParticipant;
		Gold = gold;
		FirstClearEquipment = firstClearEquipment;
	}

	/// <summary>
	/// Null, empty and whitespace-only IDs all fail here. The same check guards
	/// M6RewardCatalog.Get.
	/// </summary>
	internal static void ValidateId(string? value, string parameterName)
	{
		if (string.IsNullOrWhiteSpace(value))
		{
			throw new ArgumentException("Stable reward identity is required.", parameterName);
		}
	}
}

public sealed class M6RewardCatalog
{
	private readonly M6RewardDefinition[] definitions;
	private readonly Dictionary<string, M6RewardDefinition> byId;

	public IReadOnlyList<M6RewardDefinition> Definitions { get; }

	public M6RewardCatalog(IEnumerable<M6RewardDefinition> definitions)
	{
		if (definitions is null)
		{
			throw new ArgumentNullException(nameof(definitions));
		}

		List<M6RewardDefinition> copy = new();
		// With the ordinal comparer, "a" and "A" are separate reward IDs and never collide.
		byId = new Dictionary<string, M6RewardDefinition>(StringComparer.Ordinal);
		foreach (M6RewardDefinition definition in definitions)
		{
			if (definition is null)
			{
				throw new ArgumentException("Reward definitions cannot contain null.", nameof(definitions));
			}

			// TryAdd builds the index and detects duplicates in one pass. The first repeated ID
			// throws, and no catalog is created.
			if (!byId.TryAdd(definition.Id, definition))
			{
				throw new ArgumentException($"Duplicate reward ID '{definition.Id}'.", nameof(definitions));
			}

			copy.Add(definition);
		}

		// Output order ignores input order. For IDs "b", "a", "B" the stored order is "B", "a",
		// "b", because ordinal comparison puts uppercase before lowercase.
		copy.Sort((left, right) => StringComparer.Ordinal.Compare(left.Id, right.Id));
		// The catalog keeps a private array behind a read-only wrapper. Later changes to the
		// caller's sequence cannot alter it.
		this.definitions = copy.ToArray();
		Definitions = Array.AsReadOnly(this.definitions);
	}

	public M6RewardDefinition Get(string id)
	{
		// Two different failures: a blank ID throws ArgumentException before the lookup, while a
		// well-formed but unknown ID throws KeyNotFoundException.
		M6RewardDefinition.ValidateId(id, nameof(id));
		if (!byId.TryGetValue(id, out M6RewardDefinition? definition))
		{
			throw new KeyNotFoundException($"Reward '{id}' is absent from the catalog.");
		}

		return definition;
	}
}

public sealed class M6ActivitySelectionEntry
{
	/// <summary>
	/// The backing copy of the guidance lines, reachable only through the read-only Guidance
	/// wrapper.
	/// </summary>
	private readonly string[] guidance;

	public ActivityId Id { get; }

	public string Title { get; }

	public string Briefing { get; }

	public string MapLabel { get; }

	public ActivityAvailability Availability { get; }

	public IReadOnlyList<string> Guidance { get; }

	public M6ActivitySelectionEntry(
		ActivityId id,
		string title,
		string briefing,
		string mapLabel,
		ActivityAvailability availability,
		IEnumerable<string> guidance)
	{
		if (!id.IsValid)
		{
			throw new ArgumentException("Activity ID must be valid.", nameof(id));
		}

		if (string.IsNullOrWhiteSpace(title))
		{
			throw new ArgumentException("Title is required.", nameof(title));
		}

		if (string.IsNullOrWhiteSpace(briefing))
		{
			throw new ArgumentException("Briefing is required.", nameof(briefing));
		}

		if (string.IsNullOrWhiteSpace(mapLabel))
		{
			throw new ArgumentException("Map label is required.", nameof(mapLabel));
		}

		if (!Enum.IsDefined(typeof(ActivityAvailability), availability))
		{
			throw new ArgumentOutOfRangeException(nameof(availability));
		}

		if (guidance is null)
		{
			throw new ArgumentNullException(nameof(guidance));
		}

		// All entries are enumerated and checked before the count limit. A blank entry is
		// therefore reported even when the input also has more than three entries.
		List<string> copy = new();
		foreach (string entry in guidance)
		{
			if (string.IsNullOrWhiteSpace(entry))
			{
				throw new ArgumentException("Guidance entries cannot be empty.", nameof(guidance));
			}

			copy.Add(entry);
		}

		// Zero to three entries are accepted; a fourth entry throws.
		if (copy.Count > 3)
		{
			throw new ArgumentException("M6-02 supports at most three authored Battle guidance beats.", nameof(guidance));
		}

		Id = id;
		Title = title;
		Briefing = briefing;
		MapLabel = mapLabel;
		Availability = availability;
		this.guidance = copy.ToArray();
		Guidance = Array.AsReadOnly(this.guidance);
	}
}
