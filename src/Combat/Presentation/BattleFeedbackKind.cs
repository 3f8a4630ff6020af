/*
 * Names the kinds of combat feedback: physical, cast, heal and physical skill.
 */
using UnityEngine;
using UnityEngine.UI;

namespace IxlaLix.Tactics.Combat.Presentation
{
    public enum BattleFeedbackKind
    {
        Physical,
        Cast,
        Heal,
        PhysicalSkill
    }
}
