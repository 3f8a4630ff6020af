/*
 * Builds a full-screen panel, hidden until opened, that shows the alpha profile's save-safety
 * status and offers backup, copy, fresh isolated profile, snapshot recovery, confirm and cancel.
 * Each button calls a static ApplicationRoot method and then Refresh, which re-reads the safety
 * state, rewrites the scrolling text and enables only the buttons that state allows. Copy, fresh
 * and recover only prepare a change, and CONFIRM applies it, invoking the rebound callback on
 * success. Closing or disposing cancels any pending change.
 */
using System; using IxlaLix.Tactics.Bootstrap; using IxlaLix.Tactics.UI.Presentation; using TMPro; using UnityEngine; using UnityEngine.UI;
namespace IxlaLix.Tactics.Home.Presentation{public sealed class ProfileSafetyView:IDisposable{readonly RectTransform root;readonly TextMeshProUGUI details;readonly Action closed,rebound;bool disposed;readonly FantasyNavigationButton backup,copy,fresh,recovery,confirm;
/// <summary>
/// False after Dispose or once root is destroyed; button clicks check it, so a closed or disposed
/// view ignores clicks.
/// </summary>
public bool IsOpen=>!disposed&&root!=null&&root.gameObject.activeInHierarchy;
/// <summary>
/// The scroll rect is its own viewport, and the content is anchored to the top with a top pivot and
/// a ContentSizeFitter, so long text grows downward and scrolls vertically only.
/// </summary>
public ProfileSafetyView(RectTransform canvas,Action closed,Action rebound){this.closed=closed;this.rebound=rebound;root=FantasyUiTheme.CreateRect(canvas,"Alpha Save Safety",Vector2.zero,Vector2.one,Vector2.zero,Vector2.zero);FantasyUiTheme.AddPanel(root,FantasyUiTheme.Midnight).raycastTarget=true;Position(FantasyUiTheme.CreateText(root,"Save Safety Title","SAVE SAFETY",28f,FantasyUiTheme.Gold,TextAlignmentOptions.Center).rectTransform,new Vector2(.04f,.90f),new Vector2(.96f,.99f));var scroll=FantasyUiTheme.CreateRect(root,"Save Safety Scroll",new Vector2(.05f,.34f),new Vector2(.95f,.89f),Vector2.zero,Vector2.zero);FantasyUiTheme.AddPanel(scroll,FantasyUiTheme.DeepBlue).raycastTarget=true;scroll.gameObject.AddComponent<RectMask2D>();var loop=scroll.gameObject.AddComponent<ScrollRect>();loop.horizontal=false;loop.viewport=scroll;var content=FantasyUiTheme.CreateRect(scroll,"Save Safety Content",new Vector2(0,1),Vector2.one,Vector2.zero,Vector2.zero);content.pivot=new Vector2(.5f,1);details=FantasyUiTheme.CreateText(content,"Save Safety Details",string.Empty,18f,FantasyUiTheme.Ivory,TextAlignmentOptions.TopLeft);Position(details.rectTransform,Vector2.zero,Vector2.one);details.margin=new Vector4(12,10,12,10);loop.content=content;content.gameObject.AddComponent<ContentSizeFitter>().verticalFit=ContentSizeFitter.FitMode.PreferredSize;var stack=content.gameObject.AddComponent<VerticalLayoutGroup>();stack.childControlWidth=true;stack.childControlHeight=true;stack.childForceExpandHeight=false;
// Anchors are fractions of root, giving two rows of three buttons (0.20–0.30 and 0.08–0.18). The
// back button is not stored because Refresh never changes its state.
backup=Button("Save Safety Backup","BACKUP",()=>{ApplicationRoot.TryBackupAlphaProfile(out _);Refresh();},.04f,.35f,.20f,.30f);copy=Button("Save Safety Copy","COPY EXISTING",()=>Prepare(AlphaProfileAction.CopyExisting),.37f,.66f,.20f,.30f);fresh=Button("Save Safety Fresh","NEW ISOLATED",()=>Prepare(AlphaProfileAction.StartFreshIsolated),.68f,.96f,.20f,.30f);recovery=Button("Save Safety Recover","RECOVER COPY",()=>Prepare(AlphaProfileAction.RecoverLatestSnapshot),.04f,.35f,.08f,.18f);confirm=Button("Save Safety Confirm","CONFIRM",()=>{if(ApplicationRoot.TryConfirmAlphaProfileChange(out _))rebound?.Invoke();Refresh();},.37f,.66f,.08f,.18f);Button("Save Safety Back","BACK / CANCEL",Close,.68f,.96f,.08f,.18f);root.gameObject.SetActive(false);}
public void Open(){if(disposed||root==null)return;root.gameObject.SetActive(true);root.SetAsLastSibling();Refresh();}
public void Refresh(){if(disposed||root==null||!ApplicationRoot.TryGetAlphaProfileSafety(out var s))return;const string b="\u200B";details.text=s.Mode+"\n"+
"SAVE SCHEMA v"+4+"  •  BUILD "+Application.version+"\n"+
s.DirectoryPath.Replace("\\","\\"+b)+"\nCATALOG "+s.Catalog+"\n\n"+s.Detail+"\n\nLAST SNAPSHOT\n"+(s.BackupPath.Length==0?"No snapshot created in this lifetime.":s.BackupPath.Replace("\\","\\"+b))+"\n\nNewer content may be unreadable in older builds. Old executables cannot honor this safety guard. Use isolated QA profiles; do not open your official profile in older builds. Copies are independent and are never merged back.";backup.Button.interactable=true;copy.Button.interactable=s.QaActionsAvailable&&s.ChoiceRequired;fresh.Button.interactable=s.QaActionsAvailable&&s.ChoiceRequired;recovery.Button.interactable=s.QaActionsAvailable&&!s.ChoiceRequired;confirm.Button.interactable=s.QaActionsAvailable&&s.ConfirmationPending;RefreshLayout();}
/// <summary>
/// Converts the safe area from pixels to normalized anchors. For example, xMin 40 on a
/// 2000-pixel-wide screen gives anchorMin.x 0.02. The check for a zero screen size prevents
/// division by zero.
/// </summary>
public void RefreshLayout(){if(disposed||root==null||Screen.width<1||Screen.height<1)return;var safe=Screen.safeArea;root.anchorMin=new Vector2(safe.xMin/Screen.width,safe.yMin/Screen.height);root.anchorMax=new Vector2(safe.xMax/Screen.width,safe.yMax/Screen.height);root.offsetMin=root.offsetMax=Vector2.zero;}
/// <summary>
/// The outcome is ignored here; Refresh shows whatever state resulted.
/// </summary>
void Prepare(AlphaProfileAction action){ApplicationRoot.TryPrepareAlphaProfileChange(action,out _);Refresh();}
FantasyNavigationButton Button(string name,string label,Action action,float left,float right,float bottom,float top){var b=FantasyNavigationButton.Create(root,name,label,string.Empty,()=>{if(IsOpen)action?.Invoke();});Position((RectTransform)b.transform,new Vector2(left,bottom),new Vector2(right,top));return b;}
/// <summary>
/// Zeroed offsets make the rect fill exactly its anchor box.
/// </summary>
static void Position(RectTransform rect,Vector2 min,Vector2 max){rect.anchorMin=min;rect.anchorMax=max;rect.offsetMin=rect.offsetMax=Vector2.zero;}
/// <summary>
/// Cancels the pending change before hiding, then notifies the owner.
/// </summary>
void Close(){if(!IsOpen)return;ApplicationRoot.CancelAlphaProfileChange();root.gameObject.SetActive(false);closed?.Invoke();}
/// <summary>
/// Safe to call twice, and it cancels even if root is already gone. DestroyImmediate is used
/// outside play mode, where Destroy cannot be used.
/// </summary>
public void Dispose(){if(disposed)return;disposed=true;ApplicationRoot.CancelAlphaProfileChange();if(root==null)return;if(Application.isPlaying)UnityEngine.Object.Destroy(root.gameObject);else UnityEngine.Object.DestroyImmediate(root.gameObject);}}}
