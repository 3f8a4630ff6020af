/*
 * The summon ritual screen is built once under a parent: altar geometry, portrait, element symbol
 * and three labels. Render is called repeatedly with a SummonPresentationSequence and snapshot. It
 * passes the phase and progress to the altar and sets the heading, identity and outcome text. It
 * shows the character artwork only when the result is revealed and a sprite is found.
 * RenderImmediate shows the settled state without animation.
 */
using IxlaLix.Tactics.Items.Presentation; using IxlaLix.Tactics.Progression; using IxlaLix.Tactics.UI.Presentation;
using TMPro; using UnityEngine;
namespace IxlaLix.Tactics.Home.Presentation {
public sealed class SummonRitualView {
 /// <summary>
 /// artwork may be null, in which case the portrait and element symbol stay hidden.
 /// </summary>
 private readonly AlphaRosterArtwork artwork; private readonly TextMeshProUGUI heading,identity,outcome; private readonly UnityEngine.UI.Image portrait,elementSymbol;
 public RectTransform Root { get; } public SummonAltarGraphic Altar { get; } public string IdentityText { get { return identity.text; } } public string OutcomeText { get { return outcome.text; } } public UnityEngine.UI.Image Portrait { get { return portrait; } }
 public SummonRitualView(RectTransform parent,AlphaRosterArtwork illustrations=null){ artwork=illustrations; Root=FantasyUiTheme.CreateRect(parent,"The Altar Awakens",Vector2.zero,Vector2.one);
  // The altar is created first so the portrait, symbol and labels, added later as siblings, draw
  // above it in Unity UI.
  RectTransform altarRect=FantasyUiTheme.CreateRect(Root,"Prisma Altar Geometry",Vector2.zero,Vector2.one); Altar=altarRect.gameObject.AddComponent<SummonAltarGraphic>(); Altar.raycastTarget=false;
  RectTransform portraitRect=FantasyUiTheme.CreateRect(Root,"Illustrated Summon Result Portrait",new Vector2(.29f,.23f),new Vector2(.71f,.89f)); portrait=portraitRect.gameObject.AddComponent<UnityEngine.UI.Image>(); portrait.preserveAspect=true; portrait.raycastTarget=false;
  RectTransform symbolRect=FantasyUiTheme.CreateRect(Root,"Summon Result Element Symbol",new Vector2(.17f,.70f),new Vector2(.27f,.85f)); elementSymbol=symbolRect.gameObject.AddComponent<UnityEngine.UI.Image>(); elementSymbol.preserveAspect=true; elementSymbol.raycastTarget=false; elementSymbol.gameObject.SetActive(false);
  heading=Label("Ritual Phase",20f,FantasyUiTheme.Gold,.88f,1f); identity=Label("Revealed Character Identity",26f,FantasyUiTheme.Ivory,.12f,.32f); identity.fontStyle=FontStyles.Bold; outcome=Label("Revealed Acquisition",17f,FantasyUiTheme.Cyan,0f,.12f); portrait.gameObject.SetActive(false); }
 public void Render(SummonPresentationSequence sequence,HomeSummonSnapshot snapshot,bool reduced,float unscaledTime) { if(sequence==null) throw new System.ArgumentNullException("sequence"); if(snapshot==null) throw new System.ArgumentNullException("snapshot");
  // Rarity and element reach the altar from RarityReveal onward, while identity text waits for
  // ResultConfirmation.
  SummonPresentationPhase phase=sequence.Phase; SummonReveal reveal=sequence.Reveal; bool revealReady=phase>=SummonPresentationPhase.ResultConfirmation&&sequence.HasResult, rarityReady=phase>=SummonPresentationPhase.RarityReveal&&reveal!=null;
  // Before rarity is ready the altar gets rarity 0 and an empty element; after that it gets the
  // NativeRarity integer value.
  string element=rarityReady?reveal.Element.ToString():string.Empty; int rarity=rarityReady?(int)reveal.NativeRarity:0; if(Altar!=null) Altar.SetFrame(phase,sequence.PhaseProgress,unscaledTime,rarity,element,reduced,false);
  heading.text=PhaseTitle(phase,sequence.IsHistory,rarity);
  identity.text=revealReady?(reveal==null?"SAVED RESULT":reveal.DisplayName+"\n"+ElementMark(element)+" "+element.ToUpperInvariant()+"  •  "+rarity+"-STAR"):string.Empty;
  // Before the reveal the text depends on a pending save or a running animation; after it, on a
  // missing Reveal, a duplicate or a new unit.
  outcome.text=!revealReady?(snapshot.HasPending?"SAVE NOT CONFIRMED • RETRY THE SAME OPERATION":(sequence.IsAnimating?"Your result is already saved. You may skip the ritual.":"A prism opens a path. One summon, one saved result.")):(reveal==null?"Receipt available in Details • No invented character metadata":(reveal.IsDuplicate?"DUPLICATE • RESONANCE +"+reveal.ResonanceAdded:"NEW COMPANION • Lv.1 / A0"));
  Sprite fullIllustration=null,elementIcon=null; Color tint=Color.white; if(revealReady&&reveal!=null&&artwork!=null) artwork.TryGet(reveal.CharacterDefinitionId,out fullIllustration,out tint,out elementIcon);
  // Properties are assigned only when they differ, so repeated Render calls do not touch unchanged
  // graphics.
  if(portrait.sprite!=fullIllustration) portrait.sprite=fullIllustration; if(portrait.color!=tint) portrait.color=tint; if(portrait.gameObject.activeSelf!=(fullIllustration!=null)) portrait.gameObject.SetActive(fullIllustration!=null);
  if(elementSymbol.sprite!=elementIcon) elementSymbol.sprite=elementIcon; if(elementSymbol.gameObject.activeSelf!=(elementIcon!=null)) elementSymbol.gameObject.SetActive(elementIcon!=null); }
 /// <summary>
 /// A fresh sequence with animation off goes straight to ResultConfirmation; an unready but shown
 /// result is loaded as history. Rendering uses reduced effects at time 0.
 /// </summary>
 public void RenderImmediate(HomeSummonSnapshot snapshot) { SummonPresentationSequence sequence=new SummonPresentationSequence(); sequence.Observe(snapshot,false); if(!snapshot.IsResultReady&&snapshot.ShowResult) sequence.ShowHistory(snapshot); Render(sequence,snapshot,true,0f); }
 /// <summary>
 /// Each label spans 4%–96% of the width between the given anchor fractions and auto-sizes down to
 /// 72% of size. Rich text is off, so names render literally.
 /// </summary>
 private TextMeshProUGUI Label(string name,float size,Color color,float bottom,float top){TextMeshProUGUI text=FantasyUiTheme.CreateText(Root,name,string.Empty,size,color,TextAlignmentOptions.Center); RectTransform rect=(RectTransform)text.transform; rect.anchorMin=new Vector2(.04f,bottom); rect.anchorMax=new Vector2(.96f,top); rect.offsetMin=rect.offsetMax=Vector2.zero; text.richText=false; text.raycastTarget=false; text.enableAutoSizing=true; text.fontSizeMin=size*.72f; text.fontSizeMax=size; text.overflowMode=TextOverflowModes.Ellipsis; return text; }
 /// <summary>
 /// The rarity-reveal title changes only when the rarity integer equals 4.
 /// </summary>
 private static string PhaseTitle(SummonPresentationPhase phase,bool history,int rarity){switch(phase){case SummonPresentationPhase.TransactionResolution:return "SEALING THE SUMMON";case SummonPresentationPhase.SavePending:return "PERSISTENCE PENDING";case SummonPresentationPhase.AltarActivation:return "THE ALTAR AWAKENS";case SummonPresentationPhase.EnergyConvergence:return "ENERGY CONVERGES";case SummonPresentationPhase.RarityReveal:return rarity==4?"A RARE LIGHT ANSWERS":"THE PRISM RESONATES";case SummonPresentationPhase.CharacterReveal:return "A COMPANION REVEALED";case SummonPresentationPhase.ResultConfirmation:return history?"LAST DURABLE SUMMON • HISTORY":"SUMMON COMPLETE • SAVED";default:return "PRISMA SUMMON ALTAR";}}
 /// <summary>
 /// Any name not listed, including the empty string, maps to "[?]".
 /// </summary>
 private static string ElementMark(string element){switch(element){case "Fire":return "[F]";case "Water":return "[W]";case "Wind":return "[A]";case "Light":return "[L]";case "Dark":return "[D]";default:return "[?]";}}
}
}
