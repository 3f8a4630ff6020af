/*
 * Turns ability specs and rejection reasons into the player-facing text for the battle command
 * panel. Name maps a few known ability IDs to display names and falls back to a label based on the
 * effect kind. Details builds a three-line card from one spec, and calls both Name and
 * Availability to do it. Availability turns each rejection reason into a short status phrase.
 * Every method is static and reads only its arguments, so the same input always gives the same
 * string.
 */
namespace IxlaLix.Tactics.Combat.Presentation;

internal static class BattleAbilityReadout
{
    /// <summary>
    /// A null ability gives the prompt text rather than throwing, so a panel with nothing selected
    /// can still show a caption.
    /// </summary>
    internal static string Name(AbilitySpec ability)
    {
        return ability == null
            ? "Choose a skill"
            : Name(ability.Id, ability.Effect.Kind);
    }

    /// <summary>
    /// Known IDs are matched exactly and case-sensitively, and the kind is ignored for them. Any
    /// other ID falls back to a label based on the effect kind, and a null or other kind gives
    /// plain "Skill". For example, an unknown ID with MagicDamage gives "Magic Skill".
    /// </summary>
    internal static string Name(
        string id,
        AbilityEffectKind? kind = null)
    {
        switch (id)
        {
            case "BasicAttack":
                return "Attack";
            case "MagicBolt":
                return "Magic Bolt";
            case "Heal":
                return "Heal";
            case "AlphaPhysicalShot":
                return "Precise Shot";
            case "qa.cd03g2.silence-strike":
                return "QA Silence Strike";
            case "qa.cd03g4.sleep-strike":
                return "QA Sleep Strike";
            case "qa.cd03g2.physical-casting-probe":
                return "QA Physical Cast";
            case "qa.cd03g2.magic-casting-probe":
                return "QA Magic Cast";
            default:
                return kind == AbilityEffectKind.Heal
                    ? "Healing Skill"
                    : kind == AbilityEffectKind.MagicDamage
                        ? "Magic Skill"
                        : kind == AbilityEffectKind.PhysicalDamage
                            ? "Physical Skill"
                            : "Skill";
        }
    }

    /// <summary>
    /// Returns an empty string for a null ability, so a caller can clear the panel with it. The
    /// first line is the name, effect, optional casting flag and MP cost. The second is the range,
    /// target team and optional height limit. The third is the behaviour sentence followed by the
    /// availability phrase.
    /// </summary>
    internal static string Details(
        AbilitySpec ability,
        AbilityRejectionReason reason)
    {
        if (ability == null)
        {
            return string.Empty;
        }

        // Any effect kind other than Heal or MagicDamage is labelled as physical damage here.
        var effect = ability.Effect.Kind == AbilityEffectKind.Heal
            ? "HEALING"
            : ability.Effect.Kind == AbilityEffectKind.MagicDamage
                ? "MAGIC DAMAGE"
                : "PHYSICAL DAMAGE";
        // Every relation other than Enemy is shown as "Ally or self".
        var relation = ability.TargetRelation == AbilityTargetRelation.Enemy
            ? "Enemy"
            : "Ally or self";
        // The height part appears only when the spec sets a maximum height difference. A limit of
        // 2 adds " / HEIGHT 2".
        var height = ability.MaximumAbsoluteTargetHeightDifference.HasValue
            ? " / HEIGHT " +
                ability.MaximumAbsoluteTargetHeightDifference.Value
            : string.Empty;
        var behavior = ability.Effect.Kind == AbilityEffectKind.Heal
            ? "Restores HP to one wounded target."
            : ability.Effect.Kind == AbilityEffectKind.MagicDamage
                ? "Deals magic damage to one target."
                : "Deals physical damage to one target.";
        var casting = ability.RequiresCasting ? " | CASTING" : string.Empty;
        // For example, an ability named "Attack" that costs 0 MP with range 1 to 1 against enemies
        // gives "Attack | PHYSICAL DAMAGE | MP 0", then "RANGE 1-1 / Enemy", then the behaviour
        // sentence and "Ready; choose a legal target".
        return Name(ability) + " | " + effect + casting + " | MP " + ability.MPCost +
            "\nRANGE " + ability.MinimumRange + "-" + ability.MaximumRange +
            " / " + relation + height + "\n" +
            behavior + " " + Availability(reason);
    }

    /// <summary>
    /// Reasons not listed here, including any added to the enum later, fall through to the generic
    /// "Unavailable" text instead of throwing.
    /// </summary>
    internal static string Availability(AbilityRejectionReason reason)
    {
        switch (reason)
        {
            case AbilityRejectionReason.None:
                return "Ready; choose a legal target";
            case AbilityRejectionReason.ActorSilenced:
                return "SILENCED: no cast";
            case AbilityRejectionReason.ActorSleeping:
                return "SLEEPING: no action";
            case AbilityRejectionReason.InsufficientMP:
                return "Not enough MP";
            case AbilityRejectionReason.TargetNotWounded:
                return "Target is already at full HP";
            case AbilityRejectionReason.TargetOutOfRange:
                return "Target is out of range";
            case AbilityRejectionReason.TargetHeightDifferenceExceeded:
                return "Target elevation is out of reach";
            case AbilityRejectionReason.InvalidTargetRelation:
                return "Choose the indicated target team";
            case AbilityRejectionReason.NotActiveUnit:
                return "Wait for this unit's turn";
            case AbilityRejectionReason.BattleCompleted:
                return "Battle complete";
            case AbilityRejectionReason.TargetNotAlive:
                return "Target is defeated";
            default:
                return "Unavailable for this action";
        }
    }
}
