/*
 * A phase state machine decides what the summon ritual shows for each HomeSummonSnapshot.
 * BeginResolving moves from Ready to TransactionResolution. Observe and ShowHistory then match the
 * phase to the snapshot and copy the result fields as one set. Advance moves through the four
 * animated phases using SummonPresentationTiming and ends in ResultConfirmation. Skip and
 * Interrupt jump straight to the end or back to Ready. The last observed operation id outlives
 * ClearResult, so a result that was already seen is restored without replaying the animation.
 */
using IxlaLix.Tactics.Progression;
namespace IxlaLix.Tactics.Home.Presentation {
public sealed class SummonPresentationSequence {
 /// <summary>
 /// elapsed counts seconds within the current phase; SetPhase resets it to zero.
 /// </summary>
 private readonly SummonPresentationTiming timing; private double elapsed;
 public SummonPresentationPhase Phase { get; private set; } public SummonReveal Reveal { get; private set; }
 public string ResultOperationId { get; private set; }=string.Empty; public string ResultSummary { get; private set; }=string.Empty;
 /// <summary>
 /// HasResult depends on the operation id, not on Reveal, so a text-only result whose Reveal is
 /// null still counts.
 /// </summary>
 public bool HasResult { get { return !string.IsNullOrEmpty(ResultOperationId); } } public bool IsHistory { get; private set; }
 public bool IsTextOnlyResult { get { return HasResult&&Reveal==null; } }
 /// <summary>
 /// Fraction of the current animated phase. With default timing, elapsed .275 in AltarActivation
 /// (.55 s) gives .5.
 /// </summary>
 public float PhaseProgress { get { return IsAnimating?(float)(elapsed/Duration()):Phase==SummonPresentationPhase.ResultConfirmation?1f:0f; } }
 public bool IsAnimating { get { return Phase>=SummonPresentationPhase.AltarActivation&&Phase<=SummonPresentationPhase.CharacterReveal; } }
 /// <summary>
 /// ClearResult does not reset this, so it remembers the last copied operation across clears and
 /// lets Observe tell a restore from a new commit.
 /// </summary>
 private string lastObservedOperationId=string.Empty;
 public SummonPresentationSequence(SummonPresentationTiming timing=null){this.timing=timing??new SummonPresentationTiming(); }
 /// <summary>
 /// Succeeds only from Ready and discards any displayed result first.
 /// </summary>
 public bool BeginResolving() { if(Phase!=SummonPresentationPhase.Ready) return false; ClearResult(); SetPhase(SummonPresentationPhase.TransactionResolution); return true; }
 public void Observe(HomeSummonSnapshot snapshot,bool animateNewCommit) { if(snapshot==null) throw new System.ArgumentNullException("snapshot");
  // A pending save takes priority over everything else and drops any displayed result.
  if(snapshot.HasPending) { ClearResult(); SetPhase(SummonPresentationPhase.SavePending); return; }
  // A history view for the same operation is kept rather than cleared, so later snapshots do not
  // dismiss it.
  if(!snapshot.IsResultReady) { if(snapshot.ShowResult&&IsHistory&&HasResult&&System.StringComparer.Ordinal.Equals(ResultOperationId,snapshot.LastOperationId)) return; ClearResult(); SetPhase(SummonPresentationPhase.Ready); return; }
  if(!snapshot.ShowResult||string.IsNullOrEmpty(snapshot.LastOperationId)) { ClearResult(); SetPhase(SummonPresentationPhase.Ready); return; }
  // The same operation is already held, so phase and elapsed stay as they are and a running
  // animation is not restarted.
  if(HasResult&&System.StringComparer.Ordinal.Equals(ResultOperationId,snapshot.LastOperationId)) return;
  bool restore=System.StringComparer.Ordinal.Equals(lastObservedOperationId,snapshot.LastOperationId); CopyResult(snapshot,false);
  // Animation runs only when the caller asks for it, the id differs from the last one observed,
  // and a reveal could be built. For example, reopening the screen on the same saved id gives
  // restore = true and goes straight to ResultConfirmation.
  SetPhase(animateNewCommit&&snapshot.IsResultReady&&!restore&&Reveal!=null?SummonPresentationPhase.AltarActivation:SummonPresentationPhase.ResultConfirmation); }
 /// <summary>
 /// Returns false without touching state when the snapshot is result-ready, hidden or lacks an id;
 /// only a pending save changes state on failure.
 /// </summary>
 public bool ShowHistory(HomeSummonSnapshot snapshot) { if(snapshot==null) throw new System.ArgumentNullException("snapshot"); if(snapshot.HasPending) { ClearResult(); SetPhase(SummonPresentationPhase.SavePending); return false; }
  if(snapshot.IsResultReady||!snapshot.ShowResult||string.IsNullOrEmpty(snapshot.LastOperationId)) return false; CopyResult(snapshot,true); SetPhase(SummonPresentationPhase.ResultConfirmation); return true; }
 public void Advance(float unscaledDelta) { if(float.IsNaN(unscaledDelta)||float.IsInfinity(unscaledDelta)||unscaledDelta<0f) throw new System.ArgumentOutOfRangeException("unscaledDelta"); double delta=unscaledDelta;
  // Leftover time carries into the next phases, and the guard covers the four animated phases.
  // With defaults, delta 1.0 in AltarActivation at 0 uses .55, then leaves EnergyConvergence at
  // elapsed .45.
  for(int guard=0;guard<4&&IsAnimating;guard++) { double remaining=Duration()-elapsed; if(delta<remaining) { elapsed+=delta; break; } delta-=remaining; SetPhase(Phase+1); } }
 /// <summary>
 /// Works from any phase once a result is held, including mid-animation, and keeps the result.
 /// </summary>
 public bool Skip() { if(!HasResult) return false; SetPhase(SummonPresentationPhase.ResultConfirmation); return true; }
 public void Interrupt() { ClearResult(); SetPhase(SummonPresentationPhase.Ready); }
 /// <summary>
 /// TryCreate may fail and leave Reveal null; the id and summary are still copied, giving a
 /// text-only result.
 /// </summary>
 private void CopyResult(HomeSummonSnapshot snapshot,bool history) { SummonReveal reveal; SummonReveal.TryCreate(snapshot,out reveal); Reveal=reveal; ResultOperationId=snapshot.LastOperationId; ResultSummary=snapshot.ResultSummary; IsHistory=history; lastObservedOperationId=ResultOperationId; }
 private void ClearResult() { Reveal=null; ResultOperationId=ResultSummary=string.Empty; IsHistory=false; }
 private void SetPhase(SummonPresentationPhase phase) { Phase=phase; elapsed=0d; }
 /// <summary>
 /// Throws outside the animated phases; callers reach it only while IsAnimating is true.
 /// </summary>
 private float Duration() { switch(Phase){case SummonPresentationPhase.AltarActivation:return timing.AltarActivation;case SummonPresentationPhase.EnergyConvergence:return timing.EnergyConvergence;case SummonPresentationPhase.RarityReveal:return timing.RarityReveal;case SummonPresentationPhase.CharacterReveal:return timing.CharacterReveal;default:throw new System.InvalidOperationException("This phase has no presentation duration.");} }
}
public sealed class SummonPresentationTiming {
 public float AltarActivation { get; } public float EnergyConvergence { get; } public float RarityReveal { get; } public float CharacterReveal { get; }
 public SummonPresentationTiming(float altarActivation=.55f,float energyConvergence=.75f,float rarityReveal=.55f,float characterReveal=.85f) { AltarActivation=Validate(altarActivation,"altarActivation"); EnergyConvergence=Validate(energyConvergence,"energyConvergence"); RarityReveal=Validate(rarityReveal,"rarityReveal"); CharacterReveal=Validate(characterReveal,"characterReveal"); }
 /// <summary>
 /// Each phase duration must be finite and in (0, 10] seconds, so a phase cannot be zero-length.
 /// </summary>
 private static float Validate(float value,string name) { if(float.IsNaN(value)||float.IsInfinity(value)||value<=0f||value>10f) throw new System.ArgumentOutOfRangeException(name,"Presentation duration must be finite and in (0, 10] seconds."); return value; }
}
/// <summary>
/// Immutable copy of one summon outcome, built only through TryCreate.
/// </summary>
public sealed class SummonReveal {
 public string OperationId { get; } public string CharacterDefinitionId { get; } public string OwnedUnitId { get; } public string DisplayName { get; } public CharacterElement Element { get; } public NativeRarity NativeRarity { get; }
 public bool IsNewOwnedUnit { get; } public bool IsDuplicate { get { return !IsNewOwnedUnit; } } public long ResonanceAdded { get; } public long ResonanceBalance { get; } public long Cost { get; } public long Crystals { get; } public int PityBefore { get; } public int PityAfter { get; } public string Summary { get; }
 /// <summary>
 /// Crystals is the balance in the snapshot at creation time.
 /// </summary>
 private SummonReveal(HomeSummonSnapshot snapshot) { OperationId=snapshot.LastOperationId; CharacterDefinitionId=snapshot.LastOutcomeDefinitionId; OwnedUnitId=snapshot.LastOwnedUnitId; DisplayName=snapshot.ResultDisplayName; Element=snapshot.ResultElement.Value; NativeRarity=snapshot.ResultNativeRarity.Value; IsNewOwnedUnit=System.StringComparer.Ordinal.Equals(snapshot.LastOutcomeKind,"NewOwnedUnit"); ResonanceAdded=snapshot.LastResonanceAdded; ResonanceBalance=snapshot.LastResonanceBalance; Cost=snapshot.LastCost; Crystals=snapshot.Crystals; PityBefore=snapshot.LastPityBefore; PityAfter=snapshot.LastPityAfter; Summary=snapshot.ResultSummary; }
 /// <summary>
 /// Requires a durable receipt, a shown result, available identity, both ids, three- or four-star
 /// rarity, and one of the two known outcome kinds; any other case, including a null snapshot,
 /// returns false.
 /// </summary>
 public static bool TryCreate(HomeSummonSnapshot snapshot,out SummonReveal reveal) { reveal=null; if(snapshot==null||snapshot.HasPending||!snapshot.HasDurableReceipt||!snapshot.ShowResult||!snapshot.ResultIdentityAvailable||string.IsNullOrEmpty(snapshot.LastOperationId)||string.IsNullOrEmpty(snapshot.LastOwnedUnitId)||(snapshot.ResultNativeRarity!=NativeRarity.ThreeStar&&snapshot.ResultNativeRarity!=NativeRarity.FourStar)||(!System.StringComparer.Ordinal.Equals(snapshot.LastOutcomeKind,"NewOwnedUnit")&&!System.StringComparer.Ordinal.Equals(snapshot.LastOutcomeKind,"ResonanceConversion"))) return false; reveal=new SummonReveal(snapshot); return true; }
}
}
