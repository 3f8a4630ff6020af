using System;
using System.Threading;
using Dalverex.C22.PrivateQa;

namespace IxlaLix.Tactics.Bootstrap
{
    /// <summary>
    /// The Google QA Start admission the Windows launcher handed over as one checked
    /// GoogleQaStartFrame. It binds to one session once, admits one Start key once, and ends at
    /// the frame's expiry or on Dispose. Snapshot and Command admissions are the nested channels;
    /// each implements exactly one admission interface.
    /// </summary>
    internal sealed class GoogleQaWindowsStartChannel : IF02GoogleQaStartAdmission, IDisposable
    {
        private readonly Admission admission;
        private int started;

        /// <summary>
        /// A Start frame names no battle.
        /// </summary>
        internal GoogleQaWindowsStartChannel(GoogleQaStartFrame frame)
        {
            if (frame == null || frame.BattleId != Guid.Empty)
                throw new ArgumentException("A Google QA Start frame is required.", nameof(frame));
            admission = new Admission(frame);
        }

        public Guid OperationId => admission.Frame.OperationId;
        public Guid AccountId => admission.Frame.AccountId;
        public Uri ServiceOrigin => admission.Frame.ServiceOrigin;
        public string ProfileSha256 => admission.Frame.ProfileSha256;
        public DateTimeOffset ExpiresAt => admission.Frame.ExpiresAt;
        public CancellationToken Lifetime => admission.Lifetime;
        public bool IsCurrent() => admission.IsCurrent();
        public bool TryBindSession() => admission.TryBind();

        /// <summary>One non-empty Idempotency-Key, once, while the admission is current.</summary>
        public bool TryConsumeStart(Guid idempotencyKey) =>
            idempotencyKey != Guid.Empty && admission.IsCurrent() &&
            Interlocked.CompareExchange(ref started, 1, 0) == 0;

        public void Dispose() => admission.Dispose();

        /// <summary>
        /// Read-only Snapshot admission for the one battle its frame names.
        /// </summary>
        internal sealed class SnapshotChannel : IF02GoogleQaSnapshotAdmission, IDisposable
        {
            private readonly Admission admission;
            private int read;

            internal SnapshotChannel(GoogleQaStartFrame frame)
            {
                if (frame == null || frame.BattleId == Guid.Empty)
                    throw new ArgumentException("A Google QA Snapshot frame is required.", nameof(frame));
                admission = new Admission(frame);
            }

            public Guid OperationId => admission.Frame.OperationId;
            public Guid AccountId => admission.Frame.AccountId;
            public Uri ServiceOrigin => admission.Frame.ServiceOrigin;
            public string ProfileSha256 => admission.Frame.ProfileSha256;
            public DateTimeOffset ExpiresAt => admission.Frame.ExpiresAt;
            public CancellationToken Lifetime => admission.Lifetime;
            public Guid BattleId => admission.Frame.BattleId;
            public bool IsCurrent() => admission.IsCurrent();
            public bool TryBindSession() => admission.TryBind();

            public bool TryConsumeSnapshot(Guid battleId) =>
                battleId == BattleId && admission.IsCurrent() &&
                Interlocked.CompareExchange(ref read, 1, 0) == 0;

            public void Dispose() => admission.Dispose();
        }

        /// <summary>
        /// One Command admission for the one battle its frame names.
        /// </summary>
        internal sealed class CommandChannel : IF02GoogleQaCommandAdmission, IDisposable
        {
            private readonly Admission admission;
            private int sent;

            internal CommandChannel(GoogleQaStartFrame frame)
            {
                if (frame == null || frame.BattleId == Guid.Empty)
                    throw new ArgumentException("A Google QA Command frame is required.", nameof(frame));
                admission = new Admission(frame);
            }

            public Guid OperationId => admission.Frame.OperationId;
            public Guid AccountId => admission.Frame.AccountId;
            public Uri ServiceOrigin => admission.Frame.ServiceOrigin;
            public string ProfileSha256 => admission.Frame.ProfileSha256;
            public DateTimeOffset ExpiresAt => admission.Frame.ExpiresAt;
            public CancellationToken Lifetime => admission.Lifetime;
            public Guid BattleId => admission.Frame.BattleId;
            public bool IsCurrent() => admission.IsCurrent();
            public bool TryBindSession() => admission.TryBind();

            public bool TryConsumeCommand(Guid battleId) =>
                battleId == BattleId && admission.IsCurrent() &&
                Interlocked.CompareExchange(ref sent, 1, 0) == 0;

            public void Dispose() => admission.Dispose();
        }

        /// <summary>
        /// The shared part: the frame, a lifetime cancelled at the frame's expiry or on Dispose,
        /// and the single session binding.
        /// </summary>
        private sealed class Admission
        {
            private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
            private int bound;
            private int disposed;

            internal Admission(GoogleQaStartFrame frame)
            {
                Frame = frame;
                TimeSpan remaining = frame.ExpiresAt - DateTimeOffset.UtcNow;
                if (remaining <= TimeSpan.Zero) lifetime.Cancel();
                else lifetime.CancelAfter(remaining.TotalMilliseconds <= int.MaxValue
                    ? remaining : TimeSpan.FromMilliseconds(int.MaxValue));
                Lifetime = lifetime.Token;
            }

            internal GoogleQaStartFrame Frame { get; }
            internal CancellationToken Lifetime { get; }

            internal bool IsCurrent() =>
                Volatile.Read(ref disposed) == 0 && !Lifetime.IsCancellationRequested &&
                Frame.ExpiresAt > DateTimeOffset.UtcNow;

            internal bool TryBind() => IsCurrent() && Interlocked.CompareExchange(ref bound, 1, 0) == 0;

            internal void Dispose()
            {
                if (Interlocked.Exchange(ref disposed, 1) != 0) return;
                try { lifetime.Cancel(); }
                catch (AggregateException) { }
                lifetime.Dispose();
            }
        }
    }
}
