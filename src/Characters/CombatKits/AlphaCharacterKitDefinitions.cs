/*
 * Defines immutable, validated data for a character kit. It has a passive that adds fixed
 * nonnegative increments to base combat stats, and two distinct active abilities. A definition
 * ties these to an identity, a positive revision and an uppercase hex source hash. Callers build
 * the passive and both actives first, then pass them to the definition. The definition then builds
 * an ability catalog of basic attack plus the two actives, and creates encounter units whose stats
 * are the caller's projected base plus the passive increments.
 */
using IxlaLix.Tactics.Combat;

namespace IxlaLix.Tactics.Characters.CombatKits
{
    public sealed class AlphaKitPassive
    {
        public AlphaKitPassive(string id,string displayName,string description,
            int maxHP,int maxMP,int physicalAttack,int magicAttack,
            int physicalDefense,int magicDefense,int agility)
        {
            // The passive ID follows the same identity rule as the kit: 1 to 160 characters,
            // limited to lowercase ASCII letters, digits, '.' and '-'.
            AlphaCharacterKitDefinition.RequireId(id);
            if(string.IsNullOrWhiteSpace(displayName)||
                string.IsNullOrWhiteSpace(description))
                throw new System.ArgumentException("Passive text is required.");
            // Zero increments are allowed. Any negative value throws, and the exception always
            // names maxHP whichever value failed.
            if(maxHP<0||maxMP<0||physicalAttack<0||magicAttack<0||
                physicalDefense<0||magicDefense<0||agility<0)
                throw new System.ArgumentOutOfRangeException(
                    nameof(maxHP),"Passive increments must be nonnegative.");
            Id=id;DisplayName=displayName;Description=description;MaxHP=maxHP;
            MaxMP=maxMP;PhysicalAttack=physicalAttack;MagicAttack=magicAttack;
            PhysicalDefense=physicalDefense;MagicDefense=magicDefense;
            Agility=agility;
        }
        public string Id{get;}public string DisplayName{get;}
        public string Description{get;}public int MaxHP{get;}public int MaxMP{get;}
        public int PhysicalAttack{get;}public int MagicAttack{get;}
        public int PhysicalDefense{get;}public int MagicDefense{get;}
        public int Agility{get;}
        /// <summary>
        /// Each stat is the base value plus this passive's increment, and Movement passes through
        /// unchanged. For example, a base MaxHP of 100 with an increment of 20 yields 120. The
        /// checked context makes an int overflow throw OverflowException instead of wrapping.
        /// </summary>
        public CombatStats ProjectBase(CombatStats projectedBase)
        {
            if(projectedBase is null)
                throw new System.ArgumentNullException(nameof(projectedBase));
            return checked(new CombatStats(
                projectedBase.MaxHP+MaxHP,projectedBase.MaxMP+MaxMP,
                projectedBase.PhysicalAttack+PhysicalAttack,
                projectedBase.MagicAttack+MagicAttack,
                projectedBase.PhysicalDefense+PhysicalDefense,
                projectedBase.MagicDefense+MagicDefense,
                projectedBase.AGI+Agility,projectedBase.Movement));
        }
    }

    public sealed class AlphaKitActive
    {
        public AlphaKitActive(string displayName,string description,
            AbilitySpec ability)
        {
            if(string.IsNullOrWhiteSpace(displayName)||
                string.IsNullOrWhiteSpace(description))
                throw new System.ArgumentException("Ability text is required.");
            // The null check comes before the reserved-ID test, which reads ability.Id.
            Ability=ability??throw new System.ArgumentNullException(nameof(ability));
            // The comparison is ordinal, so only the exact spelling "BasicAttack" is refused. The
            // definition adds basic attack to every kit itself.
            if(System.StringComparer.Ordinal.Equals(
                ability.Id,"BasicAttack"))
                throw new System.ArgumentException(
                    "BasicAttack is supplied independently.",nameof(ability));
            DisplayName=displayName;Description=description;
        }
        public string DisplayName{get;}public string Description{get;}
        public AbilitySpec Ability{get;}
    }

    public sealed class AlphaCharacterKitDefinition
    {
        public AlphaCharacterKitDefinition(string definitionId,
            int definitionRevision,string sourceSha256,
            string kitId,string displayName,CombatElement element,
            AlphaKitPassive passive,AlphaKitActive first,AlphaKitActive second)
        {
            RequireId(definitionId);RequireId(kitId);
            if(definitionRevision<=0)
                throw new System.ArgumentOutOfRangeException(
                    nameof(definitionRevision));
            // The hash must be exactly 64 characters.
            if(sourceSha256==null||sourceSha256.Length!=64)
                throw new System.ArgumentException(
                    "An independently pinned definition source is required.",
                    nameof(sourceSha256));
            // Only 0-9 and A-F are accepted, so a lowercase hex digest is rejected.
            foreach(char c in sourceSha256)
                if(!((c>='0'&&c<='9')||(c>='A'&&c<='F')))
                    throw new System.ArgumentException(
                        "Source hash must be uppercase hex.",nameof(sourceSha256));
            if(string.IsNullOrWhiteSpace(displayName))
                throw new System.ArgumentException(nameof(displayName));
            if(!System.Enum.IsDefined(typeof(CombatElement),element))
                throw new System.ArgumentOutOfRangeException(nameof(element));
            Passive=passive??throw new System.ArgumentNullException(nameof(passive));
            // Either active being null throws, and the exception names first in both cases.
            if(first==null||second==null)
                throw new System.ArgumentNullException(nameof(first));
            // Rejecting equal IDs here, together with AlphaKitActive refusing "BasicAttack", keeps
            // all three entries in AbilityIds distinct.
            if(System.StringComparer.Ordinal.Equals(first.Ability.Id,
                second.Ability.Id))
                throw new System.ArgumentException(
                    "Active ability IDs must differ.");
            DefinitionId=definitionId;DefinitionRevision=definitionRevision;
            SourceSha256=sourceSha256;KitId=kitId;DisplayName=displayName;
            Element=element;
            // The order is first, then second. CreateAbilityCatalog relies on indexes 0 and 1.
            Actives=System.Array.AsReadOnly(new[]{first,second});
            string[] ids=new[]{"BasicAttack",first.Ability.Id,
                second.Ability.Id};
            // The sort is ordinal, so uppercase sorts before lowercase. For example,
            // "BasicAttack", "aim" and "Zap" become "BasicAttack", "Zap", "aim".
            System.Array.Sort(ids,System.StringComparer.Ordinal);
            AbilityIds=System.Array.AsReadOnly(ids);
        }
        public string DefinitionId{get;}
        public int DefinitionRevision{get;}
        public string SourceSha256{get;}
        public string KitId{get;}public string DisplayName{get;}
        public CombatElement Element{get;}
        public AlphaKitPassive Passive{get;}
        public System.Collections.Generic.IReadOnlyList<AlphaKitActive>
            Actives{get;}
        public System.Collections.Generic.IReadOnlyList<string> AbilityIds{get;}
        /// <summary>
        /// Each call builds a new catalog from the same three specs.
        /// </summary>
        public AbilityCatalog CreateAbilityCatalog()
        {
            return new AbilityCatalog(new[]{AbilitySpec.CreateBasicAttack(),
                Actives[0].Ability,Actives[1].Ability});
        }
        /// <summary>
        /// The unit's stats come from Passive.ProjectBase, so a null projectedBase or a stat
        /// overflow throws before any snapshot is created.
        /// </summary>
        public EncounterUnitSnapshot CreateEncounterUnit(
            string instanceId,CombatTeam team,GridCoordinate coordinate,
            Facing facing,CombatStats projectedBase)
        {
            return new EncounterUnitSnapshot(instanceId,team,coordinate,facing,
                Passive.ProjectBase(projectedBase),AbilityIds);
        }
        /// <summary>
        /// This method is internal and static so that AlphaKitPassive can apply the identity rule
        /// before any kit exists. Uppercase letters, spaces and underscores all fail it.
        /// </summary>
        internal static void RequireId(string id)
        {
            if(string.IsNullOrEmpty(id)||id.Length>160)
                throw new System.ArgumentException("Invalid kit identity.");
            foreach(char c in id)
                if(!((c>='a'&&c<='z')||(c>='0'&&c<='9')||c=='.'||c=='-'))
                    throw new System.ArgumentException(
                        "Kit identities use canonical lowercase ASCII.");
        }
    }
}
