/*
 * Builds the final lookup from unit id to model by copying the incoming bindings and then adding
 * catalog-created models for enemy units that have a visual role. Each added model id joins the
 * role's model name with the arena's visual element. Added models replace copied entries that have
 * the same unit id. If either the catalog or the role map is missing, a read-only copy of the
 * original bindings is returned, and a null profile falls back to Garden, whose element is "wind".
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using IxlaLix.Tactics.Combat.Authoring;
namespace IxlaLix.Tactics.Combat.Presentation {
    /// <summary>Adds runtime-validated Alpha enemy models on top of founder bindings.</summary>
    internal static class BattleEnemyVisualBindings {
        internal static IReadOnlyDictionary<string, GameObject> Merge(
                CombatState state, EncounterPresentationData identities,
                BattleVisualCatalog catalog,
                IReadOnlyDictionary<string, GameObject> original,
                IReadOnlyDictionary<string, BattleEnemyVisualRole> enemyRoles,
                BattleArenaThemeProfile profile) {
            if (state == null) { throw new ArgumentNullException("state"); }
            if (identities == null) { throw new ArgumentNullException("identities"); }
            // A fresh copy keeps the result separate from the caller's dictionary, with ordinal
            // key matching.
            var bindings = new Dictionary<string, GameObject>(StringComparer.Ordinal);
            if (original != null) {
                foreach (KeyValuePair<string, GameObject> source in original) {
                    bindings.Add(source.Key, source.Value);
                }
            }
            if (catalog == null || enemyRoles == null) {
                return new ReadOnlyDictionary<string, GameObject>(bindings);
            }
            profile = profile ?? BattleArenaThemeProfile.Garden();
            var identityRows = new List<EncounterPresentationData.UnitIdentity>();
            foreach (CombatUnit unit in state.Units) {
                // Units that are not enemies, and enemies with no role entry, keep whatever
                // binding the copy gave them.
                BattleEnemyVisualRole role; if (unit.Team != CombatTeam.Enemy
                    || !enemyRoles.TryGetValue(unit.Id, out role)) { continue; }
                string suffix;
                switch (role) {
                    case BattleEnemyVisualRole.Melee: suffix = "wolf"; break;
                    case BattleEnemyVisualRole.Magic: suffix = "mage"; break;
                    case BattleEnemyVisualRole.Elite: suffix = "knight"; break;
                    // A role value outside the three handled cases aborts the whole merge.
                    default: throw new ArgumentOutOfRangeException("enemyRoles",
                        "Undefined visual role.");
                }
                // For a Magic role in a "fire" arena the id becomes "character.alpha.mage.fire",
                // while the display name comes from the original identities.
                identityRows.Add(new EncounterPresentationData.UnitIdentity(unit.Id,
                    identities.ResolveDisplayName(unit.Id),
                    "character.alpha." + suffix + "." + profile.VisualElement));
            }
            var alpha = new EncounterPresentationData(identityRows);
            foreach (KeyValuePair<string, GameObject> binding
                     in catalog.CreateBindings(alpha)) {
                // Overwrites through the indexer instead of Add, so a catalog model wins over an
                // original binding for the same unit.
                bindings[binding.Key] = binding.Value;
            }
            return new ReadOnlyDictionary<string, GameObject>(bindings);
        }
    }
}
