/*
 * Builds and drives a full-screen overlay for adding test crystals, where the player stages an
 * amount, confirms it, and can retry a pending save. The constructor builds the controls, and the
 * caller feeds state in through AlphaQaCrystalSnapshot values passed to Open or Render. Button
 * clicks go back out only as the ConfirmRequested, RetryRequested and CloseRequested events.
 * Selection state (selected, stagedIntent) lives here, while the crystal state comes from the last
 * snapshot.
 */
using System; using IxlaLix.Tactics.UI.Presentation; using TMPro; using UnityEngine; using UnityEngine.UI;
namespace IxlaLix.Tactics.Home.Presentation{public sealed class AlphaQaCrystalPanel:IDisposable{public RectTransform Root{get;}public RectTransform SafeRoot{get;}public Button SmallButton{get;}public Button LargeButton{get;}public Button ConfirmButton{get;}public Button RetryButton{get;}public Button CloseButton{get;}readonly TextMeshProUGUI status;readonly TextMeshProUGUI closeLabel;IxlaLix.Tactics.Bootstrap.AlphaQaCrystalSnapshot snapshot;long selected;string stagedIntent;bool disposed;public bool IsOpen{get{return Root!=null&&Root.gameObject.activeSelf;}}public event Action<long,string>ConfirmRequested;public event Action RetryRequested;public event Action CloseRequested;
/// <summary>
/// The full-stretch root image has raycastTarget enabled, so it takes clicks meant for UI
/// underneath. Confirm fires only once an amount and an intent token are both staged. The panel
/// starts hidden until Open is called.
/// </summary>
public AlphaQaCrystalPanel(RectTransform canvas){Root=FantasyUiTheme.CreateRect(canvas,"Alpha Internal QA Crystal Panel",Vector2.zero,Vector2.one,Vector2.zero,Vector2.zero);FantasyUiTheme.AddPanel(Root,FantasyUiTheme.Midnight).raycastTarget=true;SafeRoot=FantasyUiTheme.CreateRect(Root,"QA Safe Area",Vector2.zero,Vector2.one,Vector2.zero,Vector2.zero);var d=FantasyUiTheme.CreateRect(SafeRoot,"QA Explicit Confirmation",new Vector2(.08f,.08f),new Vector2(.92f,.92f),Vector2.zero,Vector2.zero);FantasyUiTheme.AddPanel(d,FantasyUiTheme.DeepBlue);var v=d.gameObject.AddComponent<VerticalLayoutGroup>();v.padding=new RectOffset(16,16,16,16);v.spacing=8;v.childControlWidth=v.childControlHeight=true;v.childForceExpandWidth=true;v.childForceExpandHeight=false;Text(d,"QA Title","ALPHA INTERNAL QA — TEST CRYSTALS",23,48,FantasyUiTheme.Gold);status=Text(d,"QA Status",string.Empty,18,96,FantasyUiTheme.Ivory);var row=FantasyUiTheme.CreateRect(d,"QA Amount Choices",Vector2.zero,Vector2.one,Vector2.zero,Vector2.zero);row.gameObject.AddComponent<LayoutElement>().preferredHeight=48;var h=row.gameObject.AddComponent<HorizontalLayoutGroup>();h.spacing=8;h.childControlWidth=h.childControlHeight=true;h.childForceExpandWidth=true;SmallButton=Button(row,"QA Add 1200","ADD 1,200 TEST",out TextMeshProUGUI lbl);LargeButton=Button(row,"QA Add 5000","ADD 5,000 TEST",out lbl);ConfirmButton=Button(d,"QA Confirm Refill","CONFIRM TEST REFILL",out lbl);RetryButton=Button(d,"QA Retry Save","RETRY SAME SAVE",out lbl);CloseButton=Button(d,"QA Continue","BACK",out closeLabel);SmallButton.onClick.AddListener(()=>Stage(1200));LargeButton.onClick.AddListener(()=>Stage(5000));ConfirmButton.onClick.AddListener(()=>{if(selected!=0&&!string.IsNullOrEmpty(stagedIntent))ConfirmRequested?.Invoke(selected,stagedIntent);});RetryButton.onClick.AddListener(()=>RetryRequested?.Invoke());CloseButton.onClick.AddListener(()=>CloseRequested?.Invoke());Root.gameObject.SetActive(false);}
/// <summary>
/// Clears any earlier selection before rendering, and SetAsLastSibling draws the panel above its
/// siblings.
/// </summary>
public void Open(IxlaLix.Tactics.Bootstrap.AlphaQaCrystalSnapshot value){selected=0;stagedIntent=null;Root.gameObject.SetActive(true);Root.SetAsLastSibling();Render(value);}
public void Hide(){if(Root!=null)Root.gameObject.SetActive(false);selected=0;stagedIntent=null;}
/// <summary>
/// Ignored unless the panel is open and the last snapshot allows a refill. The amount is tied to
/// that snapshot's IntentToken, so a later token change can cancel it.
/// </summary>
void Stage(long amount){if(!IsOpen||snapshot==null||!snapshot.CanRefill)return;selected=amount;stagedIntent=snapshot.IntentToken;Render(snapshot);}
/// <summary>
/// If a refillable snapshot arrives with a token that differs ordinally from the staged one, the
/// selection is dropped. For example, staging 1200 under token A and then rendering token B resets
/// selected to 0, which disables Confirm.
/// </summary>
public void Render(IxlaLix.Tactics.Bootstrap.AlphaQaCrystalSnapshot value){if(disposed||value==null)return;snapshot=value;if(value.CanRefill&&!StringComparer.Ordinal.Equals(stagedIntent,value.IntentToken)){selected=0;stagedIntent=null;}
// The second line is chosen in this order: acknowledgment detail, pending-save notice,
// staged-amount prompt, default prompt. Rich text is off, so Detail appears literally.
status.text="Same profile retained • Balance: "+value.Crystals.ToString()+" TEST Crystals\n"+(value.AwaitingAcknowledgment?value.Detail:value.HasPending?"SAVE PENDING — Retry keeps the exact same credit. "+value.Detail:selected!=0?"Confirm +"+selected.ToString()+" TEST Crystals. No Summon/character grant.":"Choose an amount. No credit occurs before Confirm.")+"\nQA origin is marked in this local profile. Not for public economy.";
// While a save is pending, Back is locked and Retry is shown.
SmallButton.interactable=LargeButton.interactable=value.CanRefill;ConfirmButton.interactable=value.CanRefill&&selected!=0;RetryButton.gameObject.SetActive(value.HasPending);RetryButton.interactable=value.HasPending;CloseButton.interactable=!value.HasPending;closeLabel.text=value.AwaitingAcknowledgment?"CONTINUE — SAVED":"BACK — NO CREDIT";ApplyLayout();}
/// <summary>
/// Fits SafeRoot to Screen.safeArea, clamped to the screen. Max(1, …) avoids dividing by zero. An
/// empty or inverted area falls back to the full screen. For example, on a 1000×2000 screen with
/// safe y from 100 to 1900, the anchors become y 0.05–0.95.
/// </summary>
public void ApplyLayout(){if(Root==null)return;float w=Mathf.Max(1,Screen.width),h=Mathf.Max(1,Screen.height);Rect safe=Screen.safeArea;float x=Mathf.Clamp(safe.xMin,0,w),X=Mathf.Clamp(safe.xMax,0,w),y=Mathf.Clamp(safe.yMin,0,h),Y=Mathf.Clamp(safe.yMax,0,h);if(X<=x||Y<=y){x=y=0;X=w;Y=h;}SafeRoot.anchorMin=new Vector2(x/w,y/h);SafeRoot.anchorMax=new Vector2(X/w,Y/h);SafeRoot.offsetMin=SafeRoot.offsetMax=Vector2.zero;LayoutRebuilder.ForceRebuildLayoutImmediate(SafeRoot);}
static TextMeshProUGUI Text(Transform parent,string name,string value,float size,float height,Color color){var t=FantasyUiTheme.CreateText(parent,name,value,size,color,TextAlignmentOptions.Center);t.richText=false;t.gameObject.AddComponent<LayoutElement>().minHeight=height;return t;}
/// <summary>
/// Labels shrink automatically from 17 down to 11 points so longer captions still fit the
/// 48-unit-high buttons.
/// </summary>
static Button Button(RectTransform parent,string name,string label,out TextMeshProUGUI text){var r=FantasyUiTheme.CreateRect(parent,name,Vector2.zero,Vector2.one,Vector2.zero,Vector2.zero);r.gameObject.AddComponent<LayoutElement>().preferredHeight=48;var img=FantasyUiTheme.AddPanel(r,FantasyUiTheme.Slate);var b=r.gameObject.AddComponent<Button>();b.targetGraphic=img;b.navigation=new UnityEngine.UI.Navigation{mode=UnityEngine.UI.Navigation.Mode.Automatic};var c=b.colors;c.highlightedColor=FantasyUiTheme.Gold;c.pressedColor=FantasyUiTheme.Cyan;b.colors=c;text=FantasyUiTheme.CreateText(r,"Label",label,17,FantasyUiTheme.Ivory,TextAlignmentOptions.Center);text.richText=false;text.enableAutoSizing=true;text.fontSizeMin=11;text.fontSizeMax=17;return b;}
/// <summary>
/// Repeated calls do nothing. Listeners are cleared, and DestroyImmediate is used outside play
/// mode, where Destroy cannot run.
/// </summary>
public void Dispose(){if(disposed)return;disposed=true;ConfirmRequested=null;RetryRequested=null;CloseRequested=null;if(Root!=null){if(Application.isPlaying)UnityEngine.Object.Destroy(Root.gameObject);else UnityEngine.Object.DestroyImmediate(Root.gameObject);}}}}
