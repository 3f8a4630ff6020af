using UnityEngine;

namespace IxlaLix.Tactics.Combat.Authoring
{
    /// <summary>
    /// Authored immutable ingress content that produces a complete encounter snapshot.
    /// </summary>
    public abstract class EncounterDefinition : ScriptableObject
    {
        /// <summary>
        /// Creates a complete encounter snapshot from authored content.
        /// </summary>
        /// <returns>A complete encounter snapshot.</returns>
        public abstract EncounterSnapshot CreateSnapshot();

        /// <summary>
        /// Creates presentation identities for the authored source of this snapshot.
        /// </summary>
        /// <returns>Presentation-only identities aligned with encounter instance IDs.</returns>
        public virtual EncounterPresentationData CreatePresentationData()
            => EncounterPresentationData.Empty;
    }
}
