using System.Linq;
using IxlaLix.Tactics.Bootstrap;

namespace IxlaLix.Tactics.Characters.CombatKits{
public static partial class AlphaDungeonCampaign{
/// <summary>
/// Fire, Water, Light and Dark floors 11 to 50, built like the Wind floors
/// (AlphaWindCampaign.CreateFloor); their pins are the server's floor profiles.
/// </summary>
static AlphaDungeonCampaign(){
   ElementFloors=Enumerable.Range(11,40)
    .Select(index=>AlphaWindCampaign.CreateFloor(index,Element(index),ContentSha256)).ToArray();
   ExtraEconomicPins=Enumerable.Range(11,40)
    .Select(AlphaGoogleApiClient.PublicD1AdmissionV2.WindProfile).ToArray();
}}}
