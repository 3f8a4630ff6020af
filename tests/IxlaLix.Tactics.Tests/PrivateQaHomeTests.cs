using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.Home.Presentation;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static IxlaLix.Tactics.Tests.OnlineClientTests;

namespace IxlaLix.Tactics.Tests;

/// <summary>
/// Every class marked [Collection("Engine")] runs in this one non-parallel collection.
/// </summary>
[CollectionDefinition("Engine", DisableParallelization = true)]
public class EngineCollection { }

/// <summary>
/// The private QA Home: sign-in with an invite, the collection's pages, the formation and sign-out, through the
/// game's session and API client (and the Home presenter, run on the engine stand-in in this process). The service
/// answers in-process; the loopback is the client's own listener. Serial: the engine and the service origin are
/// global.
/// </summary>
[Collection("Engine")]
public class PrivateQaHomeTests
{
    static readonly Uri Origin = new("https://alpha-qa.ixlalix.test:18443/");
    static readonly Guid Account = new("0c6e3a52-7d1f-4b8e-9f20-5a4b3c2d1e0f");
    /// <summary>
    /// Any 64-character token works; the tests only check that it comes back as the Bearer
    /// credential.
    /// </summary>
    static readonly string Token = new('b', 64);
    const string Invite = "jDXtUUfQZ8Qv2D55p-uLWE1jtqRfxtsQ8lQM7GXN8wk";

    /// <summary>Sixty owned units in Guid order, as the service pages them.</summary>
    static readonly Guid[] Units = Enumerable.Range(1, 60).Select(i => new Guid($"00000000-0000-4000-8000-{i:D12}")).ToArray();

    static string Json(object value) => JsonSerializer.Serialize(value);

    /// <summary>A profile page of up to 50 units after the cursor, with the next cursor while more follow.</summary>
    static HttpResponseMessage ProfilePage(HttpRequestMessage request)
    {
        // Query keeps its leading '?', so Substring(7) drops exactly "?after=".
        string after = request.RequestUri.Query.StartsWith("?after=") ? request.RequestUri.Query.Substring(7) : null;
        // Units are created in ascending Guid order, so skipping those at or below the cursor
        // resumes right after it; with no cursor nothing is skipped.
        var rest = Units.SkipWhile(u => after != null && u.CompareTo(Guid.Parse(after)) <= 0).ToArray();
        var page = rest.Take(50).ToArray();
        // With 60 units the first page holds 50 and its cursor is Units[49]; the second page holds
        // 10, and its cursor is null because rest.Length is not above 50.
        return Reply(Json(new
        {
            accountId = Account.ToString("D"), displayName = "player", profileXp = 0,
            ownedUnits = page.Select(u => new { instanceId = u.ToString("D"), definitionId = "character.alpha.wolf.fire", definitionRevision = 1, xp = 0 }),
            nextCursor = rest.Length > 50 ? page[^1].ToString("D") : null,
        }));
    }

    /// <summary>
    /// The sign-in delegate skips the browser and ignores the invite, returning a session that is
    /// valid for one hour.
    /// </summary>
    static AlphaGoogleQaSession SignedInSession(Backend backend) =>
        new(new AlphaGoogleApiClient(Origin, backend), (api, invite, token, redeem) =>
            Task.FromResult(new AlphaGoogleApiClient.AlphaSession(Origin, Account, Token, DateTimeOffset.UtcNow.AddHours(1))));

    [Fact]
    public async Task SignInRefusesAWrongInviteWithoutReconciliationThenAdmitsTheInvitedAccount()
    {
        // Captured by the start call so the complete call can check the verifier against it.
        string challenge = null;
        var backend = new Backend((request, body) =>
        {
            switch (request.RequestUri.AbsolutePath)
            {
                case "/api/v1/alpha/auth/google/start":
                    challenge = body.GetProperty("codeChallenge").GetString();
                    string redirect = Uri.EscapeDataString(body.GetProperty("redirectUri").GetString());
                    return Reply(Json(new
                    {
                        state = "s-1", expiresAt = Expiry(2),
                        authorizationUrl = "https://accounts.google.com/o/oauth2/v2/auth?client_id=qa&redirect_uri=" + redirect +
                            "&response_type=code&scope=openid&code_challenge=" + challenge + "&code_challenge_method=S256&state=s-1&nonce=n-1",
                    }));
                case "/api/v1/alpha/auth/google/complete":
                    // The PKCE S256 check: the base64url SHA-256 of the ASCII verifier must equal
                    // the challenge sent at start.
                    Assert.Equal(challenge, Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(body.GetProperty("codeVerifier").GetString()))));
                    Assert.Equal("code-1", body.GetProperty("authorizationCode").GetString());
                    // Only the exact invite is admitted; any other gets an empty 400.
                    return body.GetProperty("inviteCode").GetString() == Invite
                        ? Reply(Json(new { accessToken = Token, simulated = false, accountId = Account.ToString("D"), expiresAt = Expiry(60) }))
                        : Reply("", HttpStatusCode.BadRequest);
                // After sign-in the client asks for the profile, which gets the first page.
                default:
                    return ProfilePage(request);
            }
        });
        var browser = new GoogleWindowsAuthorization(url => Task.Run(() => Callback(QueryValue(url.Query, "redirect_uri"), "state=s-1&code=code-1")));
        using var session = new AlphaGoogleQaSession(new AlphaGoogleApiClient(Origin, backend), new AlphaGoogleWindowsLogin(browser).SignInAsync);
        // Bounds both sign-in attempts so a missed callback fails the test instead of hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        // Replacing 'j' with 'k' changes the invite, so the backend answers 400.
        var refused = await Assert.ThrowsAsync<AlphaGoogleQaException>(() => session.SignInAsync(Invite.Replace('j', 'k'), timeout.Token));
        var profile = await session.SignInAsync(Invite, timeout.Token);

        Assert.Equal((HttpStatusCode?)HttpStatusCode.BadRequest, refused.Status);
        // A plain 400 leaves nothing for the client to reconcile.
        Assert.False(refused.RequiresReconciliation);
        Assert.Equal((Account, 50, Units[49]), (profile.AccountId, profile.OwnedUnits.Count, profile.NextCursor));
        // The last request is the profile fetch, which must carry the new token.
        Assert.Equal("Bearer " + Token, backend.Seen.Last().Request.Headers.Authorization.ToString());
    }

    [Fact]
    public async Task FormationSaveTakesTheNextVersionAndAStaleVersionIsAVersionConflict()
    {
        // Sets the process-wide service origin to Origin; the test requires TryConfigure to accept
        // it.
        Assert.True(AlphaServiceOrigin.TryConfigure(Origin.AbsoluteUri));
        long version = 0;
        string saved = "[]";
        var backend = new Backend((request, body) =>
        {
            if (request.RequestUri.AbsolutePath == "/api/v1/alpha/profile") return ProfilePage(request);
            if (request.Method == HttpMethod.Put)
            {
                // Every PUT must carry a fresh idempotency key in Guid "D" format.
                Assert.True(Guid.TryParseExact(request.Headers.GetValues("Idempotency-Key").Single(), "D", out _));
                // Optimistic concurrency: a save is applied only if expectedVersion equals the
                // current version; otherwise the answer is 409 with the FormationVersionConflict
                // code.
                if (body.GetProperty("expectedVersion").GetInt64() != version)
                    return Reply("{\"code\":\"FormationVersionConflict\",\"traceId\":\"t-1\"}", HttpStatusCode.Conflict);
                // A successful save moves the version from 0 to 1 and keeps the raw selection to
                // echo back.
                version++;
                saved = body.GetProperty("selection").GetRawText();
            }
            // Reads and successful saves both get the current version and selection.
            return Reply("{\"version\":" + version + ",\"selection\":" + saved + "}");
        });
        using var session = SignedInSession(backend);
        await session.SignInAsync(null, CancellationToken.None);
        var team = new[] { new AlphaQaFormationSlot(0, Units[0]), new AlphaQaFormationSlot(3, Units[55]) };

        var read = await session.ReadFormationAsync(CancellationToken.None);
        var first = await session.SaveFormationAsync(read.Version, team, Guid.NewGuid(), CancellationToken.None);
        // Reuses version 0 after it has become 1, so the backend answers with a conflict.
        var stale = await Assert.ThrowsAsync<AlphaGoogleQaException>(() =>
            session.SaveFormationAsync(read.Version, team.Take(1).ToArray(), Guid.NewGuid(), CancellationToken.None));

        Assert.Equal((0L, 1L), (read.Version, first.Version));
        Assert.Equal(team, first.Selection);
        // FromResponse turns the 409 and its response fields into a version conflict.
        Assert.Equal(AlphaFormationConflict.Version, AlphaFormationConflictException.FromResponse(stale.Status.Value, stale.ResponseFields).Conflict);
    }

    // ---- the Home presenter on the engine stand-in ----

    /// <summary>A presenter on a canvas of its own, signed in through its sign-in button.</summary>
    static (AlphaGoogleHomePresenter Home, Transform Canvas) SignedInHome(Backend backend)
    {
        EngineHost.Initialize(Path.Combine(Path.GetTempPath(), "ixlalix-qa-" + Guid.NewGuid().ToString("N")));
        // Sprite loads get a 4x4 placeholder so the presenter's images can be built; every other
        // resource load returns null.
        EngineHost.ResourceLoader = (path, type) => type == typeof(Sprite)
            ? Sprite.Create(new Texture2D(4, 4), new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f)) : null;
        var canvas = new GameObject("Alpha Canvas", typeof(RectTransform), typeof(Canvas));
        var home = new GameObject("Home").AddComponent<AlphaGoogleHomePresenter>();
        // The presenter creates its session through the factory, so the signed-in backend stands
        // behind every call it makes.
        home.Initialize((RectTransform)canvas.transform, Origin, null, () => SignedInSession(backend));
        Click(canvas.transform, "Alpha Google Sign-in");
        // Sign-in completes asynchronously, so frames are stepped until the profile panel appears.
        Until(() => Find(canvas.transform, "Alpha Profile").activeInHierarchy);
        return (home, canvas.transform);
    }

    /// <summary>
    /// Depth-first search by object name that returns the first match, or null if there is none.
    /// </summary>
    static GameObject Find(Transform root, string name) =>
        root.name == name ? root.gameObject
            : Enumerable.Range(0, root.childCount).Select(i => Find(root.GetChild(i), name)).FirstOrDefault(found => found != null);

    static string Text(Transform root, string name) => Find(root, name).GetComponent<TMP_Text>().text;

    /// <summary>
    /// The click must be reported as handled, or the test fails at this point.
    /// </summary>
    static void Click(Transform root, string name) => Assert.True(EngineHost.Click(Find(root, name), Vector2.zero));

    /// <summary>Runs frames (and the work posted to the main thread) until the condition holds.</summary>
    static void Until(Func<bool> condition)
    {
        // At most 600 frames of 1/60 s each, with a 10 ms sleep so background tasks can post their
        // results; the condition is then asserted.
        for (int frame = 0; frame < 600 && !condition(); frame++)
        {
            EngineHost.Step(1f / 60f);
            Thread.Sleep(10);
        }
        Assert.True(condition());
    }

    [Fact]
    public void MoreShowsTheSecondPageOfTheCollectionAndFirstReturnsToTheFirst()
    {
        var backend = new Backend((request, body) => ProfilePage(request));
        var (_, canvas) = SignedInHome(backend);
        string firstPage = Text(canvas, "Alpha Collection Text");

        Click(canvas, "Alpha Collection More");
        Until(() => Text(canvas, "Alpha Collection Text") != firstPage);
        string secondPage = Text(canvas, "Alpha Collection Text");
        bool moreAfterLastPage = Find(canvas, "Alpha Collection More").GetComponent<Selectable>().IsInteractable();
        Click(canvas, "Alpha Collection First");
        Until(() => Text(canvas, "Alpha Collection Text") == firstPage);

        // Three profile requests: the first page at sign-in, More with the cursor Units[49], and
        // First again without a cursor.
        Assert.Equal(new[] { "", "?after=" + Units[49].ToString("D"), "" }, backend.Seen.Select(s => s.Request.RequestUri.Query));
        // The second page holds the last 10 of the 60 units, so the text has 10 lines.
        Assert.Equal(10, secondPage.Split('\n').Length);
        // More turns non-interactable once a page comes back without a next cursor.
        Assert.False(moreAfterLastPage);
    }

    [Fact]
    public void SignOutRevokesTheSessionTokenAndReturnsToSignIn()
    {
        // The logout POST gets 204; every other request is a profile page.
        var backend = new Backend((request, body) =>
            request.Method == HttpMethod.Post ? new HttpResponseMessage(HttpStatusCode.NoContent) : ProfilePage(request));
        var (_, canvas) = SignedInHome(backend);

        Click(canvas, "Alpha Logout");
        Until(() => Find(canvas, "Alpha Google Sign-in Host").activeInHierarchy);

        // The logout must be the last request and must carry the session token.
        var logout = backend.Seen.Last().Request;
        Assert.Equal(("/api/v1/alpha/auth/google/logout", "Bearer " + Token), (logout.RequestUri.AbsolutePath, logout.Headers.Authorization.ToString()));
        Assert.False(Find(canvas, "Alpha Profile").activeInHierarchy);
    }
}
