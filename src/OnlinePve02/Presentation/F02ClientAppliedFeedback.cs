/*
 * Plays resolved attack and ability events as 3D feedback cues, one after another, through the
 * world view of a borrowed battle controller. Create checks the calling thread and parent, and
 * requires that the controller, its surface, the world and the HUD all report the same current
 * feed. It then takes a resource lease from the world and subscribes to applied events. OnApplied
 * validates up to eight cues and copies them into a fixed buffer, BeginNext starts one, and Update
 * ticks it each frame, starting the next once it stops animating. Every step rechecks the binding
 * and the world frame and cancels the batch on any mismatch.
 */
namespace IxlaLix.Tactics.OnlinePve02.Presentation;
using IxlaLix.Tactics.Combat.Presentation;using IxlaLix.Tactics.OnlinePve02.Client;using IxlaLix.Tactics.OnlinePve02;
using System;using System.Collections.Generic;using System.Threading;using UnityEngine;
/// <summary>Owns deterministic resolved-action feedback for one admitted binding.</summary>
public sealed class F02ClientAppliedFeedback:MonoBehaviour,IDisposable{
/// <summary>
/// Caps one batch; with 11 supported events, 8 are played and LastDiscardedCueCount becomes 3.
/// </summary>
private const int MaximumCues=8;
/// <summary>
/// Captured when the component is constructed; RequireOwnerThread compares every guarded call
/// against it.
/// </summary>
private readonly int ownerThread=Thread.CurrentThread.ManagedThreadId;
private readonly F02Event[] batch=new F02Event[MaximumCues];
private F02ClientBattleController controller;private F02ClientWorldView world;private IDisposable subscription;
private IDisposable resourceLease;
/// <summary>
/// batchFeed and batchFrame tie a batch to one feed and world frame, and a null batchFeed means no
/// batch is running; count is the number of filled slots and next is the index of the cue to start.
/// </summary>
private F02ClientPresentationFeed batchFeed;private BattleViewFrame batchFrame;private int count;private int next;
private bool initialized,ready,cueActive;
/// <summary>Gets whether the feedback is bound to the currently rendered admitted feed.</summary>
public bool IsReady{get{RequireOwnerThread();return!IsDisposed&&initialized&&ready&&resourceLease!=null&&isActiveAndEnabled&&Coherent(controller?.CurrentFeed);}}
/// <summary>Gets whether this explicitly owned feedback object was disposed.</summary>
public bool IsDisposed{get;private set;}
/// <summary>Gets cues omitted after bounding an unusually large resolved batch.</summary>
public int LastDiscardedCueCount{get;private set;}
/// <summary>Creates owned feedback under a non-Canvas presentation parent.</summary>
public static F02ClientAppliedFeedback Create(Transform parent,F02ClientBattleController borrowedController){
// Requires Unity's synchronization context on the caller, so nothing is created off the main
// thread.
if(SynchronizationContext.Current?.GetType().FullName!="UnityEngine.UnitySynchronizationContext")throw new InvalidOperationException("Create applied 3D feedback on Unity's main thread.");
if(parent==null)throw new ArgumentNullException(nameof(parent));
if(!parent.gameObject.activeInHierarchy||parent.GetComponentInParent<Canvas>()!=null)throw new ArgumentException("A live non-Canvas presentation parent is required.",nameof(parent));
if((object)borrowedController==null)throw new ArgumentNullException(nameof(borrowedController));
if(borrowedController.IsDisposed||borrowedController==null)throw new ArgumentException("A live admitted controller is required.",nameof(borrowedController));
F02ClientBattleSurface surface=borrowedController.Surface;F02ClientPresentationFeed source=borrowedController.CurrentFeed;
// The surface and its world must both be rendering the controller's current feed object.
if(surface==null||!surface.IsReady||source==null||surface.CurrentFeed!=source||surface.World==null||surface.World.CurrentFeed!=source)throw new ArgumentException("Bind the currently rendered admitted controller.",nameof(borrowedController));
GameObject gameObject=new("Owned F02 applied 3D feedback");F02ClientAppliedFeedback result=null;
// On failure, a half-built component is disposed, which releases its lease and subscription; if
// AddComponent itself failed, only the bare GameObject is destroyed. A cleanup failure is combined
// with the original error, otherwise the original is rethrown.
try{
result=gameObject.AddComponent<F02ClientAppliedFeedback>();result.controller=borrowedController;result.world=surface.World;
// initialized is set first so that Coherent can pass, and so that OnDisable or OnDestroy during
// setup disposes the component.
result.initialized=true;result.resourceLease=result.world.PrepareAppliedFeedback(source);gameObject.transform.SetParent(parent,worldPositionStays:false);
if(result.IsDisposed||!result.isActiveAndEnabled||!result.Coherent(source))throw new InvalidOperationException("Feedback owner was interrupted during creation.");
result.subscription=borrowedController.SubscribeApplied(result.OnApplied);
// ready is set only after both rechecks, so OnApplied ignores any event delivered while the
// subscription is being made.
if(result.IsDisposed||!result.isActiveAndEnabled||!result.Coherent(source))throw new InvalidOperationException("Feedback owner lost its admitted binding.");
result.ready=true;
}catch(Exception primary){try{if(result!=null)result.Dispose();else if(Application.isPlaying)Destroy(gameObject);else DestroyImmediate(gameObject);}catch(Exception cleanup){throw new AggregateException("Feedback creation and cleanup failed.",primary,cleanup);}throw;}
return result;
}
/// <summary>
/// True only while this object is live and the controller, its surface, the world and the HUD all
/// report source as their current feed, with the surface's world being this world.
/// </summary>
bool Coherent(F02ClientPresentationFeed source){return!IsDisposed&&initialized&&controller!=null&&!controller.IsDisposed&&controller!=null&&world!=null&&world.IsReady&&source!=null
&&controller.CurrentFeed==source&&controller.Surface!=null&&controller.Surface.IsReady&&controller.Surface.World==world&&controller.Surface.CurrentFeed==source
&&world.CurrentFeed==source&&controller.Surface.Hud!=null&&controller.Surface.Hud.CurrentFeed==source;}
void OnApplied(F02ClientPresentationFeed source,IReadOnlyList<F02Event> events){
// Events from a stale feed, or events that arrive before ready, are dropped silently; a null list
// on a live binding throws.
RequireOwnerThread();if(IsDisposed||!ready||!isActiveAndEnabled||!Coherent(source))return;if(events==null)throw new ArgumentNullException(nameof(events));
int supported=0;
// The first pass counts supported facts but validates only the first eight, so a foreign fact
// throws before the running batch is touched.
foreach(F02Event incoming in events)if((incoming?.Payload is F02AttackResolvedFact)||(incoming?.Payload is F02AbilityResolvedFact)){
if(supported<MaximumCues&&!world.CanPresentAppliedFeedback(source,incoming))throw new InvalidOperationException("Resolved feedback facts must belong to this admitted frame/binding.");
supported++;}
// Any running batch is cancelled even when the new list has no supported facts.
CancelBatch();
if(supported==0){LastDiscardedCueCount=0;return;}
// Snapshots the world frame; BeginNext and Update cancel the batch if the frame changes.
batchFeed=source;batchFrame=world.CurrentFrame;LastDiscardedCueCount=Math.Max(0,supported-MaximumCues);
// The second pass copies supported events in order until the buffer is full.
foreach(F02Event incoming in events)if((incoming?.Payload is F02AttackResolvedFact)||(incoming?.Payload is F02AbilityResolvedFact)){if(count==MaximumCues)break;batch[count++]=incoming;}
try{BeginNext();}catch(Exception primary){try{CancelBatch();}catch(Exception cleanup){throw new AggregateException("Applied feedback and cleanup failed.",primary,cleanup);}throw;}
}
/// <summary>
/// Ends the batch when the binding is lost, the frame has changed or every cue has been used.
/// </summary>
void BeginNext(){if(!Coherent(batchFeed)||world.CurrentFrame!=batchFrame){CancelBatch();return;}if(next>=count){CancelBatch();return;}
// next advances before the world call, so a cue is never retried. If the call disposed this
// component, nothing more is touched.
F02ClientPresentationFeed source=batchFeed;BattleViewFrame startedFrame=batchFrame;bool started=world.TryBeginAppliedFeedback(resourceLease,source,batch[next++]);if(IsDisposed)return;
// The world call may cancel or replace the batch, so state is checked again against the snapshots.
if(!ready||batchFeed!=source||batchFrame!=startedFrame||!Coherent(source)||world.CurrentFrame!=startedFrame){CancelBatch();return;}
// A refusal on a still-coherent binding throws, and callers catch it and cancel the batch.
if(!started){throw new InvalidOperationException("The validated feedback frame was unavailable before its cue.");}cueActive=true;}
void Update(){
if(IsDisposed||!initialized||batchFeed==null)return;RequireOwnerThread();
if(!isActiveAndEnabled||!Coherent(batchFeed)||world.CurrentFrame!=batchFrame){CancelBatch();return;}
F02ClientPresentationFeed source=batchFeed;BattleViewFrame frame=batchFrame;
try{
// With no active cue, animating is false and the next cue begins. Unscaled time keeps cues running
// while Time.timeScale is zero.
bool animating=cueActive&&world.TickAppliedFeedback(resourceLease,source,Time.unscaledDeltaTime);
if(IsDisposed)return;
if(!ready||batchFeed!=source||batchFrame!=frame||!Coherent(source)||world.CurrentFrame!=frame){CancelBatch();return;}
if(animating)return;cueActive=false;BeginNext();
}catch(Exception primary){try{CancelBatch();}catch(Exception cleanup){throw new AggregateException("Feedback tick and cleanup failed.",primary,cleanup);}throw;}
}
/// <summary>
/// Fields are reset before the world is called, so a reentrant call sees no batch; clearing the
/// buffer drops the event references.
/// </summary>
void CancelBatch(){F02ClientPresentationFeed source=batchFeed;batchFeed=null;batchFrame=null;count=next=0;cueActive=false;Array.Clear(batch,0,batch.Length);if(world!=null&&source!=null)world.CancelAppliedFeedback(resourceLease,source);}
void RequireOwnerThread(){if(Thread.CurrentThread.ManagedThreadId!=ownerThread)throw new InvalidOperationException("Use applied 3D feedback on its Unity owner thread.");}
/// <summary>
/// Disabling or destroying the host GameObject disposes the feedback.
/// </summary>
void OnDisable(){if(initialized&&!IsDisposed)Dispose();}
void OnDestroy(){if(initialized&&!IsDisposed)Dispose();}
/// <summary>Disposes the owned feedback object only after borrowed resources are safe.</summary>
public void Dispose(){RequireOwnerThread();if(IsDisposed)return;IsDisposed=true;initialized=false;ready=false;List<Exception>failures=new();
IDisposable token=subscription;subscription=null;
try{if(token!=null)token.Dispose();}catch(Exception ex){failures.Add(ex);}
try{CancelBatch();}catch(Exception ex){failures.Add(ex);}
IDisposable lease=resourceLease;resourceLease=null;
try{if(lease!=null)lease.Dispose();}catch(Exception ex){failures.Add(ex);}
controller=null;world=null;
// this!=null uses Unity's destroyed-object check; the OnDisable raised by SetActive(false) does
// nothing because IsDisposed is already true.
try{if(this!=null){gameObject.SetActive(false);if(Application.isPlaying)Destroy(gameObject);else DestroyImmediate(gameObject);}}catch(Exception ex){failures.Add(ex);}
if(failures.Count!=0)throw new AggregateException("Owned applied-feedback cleanup failed.",failures);}
}
