/*
 * Part of the home screen presenter that handles dungeon rewards and builds the equipment
 * inventory screen. A post-battle scroll reward is read asynchronously; the result is applied only
 * if the session, roster page, battle shell and visible battle are all unchanged when the read
 * completes. A loot-weight table is loaded from a bundled resource and checked by SHA-256 hash and
 * shape before a full-screen rarity panel is drawn over the world view, whose input is disabled
 * until the panel closes. The equipment screen is built hidden, then rearranged by a second layout
 * pass. ConfigurePublicEquipment must supply the factory first, or CreateEquipmentUi builds
 * nothing.
 */
using System;
using System.Linq;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.Items.Presentation;
using IxlaLix.Tactics.Persistence;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.Session;
using IxlaLix.Tactics.UI.Presentation;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using IxlaLix.Tactics.Characters.CombatKits;
using IxlaLix.Tactics.SceneNavigation;
using IxlaLix.Tactics.OnlinePve02.Presentation;
using System.Security.Cryptography;
namespace IxlaLix.Tactics.Home.Presentation {
    public sealed partial class AlphaGoogleHomePresenter : MonoBehaviour, IPrivateQaUiFontOwner {
        /// <summary>
        /// Async void, so every exception is caught here. Each call replaces commonRewardRead with
        /// its own cancellation source, which is how a later call or a release makes an earlier
        /// read stale.
        /// </summary>
        private async void ReadDungeonScrollReward(Guid battle) {
            // These references are captured before the await so they can be compared with the live
            // fields once the read finishes.
            AlphaGoogleQaSession owner=session;AlphaGoogleQaProfile page=rosterPage;F02ClientQaBattleShell shell=economicShell;
            var attempt=commonRewardRead=new System.Threading.CancellationTokenSource();commonRewardAttempts++;
            try{bool granted=await createScrolls(owner).ReadDungeonRewardAsync(page,battle,attempt.Token);
              // Any mismatch drops the result without setting commonRewardDone. A completed read
              // sets done even when nothing was granted, and only a grant shows the scroll reward.
              if(attempt.IsCancellationRequested||commonRewardRead!=attempt||owner!=session||page!=rosterPage||shell!=economicShell||!GuideOwnerCurrent()||!battleVisible||shell.CurrentPublicBattleId!=battle||!shell.IsD1ResultPresented)return;commonRewardDone=true;if(granted)shell.ShowCommonScrollReward(battle);
            }catch(Exception){
              // Only the read that is still current schedules a retry, three seconds of unscaled
              // time from now. A superseded read's failure leaves the retry time alone.
              if(commonRewardRead==attempt)commonRewardRetryAt=Time.unscaledTime+3f;
            }finally{if(commonRewardRead==attempt)commonRewardRead=null;attempt.Dispose();}
        }
        /// <summary>
        /// The field is cleared before Cancel, so the cancelled read's catch and finally no longer
        /// see themselves as current. They neither set a retry time nor clear a newer source. All
        /// counters and the tracked battle are then reset.
        /// </summary>
        private void ReleaseDungeonScrollReward(){var active=commonRewardRead;commonRewardRead=null;if(active!=null)active.Cancel();commonRewardBattle=Guid.Empty;commonRewardAttempts=0;commonRewardRetryAt=0;commonRewardDone=false;}
        /// <summary>
        /// Loads the loot table, verifies its hash, schema, revision and shape, and returns the
        /// five rarity weights for one floor. Every failure throws, and the caller turns any
        /// exception into a status message.
        /// </summary>
        private static int[] ReadDungeonLootWeights(int floor){
          var source=Resources.Load<TextAsset>("AlphaDungeonLootV1");
          if(source==null)throw new InvalidOperationException("Dungeon reward information unavailable.");
          string actual;
          // BitConverter produces dash-separated uppercase hex, so removing the dashes leaves 64
          // uppercase characters. The comparison is case-sensitive, so DungeonLootSha must use
          // that exact form.
          using(SHA256 hash=SHA256.Create())actual=BitConverter.ToString(hash.ComputeHash(source.bytes))
             .Replace("-","");
          if(actual!=DungeonLootSha)throw new InvalidOperationException("Dungeon reward revision mismatch.");
          var document=JsonUtility.FromJson<DungeonLootDocument>(source.text);
          // The floor range is checked here, before indexing floors[floor-1]. Floor 0 or 11 raises
          // this exception rather than an index error.
          if(document.schema!="DALVEREX/ALPHA/DUNGEON-LOOT/1"||document.revision!=1
             ||document.floors==null||document.floors.Length!=10||floor<1||floor>10)
             throw new InvalidOperationException("Dungeon reward shape mismatch.");
          var row=document.floors[floor-1];
          // The stored floor number must match its position, and there must be exactly five
          // weights, one per rarity from Normal to Lendário.
          if(row.floor!=floor||row.weights==null||row.weights.Length!=5
             ||Array.Exists(row.weights,x=>x<0)
             || Enumerable.Sum(row.weights)!=10000)
             throw new InvalidOperationException("Dungeon reward weights mismatch.");
          // Returns a copy of the row's array.
          return (int[])row.weights.Clone();
        }
        /// <summary>
        /// Weights are loaded before anything is touched, so a bad table only sets worldStatus and
        /// leaves any open panel and the world view as they were.
        /// </summary>
        private void OpenDungeonRewards(){
          if(!WorldOpen||!CanUsePublicCastle())return;
          int[] weights;
          try{weights=ReadDungeonLootWeights(worldFloor);}
          catch(Exception){worldStatus.text="Não foi possível carregar as recompensas deste andar.";return;}
          // Closing first keeps a reopen from stacking two panels. Close re-enables the world
          // group, and the lines below disable it again.
          CloseDungeonRewards();dungeonWorldGroup=worldRoot.GetComponent<CanvasGroup>();
          // A CanvasGroup is added when worldRoot has none, and it stays attached afterwards.
          if(dungeonWorldGroup==null)dungeonWorldGroup=worldRoot.gameObject.AddComponent<CanvasGroup>();
          dungeonWorldGroup.interactable=false;dungeonWorldGroup.blocksRaycasts=false;
          // Anchors 0..1 on worldRoot's parent make the panel cover the whole parent. Its opaque
          // panel is a raycast target, so clicks stop there.
          dungeonRewardsRoot=Place((RectTransform)worldRoot.parent,"Dungeon reward details",0,0,1,1);
          FantasyUiTheme.AddPanel(dungeonRewardsRoot,new Color32(8,20,29,255)).raycastTarget=true;
          var back=EButton(dungeonRewardsRoot,"Dungeon rewards back","VOLTAR",0.035f,.90f,.20f,.975f,CloseDungeonRewards);
          ELabel(dungeonRewardsRoot,"Dungeon reward title",WorldName.ToUpperInvariant()+" · ANDAR "+worldFloor,
             .25f,.900f,.965f,.975f,25,FantasyUiTheme.Gold);
          var card=Place(dungeonRewardsRoot,"Dungeon reward card",.12f,.16f,.88f,.85f);
          FantasyUiTheme.AddPanel(card,new Color32(22,46,56,255)).raycastTarget=false;
          TacticalUiDecoration.Add(card,"Reward border",TacticalUiSymbol.Plate,Color.white,false);
          // Campaign data for this floor supplies the suggested level, enemy level, enemy count,
          // gold and per-unit XP shown below.
          var floorData=AlphaWindCampaign.Get(WorldIndex(worldFloor),AlphaWindCampaign.CampaignPinFor(WorldIndex(worldFloor)));
          ELabel(dungeonRewardsRoot,"Dungeon difficulty","Nível sugerido "+floorData.SuggestedLevel
             +" · Inimigos Nv. "+floorData.EnemyLevel+" · Derrote os "+floorData.Npcs.Count+" inimigos",
             .12f,.85f,.88f,.895f,15,FantasyUiTheme.Ivory);
          ELabel(card,"Victory rewards",floorData.Gold+" OURO  ·  "+floorData.UnitXp+" XP POR UNIDADE",
             .05f,.86f,.95f,.97f,22,FantasyUiTheme.Gold);
          ELabel(card,"Equipment chance heading","1 EQUIPAMENTO POR VITÓRIA · CHANCE DE RARIDADE",
             .05f,.75f,.95f,.85f,16,FantasyUiTheme.Ivory);
          var names=new[]{"Normal","Incomum","Raro","Épico","Lendário"};
          var colours=new[]{new Color32(206,215,218,255),new Color32(120,213,159,255),
             new Color32(109,185,239,255),new Color32(198,151,237,255),new Color32(241,207,131,255)};
          // Rows stack downward from 0.72 in steps of 0.126, each 0.107 high. For i=4 the top is
          // 0.216 and the bottom 0.109, leaving a 0.019 gap between rows.
          for(int i=0;i<5;i++){
            float y=0.72f-i*0.126f;var row=Place(card,"Loot rarity "+i,.05f,y-.107f,.95f,y);
            FantasyUiTheme.AddPanel(row,new Color32(15,34,44,255)).raycastTarget=false;
            ELabel(row,"Rarity name",names[i],.04f,.10f,.68f,.90f,20,colours[i]);
            // Dividing by 100m gives a percentage; "0.##" drops trailing zeros, and pt-BR uses a
            // comma. For example, 1250 shows as "12,5%" and 10000 as "100%".
            ELabel(row,"Rarity chance",(weights[i]/100m).ToString("0.##",
               System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))+"%",.72f,.10f,.96f,.90f,21,colours[i]);
          }
          ELabel(dungeonRewardsRoot,"Loot information",
             "O servidor sorteia a peça uma única vez. Você escolhe receber ou vender.\n"
             +"Extra: 20% de chance de 1 pergaminho elemental de 3–5 estrelas por vitória. Não substitui o equipamento.",
             .07f,.035f,.93f,.135f,15,FantasyUiTheme.Ivory);
          // Each label's current size becomes its maximum with 11 as the minimum, so long text
          // shrinks instead of overflowing. Inactive children are included.
          foreach(var label in dungeonRewardsRoot.GetComponentsInChildren<TMP_Text>(true) ){
            label.enableAutoSizing=true;label.fontSizeMax=label.fontSize;label.fontSizeMin=11;
          }
          // Focuses the back button for keyboard or gamepad navigation, but only when an
          // EventSystem exists.
          var events=EventSystem.current;if(events!=null)events.SetSelectedGameObject(back.gameObject);
        }
        /// <summary>
        /// Deactivating first hides the panel at once, because Destroy only takes effect later in
        /// the frame. The world group is re-enabled even when no panel was open.
        /// </summary>
        private void CloseDungeonRewards(){
          if(dungeonRewardsRoot!=null){
            dungeonRewardsRoot.gameObject.SetActive(false);Destroy(dungeonRewardsRoot.gameObject);dungeonRewardsRoot=null;
          }
          if(dungeonWorldGroup!=null){dungeonWorldGroup.interactable=true;dungeonWorldGroup.blocksRaycasts=true;}
        }
        /// <summary>
        /// Uses activeSelf, so a hidden parent does not make this false.
        /// </summary>
        private bool EquipmentOpen=>equipmentRoot!=null&&equipmentRoot.gameObject.activeSelf;
        /// <summary>
        /// One-shot setup. It throws if a session already exists, a factory was already set, the
        /// factory is null, or there is no public home. A second call therefore always throws.
        /// </summary>
        internal void ConfigurePublicEquipment(
            Func<AlphaGoogleQaSession,AlphaGoogleQaSession.EquipmentAccess> factory){
          if(session!=null||createEquipment!=null||factory==null||publicHome==null)
              throw new InvalidOperationException("Equipment requires public Home composition.");
          createEquipment=factory;
        }
        /// <summary>
        /// Without a configured factory nothing is built, equipmentRoot stays null and
        /// EquipmentOpen stays false. Filter and unit buttons pass picker codes 0–4, and actions go
        /// to StageEquipment or RunEquipment as named operations.
        /// </summary>
        private void CreateEquipmentUi(RectTransform canvas){
          if(createEquipment==null)return;
          equipmentRoot=Place(canvas,"Alpha Equipment",.025f,.025f,.975f,.975f);
          equipmentRoot.gameObject.SetActive(false);FantasyUiTheme.AddPanel(equipmentRoot,FantasyUiTheme.Midnight).raycastTarget=true;
          var illustratedCatalog=Resources.Load<IllustratedEquipmentIconCatalog>("IllustratedEquipmentIcons");
          // The illustrated icon catalog is optional; a missing resource leaves equipmentArtwork
          // null.
          equipmentArtwork=illustratedCatalog==null?null:illustratedCatalog.CreateIndex();
          ELabel(equipmentRoot,"Equipment title","INVENTÁRIO",.035f,.915f,.600f,.985f,28,FantasyUiTheme.Gold).alignment=TextAlignmentOptions.Left;
          ELabel(equipmentRoot,"Equipment subtitle","Arsenal · suporte a 200+ equipamentos",.035f,.855f,.50f,.915f,16,FantasyUiTheme.Ivory).alignment=TextAlignmentOptions.Left;
          var wallet=Place(equipmentRoot,"Gold Wallet",.730f,.910f,.965f,.980f);
          FantasyUiTheme.AddOutline(FantasyUiTheme.AddPanel(wallet,FantasyUiTheme.DeepBlue),FantasyUiTheme.GoldDark,2);
          equipmentGold=ELabel(wallet,"Gold","",.04f,.05f,.96f,.95f,21,FantasyUiTheme.Gold);
          equipmentSlotButton=EButton(equipmentRoot,"Slot filter","Slot",.035f,.78f,.185f,.845f,()=>OpenEquipmentPicker(0));
          equipmentSetButton=EButton(equipmentRoot,"Set filter","Conjunto",.195f,.78f,.345f,.845f,()=>OpenEquipmentPicker(1));
          equipmentRarityButton=EButton(equipmentRoot,"Rarity filter","Raridade",.355f,.78f,.500f,.845f,()=>OpenEquipmentPicker(2));
          equipmentClearFilters=EButton(equipmentRoot,"Clear filters","Limpar filtros",.520f,.855f,.700f,.915f,()=>ResetEquipmentFilters());
          equipmentVictoriesButton=EButton(equipmentRoot,"Victory equipment rewards","Recompensas de vitória",.730f,.855f,.965f,.900f,()=>OpenEquipmentPicker(4));
          equipmentRows=Place(equipmentRoot,"Equipment list",.035f,.32f,.500f,.765f);
          var detail=Place(equipmentRoot,"Equipment detail",.520f,.32f,.965f,.845f);
          equipmentDetailFrame=FantasyUiTheme.AddPanel(detail,new Color32(30,46,62,255));equipmentDetailFrame.raycastTarget=true;
          FantasyUiTheme.AddOutline(equipmentDetailFrame,FantasyUiTheme.GoldDark,2);
          var selectedWell=Place(detail,"Selected Item Well",.035f,.73f,.255f,.975f);
          FantasyUiTheme.AddPanel(selectedWell,new Color32(12,24,35,255)).raycastTarget=false;
          equipmentPreview=Place(selectedWell,"Selected Item Icon",.06f,.06f,.94f,.94f).gameObject.AddComponent<Image>();
          equipmentPreview.preserveAspect=true;equipmentPreview.raycastTarget=false;
          equipmentDetailName=ELabel(detail,"Selected Item Name","Selecione uma peça",.285f,.82f,.96f,.97f,22,FantasyUiTheme.Gold);
          equipmentDetailName.alignment=TextAlignmentOptions.Left;
          equipmentRarityText=ELabel(detail,"Selected Item Rarity","Atributos e conjuntos",.285f,.73f,.96f,.82f,14,FantasyUiTheme.Ivory);
          equipmentRarityText.alignment=TextAlignmentOptions.Left;
          equipmentAttributesTab=EButton(detail,"Item Attributes Tab","Atributos",.035f,.615f,.490f,.715f,()=>ShowEquipmentComparison(false));
          equipmentCompareTab=EButton(detail,"Item Compare Tab","Comparar",.510f,.615f,.965f,.715f,()=>ShowEquipmentComparison(true));
          var detailMask=Place(detail,"Item Attributes Viewport",.035f,.035f,.965f,.590f);
          detailMask.gameObject.AddComponent<RectMask2D>();
          FantasyUiTheme.AddPanel(detailMask,new Color(0,0,0,.01f)).raycastTarget=true;
          // Content is pinned to the top with a top pivot, so growth from the size fitter extends
          // downward and scrolling starts at the first line.
          var detailContent=Place(detailMask,"Item Attributes Content",0,1,1,1);detailContent.pivot=new Vector2(.5f,1);
          equipmentDetails=FantasyUiTheme.CreateText(detailContent,"Equipment description","Selecione uma peça.",16,FantasyUiTheme.Ivory,TextAlignmentOptions.TopLeft);
          equipmentDetails.raycastTarget=false;equipmentDetails.richText=true;equipmentDetails.textWrappingMode=TextWrappingModes.Normal;
          var detailRect=(RectTransform)equipmentDetails.transform;
          detailRect.anchorMin=new Vector2(0,1);detailRect.anchorMax=Vector2.one;
          detailRect.pivot=new Vector2(.5f,1);detailRect.offsetMin=detailRect.offsetMax=Vector2.zero;
          // Sizing the text to its preferred height gives the ScrollRect content taller than the
          // viewport to scroll; Clamped stops movement at the edges.
          equipmentDetails.gameObject.AddComponent<ContentSizeFitter>().verticalFit=ContentSizeFitter.FitMode.PreferredSize;
          var detailScroll=detailMask.gameObject.AddComponent<ScrollRect>();
          detailScroll.viewport=detailMask;detailScroll.content=detailRect;detailScroll.horizontal=false;
          detailScroll.vertical=true;detailScroll.movementType=ScrollRect.MovementType.Clamped;
          detailScroll.scrollSensitivity=24;equipmentDetailScroll=detailScroll;
          // Previous clamps the page at 0, while Next increments with no upper bound applied here.
          equipmentPrevious=EButton(equipmentRoot,"Previous items","Anterior",.035f,.255f,.150f,.310f,()=>{equipmentPage=Math.Max(0,equipmentPage-1);RefreshEquipmentUi();});
          equipmentNext=EButton(equipmentRoot,"Next items","Próxima",.160f,.255f,.275f,.310f,()=>{equipmentPage++;RefreshEquipmentUi();});
          equipmentCount=ELabel(equipmentRoot,"Equipment count","",.285f,.255f,.500f,.310f,14,FantasyUiTheme.Ivory);
          equipmentUnit=ELabel(equipmentRoot,"Equipment unit","",.520f,.255f,.790f,.310f,15,FantasyUiTheme.Ivory);
          equipmentUnitButton=EButton(equipmentRoot,"Choose unit","Escolher",.800f,.255f,.965f,.310f,()=>OpenEquipmentPicker(3));
          equipmentEquip=EButton(equipmentRoot,"Equip item","Equipar",.035f,.175f,.190f,.240f,()=>StageEquipment("Equip"));
          equipmentUnequip=EButton(equipmentRoot,"Unequip item","Retirar",.200f,.175f,.355f,.240f,()=>StageEquipment("Unequip"));
          equipmentEnhance=EButton(equipmentRoot,"Enhance item","Melhorar",.365f,.175f,.560f,.240f,()=>StageEquipment("Enhance"));
          // The lambda reads equipmentDraft at click time, so Confirm sends whatever was last
          // staged.
          equipmentConfirm=EButton(equipmentRoot,"Confirm equipment","Confirmar",.570f,.175f,.760f,.240f,()=>RunEquipment(equipmentDraft));
          equipmentRecover=EButton(equipmentRoot,"Recover equipment","Recuperar envio",.770f,.175f,.965f,.240f,()=>RunEquipment("Recover"));
          equipmentStatus=ELabel(equipmentRoot,"Equipment status","",.035f,.100f,.965f,.165f,15,FantasyUiTheme.Ivory);
          equipmentRefresh=EButton(equipmentRoot,"Refresh equipment","Atualizar",.035f,.025f,.160f,.090f,()=>RunEquipment("Refresh"));
          equipmentRetry=EButton(equipmentRoot,"Retry original equipment","Repetir envio original",.170f,.025f,.370f,.090f,()=>RunEquipment("Retry"));
          var codeField=Place(equipmentRoot,"Redeem code field",.390f,.025f,.660f,.090f);
          FantasyUiTheme.AddPanel(codeField,new Color32(43,66,83,255)).raycastTarget=true;
          var codeText=ELabel(codeField,"Code text","",.04f,.04f,.96f,.96f,16,FantasyUiTheme.Ivory);codeText.alignment=TextAlignmentOptions.MidlineLeft;
          var codePlaceholder=ELabel(codeField,"Code placeholder","Código de presente",.04f,.04f,.96f,.96f,14,FantasyUiTheme.Ivory);
          equipmentCode=codeField.gameObject.AddComponent<TMP_InputField>();equipmentCode.textComponent=codeText;
          // Gift codes are capped at 48 characters.
          equipmentCode.placeholder=codePlaceholder;equipmentCode.textViewport=codeField;equipmentCode.characterLimit=48;
          equipmentRedeem=EButton(equipmentRoot,"Redeem code","Resgatar",.670f,.025f,.800f,.090f,()=>RunEquipment("Code"));
          // Back does nothing unless the public castle is usable.
          equipmentBack=EButton(equipmentRoot,"Equipment back","VOLTAR",.820f,.025f,.965f,.090f,()=>{if(CanUsePublicCastle()){HideEquipment();ShowPublicCastle();}});
          // Repositions most widgets built above, so anchors given earlier in this method are
          // superseded.
          ApplyCleanEquipmentLayout();
          // The victory rewards button is hidden after the layout pass.
          equipmentVictoriesButton.gameObject.SetActive(false);
          // Picker and victory-choice UI are built last, after the main screen exists.
          CreateEquipmentPicker();CreateVictoryChoiceUi(canvas);
        }
        /// <summary>
        /// Finds some panels by child name and moves other widgets through their parent transforms.
        /// Renaming a child makes Find return null, and Box then fails.
        /// </summary>
        private void ApplyCleanEquipmentLayout(){
          // Box sets anchors as fractions of the parent and zeroes offsets, so the rect exactly
          // fills that box.
          void Box(Transform t,float l,float b,float r,float top){var c=(RectTransform)t;c.anchorMin=new Vector2(l,b);c.anchorMax=new Vector2(r,top);c.offsetMin=c.offsetMax=Vector2.zero;}
          // Buttons are positioned through their parent transform, which is the container that
          // gets moved.
          void ButtonBox(FantasyNavigationButton button,float l,float b,float r,float t)=>Box(button.transform.parent,l,b,r,t);
          equipmentRoot.GetComponent<Image>().color=new Color32(11,22,31,255);
          // The back button moves from the bottom row to the top-left corner.
          ButtonBox(equipmentBack,.035f,.900f,.180f,.975f);
          Box(equipmentRoot.Find("Equipment title area"),.230f,.900f,.630f,.980f);
          equipmentRoot.Find("Equipment subtitle area").gameObject.SetActive(false);
          Box(equipmentRoot.Find("Gold Wallet"),.730f,.900f,.965f,.980f);
          ButtonBox(equipmentSlotButton,.035f,.800f,.200f,.865f);
          ButtonBox(equipmentSetButton,.210f,.800f,.375f,.865f);
          ButtonBox(equipmentRarityButton,.385f,.800f,.550f,.865f);
          ButtonBox(equipmentClearFilters,.560f,.800f,.615f,.865f);
          // The list widens to 0.615 and the detail panel moves right to start at 0.640.
          Box(equipmentRows,.035f,.325f,.615f,.780f);
          Box(equipmentRoot.Find("Equipment detail"),.640f,.330f,.965f,.865f);
          equipmentDetailFrame.color=new Color32(24,38,51,255);
          ButtonBox(equipmentPrevious,.035f,.260f,.170f,.315f);
          ButtonBox(equipmentNext,.180f,.260f,.315f,.315f);
          Box(equipmentCount.transform.parent,.325f,.260f,.615f,.315f);
          Box(equipmentUnit.transform.parent,.035f,.185f,.400f,.245f);
          ButtonBox(equipmentUnitButton,.415f,.185f,.615f,.245f);
          Box(equipmentCode.transform,.035f,.100f,.350f,.165f);
          ButtonBox(equipmentRedeem,.360f,.100f,.490f,.165f);
          ButtonBox(equipmentRefresh,.500f,.100f,.615f,.165f);
          Box(equipmentStatus.transform.parent,.035f,.020f,.615f,.090f);
          ButtonBox(equipmentEquip,.640f,.245f,.795f,.315f);
          ButtonBox(equipmentUnequip,.810f,.245f,.965f,.315f);
          ButtonBox(equipmentEnhance,.640f,.160f,.965f,.230f);
          // Confirm, Recover and Retry share one rectangle, so which one shows depends on which
          // are active.
          ButtonBox(equipmentConfirm,.640f,.070f,.965f,.140f);
          ButtonBox(equipmentRecover,.640f,.070f,.965f,.140f);
          ButtonBox(equipmentRetry,.640f,.070f,.965f,.140f);
        }
    }
}
