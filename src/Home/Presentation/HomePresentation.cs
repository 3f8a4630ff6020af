/*
 * Shared home-screen presentation types: enums for summon phases, navigation, floors and formation
 * conflicts, a contract for storing summon presentation preferences, and a delegate for capturing
 * a battle team.
 */
using System;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.Characters.CombatKits;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.Items.Presentation;
using IxlaLix.Tactics.SceneNavigation;
using IxlaLix.Tactics.Persistence;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.Session;
using IxlaLix.Tactics.UI.Presentation;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace IxlaLix.Tactics.Home.Presentation
{
    internal enum AlphaShopServerStatus { NoOffer, Pending, Delivered, Divergence }
    /// <summary>
    /// Load may return null when nothing usable is stored, as the PlayerPrefs store does, so
    /// callers need a fallback.
    /// </summary>
    public interface ISummonPresentationPreferenceStore
    {
        SummonPresentationPreferences Load();
        void Save(SummonPresentationPreferences preferences);
    }
    /// <summary>
    /// SummonPresentationSequence depends on this order: AltarActivation through CharacterReveal
    /// form the animated range, and it advances by adding one to the phase, so reordering or
    /// inserting members changes the ritual.
    /// </summary>
    public enum SummonPresentationPhase
    {
        Ready, TransactionResolution, SavePending, AltarActivation,
        EnergyConvergence, RarityReveal, CharacterReveal, ResultConfirmation
    }
    public enum HomeNavigationDestination
    {
        Battle, Units, Inventory, Summon, Shop, Missions,
        Events, Guild, Mail, Profile, Settings, Codex
    }
    public enum HomeNavigationAvailability { Active, ComingSoon }
    public enum BattleDungeonFloorKind { Normal, Advanced, MiniBoss, Boss }
    internal enum AlphaFormationConflict
    { Version, IdempotencyKey, UnitUnavailable }
    public delegate bool TryCaptureBattleTeam
    (out UnitInventorySnapshot snapshot, out string error);
}
