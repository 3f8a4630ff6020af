/*
 * Builds a small badge on demand and shows or hides it by state. Initialize adds the background,
 * outline and bold label once, and SetState validates the value, initializes lazily, then toggles
 * the GameObject and sets the text.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxlaLix.Tactics.UI.Presentation;

[DisallowMultipleComponent]
public sealed class NotificationBadge : MonoBehaviour
{
    private Image background;
    private TextMeshProUGUI label;

    public NotificationBadgeState State { get; private set; }

    public void Initialize()
    {
        // background doubles as the initialized flag, and it is assigned before SetState runs
        // below, so SetState does not call back into Initialize.
        if (background != null)
            return;
        background = gameObject.AddComponent<Image>();
        background.color = FantasyUiTheme.Cyan;
        FantasyUiTheme.AddOutline(background, FantasyUiTheme.Midnight, 1f);
        label = FantasyUiTheme.CreateText(transform, "Badge Label", string.Empty,
            11f, FantasyUiTheme.Midnight, TextAlignmentOptions.Center);
        label.fontStyle = FontStyles.Bold;
        SetState(NotificationBadgeState.None);
    }

    public void SetState(NotificationBadgeState state)
    {
        if (!System.Enum.IsDefined(typeof(NotificationBadgeState), state))
            throw new System.ArgumentOutOfRangeException(nameof(state));
        if (background == null)
            Initialize();
        State = state;
        // None deactivates the badge's own GameObject and returns early, leaving the previous
        // label text in place.
        gameObject.SetActive(state != NotificationBadgeState.None);
        if (state == NotificationBadgeState.None)
            return;
        // Any defined state other than New and Dot falls back to the last text.
        label.text = state switch
        {
            NotificationBadgeState.New => "NEW",
            NotificationBadgeState.Dot => "•",
            _ => "DEMO NEW",
        };
    }
}
