/*
 * Lists the states a battle command flow can be in, from the command menu through targeting and
 * confirmation to facing selection.
 */
using IxlaLix.Tactics.Combat.Authoring;
using IxlaLix.Tactics.SceneNavigation;
using IxlaLix.Tactics.Session;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
namespace IxlaLix.Tactics.Combat.Presentation
{
    internal enum BattleCommandMode { None, CommandMenu, AbilitySelection, MoveTargeting, AttackTargeting, AbilityTargeting, ConfirmMove, ConfirmAction, FacingSelection }
}
