/*
 * Builds and drives a full-screen Unity panel where a two-unit team is reviewed before battle and
 * then confirmed, changed or abandoned. The constructor creates the whole hierarchy once and
 * leaves it hidden. Open fills both cards from unit views for the plain flow.
 * ConfigureStagePicker, called at most once, switches to stage mode; OpenStage then shows a draft
 * pair, an owned-unit picker and an optional board briefing, and SetStageState decides which
 * controls are live. Callbacks run only while the panel is open and the pressed button is
 * interactable, and ApplyLayout fits everything into the screen safe area.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.Items.Presentation;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.UI.Presentation;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace IxlaLix.Tactics.Home.Presentation
{
    /// <summary>Preparation screen that shows the current activity and both team members, and reports a confirmed two-unit team.</summary>
    public sealed class BattleTeamPreparationPanel : IDisposable
    {
        public RectTransform Root { get; }
        public RectTransform SafeRoot { get; }
        public Button ConfirmButton { get; }
        public Button ChangeButton { get; }
        public Button BackButton { get; }
        /// <summary>
        /// Starts as an empty read-only array, so Team and the count check in ApplyLayout work
        /// before the first Open.
        /// </summary>
        private IReadOnlyList<UnitInventoryUnitView> team = Array.AsReadOnly(Array.Empty<UnitInventoryUnitView>());
        /// <summary>
        /// activeInHierarchy is also false when any ancestor, such as the canvas, is inactive, so
        /// IsOpen can be false even though Root itself is active.
        /// </summary>
        public bool IsOpen => !disposed && Root != null && Root.gameObject.activeInHierarchy;
        public IReadOnlyList<UnitInventoryUnitView> Team => team;
        private readonly List<TextMeshProUGUI> labels = new List<TextMeshProUGUI>();
        /// <summary>
        /// These wrap the live lists. When OpenStage rebuilds the picker, PickerButtons shows the
        /// new buttons through the same wrapper.
        /// </summary>
        public IReadOnlyList<TextMeshProUGUI> SlotLabels => labels.AsReadOnly();
        public IReadOnlyList<Button> PickerButtons => pickerButtons.AsReadOnly();
        public IReadOnlyList<Button> SlotButtons => slotButtons.AsReadOnly();
        /// <summary>
        /// Holds the star size used by the last RebuildRarity, so ApplyLayout can tell when the
        /// screen width has changed enough to need new star rows.
        /// </summary>
        private float raritySize;
        private readonly TextMeshProUGUI context;
        private readonly TextMeshProUGUI feedback;
        /// <summary>
        /// portraits, elements, labels and rarityRows are parallel lists indexed by slot. The
        /// constructor adds exactly two entries to each.
        /// </summary>
        private readonly List<Image> portraits = new List<Image>(), elements = new List<Image>();
        private readonly List<RectTransform> rarityRows = new List<RectTransform>();
        private readonly List<Image> battlefieldCells = new List<Image>();
        private readonly List<TextMeshProUGUI> battlefieldMarkers = new List<TextMeshProUGUI>();
        /// <summary>
        /// 64 is an 8 by 8 board. It matches the limit of 8 per side that ShowBattlefieldBriefing
        /// accepts, so every accepted board has enough cells.
        /// </summary>
        private const int MaximumBriefingCells = 64;
        /// <summary>
        /// Height of the briefing area. The card row also gets this height plus 12 as bottom
        /// padding, so the cards stay clear of the briefing.
        /// </summary>
        private const int BriefingHeight = 344;
        /// <summary>
        /// confirmed is set by Confirm and cleared only by Open, OpenStage and SetStageState.
        /// stageMode is set once by ConfigureStagePicker. stageEditable gates the slot, picker,
        /// change and back buttons in stage mode.
        /// </summary>
        private bool confirmed, disposed, stageMode, stageEditable;
        private readonly List<Button> pickerButtons = new List<Button>();
        private readonly List<Button> slotButtons = new List<Button>();
        /// <summary>
        /// Holds the ids in the same order as pickerButtons. OpenStage compares it with the
        /// snapshot to skip rebuilding an unchanged picker.
        /// </summary>
        private readonly List<OwnedUnitId> pickerIds = new List<OwnedUnitId>();
        private Action<int> selectSlot;
        private Action<OwnedUnitId> chooseMember;
        private Action retryCheckpoint;
        private RectTransform pickerRoot, stageCards, battlefieldRoot, battlefieldGrid;
        private HorizontalLayoutGroup stageCardRow;
        private readonly ScrollRect teamCardScroll;
        /// <summary>
        /// Saved so the original sensitivity can be restored whenever the briefing is hidden.
        /// </summary>
        private readonly float initialCardScrollSensitivity;
        private GridLayoutGroup battlefieldLayout;
        private TextMeshProUGUI battlefieldSummary;
        public IReadOnlyList<OwnedUnitId> DraftOwnedUnitIds { get; private set; } = Array.AsReadOnly(Array.Empty<OwnedUnitId>());
        /// <summary>
        /// Stays null until ConfigureStagePicker creates it.
        /// </summary>
        public Button RetrySaveButton { get; private set; }

        internal BattleTeamPreparationPanel(RectTransform canvas, Action confirm, Action change, Action back)
        {
            if (canvas == null) throw new ArgumentNullException(nameof(canvas));
            // A null in any of the three callbacks is reported under the confirm parameter name.
            if (confirm == null || change == null || back == null) throw new ArgumentNullException(nameof(confirm));
            // The panel image on Root is a raycast target, so clicks do not reach UI that lies
            // beneath this panel.
            Root=FantasyUiTheme.CreateRect(canvas,"Battle Team Preparation",Vector2.zero,Vector2.one,Vector2.zero,Vector2.zero); FantasyUiTheme.AddPanel(Root,FantasyUiTheme.Midnight).raycastTarget=true;
            SafeRoot=FantasyUiTheme.CreateRect(Root,"Team Preparation Safe Area",Vector2.zero,Vector2.one,Vector2.zero,Vector2.zero);
            // Children stack in creation order: title, context, card scroll, feedback, controls.
            // ConfigureStagePicker later inserts its picker at index 3.
            var layout=SafeRoot.gameObject.AddComponent<VerticalLayoutGroup>(); layout.padding=new RectOffset(18,18,12,12); layout.spacing=8f; layout.childControlWidth=layout.childControlHeight=true; layout.childForceExpandWidth=true; layout.childForceExpandHeight=false;
            Text(SafeRoot,"Team Preparation Title","PREPARE YOUR TEAM",26,38,FantasyUiTheme.Gold); context=Text(SafeRoot,"Team Preparation Context","",17,42,FantasyUiTheme.Ivory);
            var cardScroll=FantasyUiTheme.CreateRect(SafeRoot,"Team Cards Scroll",Vector2.zero,Vector2.one,Vector2.zero,Vector2.zero);
            // flexibleHeight lets the card scroll take whatever height the other rows leave, but
            // never less than 80.
            var cardScrollLayout=cardScroll.gameObject.AddComponent<LayoutElement>(); cardScrollLayout.minHeight=80; cardScrollLayout.flexibleHeight=1f;
            var scroll=cardScroll.gameObject.AddComponent<ScrollRect>(); scroll.horizontal=false; scroll.movementType=ScrollRect.MovementType.Clamped;
            teamCardScroll=scroll; initialCardScrollSensitivity=scroll.scrollSensitivity;
            var viewport=FantasyUiTheme.CreateRect(cardScroll,"Viewport",Vector2.zero,Vector2.one,Vector2.zero,Vector2.zero); viewport.gameObject.AddComponent<RectMask2D>(); FantasyUiTheme.AddPanel(viewport,FantasyUiTheme.Midnight).raycastTarget=true;
            // Content is pinned to the top edge with a top pivot, so extra height grows downward.
            // ShowBattlefieldBriefing changes the 360 height when the briefing shows.
            var content=FantasyUiTheme.CreateRect(viewport,"Two Team Slots",new Vector2(0,1),Vector2.one,Vector2.zero,Vector2.zero); content.pivot=new Vector2(.5f,1f); content.sizeDelta=new Vector2(0,360);
            scroll.viewport=viewport; scroll.content=content;
            var cardRow=content.gameObject.AddComponent<HorizontalLayoutGroup>(); cardRow.spacing=12f;cardRow.childControlWidth=cardRow.childControlHeight=true;cardRow.childForceExpandWidth=cardRow.childForceExpandHeight=true;
            // Exactly two slot cards are built. Each adds one portrait, one element icon, one
            // readout label and one star-row placeholder.
            for(int slot=0;slot<2;slot++)
            {
                var card=FantasyUiTheme.CreateRect(content,"Team Slot "+(slot+1),Vector2.zero,Vector2.one,Vector2.zero,Vector2.zero);
                FantasyUiTheme.AddPanel(card,FantasyUiTheme.DeepBlue); FantasyUiTheme.AddOutline(card.GetComponent<Image>(),FantasyUiTheme.GoldDark,2f);
                // Anchor fractions split each card: portrait in the upper left, element icon in
                // the top-right corner, readout across the lower 57 percent.
                var portrait=FantasyUiTheme.CreateRect(card,"Team Portrait",new Vector2(.04f,.58f),new Vector2(.46f,.97f),Vector2.zero,Vector2.zero).gameObject.AddComponent<Image>();
                portrait.preserveAspect=true;portrait.raycastTarget=false;portraits.Add(portrait);
                var element=FantasyUiTheme.CreateRect(card,"Team Element",new Vector2(.78f,.80f),new Vector2(.96f,.97f),Vector2.zero,Vector2.zero).gameObject.AddComponent<Image>();
                element.preserveAspect=true; element.raycastTarget=false; elements.Add(element);
                var label=FantasyUiTheme.CreateText(card,"Team Slot Readout","",19,FantasyUiTheme.Ivory,TextAlignmentOptions.TopLeft);
                // Rich text is off, so names and stat text render literally. Auto sizing shrinks
                // long readouts down to size 11.
                label.richText=false; label.enableAutoSizing=true;label.fontSizeMin=11;label.fontSizeMax=19;
                var rt=(RectTransform)label.transform;rt.anchorMin=new Vector2(.06f,.035f);rt.anchorMax=new Vector2(.95f,.57f);rt.offsetMin=rt.offsetMax=Vector2.zero; labels.Add(label);
                // A null placeholder keeps rarityRows aligned with the slot index until
                // RebuildRarity fills it.
                rarityRows.Add(null);
                var slotNumber=(RectTransform)FantasyUiTheme.CreateText(card,"Slot Number","SLOT "+(slot+1),19,FantasyUiTheme.Gold,TextAlignmentOptions.Left).transform;
                slotNumber.anchorMin=new Vector2(.5f,.7f);slotNumber.anchorMax=new Vector2(.95f,.8f);slotNumber.offsetMin=slotNumber.offsetMax=Vector2.zero;
            }
            // Both fields must be set before BuildBattlefieldBriefing, which parents the briefing
            // to stageCards. ShowBattlefieldBriefing later resizes and pads them.
            stageCards=content;
            stageCardRow=cardRow;
            BuildBattlefieldBriefing();
            feedback=Text(SafeRoot,"Team Preparation Feedback","Stats include current equipment. Battle begins only after confirmation.",14,34,FantasyUiTheme.Cyan);
            var row=FantasyUiTheme.CreateRect(SafeRoot,"Team Preparation Controls",Vector2.zero,Vector2.one,Vector2.zero,Vector2.zero);
            var rowLayout=row.gameObject.AddComponent<LayoutElement>(); rowLayout.preferredHeight=58;
            var hl=row.gameObject.AddComponent<HorizontalLayoutGroup>(); hl.spacing=8f; hl.childControlWidth=hl.childControlHeight=true; hl.childForceExpandWidth=true;
            BackButton=Button(row,"Team Preparation Back","BACK / SELECTION"); ChangeButton=Button(row,"Team Preparation Change","CHANGE TEAM"); ConfirmButton=Button(row,"Team Preparation Confirm","CONFIRM / ENTER");
            // Each handler checks its state again, so nothing fires while the panel is hidden,
            // after confirmation, or while the button is disabled, even when onClick is invoked
            // from code.
            BackButton.onClick.AddListener(()=>{if(IsOpen&&!confirmed&&BackButton.interactable)back();});
            ChangeButton.onClick.AddListener(()=>{if(IsOpen&&!confirmed&&ChangeButton.interactable)change();});
            // confirmed is set and input disabled before confirm() runs. A double click or a
            // re-entrant call therefore cannot confirm twice.
            ConfirmButton.onClick.AddListener(()=>{if(!IsOpen||confirmed||!ConfirmButton.interactable)return;confirmed=true;SetInputAvailable(false);confirm();});
            // The panel stays hidden until Open or OpenStage shows it.
            Root.gameObject.SetActive(false);
        }
        internal void ConfigureStagePicker(Action<int>slot,Action<OwnedUnitId>choose,Action retry)
        {
            // A second call throws, as does a call after Dispose.
            if(disposed||stageMode)throw new InvalidOperationException("Configure one owned stage picker.");
            selectSlot=slot??throw new ArgumentNullException(nameof(slot));chooseMember=choose??throw new ArgumentNullException(nameof(choose));retryCheckpoint=retry??throw new ArgumentNullException(nameof(retry));stageMode=true;
            // Only the label changes. The click still runs the change callback given to the
            // constructor.
            ChangeButton.GetComponentInChildren<TextMeshProUGUI>(true).text="SWAP SLOTS";
            for(int i=0;i<2;i++)
            {
                // A copy per iteration is needed because a for-loop variable is shared by every
                // lambda; without it both buttons would report slot 2.
                int captured=i;
                // The button is parented to the slot card, which is the label's parent, and placed
                // in the card's upper-right band.
                var button=Button((RectTransform)labels[i].transform.parent,"Edit Stage Slot "+(i+1),"EDIT SLOT "+(i+1));
                var rt=(RectTransform)button.transform;rt.anchorMin=new Vector2(.48f,.82f);rt.anchorMax=new Vector2(.97f,.98f);rt.offsetMin=rt.offsetMax=Vector2.zero;
                slotButtons.Add(button);button.onClick.AddListener(()=>{if(IsOpen&&stageEditable&&button.interactable)selectSlot(captured);});
            }
            pickerRoot=FantasyUiTheme.CreateRect(SafeRoot,"Stage Owned Unit Picker",Vector2.zero,Vector2.one,Vector2.zero,Vector2.zero);
            // Index 3 places the picker after the card scroll and before the feedback text in the
            // vertical layout.
            pickerRoot.SetSiblingIndex(3);var pickerLayout=pickerRoot.gameObject.AddComponent<LayoutElement>();pickerLayout.preferredHeight=100;pickerLayout.minHeight=80;
            var pickerScroll=pickerRoot.gameObject.AddComponent<ScrollRect>();pickerScroll.vertical=false;pickerScroll.movementType=ScrollRect.MovementType.Clamped;
            var pickerViewport=FantasyUiTheme.CreateRect(pickerRoot,"Viewport",Vector2.zero,Vector2.one,Vector2.zero,Vector2.zero);pickerViewport.gameObject.AddComponent<RectMask2D>();FantasyUiTheme.AddPanel(pickerViewport,FantasyUiTheme.Midnight).raycastTarget=true;
            // The content is pinned to the left edge at full height. The ContentSizeFitter widens
            // it to fit the preferred widths of its buttons, and the ScrollRect scrolls it
            // horizontally only.
            var pickerContent=FantasyUiTheme.CreateRect(pickerViewport,"Owned Unit Choices",Vector2.zero,Vector2.up,Vector2.zero,Vector2.zero);pickerContent.pivot=new Vector2(0,.5f);
            var pickerRow=pickerContent.gameObject.AddComponent<HorizontalLayoutGroup>();pickerRow.spacing=8f;pickerRow.childControlWidth=pickerRow.childControlHeight=true;pickerRow.childForceExpandWidth=false;pickerRow.childForceExpandHeight=true;
            pickerContent.gameObject.AddComponent<ContentSizeFitter>().horizontalFit=ContentSizeFitter.FitMode.PreferredSize;
            pickerScroll.viewport=pickerViewport;pickerScroll.content=pickerContent;
            // Added to the controls row beside Back, Change and Confirm, and kept hidden until
            // SetStageState passes checkpoint as true.
            RetrySaveButton=Button((RectTransform)BackButton.transform.parent,"Team Preparation Retry Save","RETRY SAVE");
            RetrySaveButton.onClick.AddListener(()=>{if(IsOpen&&RetrySaveButton.interactable)retryCheckpoint();});RetrySaveButton.gameObject.SetActive(false);
        }
        internal void OpenStage(string title,IReadOnlyList<OwnedUnitId>pair,UnitInventorySnapshot snapshot,StageTeamPreview preview,int editing)
        {
            // Requires stage mode, exactly two ids and a snapshot. Any violation throws the same
            // ArgumentException.
            if(disposed||!stageMode||pair==null||pair.Count!=2||snapshot==null)throw new ArgumentException("A configured two-slot draft is required.");
            ShowBattlefieldBriefing(preview);
            // A team entry is null when the snapshot has no unit with that id. SingleOrDefault
            // throws if the snapshot holds two units with the same id.
            DraftOwnedUnitIds=Array.AsReadOnly(pair.ToArray());team=Array.AsReadOnly(pair.Select(id=>snapshot.Units.SingleOrDefault(u=>u.Id==id)).ToArray());
            context.text=title+"\nOBJECTIVE / DEFEAT ALL ENEMIES\nSTAGE-LOCAL TEAM / Changes apply only on CONFIRM";
            // The Text helper added this LayoutElement. The taller height makes room for the
            // three-line stage context.
            context.GetComponent<LayoutElement>().preferredHeight=72;
            for(int i=0;i<2;i++)
            {
                var unit=team[i];
                // Stats come from the preview, not from the unit view. A slot with no matching
                // preview entry gets the unavailable text below.
                var resolvedPreview=preview==null?null:preview.Units.SingleOrDefault(u=>u.OwnedUnitId==pair[i]);
                portraits[i].sprite=unit?.Portrait;portraits[i].enabled=unit?.Portrait!=null;portraits[i].color=unit?.PortraitTint??Color.white;
                elements[i].sprite=unit?.ElementIcon;elements[i].enabled=unit?.ElementIcon!=null;
                // With no preview entry, the name falls back to the raw id value when the unit is
                // also missing from the snapshot.
                labels[i].text=resolvedPreview==null
                    ?(unit?.Name??pair[i].Value)+"\nUNAVAILABLE / Select this slot and choose a currently owned unit.\nNo substitute stats are shown."
                    :resolvedPreview.DisplayName+" / LV "+resolvedPreview.Level+"\n"+StageTeamReadoutText.Label("class","en")+" "+resolvedPreview.Family+" / "+resolvedPreview.Element+" / RARITY "+resolvedPreview.NativeStars+
                      "\nMAX HP "+resolvedPreview.MaxHP+"   MAX MP "+resolvedPreview.MaxMP+
                      "\nPHYS ATK "+resolvedPreview.PhysicalAttack+"   MAG ATK "+resolvedPreview.MagicAttack+
                      "\nPHYS DEF "+resolvedPreview.PhysicalDefense+"   MAG DEF "+resolvedPreview.MagicDefense+
                      "\nAGI "+resolvedPreview.AGI+"   MOVEMENT "+resolvedPreview.Movement+"\n"+StageTeamReadoutText.Label("skills","en")+"\n"+
                      string.Join("\n",resolvedPreview.Abilities.Select(ability=>StageTeamReadoutText.DescribeAbility(ability,"en")));
                var txt=slotButtons[i].GetComponentInChildren<TextMeshProUGUI>(true);
                // Only the slot whose index equals editing gets the "> " prefix. A value such as
                // -1 marks neither slot.
                txt.text=(editing==i?"> ":"")+("EDIT SLOT "+(i+1));
            }
            // The picker is rebuilt when the ordered id sequence differs, so the same ids in a new
            // order also rebuild it.
            if(!pickerIds.SequenceEqual(snapshot.Units.Select(u=>u.Id)))
            {
                // Listeners are removed and the object deactivated first because Destroy is
                // deferred to the end of the frame in play mode. DestroyImmediate is used outside
                // play mode, where Destroy is not allowed.
                foreach(var old in pickerButtons){old.onClick.RemoveAllListeners();old.gameObject.SetActive(false);if(Application.isPlaying)UnityEngine.Object.Destroy(old.gameObject);else UnityEngine.Object.DestroyImmediate(old.gameObject);}
                pickerButtons.Clear();pickerIds.Clear();
                // This path depends on the object names set in ConfigureStagePicker; renaming
                // either breaks the lookup.
                var pickerContent=(RectTransform)pickerRoot.Find("Viewport/Owned Unit Choices");
                foreach(var unit in snapshot.Units)
                {
                    var id=unit.Id;
                    var button=Button(pickerContent,"Stage Choose "+id.Value,unit.Name+"\n"+unit.NaturalStars+" STAR / "+unit.Element);
                    var layout=button.gameObject.AddComponent<LayoutElement>();layout.preferredWidth=180;layout.minWidth=160;
                    // id and button are fresh locals each iteration, so each click reports its own
                    // unit.
                    button.onClick.AddListener(()=>{if(IsOpen&&stageEditable&&button.interactable)chooseMember(id);});
                    pickerButtons.Add(button);pickerIds.Add(id);
                }
            }
            // Star rows from the previous open are always removed, because the new pair may hold
            // unresolved slots.
            for(int i=0;i<rarityRows.Count;i++)
                if(rarityRows[i]!=null)
                {
                    var dead=rarityRows[i].gameObject;dead.SetActive(false);if(Application.isPlaying)UnityEngine.Object.Destroy(dead);else UnityEngine.Object.DestroyImmediate(dead);
                    rarityRows[i]=null;
                }
            // Star rows are rebuilt only when both slots resolved, because RebuildRarity reads
            // NaturalStars from every team entry.
            if(team.All(unit=>unit!=null))RebuildRarity();
            // SetAsLastSibling draws the panel above its siblings on the canvas. Button
            // interactability is left to SetStageState.
            confirmed=false;Root.gameObject.SetActive(true);Root.SetAsLastSibling();ApplyLayout();
        }
        internal void SetStageState(bool canConfirm,bool retryExact,bool checkpoint,bool canEdit=true)
        {
            // retryExact locks editing even when canEdit is true. For example, canConfirm and
            // retryExact both true leave only confirm enabled, labelled RETRY / ENTER.
            if(disposed)return;confirmed=false;stageEditable=canEdit&&!retryExact;ConfirmButton.interactable=canConfirm;
            ConfirmButton.GetComponentInChildren<TextMeshProUGUI>().text=retryExact?"RETRY / ENTER":"CONFIRM / ENTER";
            // Back and Change follow the same edit flag as the slot and picker buttons.
            ChangeButton.interactable=BackButton.interactable=stageEditable;
            foreach(var button in slotButtons)button.interactable=stageEditable;
            foreach(var button in pickerButtons)button.interactable=stageEditable;
            // The retry button is shown and enabled only while checkpoint is true.
            RetrySaveButton.gameObject.SetActive(checkpoint);RetrySaveButton.interactable=checkpoint;
        }

        public void Open(string title,IReadOnlyList<UnitInventoryUnitView> currentTeam)
        {
            if(disposed)throw new ObjectDisposedException(nameof(BattleTeamPreparationPanel));
            if(string.IsNullOrWhiteSpace(title))throw new ArgumentException("A current activity/arena title is required.",nameof(title));
            if(currentTeam==null)throw new ArgumentNullException(nameof(currentTeam));
            // Four checks apply: exactly two entries, no nulls, two distinct ids and no empty id
            // value. Two views sharing one id fail the Distinct count.
            if(currentTeam.Count!=2||currentTeam.Any(unit=>unit==null)||currentTeam.Select(unit=>unit.Id).Distinct().Count()!=2||currentTeam.Any(unit=>string.IsNullOrEmpty(unit.Id.Value)))
                throw new ArgumentException("Preparation needs exactly two distinct valid current owned units.",nameof(currentTeam));
            // The plain flow always hides the board briefing and restores the normal card height.
            ShowBattlefieldBriefing(null);
            team=Array.AsReadOnly(currentTeam.ToArray());
            context.text=title+"\nOBJECTIVE / DEFEAT ALL ENEMIES";
            for(int i=0;i<2;i++)
            {
                var unit=team[i];portraits[i].sprite=unit.Portrait;portraits[i].color=unit.PortraitTint;portraits[i].enabled=unit.Portrait!=null;
                elements[i].sprite=unit.ElementIcon;elements[i].enabled=unit.ElementIcon!=null;
                // Numbers use the invariant culture. Each stat line shows the stat's Equipped
                // value, matching the feedback note that equipment is included.
                labels[i].text=unit.Name+" / LV "+unit.Level.ToString(CultureInfo.InvariantCulture)+
                    "\nRARITY "+unit.NaturalStars.ToString(CultureInfo.InvariantCulture)+" / "+unit.Element+"\n"+
                    string.Join("\n",unit.Stats.Select(stat=>stat.Name+"  "+stat.Equipped.ToString(CultureInfo.InvariantCulture)));
            }
            // The checks above rule out null entries, so the star rows can be rebuilt without
            // further checks.
            RebuildRarity();
            // Unlike OpenStage, this re-enables the three main buttons and resets the feedback
            // text.
            confirmed=false;SetInputAvailable(true);feedback.text="Stats include current equipment. Battle begins only after confirmation.";Root.gameObject.SetActive(true);Root.SetAsLastSibling();ApplyLayout();
        }
        private void BuildBattlefieldBriefing()
        {
            // The briefing is pinned to the bottom of the card content at full width. ignoreLayout
            // keeps the horizontal card row from treating it as a third card.
            battlefieldRoot=FantasyUiTheme.CreateRect(stageCards,"Stage Battlefield Briefing",Vector2.zero,new(1,0),Vector2.zero,new(0,BriefingHeight));
            battlefieldRoot.pivot=new Vector2(.5f,0); battlefieldRoot.anchoredPosition=Vector2.zero; battlefieldRoot.gameObject.AddComponent<LayoutElement>().ignoreLayout=true;
            FantasyUiTheme.AddPanel(battlefieldRoot,FantasyUiTheme.Midnight).raycastTarget=true;
            SetBriefingText(FantasyUiTheme.CreateText(battlefieldRoot,"Battlefield Heading","BATTLEFIELD / START POSITIONS",18,FantasyUiTheme.Gold,TextAlignmentOptions.Center),new Vector2(.02f,.9f),new Vector2(.98f,1));
            battlefieldSummary=FantasyUiTheme.CreateText(battlefieldRoot,"Battlefield Summary","",14,FantasyUiTheme.Ivory,TextAlignmentOptions.Center);
            SetBriefingText(battlefieldSummary,new Vector2(.02f,.8f),new Vector2(.98f,.9f));
            // The grid is a centred 200 by 200 box shifted down 8. ShowBattlefieldBriefing resizes
            // it for each board.
            battlefieldGrid=FantasyUiTheme.CreateRect(battlefieldRoot,"Battlefield Cells",new Vector2(.5f,.5f),new Vector2(.5f,.5f),Vector2.zero,new Vector2(200,200));
            battlefieldGrid.pivot=new Vector2(.5f,.5f);battlefieldGrid.anchoredPosition=new Vector2(0,-8);
            battlefieldLayout=battlefieldGrid.gameObject.AddComponent<GridLayoutGroup>();
            battlefieldLayout.constraint=GridLayoutGroup.Constraint.FixedColumnCount;battlefieldLayout.spacing=Vector2.one;battlefieldLayout.childAlignment=TextAnchor.MiddleCenter;
            // All 64 cells are made once. ShowBattlefieldBriefing activates only the first width
            // times depth of them.
            for(int i=0;i<MaximumBriefingCells;i++)
            {
                var cell=FantasyUiTheme.CreateRect(battlefieldGrid,"Battlefield Cell "+i,Vector2.zero,Vector2.one,Vector2.zero,Vector2.zero);
                var image=FantasyUiTheme.AddPanel(cell,FantasyUiTheme.DeepBlue);image.raycastTarget=false;
                var marker=FantasyUiTheme.CreateText(cell,"Marker","",12,FantasyUiTheme.Ivory,TextAlignmentOptions.Center);marker.richText=false;marker.enableAutoSizing=false;marker.raycastTarget=false;
                battlefieldCells.Add(image);battlefieldMarkers.Add(marker);
            }
            SetBriefingText(FantasyUiTheme.CreateText(battlefieldRoot,"Battlefield Legend","P ALLY / E ENEMY / # BLOCKED / ^ RAISED\nTop of the board is north. Preview only; no action or damage prediction.",13,FantasyUiTheme.Ivory,TextAlignmentOptions.Center),new Vector2(.02f,0),new Vector2(.98f,.14f));
            // The briefing starts hidden, with the card content at its plain 360 height.
            ShowBattlefieldBriefing(null);
        }
        private static void SetBriefingText(TextMeshProUGUI text,Vector2 minimum,Vector2 maximum)
        {
            var rt=(RectTransform)text.transform;rt.anchorMin=minimum;rt.anchorMax=maximum;rt.offsetMin=rt.offsetMax=Vector2.zero;
            // The maximum font size is the size passed at creation, and auto sizing may shrink
            // text down to 11.
            text.richText=false;text.fontSizeMax=text.fontSize;text.enableAutoSizing=true;text.fontSizeMin=11;text.raycastTarget=false;
        }
        private void ShowBattlefieldBriefing(StageTeamPreview preview)
        {
            // Shown only for boards of 1 to 8 on each side whose cell count equals width times
            // depth. A 5 by 4 board needs exactly 20 cells, otherwise the briefing is hidden.
            bool visible=preview!=null&&preview.BoardWidth>0&&preview.BoardWidth<=8&&preview.BoardDepth>0&&preview.BoardDepth<=8&&preview.Cells.Count==preview.BoardWidth*preview.BoardDepth;
            // When shown, the card row gets 356 of bottom padding and the content grows to 716.
            // The cards keep their 360 and scrolling can reach the briefing.
            battlefieldRoot.gameObject.SetActive(visible);teamCardScroll.scrollSensitivity=visible?24f:initialCardScrollSensitivity;stageCardRow.padding.bottom=visible?BriefingHeight+12:0;stageCards.sizeDelta=new(0,360+(visible?BriefingHeight+12:0));
            if(!visible)return;
            battlefieldSummary.text=preview.BoardWidth+" x "+preview.BoardDepth+" / ALLIES "+preview.Units.Count+" / ENEMIES "+preview.EnemyCount+"\nBLOCKED "+preview.BlockedCells+" / RAISED "+preview.RaisedCells;
            // Fits square cells into 200 units with 1-unit gaps. For 5 by 4: (200-4)/5 = 39.2 and
            // (200-3)/4 = 49.25, so 39.2 is used. The grid is then 200 by 159.8.
            float size=Mathf.Min((200f-(preview.BoardWidth-1))/preview.BoardWidth,(200f-(preview.BoardDepth-1))/preview.BoardDepth);
            battlefieldLayout.constraintCount=preview.BoardWidth;battlefieldLayout.cellSize=new Vector2(size,size);battlefieldGrid.sizeDelta=new Vector2(size*preview.BoardWidth+preview.BoardWidth-1,size*preview.BoardDepth+preview.BoardDepth-1);
            // Highest Z comes first and X increases within a row. With a column count equal to the
            // width, each grid row holds one Z row, north at the top.
            var cells=preview.Cells.OrderByDescending(cell=>cell.Z).ThenBy(cell=>cell.X).ToArray();
            for(int i=0;i<battlefieldCells.Count;i++)
            {
                // Cells beyond the board size are hidden, not destroyed, so larger boards can
                // reuse them.
                var active=i<cells.Length;battlefieldCells[i].gameObject.SetActive(active);
                if(!active)continue;
                // The marker is the spawn text, plus # when not walkable and ^ when raised, or "."
                // when empty. An enemy spawn on raised ground shows "E^".
                var cell=cells[i];var marker=cell.Spawn;if(!cell.Walkable)marker+="#";if(cell.Elevation>0)marker+="^";if(marker.Length==0)marker=".";
                battlefieldMarkers[i].text=marker;
                // Colour priority: blocked, then ally spawn, then enemy spawn, then raised, then
                // plain floor.
                battlefieldCells[i].color=!cell.Walkable?FantasyUiTheme.Midnight:cell.Spawn=="P"?FantasyUiTheme.DeepBlue:cell.Spawn=="E"?new Color(.30f,.18f,.22f):cell.Elevation>0?new Color(.27f,.25f,.18f):new Color(.12f,.17f,.24f);
            }
        }

        /// <summary>
        /// Star size is 1.25 percent of screen width, clamped to 8 to 16. At width 1920, 24 becomes
        /// 16; at 800 it is 10. The old row is destroyed first, so each card keeps one row.
        /// </summary>
        private void RebuildRarity() {raritySize=Mathf.Clamp(Screen.width*0.0125f,8f,16f);for(int i=0;i<team.Count;i++){if(rarityRows[i]!=null){var dead=rarityRows[i].gameObject;dead.SetActive(false);if(Application.isPlaying)UnityEngine.Object.Destroy(dead);else UnityEngine.Object.DestroyImmediate(dead);}var natural=EquipmentUiTheme.CreateNaturalStarRow(labels[i].transform.parent,"Team Natural Stars",team[i].NaturalStars,raritySize);natural.anchorMin=new Vector2(.48f,.59f);natural.anchorMax=new Vector2(.96f,.69f);natural.offsetMin=natural.offsetMax=Vector2.zero;natural.GetComponent<HorizontalLayoutGroup>().spacing=2f;rarityRows[i]=natural;}}

        public void Hide()
        {
            // Only hides the panel. Team, confirmed state and callbacks are kept for the next
            // open.
            if(Root!=null)Root.gameObject.SetActive(false);
        }
        public void SetInputAvailable(bool available)
        {
            if(disposed)return;
            // After confirmation, passing true still leaves all three buttons off until the panel
            // is reopened or reset.
            ConfirmButton.interactable=ChangeButton.interactable=BackButton.interactable=available&&!confirmed;
        }
        public void SetFeedback(string value)
        {
            if(!disposed)feedback.text=value;
        }
        public void ApplyLayout()
        {
            if(disposed||Root==null)return;
            // Uses the same formula as RebuildRarity. Star rows are rebuilt on width changes only
            // in the plain flow, since in stage mode a slot may be unresolved.
            if(!stageMode&&team.Count==2&&!Mathf.Approximately(raritySize,Mathf.Clamp(Screen.width*0.0125f,8f,16f)))RebuildRarity();
            float width=Mathf.Max(1,Screen.width),height=Mathf.Max(1,Screen.height);var area=Screen.safeArea;
            // The safe area is clamped to the screen. An empty or inverted result falls back to
            // the whole screen.
            float xMin=Mathf.Clamp(area.xMin,0f,width),xMax=Mathf.Clamp(area.xMax,0f,width),yMin=Mathf.Clamp(area.yMin,0f,height),yMax=Mathf.Clamp(area.yMax,0f,height);
            if(xMax<=xMin||yMax<=yMin){xMin=yMin=0;xMax=width;yMax=height;}
            // Pixel bounds become anchor fractions. For example, a safe area ending at 2300 of
            // 2400 pixels gives a top anchor near 0.958.
            SafeRoot.anchorMin=new Vector2(xMin/width,yMin/height);SafeRoot.anchorMax=new Vector2(xMax/width,yMax/height);SafeRoot.offsetMin=SafeRoot.offsetMax=Vector2.zero;
            // Forces the layout to recalculate in this frame, so sizes read right after opening
            // are already correct.
            LayoutRebuilder.ForceRebuildLayoutImmediate(SafeRoot);
        }
        /// <summary>
        /// Centred, non-rich label that auto sizes from the given size down to 11. Its
        /// LayoutElement sets the row height in the vertical layout.
        /// </summary>
        private static TextMeshProUGUI Text(Transform parent,string name,string value,int size,int height,Color color){var t=FantasyUiTheme.CreateText(parent,name,value,size,color,TextAlignmentOptions.Center);t.richText=false;t.enableAutoSizing=true;t.fontSizeMin=11;t.fontSizeMax=size;t.gameObject.AddComponent<LayoutElement>().preferredHeight=height;return t;}
        /// <summary>
        /// The button fills its parent. Automatic navigation lets keyboard or gamepad focus move
        /// between buttons.
        /// </summary>
        private static Button Button(RectTransform parent,string name,string value){var rt=FantasyUiTheme.CreateRect(parent,name,Vector2.zero,Vector2.one,Vector2.zero,Vector2.zero);var img=FantasyUiTheme.AddPanel(rt,FantasyUiTheme.DeepBlue);FantasyUiTheme.AddOutline(img,FantasyUiTheme.GoldDark,2f);var b=rt.gameObject.AddComponent<Button>();b.targetGraphic=img;b.navigation=new Navigation{mode=Navigation.Mode.Automatic};var l=FantasyUiTheme.CreateText(rt,"Label",value,18,FantasyUiTheme.Ivory,TextAlignmentOptions.Center);l.richText=false;l.enableAutoSizing=true;l.fontSizeMin=11;l.fontSizeMax=18;return b;}
        /// <summary>
        /// Calling Dispose again does nothing. Listeners and stored callbacks are cleared so no
        /// closure can fire, then Root is destroyed along with every child built here.
        /// </summary>
        public void Dispose(){if(disposed)return;disposed=true;team=Array.AsReadOnly(Array.Empty<UnitInventoryUnitView>());ConfirmButton.onClick.RemoveAllListeners();ChangeButton.onClick.RemoveAllListeners();BackButton.onClick.RemoveAllListeners();foreach(var b in pickerButtons)b.onClick.RemoveAllListeners();foreach(var b in slotButtons)b.onClick.RemoveAllListeners();RetrySaveButton?.onClick.RemoveAllListeners();selectSlot=null;chooseMember=null;retryCheckpoint=null;if(Root!=null){if(Application.isPlaying)UnityEngine.Object.Destroy(Root.gameObject);else UnityEngine.Object.DestroyImmediate(Root.gameObject);}}
    }
}
