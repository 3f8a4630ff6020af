/*
 * Defines the arena themes and enemy visual roles that battle presentation can choose between.
 */
using UnityEngine;

namespace IxlaLix.Tactics.Combat.Presentation
{
    internal enum BattleArenaTheme
    {
        TrainingGarden,
        Fire,
        Water,
        Wind,
        Light,
        Dark
    }
    internal enum BattleEnemyVisualRole
    {
        Melee,
        Magic,
        Elite
    }
}
