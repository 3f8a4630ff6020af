/*
 * Names the five visual states a navigation button can display.
 */
using UnityEngine;
using UnityEngine.UI;

namespace IxlaLix.Tactics.UI.Presentation
{
    public enum FantasyNavigationButtonState
    {
        Normal,
        Hovered,
        Pressed,
        Selected,
        Disabled,
    }
}
