/*
 * Wraps an owned transport so that one bearer session is attached only to requests whose origin,
 * path and method pass a fixed allowlist, with at most one exchange in flight. The factories check
 * origin, bearer shape and expiry before building the handler. SendAsync checks each request, sets
 * the Authorization header for the length of the inner send and removes it afterward. Dispose
 * cancels the shared lifetime token on a helper task. TryRelease is called both from that task and
 * from the end of SendAsync; once both have finished it disposes the inner invoker and token
 * source, then completes DrainCompletion.
 */
using System;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;

namespace IxlaLix.Tactics.OnlinePve02.Client;

/// <summary>Accepts only an explicit HTTPS origin; loopback is literal and explicit QA-only.</summary>
public sealed class F02ClientAuthenticatedHandler : HttpMessageHandler
{
    /// <summary>
    /// gate guards session, active, disposed, cancellationEnded, released and cancellationFailure;
    /// every read or write of those fields below happens under it.
    /// </summary>
    private readonly object gate = new();
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiters of DrainCompletion from running synchronously
    /// on the thread that calls TrySetResult or TrySetException in TryRelease.
    /// </summary>
    private readonly TaskCompletionSource<bool> drained = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Uri origin;
    private readonly Func<DateTimeOffset> utcNow;
    private readonly HttpMessageInvoker inner;
    /// <summary>
    /// Captured once in the constructor, so SendAsync links against the token without reading
    /// lifetime.Token, which throws after lifetime has been disposed.
    /// </summary>
    private readonly CancellationToken lifetimeToken;
    /// <summary>
    /// Set to null by Dispose; SendAsync reads it only after checking disposed under the gate, so
    /// the null-forgiving read there sees a live session.
    /// </summary>
    private Session? session;
    /// <summary>
    /// True from the moment SendAsync takes the gate until its outer finally; TryRelease does not
    /// dispose the inner invoker while it is set.
    /// </summary>
    private bool active;
    private bool disposed;
    /// <summary>
    /// Set by the Dispose helper task once lifetime.Cancel has returned or thrown.
    /// </summary>
    private bool cancellationEnded;
    /// <summary>
    /// Makes release happen at most once, although both SendAsync and the helper task call
    /// TryRelease.
    /// </summary>
    private bool released;
    /// <summary>
    /// Holds an exception from lifetime.Cancel, for example one from a registered callback, so
    /// DrainCompletion can fault with it.
    /// </summary>
    private Exception? cancellationFailure;

    /// <summary>Completes only after the service turn ends and owned resources release.</summary>
    public Task DrainCompletion => drained.Task;

    /// <summary>Creates a fail-closed handler without proxying or ordinary redirects.</summary>
    public static F02ClientAuthenticatedHandler Create(Uri serviceOrigin, string bearer,
        DateTimeOffset expiresAt, bool allowQaLoopback = false)
    {
        // Validation runs before any transport is created, so a bad origin, bearer or expiry
        // throws with nothing to dispose; expiry is judged against the system clock.
        Validate(serviceOrigin, bearer, expiresAt, DateTimeOffset.UtcNow, allowQaLoopback);
        // The Alpha origin is refused here; it is reachable only through CreatePrivateQa with a
        // caller-supplied pinned transport.
        if (IsPrivateQaEndpoint(serviceOrigin))
        {
            throw new InvalidOperationException(
                "The private QA origin requires an admitted pinned transport.");
        }
        var owned = CreateRealHandler();
        try
        {
            return new F02ClientAuthenticatedHandler(
                serviceOrigin, bearer, expiresAt, owned, () => DateTimeOffset.UtcNow);
        }
        catch
        {
            // Nothing else holds the handler if construction throws, so it is disposed here; after
            // construction succeeds, the invoker built with disposeHandler: true owns it.
            owned.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The private QA endpoint is the one configured Alpha service origin.
    /// </summary>
    private static bool IsPrivateQaEndpoint(Uri origin) =>
        IxlaLix.Tactics.Bootstrap.AlphaServiceOrigin.Matches(origin);

    /// <summary>
    /// Counterpart of Create for the Alpha origin: loopback is not permitted, a non-Alpha origin is
    /// refused, and a null factory or a null transport throws before any handler is built.
    /// </summary>
    internal static F02ClientAuthenticatedHandler CreatePrivateQa(
        Uri serviceOrigin, string bearer, DateTimeOffset expiresAt,
        Func<HttpMessageHandler?> createPinnedTransport)
    {
        Validate(serviceOrigin, bearer, expiresAt, DateTimeOffset.UtcNow, qaLoopback: false);
        if (!IsPrivateQaEndpoint(serviceOrigin))
        {
            throw new InvalidOperationException(
                "The pinned transport is restricted to the private QA origin.");
        }
        if (createPinnedTransport is null) throw new ArgumentNullException(nameof(createPinnedTransport));
        var owned = createPinnedTransport() ??
            throw new InvalidOperationException("The current Alpha session supplies no pinned transport.");
        try
        {
            return new F02ClientAuthenticatedHandler(
                serviceOrigin, bearer, expiresAt, owned, () => DateTimeOffset.UtcNow);
        }
        catch
        {
            owned.Dispose();
            throw;
        }
    }

    /// <summary>
    /// With automatic redirects off, a 3xx response is returned to the caller instead of a
    /// follow-up request going to a location this handler never checked; cookies, ambient
    /// credentials, pre-authentication, proxy and decompression are also off, so the Authorization
    /// header set by SendAsync is the only authentication configured.
    /// </summary>
    internal static HttpClientHandler CreateRealHandler() => new()
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        UseDefaultCredentials = false,
        Credentials = null,
        PreAuthenticate = false,
        UseProxy = false,
        AutomaticDecompression = DecompressionMethods.None,
    };

    /// <summary>
    /// Takes any owned handler and an injected clock, and Validate judges expiry against clock()
    /// rather than system time.
    /// </summary>
    internal static F02ClientAuthenticatedHandler CreateForTests(
        Uri serviceOrigin, string bearer, DateTimeOffset expiresAt,
        HttpMessageHandler ownedHandler, Func<DateTimeOffset> clock,
        bool allowQaLoopback = false)
    {
        if (ownedHandler is null) throw new ArgumentNullException(nameof(ownedHandler));
        if (clock is null) throw new ArgumentNullException(nameof(clock));
        Validate(serviceOrigin, bearer, expiresAt, clock(), allowQaLoopback);
        return new F02ClientAuthenticatedHandler(
            serviceOrigin, bearer, expiresAt, ownedHandler, clock);
    }

    /// <summary>
    /// Because the invoker is built with disposeHandler: true, disposing inner in TryRelease also
    /// disposes the owned transport.
    /// </summary>
    private F02ClientAuthenticatedHandler(Uri origin, string bearer, DateTimeOffset expiry,
        HttpMessageHandler owned, Func<DateTimeOffset> clock)
    {
        this.origin = origin;
        utcNow = clock;
        session = new Session(bearer, expiry);
        lifetimeToken = lifetime.Token;
        inner = new HttpMessageInvoker(owned, disposeHandler: true);
    }

    private static void Validate(
        Uri origin, string bearer, DateTimeOffset expiry, DateTimeOffset now,
        bool qaLoopback)
    {
        if (origin is null) throw new ArgumentNullException(nameof(origin));
        bool explicitHttps = origin.IsAbsoluteUri &&
            origin.Scheme == Uri.UriSchemeHttps && origin.Host.Length != 0 &&
            origin.UserInfo.Length == 0 && origin.AbsolutePath == "/" &&
            origin.Query.Length == 0 && origin.Fragment.Length == 0;
        if (!explicitHttps)
        {
            throw new ArgumentException(
                "An explicit HTTPS origin without credentials, path, query or fragment is required.",
                nameof(origin));
        }
        if (origin.IsLoopback && (
            !qaLoopback || !IPAddress.TryParse(origin.DnsSafeHost, out var address) ||
            !IPAddress.IsLoopback(address)))
        {
            throw new ArgumentException(
                "Loopback requires explicit QA permission and a literal loopback IP.", nameof(origin));
        }
        // Length must be between 1 and 4096 characters.
        if (string.IsNullOrEmpty(bearer) || bearer.Length > 4096)
            throw new ArgumentException("A bounded opaque bearer is required.", nameof(bearer));
        // Shape rule: letters, digits and - . _ ~ + / followed by an optional run of '=' at the
        // end; any non-'=' character after an '=' throws, so "abc==" passes and "ab=c" fails.
        bool seenEquals = false;
        foreach (var ch in bearer)
        {
            if (ch == '=') seenEquals = true;
            else if (seenEquals || !(ch is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or '-' or '.' or '_' or '~' or '+' or '/'))
                throw new ArgumentException("Invalid opaque bearer shape.", nameof(bearer));
        }
        // The loop alone would accept a bearer made only of '=', so a leading '=' is rejected
        // here; together with the tail rule, at least one non-'=' character comes first.
        if (bearer[0] == '=') throw new ArgumentException("Invalid opaque bearer shape.", nameof(bearer));
        // An expiry equal to now already counts as expired.
        if (expiry <= now)
            throw new ArgumentException("The supplied session is expired.", nameof(expiry));
    }

    /// <summary>
    /// Admits four method and path pairs: GET /api/v3/pve/stages, POST /api/v3/pve/battles, GET
    /// /api/v3/pve/battles/{id} and POST /api/v3/pve/battles/{id}/commands.
    /// </summary>
    private void ValidateRequest(HttpRequestMessage request)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));
        var u = request.RequestUri;
        // Scheme, host (the IDN form, compared case-insensitively) and port must equal the
        // origin's; the origin has no path, so the path is checked separately below.
        if (u is null || !u.IsAbsoluteUri || u.Scheme != origin.Scheme ||
            !StringComparer.OrdinalIgnoreCase.Equals(u.IdnHost, origin.IdnHost) ||
            u.Port != origin.Port || u.UserInfo.Length != 0 ||
            u.Query.Length != 0 || u.Fragment.Length != 0)
        {
            throw new InvalidOperationException("Request is outside the admitted F02 origin.");
        }
        // A request that already carries Authorization, Proxy-Authorization or an explicit Host
        // header is refused, so the only credential sent is the one set here and Host follows the
        // checked URI.
        if (request.Headers.Contains("Authorization") ||
            request.Headers.Contains("Proxy-Authorization") || request.Headers.Host != null)
            throw new InvalidOperationException("Caller authentication headers are not accepted.");
        string path = u.AbsolutePath;
        bool allowed = request.Method == HttpMethod.Get && path == "/api/v3/pve/stages" ||
            request.Method == HttpMethod.Post && path == "/api/v3/pve/battles";
        // Stage discovery must carry no body and no Idempotency-Key header.
        if (allowed && (path == "/api/v3/pve/stages"))
        {
            if (request.Content != null || request.Headers.Contains("Idempotency-Key"))
                throw new InvalidOperationException("Stage discovery has no content or idempotency key.");
        }
        // For deeper battle paths this result replaces the earlier one; for example
        // "/api/v3/pve/battles/{id}/commands" strips the suffix and is allowed only for POST,
        // while "/api/v3/pve/battles/{id}" is allowed only for GET.
        if (path.StartsWith("/api/v3/pve/battles/", StringComparison.Ordinal))
        {
            var rest = path[("/api/v3/pve/battles".Length + 1)..];
            bool command = rest.EndsWith("/commands", StringComparison.Ordinal);
            string id = command ? rest[..^"/commands".Length] : rest;
            // The ID must round-trip: TryParseExact with "D" accepts uppercase hex but
            // ToString("D") writes lowercase, so an uppercase ID, the all-zero GUID, or
            // "{id}/extra" all fail.
            allowed = Guid.TryParseExact(id, "D", out var g) && g != Guid.Empty && id == g.ToString("D") &&
                (command ? request.Method == HttpMethod.Post : request.Method == HttpMethod.Get);
        }
        if (!allowed) throw new InvalidOperationException("Request is outside the admitted F02 paths and methods.");
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Cancellation and request checks run before the gate is taken, so a rejected request
        // never marks the handler active.
        cancellationToken.ThrowIfCancellationRequested();
        ValidateRequest(request);
        Session current;
        lock (gate)
        {
            // The disposed check and the active flag are handled under one lock; a second
            // concurrent call throws instead of waiting.
            if (disposed) throw new ObjectDisposedException(nameof(F02ClientAuthenticatedHandler));
            if (active) throw new InvalidOperationException("Only one authenticated exchange may be in flight.");
            current = session!;
            active = true;
        }
        try
        {
            // Expiry is checked against the clock at each send; the session expiring during an
            // exchange does not cancel that exchange.
            if (utcNow() >= current.ExpiresAt) throw new InvalidOperationException("The admitted authentication session is expired.");
            // Linking with lifetimeToken lets Dispose cancel an inner send that is already in
            // flight.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken, lifetimeToken);
            linked.Token.ThrowIfCancellationRequested();
            // The header sits on the caller's request only during the inner send and is removed in
            // the finally below, so the bearer does not remain on the request after the call
            // returns or throws.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", current.Bearer);
            try
            {
                var response = await inner.SendAsync(request, linked.Token)
                    .ConfigureAwait(false);
                // If cancellation arrives after the inner send produced a response, that response
                // is disposed and OperationCanceledException is thrown, so the caller never
                // receives it.
                if (linked.IsCancellationRequested)
                {
                    response?.Dispose();
                    linked.Token.ThrowIfCancellationRequested();
                }
                return response!;
            }
            finally { request.Headers.Remove("Authorization"); }
        }
        finally
        {
            // Clearing active and then calling TryRelease lets a Dispose that happened during this
            // exchange finish releasing once the exchange is over.
            lock (gate) active = false;
            TryRelease();
        }
    }

    /// <summary>
    /// Immutable bearer and expiry pair; SendAsync copies the reference under the gate, so Dispose
    /// clearing the field does not affect an exchange already started.
    /// </summary>
    private sealed class Session
    {
        internal readonly string Bearer;
        internal readonly DateTimeOffset ExpiresAt;
        internal Session(string bearer, DateTimeOffset expiresAt)
        {
            Bearer = bearer;
            ExpiresAt = expiresAt;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (!disposing) return;
        lock (gate)
        {
            // Only the first disposing call proceeds; later calls return here.
            if (disposed) return;
            disposed = true;
            // Once cleared, no later SendAsync can reach the bearer, because the disposed check
            // comes before the read.
            session = null;
        }
        // Dispose is synchronous, but the service exchange is deliberately
        // cancellable. The token release is therefore isolated on a helper
        // thread. Resources are released only after that thread ends and there is
        // no active request.
        Task.Run(() =>
        {
            try { lifetime.Cancel(); }
            catch (Exception ex)
            {
                // A Cancel failure is stored for DrainCompletion instead of escaping from the
                // unobserved helper task.
                lock (gate) cancellationFailure = ex;
            }
            finally
            {
                // Set in finally, so release can still proceed when Cancel threw.
                lock (gate) cancellationEnded = true;
                TryRelease();
            }
        });
        base.Dispose(true);
    }

    private void TryRelease()
    {
        Exception? failure;
        lock (gate)
        {
            // Runs only when disposed, no exchange is active, cancellation has ended and release
            // has not happened yet; whichever of the helper task or the finishing SendAsync
            // arrives second performs the release.
            if (!disposed || active || !cancellationEnded || released) return;
            released = true;
            failure = cancellationFailure;
        }
        // Each disposal is tried even if an earlier step threw; a Cancel failure followed by two
        // disposal failures nests as AggregateException(AggregateException(cancel, inner),
        // lifetime).
        try { inner.Dispose(); }
        catch (Exception ex) { failure = failure is null ? ex : new AggregateException(failure, ex); }
        try { lifetime.Dispose(); }
        catch (Exception ex) { failure = failure is null ? ex : new AggregateException(failure, ex); }
        // DrainCompletion succeeds only if cancellation and both disposals all succeeded.
        if (failure is null) drained.TrySetResult(true);
        else drained.TrySetException(failure);
    }
}
