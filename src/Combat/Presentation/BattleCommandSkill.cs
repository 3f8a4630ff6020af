/*
 * Pairs one ability with the reason it cannot be used right now, as one entry in the command
 * menu's skill list.
 */
using System;

namespace IxlaLix.Tactics.Combat.Presentation;

internal sealed class BattleCommandSkill
{
    internal AbilitySpec Ability { get; }
    internal AbilityRejectionReason RejectionReason { get; }
    /// <summary>
    /// True only when the reason is None, so any rejection at all makes the skill unavailable.
    /// </summary>
    internal bool IsAvailable =>
        RejectionReason == AbilityRejectionReason.None;

    internal BattleCommandSkill(
        AbilitySpec ability,
        AbilityRejectionReason rejectionReason)
    {
        // The reason is stored as given, but a null ability throws because the readouts need a
        // spec to display.
        Ability = ability ?? throw new ArgumentNullException(nameof(ability));
        RejectionReason = rejectionReason;
    }
}
