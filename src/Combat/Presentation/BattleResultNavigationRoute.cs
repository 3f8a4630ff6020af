/*
 * Lists the post-battle routes: none, restart, return home and next activity.
 */
using UnityEngine;
using UnityEngine.UI;

namespace IxlaLix.Tactics.Combat.Presentation
{
    internal enum BattleResultNavigationRoute
    {
        None,
        Restart,
        ReturnHome,
        NextActivity
    }

}
