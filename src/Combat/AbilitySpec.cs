/*
 * Defines one ability: its ID, MP cost, range band, target relation, optional height limit,
 * primary effect and enemy priority. It can also carry optional riders: healing suppression or its
 * removal, an initiative change, root, periodic status, silence or sleep, plus a casting
 * requirement. The public constructors form a chain, each adding one parameter and forwarding to
 * the next, ending in the full constructor. That constructor validates every argument and every
 * rider combination before assigning anything. Copy sends the current values back through it, so a
 * copy must pass the same checks.
 */
using System;

namespace IxlaLix.Tactics.Combat
{
    public sealed class AbilitySpec
    {
        /// <summary>
        /// Reserved ID, compared ordinally throughout the constructor. An ability with exactly this
        /// ID may carry no rider and may not require casting.
        /// </summary>
        public const string BasicAttackId = "BasicAttack";

        public string Id { get; }
        public int MPCost { get; }
        /// <summary>
        /// Both range ends must be zero or more, with MinimumRange not above MaximumRange; 2 to 2
        /// passes, 3 to 1 throws.
        /// </summary>
        public int MinimumRange { get; }
        public int MaximumRange { get; }
        /// <summary>
        /// Only Enemy and AllyIncludingSelf survive validation.
        /// </summary>
        public AbilityTargetRelation TargetRelation { get; }
        /// <summary>
        /// Null means no height limit; a value must be zero or greater.
        /// </summary>
        public int? MaximumAbsoluteTargetHeightDifference { get; }
        public EffectSpec Effect { get; }
        public HealingSuppressionSpec HealingSuppression { get; }
        public bool RemovesHealingSuppression { get; }
        public InitiativeModifierSpec InitiativeModifier { get; }
        public RootSpec Root { get; }
        public PeriodicStatusSpec PeriodicStatus { get; }
        public bool RequiresCasting { get; }
        public SilenceSpec Silence { get; }
        public SleepSpec Sleep { get; }
        /// <summary>
        /// Must be zero or greater; CreateBasicAttack uses 0.
        /// </summary>
        public int EnemyPriority { get; }

        /// <summary>
        /// Each shorter constructor forwards with the next rider set to null or false. C# overload
        /// resolution prefers an overload that needs no default values, so a call with exactly
        /// these arguments lands here rather than on the full constructor's defaults.
        /// </summary>
        public AbilitySpec(
            string id,
            int mpCost,
            int minimumRange,
            int maximumRange,
            AbilityTargetRelation targetRelation,
            int? maximumAbsoluteTargetHeightDifference,
            EffectSpec effect,
            int enemyPriority)
            : this(
                id, mpCost, minimumRange, maximumRange, targetRelation,
                maximumAbsoluteTargetHeightDifference, effect, enemyPriority,
                healingSuppression: null)
        {
        }

        public AbilitySpec(
            string id,
            int mpCost,
            int minimumRange,
            int maximumRange,
            AbilityTargetRelation targetRelation,
            int? maximumAbsoluteTargetHeightDifference,
            EffectSpec effect,
            int enemyPriority,
            HealingSuppressionSpec healingSuppression)
            : this(
                id, mpCost, minimumRange, maximumRange, targetRelation,
                maximumAbsoluteTargetHeightDifference, effect, enemyPriority,
                healingSuppression, removesHealingSuppression: false)
        {
        }

        public AbilitySpec(
            string id,
            int mpCost,
            int minimumRange,
            int maximumRange,
            AbilityTargetRelation targetRelation,
            int? maximumAbsoluteTargetHeightDifference,
            EffectSpec effect,
            int enemyPriority,
            HealingSuppressionSpec healingSuppression,
            bool removesHealingSuppression)
            : this(
                id, mpCost, minimumRange, maximumRange, targetRelation,
                maximumAbsoluteTargetHeightDifference, effect, enemyPriority,
                healingSuppression, removesHealingSuppression,
                initiativeModifier: null)
        {
        }

        public AbilitySpec(
            string id,
            int mpCost,
            int minimumRange,
            int maximumRange,
            AbilityTargetRelation targetRelation,
            int? maximumAbsoluteTargetHeightDifference,
            EffectSpec effect,
            int enemyPriority,
            HealingSuppressionSpec healingSuppression,
            bool removesHealingSuppression,
            InitiativeModifierSpec initiativeModifier)
            : this(
                id, mpCost, minimumRange, maximumRange, targetRelation,
                maximumAbsoluteTargetHeightDifference, effect, enemyPriority,
                healingSuppression, removesHealingSuppression,
                initiativeModifier, root: null)
        {
        }

        public AbilitySpec(
            string id,
            int mpCost,
            int minimumRange,
            int maximumRange,
            AbilityTargetRelation targetRelation,
            int? maximumAbsoluteTargetHeightDifference,
            EffectSpec effect,
            int enemyPriority,
            HealingSuppressionSpec healingSuppression,
            bool removesHealingSuppression,
            InitiativeModifierSpec initiativeModifier,
            RootSpec root)
            : this(
                id, mpCost, minimumRange, maximumRange, targetRelation,
                maximumAbsoluteTargetHeightDifference, effect, enemyPriority,
                healingSuppression, removesHealingSuppression,
                initiativeModifier, root, periodicStatus: null)
        {
        }

        /// <summary>
        /// This step fills two parameters at once, requiresCasting false and silence null, because
        /// the next constructor adds both.
        /// </summary>
        public AbilitySpec(
            string id,
            int mpCost,
            int minimumRange,
            int maximumRange,
            AbilityTargetRelation targetRelation,
            int? maximumAbsoluteTargetHeightDifference,
            EffectSpec effect,
            int enemyPriority,
            HealingSuppressionSpec healingSuppression,
            bool removesHealingSuppression,
            InitiativeModifierSpec initiativeModifier,
            RootSpec root,
            PeriodicStatusSpec periodicStatus)
            : this(
                id, mpCost, minimumRange, maximumRange, targetRelation,
                maximumAbsoluteTargetHeightDifference, effect, enemyPriority,
                healingSuppression, removesHealingSuppression,
                initiativeModifier, root, periodicStatus, requiresCasting: false,
                silence: null)
        {
        }

        public AbilitySpec(
            string id,
            int mpCost,
            int minimumRange,
            int maximumRange,
            AbilityTargetRelation targetRelation,
            int? maximumAbsoluteTargetHeightDifference,
            EffectSpec effect,
            int enemyPriority,
            HealingSuppressionSpec healingSuppression,
            bool removesHealingSuppression,
            InitiativeModifierSpec initiativeModifier,
            RootSpec root,
            PeriodicStatusSpec periodicStatus,
            bool requiresCasting,
            SilenceSpec silence)
            : this(
                id, mpCost, minimumRange, maximumRange, targetRelation,
                maximumAbsoluteTargetHeightDifference, effect, enemyPriority,
                healingSuppression, removesHealingSuppression,
                initiativeModifier, root, periodicStatus, requiresCasting,
                silence, sleep: null)
        {
        }

        /// <summary>
        /// Validation runs first and assignment last, so an invalid combination throws before any
        /// property is set.
        /// </summary>
        public AbilitySpec(
            string id,
            int mpCost,
            int minimumRange,
            int maximumRange,
            AbilityTargetRelation targetRelation,
            int? maximumAbsoluteTargetHeightDifference,
            EffectSpec effect,
            int enemyPriority,
            HealingSuppressionSpec healingSuppression = null,
            bool removesHealingSuppression = false,
            InitiativeModifierSpec initiativeModifier = null,
            RootSpec root = null,
            PeriodicStatusSpec periodicStatus = null,
            bool requiresCasting = false,
            SilenceSpec silence = null,
            SleepSpec sleep = null)
        {
            // The ID must be nonempty and contain no whitespace; the loop is in ValidateId.
            ValidateId(id, "id");
            if (mpCost < 0)
                throw new ArgumentOutOfRangeException(
                    "mpCost", "MP cost cannot be negative.");
            if (minimumRange < 0)
                throw new ArgumentOutOfRangeException(
                    "minimumRange", "Minimum range cannot be negative.");
            if (maximumRange < 0)
                throw new ArgumentOutOfRangeException(
                    "maximumRange", "Maximum range cannot be negative.");
            // Runs after both ends are known non-negative, so it only compares the two values.
            if (minimumRange > maximumRange)
                throw new ArgumentException(
                    "Minimum range cannot exceed maximum range.", "minimumRange");
            // Any other enum value throws, including an undefined number cast to the enum.
            if (targetRelation != AbilityTargetRelation.Enemy &&
                targetRelation !=
                    AbilityTargetRelation.AllyIncludingSelf)
                throw new ArgumentOutOfRangeException(
                    "targetRelation");
            if (maximumAbsoluteTargetHeightDifference.HasValue &&
                maximumAbsoluteTargetHeightDifference.Value < 0)
                throw new ArgumentOutOfRangeException(
                    "maximumAbsoluteTargetHeightDifference",
                    "Maximum target-height difference cannot be negative.");
            // Effect must be non-null before the rider checks, which read effect.Kind.
            if (effect == null) throw new ArgumentNullException("effect");
            if (enemyPriority < 0)
                throw new ArgumentOutOfRangeException(
                    "enemyPriority", "Enemy priority cannot be negative.");
            // Healing suppression needs a non-BasicAttack Enemy ability whose effect is physical
            // or magic damage.
            if (healingSuppression != null)
            {
                if (StringComparer.Ordinal.Equals(id, BasicAttackId))
                    throw new ArgumentException(
                        "BasicAttack cannot carry healing suppression.",
                        "healingSuppression");
                if (targetRelation != AbilityTargetRelation.Enemy)
                    throw new ArgumentException(
                        "Healing suppression requires an Enemy target.",
                        "healingSuppression");
                if (effect.Kind != AbilityEffectKind.PhysicalDamage &&
                    effect.Kind != AbilityEffectKind.MagicDamage)
                    throw new ArgumentException(
                        "Healing suppression requires primary damage.",
                        "healingSuppression");
            }
            // Removal is the mirror case: a non-BasicAttack ally-or-self Heal that does not itself
            // carry suppression.
            if (removesHealingSuppression)
            {
                if (StringComparer.Ordinal.Equals(id, BasicAttackId) ||
                    healingSuppression != null ||
                    targetRelation !=
                        AbilityTargetRelation.AllyIncludingSelf ||
                    effect.Kind != AbilityEffectKind.Heal)
                    throw new ArgumentException(
                        "Healing suppression removal requires a noncanonical " +
                        "Ally Heal without a damage rider.",
                        "removesHealingSuppression");
            }
            // An initiative modifier needs an Enemy ability with any non-Heal effect and cannot
            // sit with suppression or its removal. Pairings with later riders are refused by those
            // riders' own checks.
            if (initiativeModifier != null)
            {
                if (StringComparer.Ordinal.Equals(id, BasicAttackId) ||
                    targetRelation != AbilityTargetRelation.Enemy ||
                    effect.Kind == AbilityEffectKind.Heal ||
                    healingSuppression != null ||
                    removesHealingSuppression)
                    throw new ArgumentException(
                        "Initiative riders require noncanonical Enemy damage " +
                        "without P2 riders.",
                        "initiativeModifier");
            }
            // Root excludes suppression, removal and initiative. The periodic, silence and sleep
            // checks below each exclude root, so root never shares a payload rider with anything.
            if (root != null)
            {
                if (StringComparer.Ordinal.Equals(id, BasicAttackId) ||
                    targetRelation != AbilityTargetRelation.Enemy ||
                    (effect.Kind != AbilityEffectKind.PhysicalDamage &&
                     effect.Kind != AbilityEffectKind.MagicDamage) ||
                    healingSuppression != null ||
                    removesHealingSuppression ||
                    initiativeModifier != null)
                    throw new ArgumentException(
                        "Root requires noncanonical Enemy primary damage without " +
                        "other riders.",
                        "root");
            }
            if (periodicStatus != null)
            {
                // The kind selects which conditions apply. Burn needs Enemy physical or magic
                // damage; any other kind needs an ally-or-self Heal. Example: a non-Burn rider on
                // an Enemy damage ability throws.
                bool burn = periodicStatus.Kind == PeriodicStatusKind.Burn;
                if (StringComparer.Ordinal.Equals(id, BasicAttackId) ||
                    root != null ||
                    healingSuppression != null ||
                    removesHealingSuppression ||
                    initiativeModifier != null ||
                    (burn
                        ? targetRelation != AbilityTargetRelation.Enemy ||
                          (effect.Kind != AbilityEffectKind.PhysicalDamage &&
                           effect.Kind != AbilityEffectKind.MagicDamage)
                        : targetRelation !=
                              AbilityTargetRelation.AllyIncludingSelf ||
                          effect.Kind != AbilityEffectKind.Heal))
                    throw new ArgumentException(
                        "Periodic riders require unmixed noncanonical Burn damage " +
                        "or Regen Heal.",
                        "periodicStatus");
            }
            // Casting is not counted among the payload riders and may combine with any of them;
            // only the BasicAttack ID refuses it.
            if (requiresCasting && StringComparer.Ordinal.Equals(id, BasicAttackId))
                throw new ArgumentException(
                    "BasicAttack cannot require casting.", "requiresCasting");
            // Silence excludes every payload rider checked before it; the sleep check below also
            // excludes silence.
            if (silence != null)
            {
                if (StringComparer.Ordinal.Equals(id, BasicAttackId))
                    throw new ArgumentException(
                        "BasicAttack cannot carry Silence.", "silence");
                if (targetRelation != AbilityTargetRelation.Enemy)
                    throw new ArgumentException(
                        "Silence requires an Enemy target.", "silence");
                if (effect.Kind != AbilityEffectKind.PhysicalDamage &&
                    effect.Kind != AbilityEffectKind.MagicDamage)
                    throw new ArgumentException(
                        "Silence requires primary damage.", "silence");
                if (healingSuppression != null || removesHealingSuppression ||
                    initiativeModifier != null || root != null ||
                        periodicStatus != null)
                    throw new ArgumentException(
                        "Silence cannot share another payload rider.", "silence");
            }
            // Sleep is checked last and excludes every other payload rider, so only the casting
            // flag can accompany it.
            if (sleep != null)
            {
                if (StringComparer.Ordinal.Equals(id, BasicAttackId) ||
                    targetRelation != AbilityTargetRelation.Enemy ||
                    (effect.Kind != AbilityEffectKind.PhysicalDamage &&
                     effect.Kind != AbilityEffectKind.MagicDamage) ||
                    healingSuppression != null || removesHealingSuppression ||
                    initiativeModifier != null || root != null ||
                    periodicStatus != null || silence != null)
                    throw new ArgumentException(
                        "Sleep requires unmixed noncanonical Enemy primary damage.",
                        "sleep");
            }
            // Reached only after all checks pass.
            Sleep = sleep;

            RequiresCasting = requiresCasting;
            Silence = silence;
            PeriodicStatus = periodicStatus;
            Root = root;
            InitiativeModifier = initiativeModifier;
            Id = id;
            MPCost = mpCost;
            MinimumRange = minimumRange;
            MaximumRange = maximumRange;
            TargetRelation = targetRelation;
            MaximumAbsoluteTargetHeightDifference =
                maximumAbsoluteTargetHeightDifference;
            // Only the effect is stored through its own Copy call; the rider specs are stored as
            // passed.
            Effect = effect.Copy();
            EnemyPriority = enemyPriority;
            HealingSuppression = healingSuppression;
            RemovesHealingSuppression = removesHealingSuppression;
        }

        /// <summary>
        /// BasicAttack costs 0 MP and has range exactly 1. It targets an Enemy with no height
        /// limit, uses a physical damage effect built with 0, has enemy priority 0 and carries no
        /// riders.
        /// </summary>
        public static AbilitySpec CreateBasicAttack()
        {
            return new AbilitySpec(
                BasicAttackId, 0, 1, 1, AbilityTargetRelation.Enemy, null,
                new EffectSpec(AbilityEffectKind.PhysicalDamage, 0), 0);
        }

        /// <summary>
        /// Passing the stored values back through the full constructor repeats every validation and
        /// copies Effect again.
        /// </summary>
        internal AbilitySpec Copy()
            => new AbilitySpec(
                Id, MPCost, MinimumRange, MaximumRange, TargetRelation,
                MaximumAbsoluteTargetHeightDifference, Effect, EnemyPriority,
                HealingSuppression, RemovesHealingSuppression,
                InitiativeModifier, Root, PeriodicStatus, RequiresCasting,
                Silence, Sleep);

        /// <summary>
        /// Takes the parameter name to report, so the exception names the caller's argument rather
        /// than a fixed one.
        /// </summary>
        internal static void ValidateId(string id, string parameterName)
        {
            // Null and "" both fail here, before the loop would index into id.
            if (string.IsNullOrEmpty(id))
                throw new ArgumentException(
                    "Ability ID must be nonempty and contain no whitespace.",
                    parameterName);
            // Any character for which char.IsWhiteSpace is true fails, so "Fire Bolt" and
            // "Fire\tBolt" are both rejected.
            for (int index = 0; index < id.Length; index++)
            {
                if (char.IsWhiteSpace(id[index]))
                    throw new ArgumentException(
                        "Ability ID must contain no whitespace.", parameterName);
            }
        }
    }
}
