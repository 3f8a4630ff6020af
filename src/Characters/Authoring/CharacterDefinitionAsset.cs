/*
 * Holds the editor-authored identity, classification, two stat snapshots (level one and level
 * fifty) and combat-kit reference for one character, each exposed as a read-only property.
 * CreateDefinition turns these serialized values into a runtime CharacterDefinition: it requires a
 * kit, runs the kit's stat creation first, packs both snapshots into a CombatStatGrowth, and links
 * the result to the kit by its Id rather than by the asset reference.
 */
using System;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Combat.Authoring;
using IxlaLix.Tactics.Progression;
using UnityEngine;

namespace IxlaLix.Tactics.Characters.Authoring
{
    public sealed class CharacterDefinitionAsset : ScriptableObject
    {
        [SerializeField] private string characterDefinitionId = string.Empty;
        [SerializeField] private string displayName = string.Empty;
        [SerializeField] private CharacterFamily family;
        [SerializeField] private CharacterElement element;
        [SerializeField] private NativeRarity nativeRarity = NativeRarity.OneStar;
        /// <summary>
        /// Level-one defaults: max HP, physical attack and AGI start at 1, while MP, magic attack,
        /// both defenses and movement start at 0.
        /// </summary>
        [SerializeField] private int levelOneMaxHP = 1;
        [SerializeField] private int levelOneMaxMP;
        [SerializeField] private int levelOnePhysicalAttack = 1;
        [SerializeField] private int levelOneMagicAttack;
        [SerializeField] private int levelOnePhysicalDefense;
        [SerializeField] private int levelOneMagicDefense;
        [SerializeField] private int levelOneAGI = 1;
        [SerializeField] private int levelOneMovement;
        /// <summary>
        /// The level-fifty snapshot uses the same defaults, so an untouched asset has identical
        /// stats at both endpoints.
        /// </summary>
        [SerializeField] private int levelFiftyMaxHP = 1;
        [SerializeField] private int levelFiftyMaxMP;
        [SerializeField] private int levelFiftyPhysicalAttack = 1;
        [SerializeField] private int levelFiftyMagicAttack;
        [SerializeField] private int levelFiftyPhysicalDefense;
        [SerializeField] private int levelFiftyMagicDefense;
        [SerializeField] private int levelFiftyAGI = 1;
        [SerializeField] private int levelFiftyMovement;
        /// <summary>
        /// Must be assigned before CreateDefinition runs; the built definition keeps only this
        /// kit's Id.
        /// </summary>
        [SerializeField] private UnitDefinition combatKit;

        public string CharacterDefinitionId => characterDefinitionId;
        public string DisplayName => displayName;
        public CharacterFamily Family => family;
        public CharacterElement Element => element;
        public NativeRarity NativeRarity => nativeRarity;
        public int LevelOneMaxHP => levelOneMaxHP;
        public int LevelOneMaxMP => levelOneMaxMP;
        public int LevelOnePhysicalAttack => levelOnePhysicalAttack;
        public int LevelOneMagicAttack => levelOneMagicAttack;
        public int LevelOnePhysicalDefense => levelOnePhysicalDefense;
        public int LevelOneMagicDefense => levelOneMagicDefense;
        public int LevelOneAGI => levelOneAGI;
        public int LevelOneMovement => levelOneMovement;
        public int LevelFiftyMaxHP => levelFiftyMaxHP;
        public int LevelFiftyMaxMP => levelFiftyMaxMP;
        public int LevelFiftyPhysicalAttack => levelFiftyPhysicalAttack;
        public int LevelFiftyMagicAttack => levelFiftyMagicAttack;
        public int LevelFiftyPhysicalDefense => levelFiftyPhysicalDefense;
        public int LevelFiftyMagicDefense => levelFiftyMagicDefense;
        public int LevelFiftyAGI => levelFiftyAGI;
        public int LevelFiftyMovement => levelFiftyMovement;
        public UnitDefinition CombatKit => combatKit;

        /// <summary>
        /// Builds a new CharacterDefinition on every call with no caching, so edits to the
        /// serialized fields show up the next time it runs.
        /// </summary>
        public CharacterDefinition CreateDefinition()
        {
            // The kit is dereferenced twice below, for validation and for its Id, so a missing kit
            // is rejected here with a specific message.
            if (combatKit == null)
            {
                throw new InvalidOperationException("A UnitDefinition combat-kit reference is required.");
            }

            // Kit validation intentionally happens before progression references it.
            combatKit.CreateCombatStats();
            // Arguments follow the CombatStats constructor order: HP, MP, physical attack, magic
            // attack, physical defense, magic defense, AGI, movement; swapping two ints here would
            // compile but mislabel the stats.
            CombatStats levelOne = new CombatStats(
                levelOneMaxHP, levelOneMaxMP, levelOnePhysicalAttack,
                levelOneMagicAttack, levelOnePhysicalDefense,
                levelOneMagicDefense, levelOneAGI, levelOneMovement);
            CombatStats levelFifty = new CombatStats(
                levelFiftyMaxHP, levelFiftyMaxMP, levelFiftyPhysicalAttack,
                levelFiftyMagicAttack, levelFiftyPhysicalDefense,
                levelFiftyMagicDefense, levelFiftyAGI, levelFiftyMovement);
            // Level one is passed first and level fifty second; how the levels in between are
            // derived is left to CombatStatGrowth.
            CombatStatGrowth growth = new CombatStatGrowth(levelOne, levelFifty);
            return new CharacterDefinition(new CharacterDefinitionId(characterDefinitionId), displayName,
                family, element, nativeRarity, growth, combatKit.Id);
        }
    }
}
