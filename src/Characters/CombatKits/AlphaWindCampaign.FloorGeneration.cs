using System.Linq; using IxlaLix.Tactics.Bootstrap; using IxlaLix.Tactics.Combat;
namespace IxlaLix.Tactics.Characters.CombatKits {
    public static partial class AlphaWindCampaign {
        /// <summary>
        /// The authored floor content is not in this bundle. Every floor is the Crossroads arena of
        /// AlphaKitProfileData (grid, player placements and its five NPCs); floor n of an element
        /// suggests level 5n and pays 45n Gold and 150n XP per unit (floor 10: level 50 and the
        /// 450/1500 reward caps). The knight (BossActor) carries SentinelGust on the miniboss and
        /// boss floors. The economic pins are the server's floor profiles, as the admission holds
        /// them.
        /// </summary>
        static AlphaWindCampaign() {
            SentinelGust=new AbilitySpec(GustId,0,1,2,AbilityTargetRelation.Enemy,1,new EffectSpec(AbilityEffectKind.PhysicalDamage,1),10);
            Floors=Enumerable.Range(1,5).Select(n=>CreateFloor(n,"Wind",ContentSha256)).ToArray();
            UpperFloors=Enumerable.Range(6,5).Select(n=>CreateFloor(n,"Wind",UpperContentSha256)).ToArray();
            EconomicPins=Enumerable.Range(1,5).Select(AlphaGoogleApiClient.PublicD1AdmissionV2.WindProfile).ToArray();
            UpperEconomicPins=Enumerable.Range(6,5).Select(AlphaGoogleApiClient.PublicD1AdmissionV2.WindProfile).ToArray();
        }
        internal static AlphaWindFloor CreateFloor(int number,string element,string sha){
            var floor=(number-1)%10+1;var guarded=floor==5||floor==10;
            var npcs=AlphaKitProfileData.Npcs.Select(n=>guarded&&n.Id==BossActor?new EncounterUnitSnapshot(n.Id,n.Team,n.StartingCoordinate,n.Facing,n.Stats,n.AbilityIds.Append(GustId).ToArray()):n);
            return new AlphaWindFloor(number,"Andar "+floor,"",sha,5*floor,45*floor,150*floor,AlphaKitProfileData.Grid.Cells,npcs,element);
        }
    }
}
