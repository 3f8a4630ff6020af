/*
 * Declares two outcome enumerations, one with six values for training requests and one with two
 * for scroll use, plus a store contract that loads and saves PresentationAudioPreferences.
 */
using IxlaLix.Tactics.Characters.Composition;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Combat.Authoring;
using IxlaLix.Tactics.Core;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.Items.Authoring;
using IxlaLix.Tactics.Persistence;

namespace IxlaLix.Tactics.Bootstrap
{
public enum AlphaTrainingOutcome { Granted, Unavailable, Applied, AtCap, BattleActive, TargetUnavailable } public enum AlphaScrollOutcome { Applied, ItemUnavailable }
public interface IAudioPreferenceStore { PresentationAudioPreferences Load(); void Save(PresentationAudioPreferences preferences); }
}
