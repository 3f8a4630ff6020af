using System;
using System.Collections.Generic;

namespace IxlaLix.Tactics.Session;

/// <summary>
/// Atomic opaque identity for one authored Activity. Empty, whitespace-only,
/// default, and null representations are invalid.
/// </summary>
public readonly struct ActivityId : IEquatable<ActivityId>
{
	/// <summary>
	/// Null only in default(ActivityId), because the constructor never stores null. That is what
	/// IsValid tests.
	/// </summary>
	private readonly string value;

	/// <summary>
	/// Ordinal opaque svalue used for stable ordering and hashing.
	/// </summary>
	public string Value => value;

	/// <summary>
	/// Whether this handle denotes a caller-supplied ID. Default and null are invalid.
	/// </summary>
	public bool IsValid => value is not null;

	/// <summary>
	/// Creates an Activity ID from one exact nonblank caller value.
	/// </summary>
	public ActivityId(string value)
	{
		// The null check comes first so null gets ArgumentNullException, while blank text gets
		// ArgumentException.
		this.value = value ?? throw new ArgumentNullException(nameof(value));
		if (string.IsNullOrWhiteSpace(value))
		{
			throw new ArgumentException(
				"Activity ID cannot be empty or whitespace-only.",
				nameof(value));
		}
	}

	/// <summary>
	/// Compares two opaque IDs with ordinal exactness.
	/// </summary>
	public bool Equals(ActivityId other)
	{
		// Two default handles compare equal, since ordinal equality treats two nulls as equal.
		return StringComparer.Ordinal.Equals(value, other.value);
	}

	/// <summary>
	/// Compares two Activity ID handles with value semantics.
	/// </summary>
	public override bool Equals(object? obj)
	{
		return obj is ActivityId other && Equals(other);
	}

	/// <summary>
	/// Returns a process-invariant FNV-1a 32-bit hash of the ordinal identity.
	/// </summary>
	public override int GetHashCode()
	{
		// FNV-1a over the characters gives the same hash in every process, which
		// string.GetHashCode does not promise.
		return StableOrdinalHash(value);
	}

	/// <summary>
	/// Returns the exact authored ID, or a diagnostic invalid-handle marker.
	/// </summary>
	public override string ToString()
	{
		return value ?? "<invalid>";
	}

	/// <summary>
	/// Compares Activity IDs by value.
	/// </summary>
	public static bool operator ==(ActivityId left, ActivityId right)
	{
		return left.Equals(right);
	}

	/// <summary>
	/// Compares Activity IDs by value.
	/// </summary>
	public static bool operator !=(ActivityId left, ActivityId right)
	{
		return !left.Equals(right);
	}

	private static int StableOrdinalHash(string text)
	{
		if (text is null)
		{
			// Default handles all hash to 0, which matches their mutual equality.
			return 0;
		}

		// Unchecked so the multiply wraps modulo 2^32 even in a checked build. For example, "a"
		// hashes to 0xE40C292C, which is negative after the int cast.
		unchecked
		{
			uint hash = 2166136261U;
			for (int i = 0; i < text.Length; i++)
			{
				// This XORs whole UTF-16 code units, not bytes. ASCII results match byte-wise
				// FNV-1a, but other characters do not.
				hash ^= text[i];
				hash *= 16777619U;
			}

			return (int)hash;
		}
	}
}

/// <summary>
/// Immutable authored definition for one Activity and its stable references.
/// Prerequisites are stored in ordinal ID order.
/// </summary>
public sealed class ActivityDefinition
{
	private readonly ActivityId[] prerequisites;

	/// <summary>
	/// Stable authored Activity identity.
	/// </summary>
	public ActivityId Id { get; }

	/// <summary>
	/// Non-null deterministic catalog order. Ties order by ordinal Activity ID.
	/// </summary>
	public int SortOrder { get; }

	/// <summary>
	/// Opaque reference whose entity or compatibility lifecycle remains outside Activity definitions.
	/// </summary>
	public string EncounterDefinitionId { get; }

	/// <summary>
	/// Opaque M6 reward definition reference for this Activity.
	/// </summary>
	public string RewardDefinitionId { get; }

	/// <summary>
	/// Non-recursive immutable prerequisite handles, with no duplicates or self-reference.
	/// </summary>
	public IReadOnlyList<ActivityId> Prerequisites { get; }

	/// <summary>
	/// Creates an immutable Activity definition with normalized prerequisite order.
	/// </summary>
	public ActivityDefinition(
		ActivityId id,
		int sortOrder,
		string encounterDefinitionId,
		string rewardDefinitionId,
		IEnumerable<ActivityId> prerequisites)
	{
		if (!id.IsValid)
		{
			throw new ArgumentException("Activity ID must be valid.", nameof(id));
		}

		// Zero is allowed. Only negative orders are rejected.
		if (sortOrder < 0)
		{
			throw new ArgumentOutOfRangeException(nameof(sortOrder));
		}

		ValidateOpaqueId(encounterDefinitionId, nameof(encounterDefinitionId));
		ValidateOpaqueId(rewardDefinitionId, nameof(rewardDefinitionId));

		if (prerequisites is null)
		{
			throw new ArgumentNullException(nameof(prerequisites));
		}

		// The input is enumerated once into a private copy, so later changes to the caller's
		// collection cannot reach the definition.
		List<ActivityId> copy = new();
		HashSet<ActivityId> seen = new();
		foreach (ActivityId prerequisite in prerequisites)
		{
			if (!prerequisite.IsValid)
			{
				throw new ArgumentException(
					"Prerequisite activity IDs must be valid.",
					nameof(prerequisites));
			}

			// Only direct self-reference is caught here. Longer cycles are found by
			// ActivityCatalog.
			if (prerequisite == id)
			{
				throw new ArgumentException(
					"An activity cannot require itself.",
					nameof(prerequisites));
			}

			if (!seen.Add(prerequisite))
			{
				throw new ArgumentException(
					$"Duplicate prerequisite activity ID '{prerequisite.Value}'.",
					nameof(prerequisites));
			}

			copy.Add(prerequisite);
		}

		// Sorting makes the stored order independent of authoring order.
		copy.Sort((left, right) =>
			StringComparer.Ordinal.Compare(left.Value, right.Value));

		Id = id;
		SortOrder = sortOrder;
		EncounterDefinitionId = encounterDefinitionId;
		RewardDefinitionId = rewardDefinitionId;
		this.prerequisites = copy.ToArray();
		Prerequisites = Array.AsReadOnly(this.prerequisites);
	}

	private static void ValidateOpaqueId(string value, string parameterName)
	{
		if (string.IsNullOrWhiteSpace(value))
		{
			throw new ArgumentException(
				"Stable identity is required.",
				parameterName);
		}
	}
}

/// <summary>
/// Immutable pure-data catalog of authored Activity definitions. Validation
/// finishes before retained references, records, or caller collections escape.
/// </summary>
public sealed class ActivityCatalog
{
	private readonly ActivityDefinition[] definitions;
	private readonly Dictionary<ActivityId, ActivityDefinition> byId;

	/// <summary>
	/// Non-null deterministic read surface arranged by ascending sort order, then ordinal ID.
	/// </summary>
	public IReadOnlyList<ActivityDefinition> Definitions { get; }

	/// <summary>
	/// Validates definitions, references, cycles, and evaluation order before sealing the catalog.
	/// </summary>
	public ActivityCatalog(IEnumerable<ActivityDefinition> definitions)
	{
		if (definitions is null)
		{
			throw new ArgumentNullException(nameof(definitions));
		}

		List<ActivityDefinition> copy = new();
		byId = new Dictionary<ActivityId, ActivityDefinition>();
		// Sort orders must be unique across the catalog, so the ordinal-ID tie-break in
		// CompareDefinitions never decides in a built catalog.
		HashSet<int> sortOrders = new();

		foreach (ActivityDefinition definition in definitions)
		{
			if (definition is null)
			{
				throw new ArgumentException(
					"Activity definitions cannot contain null.",
					nameof(definitions));
			}

			// The ID is checked before the sort order. A definition that repeats both reports the
			// duplicate ID.
			if (!byId.TryAdd(definition.Id, definition))
			{
				throw new ArgumentException(
					$"Duplicate activity ID '{definition.Id.Value}'.",
					nameof(definitions));
			}

			if (!sortOrders.Add(definition.SortOrder))
			{
				throw new ArgumentException(
					$"Duplicate activity sort order '{definition.SortOrder}'.",
					nameof(definitions));
			}

			copy.Add(definition);
		}

		copy.Sort(CompareDefinitions);
		this.definitions = copy.ToArray();
		Definitions = Array.AsReadOnly(this.definitions);

		// References are resolved only after every definition is indexed, so a prerequisite may
		// appear later in the input. This pass must precede Visit, which indexes byId without a
		// presence check.
		foreach (ActivityDefinition definition in this.definitions)
		{
			foreach (ActivityId prerequisite in definition.Prerequisites)
			{
				if (!byId.ContainsKey(prerequisite))
				{
					throw new ArgumentException(
						$"Activity '{definition.Id.Value}' references unknown prerequisite '{prerequisite.Value}'.",
						nameof(definitions));
				}
			}
		}

		// A missing mark means unvisited, 1 means on the current depth-first path, and 2 means
		// fully explored.
		Dictionary<ActivityId, byte> marks = new();
		foreach (ActivityDefinition definition in this.definitions)
		{
			Visit(definition, marks);
		}
	}

	/// <summary>
	/// Returns one definition or reports an exact absent-key failure.
	/// </summary>
	public ActivityDefinition Get(ActivityId id)
	{
		if (!id.IsValid)
		{
			throw new ArgumentException("Activity ID must be valid.", nameof(id));
		}

		if (!byId.TryGetValue(id, out ActivityDefinition? definition))
		{
			throw new KeyNotFoundException(
				$"Activity '{id.Value}' is absent from the catalog.");
		}

		return definition;
	}

	/// <summary>
	/// Attempts exact lookup without rediscovering authored definitions.
	/// Invalid and absent IDs return false.
	/// </summary>
	public bool TryGet(ActivityId id, out ActivityDefinition? definition)
	{
		definition = null;
		return id.IsValid && byId.TryGetValue(id, out definition);
	}

	/// <summary>
	/// Reports exact authored-definition availability.
	/// </summary>
	public ActivityAvailability GetAvailability(
		ActivityId id,
		ActivityProgress progress)
	{
		if (progress is null)
		{
			throw new ArgumentNullException(nameof(progress));
		}

		ActivityDefinition definition = Get(id);
		// Completion wins. A completed Activity reports Complete even if its prerequisites are not
		// in progress. Progress IDs unknown to the catalog are simply never asked about.
		if (progress.IsComplete(id))
		{
			return ActivityAvailability.Complete;
		}

		// Only direct prerequisites are checked. An Activity becomes Available once those are
		// complete, whatever the state of theirs.
		foreach (ActivityId prerequisite in definition.Prerequisites)
		{
			if (!progress.IsComplete(prerequisite))
			{
				return ActivityAvailability.Locked;
			}
		}

		return ActivityAvailability.Available;
	}

	/// <summary>
	/// Creates a non-null results-temporal read model arranged by definitions'
	/// ascending sort order, then ordinal ID.
	/// </summary>
	public IReadOnlyList<ActivityReadModelEntry> CreateReadModel(
		ActivityProgress progress)
	{
		if (progress is null)
		{
			throw new ArgumentNullException(nameof(progress));
		}

		// One entry per definition, in the same order as Definitions.
		ActivityReadModelEntry[] results =
			new ActivityReadModelEntry[definitions.Length];

		for (int i = 0; i < results.Length; i++)
		{
			results[i] = new ActivityReadModelEntry(
				definitions[i],
				GetAvailability(definitions[i].Id, progress));
		}

		return Array.AsReadOnly(results);
	}

	private void Visit(
		ActivityDefinition definition,
		Dictionary<ActivityId, byte> marks)
	{
		if (marks.TryGetValue(definition.Id, out byte mark))
		{
			// Meeting a node still on the current path means a cycle. For example, A requires B
			// and B requires A: visiting A marks it 1, B leads back to A, and this throws.
			if (mark == 1)
			{
				throw new ArgumentException(
					$"Activity prerequisite cycle includes '{definition.Id.Value}'.",
					nameof(definitions));
			}

			if (mark == 2)
			{
				return;
			}
		}

		marks[definition.Id] = 1;
		foreach (ActivityId prerequisite in definition.Prerequisites)
		{
			Visit(byId[prerequisite], marks);
		}

		// Marking finished nodes lets shared prerequisites be explored once, keeping the check
		// linear in the number of references.
		marks[definition.Id] = 2;
	}

	private static int CompareDefinitions(
		ActivityDefinition left,
		ActivityDefinition right)
	{
		int comparison = left.SortOrder.CompareTo(right.SortOrder);
		if (comparison == 0)
		{
			comparison = StringComparer.Ordinal.Compare(
				left.Id.Value,
				right.Id.Value);
		}

		return comparison;
	}
}

/// <summary>
/// Immutable complete snapshot of completed Activity identities. Membership is
/// historical and never erased by later availability changes.
/// </summary>
public sealed class ActivityProgress
{
	private readonly ActivityId[] completed;
	private readonly HashSet<ActivityId> completedSet;

	/// <summary>
	/// Empty immutable progress for draft-only catalogs.
	/// </summary>
	public static ActivityProgress Empty { get; } =
		new(Array.Empty<ActivityId>());

	/// <summary>
	/// Non-null deterministic read surface arranged by ascending ID.
	/// </summary>
	public IReadOnlyList<ActivityId> CompletedActivityIds { get; }

	/// <summary>
	/// Creates progress snapshot with complete valid, unique identities.
	/// </summary>
	public ActivityProgress(IEnumerable<ActivityId> completedActivityIds)
	{
		if (completedActivityIds is null)
		{
			throw new ArgumentNullException(nameof(completedActivityIds));
		}

		List<ActivityId> copy = new();
		completedSet = new HashSet<ActivityId>();
		foreach (ActivityId id in completedActivityIds)
		{
			if (!id.IsValid)
			{
				throw new ArgumentException(
					"Completed activity IDs must be valid.",
					nameof(completedActivityIds));
			}

			if (!completedSet.Add(id))
			{
				throw new ArgumentException(
					$"Duplicate completed activity ID '{id.Value}'.",
					nameof(completedActivityIds));
			}

			copy.Add(id);
		}

		// Sorted by ordinal ID, so the snapshot does not depend on the order the IDs were
		// supplied.
		copy.Sort((left, right) =>
			StringComparer.Ordinal.Compare(left.Value, right.Value));

		completed = copy.ToArray();
		CompletedActivityIds = Array.AsReadOnly(completed);
	}

	/// <summary>
	/// Whether this progress historically includes the valid Activity ID.
	/// Invalid handles are rejected as caller errors.
	/// </summary>
	public bool IsComplete(ActivityId id)
	{
		if (!id.IsValid)
		{
			throw new ArgumentException("Activity ID must be valid.", nameof(id));
		}

		return completedSet.Contains(id);
	}
}

/// <summary>
/// One complete authored-definition/availability pair from the read model.
/// </summary>
public sealed class ActivityReadModelEntry
{
	/// <summary>
	/// Non-null authored definition read from the catalog.
	/// </summary>
	public ActivityDefinition Definition { get; }

	/// <summary>
	/// Computed activity availability and completion facts.
	/// </summary>
	public ActivityAvailability Availability { get; }

	/// <summary>
	/// Creates one definition/availability correspondence.
	/// </summary>
	public ActivityReadModelEntry(
		ActivityDefinition definition,
		ActivityAvailability availability)
	{
		Definition = definition ?? throw new ArgumentNullException(nameof(definition));
		// IsDefined rejects values cast into the enum from outside its declared members.
		if (!Enum.IsDefined(typeof(ActivityAvailability), availability))
		{
			throw new ArgumentOutOfRangeException(nameof(availability));
		}

		Availability = availability;
	}
}
