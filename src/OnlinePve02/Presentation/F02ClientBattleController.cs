/*
 * Runs one online battle client inside Unity, holding the current presentation feed, a battle
 * surface built from it, and a transport. A player intent reaches Request through a callback given
 * to the surface. Request stages the intent into the session, publishes the staged feed and starts
 * a background POST. Update polls that exchange on the owner thread, turns the reply into the next
 * feed and publishes it, then passes any captured applied events to the single subscriber after
 * the flight is released. A generation counter and the reserved flag let only one operation run at
 * a time and drop stale work. Dispose hands the flight and the transport to a background drain and
 * destroys the Unity objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxlaLix.Tactics.OnlinePve02.Client;
using UnityEngine;
using UnityEngine.UI;

namespace IxlaLix.Tactics.OnlinePve02.Presentation {
    [DisallowMultipleComponent]
    public sealed class F02ClientBattleController : MonoBehaviour, IDisposable {
        /// <summary>
        /// Snapshot of the first exception thrown by the applied-events subscriber. The type name,
        /// message and stack are copied and capped at 256, 1024 and 4096 characters, and flags
        /// record whether each was cut short or could not be read.
        /// </summary>
        public sealed class AppliedObserverFailure {
            public F02ClientPresentationFeed Source { get; }
            public IReadOnlyList<F02Event> Events { get; }
            public string ExceptionType { get; }
            public string Message { get; }
            public string Stack { get; }
            public bool ExceptionTypeTruncated { get; }
            public bool MessageTruncated { get; }
            public bool StackTruncated { get; }
            /// <summary>
            /// An Unavailable flag is set when the matching getter returned null or threw; the text
            /// is then empty and its Truncated flag is false.
            /// </summary>
            public bool ExceptionTypeUnavailable { get; }
            public bool MessageUnavailable { get; }
            public bool StackUnavailable { get; }

            /// <summary>
            /// Each exception property is read through Copy, so a throwing Message or StackTrace
            /// getter is absorbed here and cannot escape the catch block in DispatchApplied.
            /// </summary>
            private AppliedObserverFailure(
                F02ClientPresentationFeed source,
                IReadOnlyList<F02Event> events,
                Exception error) {
                Source = source;
                Events = events;
                string type = Copy(
                    () => error.GetType().FullName,
                    256,
                    out bool typeTruncated,
                    out bool typeUnavailable);
                string message = Copy(
                    () => error.Message,
                    1024,
                    out bool messageTruncated,
                    out bool messageUnavailable);
                string stack = Copy(
                    () => error.StackTrace,
                    4096,
                    out bool stackTruncated,
                    out bool stackUnavailable);
                ExceptionType = type;
                ExceptionTypeTruncated = typeTruncated;
                ExceptionTypeUnavailable = typeUnavailable;
                Message = message;
                MessageTruncated = messageTruncated;
                MessageUnavailable = messageUnavailable;
                Stack = stack;
                StackTruncated = stackTruncated;
                StackUnavailable = stackUnavailable;
            }

            internal static AppliedObserverFailure Capture(
                F02ClientPresentationFeed source,
                IReadOnlyList<F02Event> events,
                Exception error) {
                return new AppliedObserverFailure(source, events, error);
            }

            /// <summary>
            /// Example: a 5000-character stack with limit 4096 returns its first 4096 characters
            /// with truncated true. A null value returns an empty string with unavailable true. Any
            /// exception from read also returns an empty string with unavailable true.
            /// </summary>
            private static string Copy(
                Func<string> read,
                int limit,
                out bool truncated,
                out bool unavailable) {
                truncated = false;
                unavailable = false;
                try {
                    string value = read();
                    if (value == null) {
                        unavailable = true;
                        return string.Empty;
                    }
                    if (value.Length <= limit) return value;
                    truncated = true;
                    return value.Substring(0, limit);
                } catch (Exception) {
                    unavailable = true;
                    truncated = false;
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Token returned by SubscribeApplied. Disposing it clears the owner's slot only while the
        /// slot still holds this token, then revokes it. Once revoked, the callback is null, so
        /// DispatchApplied skips it and a second Dispose returns at once.
        /// </summary>
        private sealed class AppliedSubscription : IDisposable {
            internal F02ClientBattleController Owner;
            internal Action<F02ClientPresentationFeed, IReadOnlyList<F02Event>> Callback;

            internal AppliedSubscription(
                F02ClientBattleController owner,
                Action<F02ClientPresentationFeed, IReadOnlyList<F02Event>> callback) {
                Owner = owner;
                Callback = callback;
            }

            public void Dispose() {
                // After Revoke the owner reads as null, so a repeated Dispose returns before the
                // owner-thread check.
                F02ClientBattleController owner = Volatile.Read(ref Owner);
                if (owner == null) return;
                // The owner's subscription slot is touched only on the owner thread.
                owner.RequireOwnerThread();
                if (ReferenceEquals(owner.appliedSubscription, this)) {
                    owner.appliedSubscription = null;
                }
                Revoke();
            }

            internal void Revoke() {
                Callback = null;
                Volatile.Write(ref Owner, null);
            }
        }

        /// <summary>
        /// Applied-event batch recorded during one publication. It keeps the subscription and
        /// generation from capture time, so DispatchApplied can drop it if either has changed
        /// since.
        /// </summary>
        private sealed class AppliedPacket {
            internal readonly F02ClientPresentationFeed Source;
            internal readonly IReadOnlyList<F02Event> Events;
            internal readonly AppliedSubscription Subscription;
            internal readonly int Lifetime;
            internal bool Consumed;

            internal AppliedPacket(
                F02ClientPresentationFeed source,
                IReadOnlyList<F02Event> events,
                AppliedSubscription subscription,
                int lifetime) {
                Source = source;
                // The events are copied into a new read-only array, so later changes to the
                // caller's list do not alter what the subscriber receives.
                Events = Array.AsReadOnly(events.ToArray());
                Subscription = subscription;
                Lifetime = lifetime;
            }
        }

        /// <summary>
        /// Open capture window for one publication: the feed being published, the subscription and
        /// the generation at that moment. CaptureApplied fills Packet at most once.
        /// </summary>
        private sealed class AppliedCapture {
            internal readonly F02ClientPresentationFeed Source;
            internal readonly AppliedSubscription Subscription;
            internal readonly int Lifetime;
            internal AppliedPacket Packet;

            internal AppliedCapture(
                F02ClientPresentationFeed source,
                AppliedSubscription subscription,
                int lifetime) {
                Source = source;
                Subscription = subscription;
                Lifetime = lifetime;
            }
        }
        /// <summary>
        /// Single consumer slot. A second SubscribeApplied throws until the current token is
        /// disposed.
        /// </summary>
        private AppliedSubscription appliedSubscription;
        private AppliedCapture appliedCapture;
        /// <summary>
        /// Only the first observer failure is stored; later failures only raise the count.
        /// </summary>
        private AppliedObserverFailure firstObserverFailure;
        private long observerFailureCount;
        /// <summary>
        /// Nonzero while the subscriber callback runs, so Update leaves the flight alone until the
        /// callback returns.
        /// </summary>
        private int appliedDispatchDepth;
        /// <summary>
        /// Failure data is read with Volatile and Interlocked, so these two properties can be read
        /// from any thread.
        /// </summary>
        public AppliedObserverFailure FirstObserverFailure => Volatile.Read(ref firstObserverFailure);
        public long ObserverFailureCount => Interlocked.Read(ref observerFailureCount);

        /// <summary>
        /// Requires the owner thread, a live initialized controller and an empty slot.
        /// </summary>
        public IDisposable SubscribeApplied(
            Action<F02ClientPresentationFeed, IReadOnlyList<F02Event>> onApplied) {
            RequireOwnerThread();
            if (onApplied == null) throw new ArgumentNullException(nameof(onApplied));
            if (IsDisposed || !initialized) {
                throw new ObjectDisposedException(nameof(F02ClientBattleController));
            }
            if (appliedSubscription != null) {
                throw new InvalidOperationException(
                    "Only one applied-event consumer may be active.");
            }
            var subscription = new AppliedSubscription(this, onApplied);
            appliedSubscription = subscription;
            return subscription;
        }

        /// <summary>
        /// Callback handed to the surface in Create. It throws unless a publication of exactly this
        /// feed is in progress, no batch has been captured yet and the batch is nonempty. Outside
        /// PublishCaptured, appliedCapture is null, so any call throws.
        /// </summary>
        private void CaptureApplied(
            F02ClientPresentationFeed source,
            IReadOnlyList<F02Event> events) {
            AppliedCapture capture = appliedCapture;
            if (capture == null || !ReferenceEquals(capture.Source, source) ||
                capture.Packet != null || events == null || events.Count == 0) {
                throw new InvalidOperationException(
                    "Capture only one nonempty batch from the active admitted publication.");
            }
            // If nobody subscribed when the publication began, the batch is accepted and dropped.
            // The window is still validated first.
            if (capture.Subscription == null) return;
            // The batch may hold at most the parse budget's MaximumArrayItems events. After
            // disposal the budget is null and this check throws.
            if (budget == null || events.Count > budget.MaximumArrayItems) {
                throw new InvalidOperationException(
                    "Applied events exceed the existing parse budget.");
            }
            capture.Packet = new AppliedPacket(
                source,
                events,
                capture.Subscription,
                capture.Lifetime);
        }

        /// <summary>
        /// Called by Update after the flight is released. The packet is marked consumed before any
        /// check, so even a packet that is skipped cannot be delivered later. It is skipped if the
        /// controller is disposed, the generation moved on, the feed or subscription was replaced
        /// or revoked, or the surface is no longer coherent.
        /// </summary>
        private void DispatchApplied(AppliedPacket packet) {
            if (packet == null || packet.Consumed) return;
            packet.Consumed = true;
            if (IsDisposed ||
                packet.Lifetime != generation ||
                !ReferenceEquals(CurrentFeed, packet.Source) ||
                !ReferenceEquals(appliedSubscription, packet.Subscription) ||
                packet.Subscription.Callback == null ||
                !Coherent(packet.Source)) {
                return;
            }
            // The callback is held in a local, so if the subscriber disposes its token during the
            // call, this call still completes.
            var observer = packet.Subscription.Callback;
            appliedDispatchDepth++;
            try {
                observer(packet.Source, packet.Events);
            } catch (Exception error) {
                // The count stops at long.MaxValue instead of wrapping around.
                if (Interlocked.Read(ref observerFailureCount) < long.MaxValue) {
                    Interlocked.Increment(ref observerFailureCount);
                }
                // Failure details are captured only while no failure has been stored yet.
                if (firstObserverFailure == null) {
                    AppliedObserverFailure failure = AppliedObserverFailure.Capture(
                        packet.Source,
                        packet.Events,
                        error);
                    if (firstObserverFailure == null) {
                        Volatile.Write(ref firstObserverFailure, failure);
                    }
                }
            } finally {
                appliedDispatchDepth--;
            }
        }

        /// <summary>
        /// Volatile read, so the feed and its Session can be read off the owner thread.
        /// </summary>
        public F02ClientPresentationFeed CurrentFeed =>
            Volatile.Read(ref current);
        public F02ClientSession Session => CurrentFeed?.Session;
        /// <summary>
        /// The surface is a Unity object, so reading it requires the owner thread.
        /// </summary>
        public F02ClientBattleSurface Surface {
            get {
                RequireOwnerThread();
                return surface;
            }
        }
        /// <summary>
        /// True from the start of an operation until its flight is released.
        /// </summary>
        public bool IsBusy => !IsDisposed && Volatile.Read(ref reserved) != 0;
        public string Status { get; private set; } = "Not initialized";
        public bool IsDisposed => Volatile.Read(ref disposed) != 0;
        public F02TransportOutcome? LastOutcome { get; private set; }
        public Exception LastFailure { get; private set; }
        /// <summary>
        /// Stays a completed task until Dispose replaces it with the background drain. Awaiting it
        /// reports drain faults as one AggregateException.
        /// </summary>
        public Task DrainCompletion { get; private set; } = Task.CompletedTask;

        /// <summary>
        /// The feed last published. PublishCaptured writes it before calling surface.Present, and
        /// Coherent compares the surface's heads against it.
        /// </summary>
        private F02ClientPresentationFeed current;
        private F02ClientBattleSurface surface;
        private F02ClientTransport transport;
        private F02ParseBudget budget;
        private Func<Guid> commandIdSupplier;
        /// <summary>
        /// The one exchange in progress, with its source feed, kind and generation. All four
        /// describe the same flight, and flight is null when idle.
        /// </summary>
        private FlightLease flight;
        private F02ClientPresentationFeed flightSource;
        private bool flightIsPost;
        private bool initialized;
        /// <summary>
        /// Latches true on any presentation mismatch or failure. After that, CanOperate is always
        /// false.
        /// </summary>
        private bool presentationFailed;
        /// <summary>
        /// Managed thread id captured in Create. Zero means the component was not built by Create,
        /// so RequireOwnerThread always throws.
        /// </summary>
        private int ownerThread;
        private int disposed;
        /// <summary>
        /// Set to 1 from the start of an operation until the flight is released or the operation
        /// ends without one.
        /// </summary>
        private int reserved;
        /// <summary>
        /// Only Dispose increments this. Work that recorded an older value is dropped.
        /// </summary>
        private int generation;
        private int flightGeneration;

        /// <summary>
        /// One exchange, with its transport and cancellation source. The int flags are claimed with
        /// Interlocked.Exchange, so cancel, cancellation disposal and transport disposal each
        /// happen once, whether on the owner thread or in the drain.
        /// </summary>
        private sealed class FlightLease {
            internal Task<F02TransportReply> Exchange;
            internal F02ClientTransport Transport;
            internal readonly CancellationTokenSource Cancellation = new CancellationTokenSource();
            internal int PostAttempted;
            internal int CancelStarted;
            internal int CancellationReleased;
            internal int TransportReleased;

            internal FlightLease(F02ClientTransport transport) {
                Transport = transport;
                // Starts as a completed null reply, so a lease that Dispose creates without a
                // flight drains at once.
                Exchange = Task.FromResult((F02TransportReply)null);
            }
        }

        /// <summary>
        /// Validates the arguments, builds a host GameObject under worldParent, captures the owner
        /// thread and publishes the initial feed. It then builds the surface with Request and
        /// CaptureApplied as its callbacks and checks that every head shows that feed.
        /// ownedTransport is stored only after all of this succeeds, so if Create throws the
        /// controller never disposes it.
        /// </summary>
        public static F02ClientBattleController Create(
            Transform worldParent,
            RectTransform boardSlot,
            RectTransform hudSlot,
            F02Definition trustedDefinition,
            F02ClientSession initial,
            F02ParseBudget budget,
            int maximumVisibleEventLines,
            float cellSize,
            float elevationStep,
            IReadOnlyDictionary<string, GameObject> kernelVisualBindings,
            F02ClientTransport ownedTransport,
            Func<Guid> commandIdSupplier) {
            RequireUnityContext();
            if (worldParent == null) throw new ArgumentNullException(nameof(worldParent));
            if (boardSlot == null) throw new ArgumentNullException(nameof(boardSlot));
            if (hudSlot == null) throw new ArgumentNullException(nameof(hudSlot));
            if (trustedDefinition == null) throw new ArgumentNullException(nameof(trustedDefinition));
            if (initial == null) throw new ArgumentNullException(nameof(initial));
            if (budget == null) throw new ArgumentNullException(nameof(budget));
            if (ownedTransport == null) throw new ArgumentNullException(nameof(ownedTransport));
            if (commandIdSupplier == null) throw new ArgumentNullException(nameof(commandIdSupplier));
            if (maximumVisibleEventLines <= 0) throw new ArgumentOutOfRangeException(nameof(maximumVisibleEventLines));
            // Both sizes must be finite and positive. A failure in either one is reported under
            // the cellSize name.
            if (float.IsNaN(cellSize) || float.IsInfinity(cellSize) || cellSize <= 0 ||
                float.IsNaN(elevationStep) || float.IsInfinity(elevationStep) || elevationStep <= 0) {
                throw new ArgumentOutOfRangeException(nameof(cellSize));
            }
            var owner = new GameObject("F02 admitted session controller");
            owner.transform.SetParent(worldParent, false);
            var controller = owner.AddComponent<F02ClientBattleController>();
            // The owner thread is captured before the surface is built, because its callbacks
            // check it.
            controller.ownerThread = Thread.CurrentThread.ManagedThreadId;
            controller.budget = budget;
            controller.commandIdSupplier = commandIdSupplier;
            // Set before the surface is built, so the surface receives the initial feed through
            // CurrentFeed.
            Volatile.Write(
                ref controller.current,
                F02ClientPresentationFeed.FromSession(initial));
            try {
                controller.surface = F02ClientBattleSurface.Create(
                    owner.transform, boardSlot, hudSlot, trustedDefinition,
                    controller.CurrentFeed, budget,
                    maximumVisibleEventLines, cellSize, elevationStep,
                    kernelVisualBindings, controller.Request,
                    controller.CaptureApplied);
                if (!controller.Coherent(controller.CurrentFeed)) {
                    throw new InvalidOperationException(
                        "Create coherent admitted controller/world/HUD heads.");
                }
                controller.transport = ownedTransport;
                controller.initialized = true;
                controller.Status = "Ready";
                return controller;
            } catch {
                Volatile.Write(ref controller.disposed, 1);
                controller.surface?.Dispose();
                controller.surface = null;
                controller.commandIdSupplier = null;
                controller.budget = null;
                DestroyOwned(owner);
                throw;
            }
        }

        /// <summary>
        /// Compares the full type name of the current synchronization context with Unity's own.
        /// </summary>
        private static void RequireUnityContext() {
            if (SynchronizationContext.Current?.GetType().FullName !=
                "UnityEngine.UnitySynchronizationContext") {
                throw new InvalidOperationException(
                    "Create the F02 controller on Unity's main thread.");
            }
        }
        private void RequireOwnerThread() {
            if (ownerThread == 0 || Thread.CurrentThread.ManagedThreadId != ownerThread) {
                throw new InvalidOperationException(
                    "Use F02 Unity-resource operations on the captured owner thread.");
            }
        }
        /// <summary>
        /// True only when the feed is current and the surface, world and HUD all show that same
        /// instance.
        /// </summary>
        private bool Coherent(F02ClientPresentationFeed source) {
            return source != null &&
                   ReferenceEquals(CurrentFeed, source) &&
                   surface != null &&
                   surface.IsReady &&
                   ReferenceEquals(surface.CurrentFeed, source) &&
                   ReferenceEquals(surface.World.CurrentFeed, source) &&
                   ReferenceEquals(surface.Hud.CurrentFeed, source);
        }
        /// <summary>
        /// A looser form of Coherent that Update uses to wait rather than fail. It accepts a
        /// surface that is not yet ready, and a HUD that is inactive and has no feed. It still
        /// requires an active, unfaulted surface and a ready world on this feed.
        /// </summary>
        private bool CanAwaitLayout(F02ClientPresentationFeed source) {
            if (source == null || !ReferenceEquals(CurrentFeed, source) ||
                surface == null || !surface.isActiveAndEnabled || surface.IsFaulted ||
                !ReferenceEquals(surface.CurrentFeed, source) ||
                surface.World == null || !surface.World.IsReady ||
                !ReferenceEquals(surface.World.CurrentFeed, source) ||
                surface.Hud == null) {
                return false;
            }
            return ReferenceEquals(surface.Hud.CurrentFeed, source) ||
                   (!surface.Hud.isActiveAndEnabled && surface.Hud.CurrentFeed == null);
        }
        private bool CanOperate(F02ClientPresentationFeed source) =>
            initialized && !IsDisposed && !presentationFailed &&
            Volatile.Read(ref reserved) == 0 && Coherent(source);
        /// <summary>
        /// A new command is allowed only with no pending command, no recovery required, no expiry
        /// observed and an unfinished battle. The actor must also be the active entity and bound
        /// with controller "Account".
        /// </summary>
        private static bool NewAllowed(F02ClientSession session, Guid actor) {
            F02State state = session.CurrentSnapshot.Projection.State;
            return session.Pending == null && !session.RecoveryRequired &&
                   !session.ExpiryObserved && !state.Completed &&
                   state.ActiveEntityId == actor &&
                   session.CurrentSnapshot.Bindings.Any(b => b.EntityId == actor &&
                                                             b.Controller == "Account");
        }

        /// <summary>
        /// Intent callback from the surface. It reserves the controller, stages the command,
        /// publishes the staged feed so the pending state is shown before the POST, then starts the
        /// exchange. After the supplier call and after publishing, it checks disposal and
        /// generation again.
        /// </summary>
        private void Request(
            F02ClientPresentationFeed source, Guid actor, F02Intent intent) {
            RequireOwnerThread();
            if (intent == null || !CanOperate(source) || !NewAllowed(source.Session, actor)) return;
            Volatile.Write(ref reserved, 1);
            int operation = generation;
            LastOutcome = null;
            LastFailure = null;
            Status = "Preparing command";
            try {
                Guid commandId = commandIdSupplier();
                if (IsDisposed || operation != generation) return;
                if (!Coherent(source)) {
                    Status = "Presentation unavailable";
                    return;
                }
                var staged = F02ClientPresentationFeed.FromSession(
                    source.Session.Stage(commandId, actor, intent, budget));
                // A false result means the presentation failed, and PublishCaptured has already
                // recorded the failure.
                if (!Publish(source, staged)) return;
                if (IsDisposed || operation != generation) return;
                if (!Coherent(staged)) {
                    // The staged feed was published, but the surface no longer shows it, so
                    // presentation is latched as failed.
                    presentationFailed = true;
                    Status = "Presentation unavailable";
                    return;
                }
                BeginExchange(staged, true);
            } catch (Exception error) { LastFailure = error; Status = "Pre-POST failure"; }
            finally { if (flight == null) Volatile.Write(ref reserved, 0); }
        }

        /// <summary>
        /// Re-sends the pending command, only when its recovery reason is None or
        /// ResponseUncertain.
        /// </summary>
        public bool RetryPending() {
            RequireOwnerThread();
            F02ClientPresentationFeed source = CurrentFeed;
            if (!CanOperate(source) || source.Session.Pending == null ||
                (source.Session.RecoveryReason != F02RecoveryReason.None &&
                 source.Session.RecoveryReason != F02RecoveryReason.ResponseUncertain)) return false;
            Volatile.Write(ref reserved, 1);
            LastOutcome = null; LastFailure = null; BeginExchange(source, true); return true;
        }
        /// <summary>
        /// Starts a snapshot GET for the current session. No pending command is needed.
        /// </summary>
        public bool RefreshSnapshot() {
            RequireOwnerThread();
            F02ClientPresentationFeed source = CurrentFeed;
            if (!CanOperate(source)) return false;
            Volatile.Write(ref reserved, 1);
            LastOutcome = null; LastFailure = null; BeginExchange(source, false); return true;
        }

        /// <summary>
        /// Records the flight before the task exists. A synchronous throw from RunExchange is
        /// stored as a faulted task, so Update handles it like any other fault.
        /// </summary>
        private void BeginExchange(F02ClientPresentationFeed source, bool post) {
            var lease = new FlightLease(transport);
            flight = lease; flightSource = source; flightIsPost = post; flightGeneration = generation;
            Status = post ? "POST pending" : "GET snapshot";
            try { lease.Exchange = RunExchange(lease, source.Session, budget, post); }
            catch (Exception error) { lease.Exchange = Task.FromException<F02TransportReply>(error); }
        }

        /// <summary>
        /// Runs on the thread pool against the session frozen at start. PostAttempted is set just
        /// before the POST begins, so a later fault counts as possibly sent. A fault before that
        /// point leaves the flag at 0.
        /// </summary>
        private static Task<F02TransportReply> RunExchange(
            FlightLease lease, F02ClientSession frozen, F02ParseBudget parseBudget, bool post) {
            return Task.Run(async () => {
                if (post) {
                    Volatile.Write(ref lease.PostAttempted, 1);
                    return await lease.Transport.PostPendingAsync(
                        frozen, parseBudget, lease.Cancellation.Token).ConfigureAwait(false);
                }
                return await lease.Transport.GetSnapshotAsync(
                    frozen.CurrentSessionId, parseBudget,
                    lease.Cancellation.Token).ConfigureAwait(false);
            });
        }

        /// <summary>
        /// Only requests cancellation. Update still processes the exchange once it completes.
        /// </summary>
        public void CancelInFlight() {
            RequireOwnerThread();
            if (IsDisposed || flight == null) return;
            RequestCancellation(flight);
            Status = "Cancellation requested";
        }

        /// <summary>
        /// Cancels at most once per lease and runs Cancel on the thread pool. Exchange is replaced
        /// by the joined task, so anyone awaiting it also sees a cancellation fault.
        /// </summary>
        private static void RequestCancellation(FlightLease lease) {
            if (Interlocked.Exchange(ref lease.CancelStarted, 1) != 0) return;
            Task cancellation;
            try {
                cancellation = Task.Run(() => lease.Cancellation.Cancel());
            } catch (Exception error) {
                cancellation = Task.FromException(error);
            }
            lease.Exchange = JoinCancellation(lease.Exchange, cancellation);
        }

        /// <summary>
        /// Waits for both tasks, even if the first faults. Any faults are thrown together;
        /// otherwise the reply is returned.
        /// </summary>
        private static async Task<F02TransportReply> JoinCancellation(
            Task<F02TransportReply> exchange, Task cancellation) {
            F02TransportReply reply = null;
            var faults = new List<Exception>();
            try {
                reply = await exchange.ConfigureAwait(false);
            } catch (Exception error) { faults.Add(error); }
            try {
                await cancellation.ConfigureAwait(false);
            } catch (Exception error) { faults.Add(error); }
            if (faults.Count != 0) {
                throw new AggregateException("F02 exchange/cancellation drain failed.", faults);
            }
            return reply;
        }

        /// <summary>
        /// Polled each frame on the owner thread. It waits for the exchange to complete. If the
        /// surface no longer shows the flight's feed, it waits while CanAwaitLayout holds;
        /// otherwise it latches the failure, records the outcome and releases the flight.
        /// </summary>
        private void Update() {
            if (!initialized || IsDisposed || flight == null || appliedDispatchDepth != 0) return;
            RequireOwnerThread();
            FlightLease lease = flight;
            if (!lease.Exchange.IsCompleted) return;
            F02ClientPresentationFeed source = flightSource;
            bool post = flightIsPost;
            int operation = flightGeneration;
            if (!Coherent(source)) {
                if (CanAwaitLayout(source)) {
                    Status = "Awaiting presentation layout";
                    return;
                }
                presentationFailed = true;
                Status = "Presentation unavailable";
                // The outcome is recorded for diagnostics only; nothing is published.
                try { LastOutcome = lease.Exchange.GetAwaiter().GetResult()?.Outcome; }
                catch (Exception error) { LastOutcome = null; LastFailure = error; }
                ReleaseLiveFlight(lease);
                return;
            }
            AppliedPacket pendingApplied = null;
            try {
                F02TransportReply reply;
                try { reply = lease.Exchange.GetAwaiter().GetResult(); }
                catch (Exception error) {
                    LastOutcome = null; LastFailure = error; Status = "Exchange task fault";
                    // After an attempted POST the result is unknown, so the pending command is
                    // moved into ResponseUncertain recovery. A GET fault leaves the session as it
                    // is.
                    if (!IsDisposed && operation == generation && Coherent(source) && post &&
                        Volatile.Read(ref lease.PostAttempted) != 0) PublishUncertain(source);
                    return;
                }
                if (IsDisposed || operation != generation) return;
                LastOutcome = reply?.Outcome;
                if (!Coherent(source)) {
                    presentationFailed = true;
                    Status = "Presentation unavailable";
                    return;
                }
                if (reply == null) {
                    LastFailure = new InvalidOperationException("The exchange completed without a reply.");
                    Status = "Exchange task fault";
                    if (post && Volatile.Read(ref lease.PostAttempted) != 0) PublishUncertain(source);
                    return;
                }
                try {
                    // Builds the next feed from the reply and the current feed.
                    F02ClientPresentationFeed next = source.Observe(reply, budget);
                    // Only Receipt and Snapshot count as admitted; any other outcome is a
                    // transport diagnostic.
                    bool admitted = reply.Outcome == F02TransportOutcome.Receipt ||
                                    reply.Outcome == F02TransportOutcome.Snapshot;
                    // Example: a POST was attempted, the outcome is a diagnostic and a command is
                    // still pending. The feed is then moved into ResponseUncertain recovery, which
                    // lets RetryPending resend it.
                    if (post && Volatile.Read(ref lease.PostAttempted) != 0 &&
                        !admitted && next.Session.Pending != null) {
                        next = F02ClientPresentationFeed.FromSession(
                            next.Session.RequireRecovery(F02RecoveryReason.ResponseUncertain, budget));
                    }
                    Status = admitted ? "Admitted observation" : "Transport diagnostic";
                    PublishCaptured(source, next, out pendingApplied);
                } catch (Exception error) { LastFailure = error; Status = "Observation failure"; }
            } finally { ReleaseLiveFlight(lease); }
            // Dispatch comes after release, so reserved is 0 and the subscriber can start a new
            // operation from inside its callback.
            DispatchApplied(pendingApplied);
        }

        /// <summary>
        /// Does nothing when no command is pending. A failure is recorded in LastFailure, not
        /// thrown.
        /// </summary>
        private void PublishUncertain(F02ClientPresentationFeed source) {
            if (source.Session.Pending == null) return;
            try {
                Publish(source, F02ClientPresentationFeed.FromSession(
                    source.Session.RequireRecovery(F02RecoveryReason.ResponseUncertain, budget)));
            } catch (Exception error) { LastFailure = error; Status = "Recovery publication failure"; }
        }

        private bool Publish(F02ClientPresentationFeed expected, F02ClientPresentationFeed next) {
            return PublishCaptured(expected, next, out _);
        }

        /// <summary>
        /// Opens a capture window for next, sets current and then presents. The surface can report
        /// applied events through CaptureApplied during Present, and the packet is returned only if
        /// Present succeeds. On a throw, presentation is latched as failed and current stays at
        /// next. The window is closed only if it is still this one.
        /// </summary>
        private bool PublishCaptured(
            F02ClientPresentationFeed expected,
            F02ClientPresentationFeed next,
            out AppliedPacket packet) {
            packet = null;
            if (IsDisposed) return false;
            var capture = new AppliedCapture(next, appliedSubscription, generation);
            appliedCapture = capture;
            Volatile.Write(ref current, next);
            try {
                surface.Present(expected, next);
                packet = capture.Packet;
                return true;
            } catch (Exception error) {
                presentationFailed = true; LastFailure = error; Status = "Presentation failure"; return false;
            } finally {
                if (ReferenceEquals(appliedCapture, capture)) appliedCapture = null;
            }
        }

        /// <summary>
        /// Acts only on the live lease. The controller keeps its transport, and the disposal flag
        /// is claimed, so the cancellation source is disposed once. reserved is cleared even if
        /// cleanup throws.
        /// </summary>
        private void ReleaseLiveFlight(FlightLease active) {
            if (!ReferenceEquals(flight, active)) return;
            flight = null; flightSource = null; flightIsPost = false;
            // A released lease holds no transport, so only the lease that Dispose detaches can
            // dispose the transport.
            active.Transport = null;
            try {
                if (Interlocked.Exchange(ref active.CancellationReleased, 1) == 0) {
                    active.Cancellation.Dispose();
                }
            } catch (Exception error) {
                LastFailure = error; Status = "Operation cleanup failure";
            } finally { Volatile.Write(ref reserved, 0); }
        }

        /// <summary>
        /// Owner thread only, and repeat calls return early. Bumping the generation invalidates
        /// pending work. The live flight, or a fresh lease holding the transport, is detached and
        /// drained in the background, so the transport is disposed once. Then the surface is
        /// disposed and the host object deactivated and destroyed.
        /// </summary>
        public void Dispose() {
            RequireOwnerThread();
            if (IsDisposed) return;
            Volatile.Write(ref disposed, 1);
            generation++;
            AppliedSubscription subscription = appliedSubscription;
            appliedSubscription = null;
            subscription?.Revoke();
            appliedCapture = null;
            initialized = false;
            F02ClientBattleSurface owned = surface;
            surface = null;
            FlightLease detached = flight ?? new FlightLease(transport);
            flight = null; flightSource = null;
            transport = null;
            budget = null;
            commandIdSupplier = null;
            Volatile.Write(ref reserved, 0);
            Status = "Disposed";
            DrainCompletion = DrainDetached(detached);
            try { owned?.Dispose(); }
            finally {
                // Unity's overloaded equality makes this false once the native object is already
                // destroyed.
                if (this != null) {
                    // Deactivating raises OnDisable, but IsDisposed is already true, so Dispose is
                    // not re-entered.
                    gameObject.SetActive(false);
                    DestroyOwned(gameObject);
                }
            }
        }

        private static Task DrainDetached(FlightLease lease) {
            return Task.Run(() => DrainCore(lease));
        }

        /// <summary>
        /// Cancels, waits for the joined exchange, then disposes the cancellation source and the
        /// transport, each at most once. It collects every fault and throws them together at the
        /// end.
        /// </summary>
        private static async Task DrainCore(FlightLease lease) {
            List<Exception> faults = new List<Exception>();
            try { RequestCancellation(lease); }
            catch (Exception error) { faults.Add(error); }
            try {
                await lease.Exchange.ConfigureAwait(false);
            } catch (Exception error) { faults.Add(error); }
            try {
                if (Interlocked.Exchange(ref lease.CancellationReleased, 1) == 0) {
                    lease.Cancellation.Dispose();
                }
            } catch (Exception error) { faults.Add(error); }
            try {
                if (Interlocked.Exchange(ref lease.TransportReleased, 1) == 0) {
                    lease.Transport?.Dispose();
                }
            } catch (Exception error) { faults.Add(error); }
            lease.Transport = null;
            if (faults.Count != 0) {
                throw new AggregateException("F02 detached drain/owned cleanup failed.", faults);
            }
        }

        /// <summary>
        /// Disposal follows disabling or destruction. A component not built by Create has
        /// ownerThread 0, and a failed Create is already disposed, so both are skipped.
        /// </summary>
        private void OnDisable() { if (initialized && !IsDisposed) Dispose(); }
        private void OnDestroy() { if (ownerThread != 0 && !IsDisposed) Dispose(); }
        /// <summary>
        /// Play mode uses the deferred Destroy; edit mode needs DestroyImmediate.
        /// </summary>
        private static void DestroyOwned(UnityEngine.Object value) {
            if (value == null) return;
            if (Application.isPlaying) UnityEngine.Object.Destroy(value);
            else UnityEngine.Object.DestroyImmediate(value);
        }
    }
}
