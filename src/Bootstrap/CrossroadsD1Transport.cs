using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace IxlaLix.Tactics.Bootstrap
{
    /// <summary>
    /// Byte and time limits of one Crossroads D1 exchange kind (post or history). The request and
    /// response limits bound the bodies; the timeout bounds the whole exchange.
    /// </summary>
    internal sealed class CrossroadsD1TransportCapability
    {
        internal CrossroadsD1TransportCapability(int requestBytes, int responseBytes, TimeSpan timeout)
        {
            // CancelAfter refuses a negative or over-long delay, so the timeout must be positive
            // and fit its millisecond range.
            if (requestBytes <= 0) throw new ArgumentOutOfRangeException(nameof(requestBytes));
            if (responseBytes <= 0) throw new ArgumentOutOfRangeException(nameof(responseBytes));
            if (timeout <= TimeSpan.Zero || timeout.TotalMilliseconds > int.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(timeout));
            RequestBytes = requestBytes;
            ResponseBytes = responseBytes;
            Timeout = timeout;
        }

        internal int RequestBytes { get; }
        internal int ResponseBytes { get; }
        internal TimeSpan Timeout { get; }
    }

    /// <summary>
    /// One authenticated History anchor: the account, battle and context it belongs to, and the
    /// state version with its state, transcript and receipt digests.
    /// </summary>
    internal sealed class CrossroadsD1HistoryTarget
    {
        internal CrossroadsD1HistoryTarget(Guid accountId, Guid battle, string contextSha256,
            long version, string stateSha256, string transcriptSha256, string receiptSha256)
        {
            AccountId = accountId;
            Battle = battle;
            ContextSha256 = contextSha256;
            Version = version;
            StateSha256 = stateSha256;
            TranscriptSha256 = transcriptSha256;
            ReceiptSha256 = receiptSha256;
        }

        internal Guid AccountId { get; }
        internal Guid Battle { get; }
        internal string ContextSha256 { get; }
        internal long Version { get; }
        internal string StateSha256 { get; }
        internal string TranscriptSha256 { get; }
        internal string ReceiptSha256 { get; }
    }

    /// <summary>
    /// The economic reward attachment carried in a D1 reply's response headers. Capture returns
    /// null when the reply carries none; an attachment is only handed to a terminal read.
    /// </summary>
    internal sealed class CrossroadsD1ReplyReward
    {
        private readonly CrossroadsD1EconomicHeaders.Attachment attachment;

        private CrossroadsD1ReplyReward(CrossroadsD1EconomicHeaders.Attachment attachment)
            => this.attachment = attachment;

        /// <summary>
        /// Where no attachment is allowed, any reward header throws. Where one is allowed, a
        /// present length header requires the complete, verified attachment, and any other
        /// reward header without it throws.
        /// </summary>
        internal static CrossroadsD1ReplyReward Capture(HttpResponseMessage response, bool attachmentAllowed)
        {
            var attachment = CrossroadsD1EconomicHeaders.ReadReward(response.Headers, response.Content?.Headers,
                attachmentAllowed && response.Headers.Contains("X-Dalverex-D1-Reward-Length"));
            return attachment == null ? null : new CrossroadsD1ReplyReward(attachment);
        }

        /// <summary>
        /// A terminal page or command receives the attachment. A non-terminal one may not carry
        /// a reward at all, so reading it there throws.
        /// </summary>
        internal CrossroadsD1EconomicHeaders.Attachment ReadForVerifiedPageOrCommand(bool terminal)
        {
            if (!terminal) throw new InvalidDataException("A Crossroads reward arrived before the battle ended.");
            return attachment;
        }
    }

    /// <summary>
    /// A 409 command rejection whose account, battle, command, context and request hash were all
    /// checked against the request. The proof is the exact rejection body.
    /// </summary>
    internal sealed class CrossroadsD1CommandRejection
    {
        private readonly byte[] proof;

        internal CrossroadsD1CommandRejection(byte[] bytes, int length, Guid command, string requestSha256,
            string fingerprint, CrossroadsD1HistoryTarget predecessor)
        {
            // The reader's buffer is cleared after this returns, so the body is copied here.
            proof = new byte[length];
            Array.Copy(bytes, proof, length);
            Command = command;
            RequestSha256 = requestSha256;
            Fingerprint = fingerprint;
            Predecessor = predecessor ?? throw new ArgumentNullException(nameof(predecessor));
        }

        internal Guid Command { get; }
        internal string RequestSha256 { get; }
        internal string Fingerprint { get; }
        internal CrossroadsD1HistoryTarget Predecessor { get; }
        internal byte[] CopyProof() => (byte[])proof.Clone();
    }

    /// <summary>
    /// One D1 post reply: either a receipt-checked body with its context and receipt digests and
    /// any reward, or a verified command rejection.
    /// </summary>
    internal sealed class CrossroadsD1TransportReply
    {
        private readonly byte[] body;

        internal CrossroadsD1TransportReply(byte[] bytes, int length, string contextSha256, string receiptSha256,
            CrossroadsD1ReplyReward reward)
        {
            // The reader's buffer is cleared after this returns, so the body is copied here.
            body = new byte[length];
            Array.Copy(bytes, body, length);
            ContextSha256 = contextSha256;
            ReceiptSha256 = receiptSha256;
            Reward = reward;
        }

        internal CrossroadsD1TransportReply(CrossroadsD1CommandRejection rejection)
            => Rejection = rejection ?? throw new ArgumentNullException(nameof(rejection));

        internal string ContextSha256 { get; }
        internal string ReceiptSha256 { get; }
        internal CrossroadsD1ReplyReward Reward { get; }
        internal CrossroadsD1CommandRejection Rejection { get; }

        /// <summary>A rejection carries no body, so its copy is empty.</summary>
        internal byte[] CopyBody() => body == null ? Array.Empty<byte>() : (byte[])body.Clone();
    }

    /// <summary>
    /// One History page with the target it proves, any reward and the expiry a first public read
    /// may report.
    /// </summary>
    internal sealed class CrossroadsD1HistoryReply
    {
        private readonly byte[] body;

        internal CrossroadsD1HistoryReply(byte[] bytes, int length, CrossroadsD1HistoryTarget target,
            CrossroadsD1ReplyReward reward, string expiredAt)
        {
            body = new byte[length];
            Array.Copy(bytes, body, length);
            Target = target;
            Reward = reward;
            ExpiredAt = expiredAt;
        }

        internal CrossroadsD1HistoryTarget Target { get; }
        internal CrossroadsD1ReplyReward Reward { get; }
        internal string ExpiredAt { get; }
        internal byte[] CopyBody() => (byte[])body.Clone();
    }

    /// <summary>
    /// Tracks whether one write reached the network. Before EnteredSend the write can still be
    /// released; after it the request may have been delivered and must be recovered.
    /// </summary>
    internal sealed class CrossroadsD1WriteDispatch
    {
        private int entered;

        internal bool EnteredSend => Volatile.Read(ref entered) != 0;

        /// <summary>
        /// A token cancelled before the send leaves the dispatch unsent. The flag is set just
        /// before the request is handed to the client.
        /// </summary>
        internal static Task<HttpResponseMessage> PostAsync(HttpClient client, HttpRequestMessage message,
            CancellationToken token, CrossroadsD1WriteDispatch dispatch)
        {
            token.ThrowIfCancellationRequested();
            if (dispatch != null) Volatile.Write(ref dispatch.entered, 1);
            return client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token);
        }
    }
}
