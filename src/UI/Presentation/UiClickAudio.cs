/*
 * Defines battle feedback cue names and two owner interfaces that try to play a battle cue or a UI
 * click, each returning a bool.
 */
using UnityEngine;
using UnityEngine.UI;

namespace IxlaLix.Tactics.UI.Presentation
{
    public enum UiBattleFeedbackCue { Move, Physical, Ranged, Magic, Heal, Turn, Cast, MagicImpact }

    public interface IUiBattleAudioOwner { bool TryPlayBattleFeedback(UiBattleFeedbackCue cue); }

    public interface IUiClickAudioOwner { bool TryPlayUiClick(); }
}
