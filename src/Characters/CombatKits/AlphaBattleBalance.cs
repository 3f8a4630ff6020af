using System;
using System.Collections.Generic;
using System.Linq;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.Progression;

namespace IxlaLix.Tactics.Characters.CombatKits
{
    /// <summary>
    /// Growth and equipment rules of the balanced profile (balance pin ADBB23EF…B266). The
    /// growth is the bundled definition's own, found by id, revision and source hash, so a
    /// definition outside this bundle is refused; equipment resolves by the alpha rules.
    /// </summary>
    public static class AlphaBattleBalance
    {
        public static CombatStatGrowth GrowthFor(string definitionId, int revision, string sourceSha256)
        {
            AlphaKitBaseDefinition definition = AlphaKitProfileData.Definitions.SingleOrDefault(
                d => d.Id == definitionId && d.Revision == revision && d.SourceSha256 == sourceSha256);
            if (definition == null)
            {
                throw new ArgumentException("Definition/revision/source is outside the balanced profile.");
            }
            return definition.Growth;
        }

        public static CombatStats ResolveEquipment(CombatStats stats, IReadOnlyList<AlphaEquipmentItem> items)
        {
            return AlphaEquipmentRules.Resolve(stats, items);
        }
    }
}
