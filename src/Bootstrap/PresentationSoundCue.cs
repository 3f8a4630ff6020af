/*
 * Enumerates presentation sound cues for the UI, unit actions, turn results and summons.
 */
namespace IxlaLix.Tactics.Bootstrap
{
public enum PresentationSoundCue { UiHover, UiClick, UnitSelect, MoveConfirm, Physical, Ranged, Cast, Magic, Heal, Impact, Turn, Victory, Defeat, SummonActivation, SummonConvergence, SummonReveal, SummonRareReveal, MagicImpact }
}
