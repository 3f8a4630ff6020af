/*
 * A ScriptableObject that holds one authored activity: its id, sort order, briefing text,
 * encounter, reward and prerequisite activities. CreateDefinition turns it into a session
 * ActivityDefinition, and CreateSelectionEntry turns it into a selection-screen entry for a given
 * availability. Both methods validate the presentation fields first, so an asset with missing text
 * fails either way.
 */
using System;
using IxlaLix.Tactics.Combat.Authoring;
using IxlaLix.Tactics.Session;
using UnityEngine;

namespace IxlaLix.Tactics.Bootstrap
{
    [CreateAssetMenu(menuName = "IxlaLix/M6/Activity Definition")]
    public sealed class M6ActivityDefinitionAsset : ScriptableObject
    {
        [SerializeField] private string activityId = string.Empty;
        [SerializeField] private int sortOrder;
        [SerializeField] private string title = string.Empty;
        [SerializeField, TextArea] private string briefing = string.Empty;
        [SerializeField] private string mapLabel = string.Empty;
        [SerializeField] private SliceEncounterDefinition encounter;
        [SerializeField] private M6RewardDefinitionAsset reward;
        /// <summary>
        /// Prerequisites reference other activity assets directly, and their ids are read only when
        /// CreateDefinition runs.
        /// </summary>
        [SerializeField] private M6ActivityDefinitionAsset[] prerequisites = Array.Empty<M6ActivityDefinitionAsset>();
        [SerializeField] private string[] battleGuidance = Array.Empty<string>();

        public string ActivityId => activityId;
        public int SortOrder => sortOrder;
        public string Title => title;
        public string Briefing => briefing;
        public string MapLabel => mapLabel;
        public SliceEncounterDefinition Encounter => encounter;
        public M6RewardDefinitionAsset Reward => reward;
        /// <summary>
        /// Never returns null, because a null array is exposed as an empty list. CreateDefinition,
        /// however, rejects a null prerequisite array.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<M6ActivityDefinitionAsset> Prerequisites =>
            Array.AsReadOnly(prerequisites ?? Array.Empty<M6ActivityDefinitionAsset>());
        public System.Collections.Generic.IReadOnlyList<string> BattleGuidance =>
            Array.AsReadOnly(battleGuidance ?? Array.Empty<string>());

        /// <summary>
        /// Throws InvalidOperationException at the first missing piece: presentation text,
        /// encounter, reward, prerequisite array, or a null prerequisite entry. The prerequisite
        /// ids keep their authored order.
        /// </summary>
        public ActivityDefinition CreateDefinition()
        {
            ValidatePresentation();
            if (encounter == null)
            {
                throw new InvalidOperationException($"Activity '{activityId}' requires an encounter.");
            }

            if (reward == null)
            {
                throw new InvalidOperationException($"Activity '{activityId}' requires a reward definition.");
            }

            if (prerequisites == null)
            {
                throw new InvalidOperationException($"Activity '{activityId}' has null prerequisites.");
            }

            var prerequisiteIds = new ActivityId[prerequisites.Length];
            for (var index = 0; index < prerequisiteIds.Length; index++)
            {
                if (prerequisites[index] == null)
                {
                    throw new InvalidOperationException(
                        $"Activity '{activityId}' prerequisite {index} is null.");
                }

                // Reads the referenced asset's activityId field directly. That asset is not
                // validated here.
                prerequisiteIds[index] = new ActivityId(prerequisites[index].activityId);
            }

            return new ActivityDefinition(
                new ActivityId(activityId),
                sortOrder,
                encounter.Id,
                reward.RewardDefinitionId,
                prerequisiteIds);
        }

        /// <summary>
        /// Needs only the presentation fields, so an asset without an encounter or reward still
        /// produces an entry.
        /// </summary>
        public M6ActivitySelectionEntry CreateSelectionEntry(
            ActivityAvailability availability)
        {
            ValidatePresentation();
            return new M6ActivitySelectionEntry(
                new ActivityId(activityId),
                title,
                briefing,
                mapLabel,
                availability,
                battleGuidance ?? Array.Empty<string>());
        }

        /// <summary>
        /// Title, briefing and map label must not be blank. Guidance must be non-null with zero to
        /// three non-blank entries: four entries throw even if all are filled, and ["Move", " "]
        /// fails at index 1.
        /// </summary>
        private void ValidatePresentation()
        {
            if (string.IsNullOrWhiteSpace(title))
            {
                throw new InvalidOperationException($"Activity '{activityId}' requires a title.");
            }
            if (string.IsNullOrWhiteSpace(briefing))
            {
                throw new InvalidOperationException(
                    $"Activity '{activityId}' requires a briefing.");
            }
            if (string.IsNullOrWhiteSpace(mapLabel))
            {
                throw new InvalidOperationException(
                    $"Activity '{activityId}' requires a map label.");
            }
            if (battleGuidance == null)
            {
                throw new InvalidOperationException(
                    $"Activity '{activityId}' has null guidance.");
            }
            if (battleGuidance.Length > 3)
            {
                throw new InvalidOperationException(
                    $"Activity '{activityId}' exceeds the three Battle guidance beats allowed by M6-02.");
            }
            for (var index = 0; index < battleGuidance.Length; index++)
            {
                if (string.IsNullOrWhiteSpace(battleGuidance[index]))
                {
                    throw new InvalidOperationException(
                        $"Activity '{activityId}' guidance {index} is empty.");
                }
            }
        }
    }
}
