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
    internal sealed class GoogleQaWindowsStartChannel : GoogleQaWindowsAdmission,
        IF02GoogleQaStartAdmission
    {
        private int started;

        /// <summary>
        /// A Start frame names no battle.
        /// </summary>
        internal GoogleQaWindowsStartChannel(GoogleQaStartFrame frame)
            : base(frame, false, "Start")
        {
        }

        /// <summary>One non-empty Idempotency-Key, once, while the admission is current.</summary>
        public bool TryConsumeStart(Guid idempotencyKey) =>
            idempotencyKey != Guid.Empty && IsCurrent() &&
            Interlocked.CompareExchange(ref started, 1, 0) == 0;

        /// <summary>
        /// Read-only Snapshot admission for the one battle its frame names.
        /// </summary>
        internal sealed class SnapshotChannel : GoogleQaWindowsAdmission,
            IF02GoogleQaSnapshotAdmission
        {
            private int read;

            internal SnapshotChannel(GoogleQaStartFrame frame) : base(frame, true, "Snapshot")
            {
            }

            public bool TryConsumeSnapshot(Guid battleId) =>
                battleId == BattleId && IsCurrent() &&
                Interlocked.CompareExchange(ref read, 1, 0) == 0;
        }

        /// <summary>
        /// One Command admission for the one battle its frame names.
        /// </summary>
        internal sealed class CommandChannel : GoogleQaWindowsAdmission,
            IF02GoogleQaCommandAdmission
        {
            private int sent;

            internal CommandChannel(GoogleQaStartFrame frame) : base(frame, true, "Command")
            {
            }

            public bool TryConsumeCommand(Guid battleId) =>
                battleId == BattleId && IsCurrent() &&
                Interlocked.CompareExchange(ref sent, 1, 0) == 0;
        }
    }

    /// <summary>
    /// The shared part of the three channels: the frame, a lifetime cancelled at the frame's
    /// expiry or on Dispose, and the single session binding.
    /// </summary>
    internal abstract class GoogleQaWindowsAdmission : IF02GoogleQaAdmission, IDisposable
    {
        private readonly GoogleQaStartFrame frame;
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private int bound;
        private int disposed;

        /// <summary>
        /// A Snapshot or Command frame names its battle; a Start frame names none.
        /// </summary>
        protected GoogleQaWindowsAdmission(GoogleQaStartFrame frame, bool battle,
            string kind)
        {
            if (frame == null || (frame.BattleId != Guid.Empty) != battle)
                throw new ArgumentException("A Google QA " + kind + " frame is required.", nameof(frame));
            this.frame = frame;
            TimeSpan remaining = frame.ExpiresAt - DateTimeOffset.UtcNow;
            if (remaining <= TimeSpan.Zero) lifetime.Cancel();
            else lifetime.CancelAfter(remaining.TotalMilliseconds <= int.MaxValue
                ? remaining : TimeSpan.FromMilliseconds(int.MaxValue));
            Lifetime = lifetime.Token;
        }

        public Guid OperationId => frame.OperationId;
        public Guid AccountId => frame.AccountId;
        public Uri ServiceOrigin => frame.ServiceOrigin;
        public string ProfileSha256 => frame.ProfileSha256;
        public DateTimeOffset ExpiresAt => frame.ExpiresAt;
        public CancellationToken Lifetime { get; }
        public Guid BattleId => frame.BattleId;

        public bool IsCurrent() =>
            Volatile.Read(ref disposed) == 0 && !Lifetime.IsCancellationRequested &&
            frame.ExpiresAt > DateTimeOffset.UtcNow;

        public bool TryBindSession() => IsCurrent() && Interlocked.CompareExchange(ref bound, 1, 0) == 0;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            try { lifetime.Cancel(); }
            catch (AggregateException) { }
            lifetime.Dispose();
        }
    }
}
