/*
 * Serves floor content for a 50-floor Wind campaign. Floors 1–5 and 6–10 come from two local
 * tables, each tied to its own content hash constant, and floors 11–50 are delegated to
 * AlphaDungeonCampaign. Get returns a floor only when the caller passes the pin that
 * CampaignPinFor gives for that floor, and the opening builders accept only that exact floor
 * instance. CreateOpening adds the captured player units to the floor's NPC roster, and
 * ReopenFrozen rebuilds that opening and checks it against earlier witnesses.
 */
using System; using System.Collections.Generic; using System.Linq; using IxlaLix.Tactics.Combat;
namespace IxlaLix.Tactics.Characters.CombatKits {
    public static partial class AlphaWindCampaign {
        public const string GustId="ability.alpha.wind.sentinel-gust.v1";
        public const string BossActor="qa5.crossroads.enemy.01.knight";
        public const string ContentSha256="0521E92D9A981CECD1077DFD8FBE5696A64DF9E4A0B95EE68FE86194EE8FE85D";
        public const string UpperContentSha256="9F699D7FEAD9E3A59F45D2FAC4EFF6008E47BB5E30750F61FA6809EF833D1E42";
        public static readonly AbilitySpec SentinelGust;
        static readonly System.Collections.Generic.IReadOnlyList<AlphaWindFloor> Floors;
        static readonly string[] EconomicPins;
        static readonly string[] UpperEconomicPins;
        static readonly System.Collections.Generic.IReadOnlyList<AlphaWindFloor> UpperFloors;
        /// <summary>
        /// Floor 3 yields ContentSha256, floor 8 yields UpperContentSha256, and floor 20 yields the
        /// third literal.
        /// </summary>
        public static string CampaignPinFor(int floor){if(floor<1||floor>50)throw new ArgumentOutOfRangeException(nameof(floor));return floor<=5?ContentSha256:floor<=10?UpperContentSha256:"953D074580A6B8C1A8FCE1C3E3391B0E5A9DCFEE070D3747252EB74ED2C0C791";}
        /// <summary>
        /// A wrong pin and an out-of-range floor raise the same exception. The index is offset per
        /// table, so floor 7 maps to UpperFloors[1].
        /// </summary>
        public static AlphaWindFloor Get(int floor,string independentlySelectedCampaignPin){if(floor<1||floor>50||independentlySelectedCampaignPin!=CampaignPinFor(floor))throw new ArgumentException("Wind content selection unavailable.");return floor<=5?Floors[floor-1]:floor<=10?UpperFloors[floor-6]:AlphaDungeonCampaign.Get(floor,independentlySelectedCampaignPin);}
        public static AbilityCatalog Abilities(AlphaKitProfileLibrary library,AlphaWindFloor floor){
            RequireFloor(library,floor);
            // A floor's signature ability takes precedence and suppresses SentinelGust even on
            // boss floors.
            if(floor.SignatureAbility!=null)return new AbilityCatalog(library.Abilities.Abilities.Concat(new[]{floor.SignatureAbility}));
            // Minibosses and bosses without a signature ability get SentinelGust appended, and
            // ordinary floors reuse the library catalog unchanged.
            return floor.IsMiniboss||floor.IsBoss?new AbilityCatalog(library.Abilities.Abilities.Concat(new[]{SentinelGust})):library.Abilities;
        }
        /// <summary>
        /// ReferenceEquals rejects a structurally equal copy, so only the instance that Get returns
        /// passes.
        /// </summary>
        static void RequireFloor(AlphaKitProfileLibrary library,AlphaWindFloor floor){if(library==null||!library.UsesBalance||floor==null||floor.Number<1||floor.Number>50||!ReferenceEquals(Get(floor.Number,CampaignPinFor(floor.Number)),floor))throw new ArgumentException("Pinned Wind floor required.");}
        public static AlphaKitProfileLibrary.Opening CreateOpening(AlphaKitProfileLibrary library,IReadOnlyList<AlphaKitCapturedUnit> captured,AlphaWindFloor floor){
            RequireFloor(library,floor);
            var resolved=library.ResolveFive(captured);
            var npcs=new List<EncounterUnitSnapshot>(floor.Npcs);
            // Witness i must carry slot i's actor id, so the order of captured units must match
            // the slot order. Single throws when no definition matches or more than one does.
            for(var i=0;i<5;i++){var witness=resolved[i];var slot=floor.PlayerSlots[i];if(witness.ActorId!=slot.Id)throw new ArgumentException("Original actor/slot binding diverged.");var def=library.Definitions.Single(d=>d.Id==witness.Capture.DefinitionId);
                var kitDef=AlphaCharacterKitCatalog.All.SingleOrDefault(k=>k.DefinitionId==def.Id);
                // The kit catalog's ability ids win, and the definition's legacy ids are used only
                // when no kit exists for it.
                npcs.Add(new EncounterUnitSnapshot(witness.ActorId,CombatTeam.Player,slot.StartingCoordinate,slot.Facing,witness.Stats,kitDef?.AbilityIds??def.LegacyAbilityIds));}
            return new AlphaKitProfileLibrary.Opening(new CombatState(new EncounterSnapshot(floor.Grid,npcs,Abilities(library,floor)),DynamicInitiativeOptions.QaV1,new PeriodicStatusOptions(Array.Empty<string>())),resolved);
        }
        public static AlphaKitProfileLibrary.Opening ReopenFrozen(AlphaKitProfileLibrary library,IReadOnlyList<AlphaKitWitness> captured,AlphaWindFloor floor){
            if(captured==null||captured.Count!=5||captured.Any(w=>w==null))throw new ArgumentException("Five original witnesses required.");
            var opening=CreateOpening(library,captured.Select(w=>w.Capture).ToArray(),floor);
            // Stats are compared as eight-value vectors in a fixed order, so any single stat drift
            // fails the reopen.
            for(var i=0;i<5;i++){var a=captured[i];var b=opening.Witnesses[i];if(a.ActorId!=b.ActorId||a.SourceSha256!=b.SourceSha256||a.KitId!=b.KitId||a.PassiveId!=b.PassiveId||a.Level!=b.Level||!Vector(a.Stats).SequenceEqual(Vector(b.Stats)))throw new ArgumentException("Original Wind witness diverged.");}return opening;
        }
        static int[] Vector(CombatStats s)=>new[]{s.MaxHP,s.MaxMP,s.PhysicalAttack,s.MagicAttack,s.PhysicalDefense,s.MagicDefense,s.AGI,s.Movement};
        public static string EconomicProfile(int floor){if(floor<1||floor>50)throw new ArgumentOutOfRangeException(nameof(floor));return floor<=5?EconomicPins[floor-1]:floor<=10?UpperEconomicPins[floor-6]:AlphaDungeonCampaign.EconomicProfile(floor);}
        /// <summary>
        /// Lower pins are checked first, so a string found in both tables resolves to floors 1–5.
        /// Unmatched profiles fall through to the dungeon lookup.
        /// </summary>
        public static int FloorForProfile(string profile){for(var i=0;i<5;i++)if(profile==EconomicPins[i])return i+1;for(var i=0;i<5;i++)if(profile==UpperEconomicPins[i])return i+6;return AlphaDungeonCampaign.IndexForProfile(profile);}
    }
}
