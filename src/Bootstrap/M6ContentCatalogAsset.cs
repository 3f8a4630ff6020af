/*
 * Converts the authored activity and reward asset arrays into runtime catalogs, rejecting null
 * entries and duplicate ids. It then checks that each activity's reward asset is the same instance
 * registered under that activity's reward id. The resulting M6ContentCatalog pairs the session
 * ActivityCatalog with the authored assets, so encounters and selection-screen entries can be
 * produced from session ids and progress.
 */
using System;
using System.Collections.Generic;
using IxlaLix.Tactics.Session;
using IxlaLix.Tactics.Combat.Authoring;
using UnityEngine;

namespace IxlaLix.Tactics.Bootstrap
{
    [CreateAssetMenu(menuName = "IxlaLix/M6/Content Catalog")]
    public sealed class M6ContentCatalogAsset : ScriptableObject
    {
        [SerializeField] private M6ActivityDefinitionAsset[] activities =
            Array.Empty<M6ActivityDefinitionAsset>();
        [SerializeField] private M6RewardDefinitionAsset[] rewards =
            Array.Empty<M6RewardDefinitionAsset>();

        public IReadOnlyList<M6ActivityDefinitionAsset> Activities =>
            Array.AsReadOnly(activities ?? Array.Empty<M6ActivityDefinitionAsset>());
        public IReadOnlyList<M6RewardDefinitionAsset> Rewards =>
            Array.AsReadOnly(rewards ?? Array.Empty<M6RewardDefinitionAsset>());

        /// <summary>
        /// Activities are converted first, then rewards, then the cross-check runs. Each step
        /// throws InvalidOperationException on its first problem.
        /// </summary>
        public M6ContentCatalog CreateCatalog()
        {
            if (activities == null)
            {
                throw new InvalidOperationException("M6 activities cannot be null.");
            }
            if (rewards == null)
            {
                throw new InvalidOperationException("M6 rewards cannot be null.");
            }

            var definitions = new ActivityDefinition[activities.Length];
            var authoredActivities =
                new Dictionary<ActivityId, M6ActivityDefinitionAsset>();
            for (var index = 0; index < activities.Length; index++)
            {
                var activity = activities[index];
                if (activity == null)
                {
                    throw new InvalidOperationException($"M6 activity {index} is null.");
                }

                var definition = activity.CreateDefinition();
                // Duplicates are detected by the converted id, after CreateDefinition has already
                // validated that asset.
                if (!authoredActivities.TryAdd(definition.Id, activity))
                {
                    throw new InvalidOperationException(
                        $"Duplicate authored activity ID '{definition.Id.Value}'.");
                }
                definitions[index] = definition;
            }

            var rewardDefinitions = new M6RewardDefinition[rewards.Length];
            // Reward ids are compared case-sensitively, so "Gold" and "gold" count as different
            // rewards.
            var authoredRewards =
                new Dictionary<string, M6RewardDefinitionAsset>(StringComparer.Ordinal);
            for (var index = 0; index < rewards.Length; index++)
            {
                var reward = rewards[index];
                if (reward == null)
                {
                    throw new InvalidOperationException($"M6 reward {index} is null.");
                }
                var definition = reward.CreateDefinition();
                if (!authoredRewards.TryAdd(definition.Id, reward))
                {
                    throw new InvalidOperationException(
                        $"Duplicate authored reward ID '{definition.Id}'.");
                }
                rewardDefinitions[index] = definition;
            }

            var activityCatalog = new ActivityCatalog(definitions);
            var rewardCatalog = new M6RewardCatalog(rewardDefinitions);
            // This walks the session catalog's definitions. The indexer on authoredRewards throws
            // KeyNotFoundException when an activity's reward id is not among the listed rewards.
            // ReferenceEquals then rejects an activity whose reward asset is not the listed
            // instance carrying that id.
            foreach (var definition in activityCatalog.Definitions)
            {
                var authored = authoredActivities[definition.Id];
                rewardCatalog.Get(definition.RewardDefinitionId);
                if (!ReferenceEquals(authored.Reward, authoredRewards[definition.RewardDefinitionId]))
                {
                    throw new InvalidOperationException(
                        $"Activity '{definition.Id.Value}' reward reference disagrees with its stable reward ID.");
                }
            }
            return new M6ContentCatalog(
                activityCatalog,
                rewardCatalog,
                authoredActivities);
        }
    }

    /// <summary>
    /// Pairs the session catalog with the authored assets keyed by activity id. It is built by
    /// CreateCatalog after every id has been checked.
    /// </summary>
    public sealed class M6ContentCatalog
    {
        private readonly Dictionary<ActivityId, M6ActivityDefinitionAsset> authoredActivities;

        public ActivityCatalog Activities { get; }
        public M6RewardCatalog Rewards { get; }

        internal M6ContentCatalog(
            ActivityCatalog activities,
            M6RewardCatalog rewards,
            Dictionary<ActivityId, M6ActivityDefinitionAsset> authoredActivities)
        {
            Activities = activities ?? throw new ArgumentNullException(nameof(activities));
            Rewards = rewards ?? throw new ArgumentNullException(nameof(rewards));
            this.authoredActivities = authoredActivities ??
                throw new ArgumentNullException(nameof(authoredActivities));
        }

        /// <summary>
        /// Activities.Get runs first and its result is discarded. The authored asset then supplies
        /// the encounter, and the indexer throws KeyNotFoundException for an id it does not hold.
        /// </summary>
        public SliceEncounterDefinition GetEncounter(ActivityId id)
        {
            Activities.Get(id);
            return authoredActivities[id].Encounter;
        }

        /// <summary>
        /// Order and count follow the session read model for the given progress. Each entry's text
        /// comes from the authored asset, and CreateSelectionEntry runs the presentation checks
        /// again.
        /// </summary>
        public IReadOnlyList<M6ActivitySelectionEntry> CreateReadModel(ActivityProgress progress)
        {
            var readModel = Activities.CreateReadModel(progress);
            var entries = new M6ActivitySelectionEntry[readModel.Count];
            for (var index = 0; index < entries.Length; index++)
            {
                var sessionEntry = readModel[index];
                entries[index] = authoredActivities[sessionEntry.Definition.Id]
                    .CreateSelectionEntry(sessionEntry.Availability);
            }
            return Array.AsReadOnly(entries);
        }
    }
}
