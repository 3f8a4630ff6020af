/*
 * Declares the states a notification badge can take and the set of symbols a tactical UI icon can
 * draw.
 */
using UnityEngine;
using UnityEngine.UI;

namespace IxlaLix.Tactics.UI.Presentation
{
    public enum NotificationBadgeState
    {
        None,
        Dot,
        New,
        DemoNew,
    }

    public enum TacticalUiSymbol
    {
        Plate,
        Sword,
        Spell,
        Check,
        Cross,
        Camera,
        Compass,
        Home,
        Coin,
        Chest,
        Laurel,
        Auto,
    }
}
