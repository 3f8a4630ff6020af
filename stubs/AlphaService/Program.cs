// Stand-in for the game's Alpha service, not the real server: an ASP.NET Core app serving HTTPS on Kestrel with the
// test leaf kept here (qa-leaf.pem, for alpha-qa.ixlalix.test, signed by the test root qa-root.pem; both made once
// with openssl). It answers the calls of the private QA Home's sign-in, profile, formation and sign-out in the shapes
// 010 AlphaGoogleApiClient checks, and keeps its accounts in memory (AlphaAccounts.cs). POST /google/consent stands
// in for Google's consent page: stubs/google/xdg-open asks it for the code of one state.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using AlphaService;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var accounts = new AlphaAccounts(JsonSerializer.Deserialize<string[]>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "invites.json"))));
var app = builder.Build();

app.MapPost("/api/v1/alpha/auth/google/start", async (HttpRequest request) =>
{
    JsonElement body = await ReadJson(request);
    string redirect = Text(body, "redirectUri"), challenge = Text(body, "codeChallenge");
    if (!Uri.TryCreate(redirect, UriKind.Absolute, out Uri uri) || uri.Scheme != Uri.UriSchemeHttp || uri.Host != "127.0.0.1"
        || uri.AbsolutePath != "/" || uri.Query.Length != 0 || challenge?.Length != 43)
        return Results.BadRequest();
    var (state, nonce, expiresAt) = accounts.Start(challenge);
    string query = string.Join("&", new Dictionary<string, string>
    {
        ["client_id"] = "ixlalix-alpha-qa", ["redirect_uri"] = redirect, ["response_type"] = "code", ["scope"] = "openid email profile",
        ["code_challenge"] = challenge, ["code_challenge_method"] = "S256", ["state"] = state, ["nonce"] = nonce,
    }.Select(pair => pair.Key + "=" + Uri.EscapeDataString(pair.Value)));
    return Results.Json(new { state, authorizationUrl = "https://accounts.google.com/o/oauth2/v2/auth?" + query, expiresAt = Time(expiresAt) });
});

app.MapPost("/google/consent", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    string code = accounts.Consent(form["state"], form["email"]);
    return code == null ? Results.NotFound() : Results.Text(code);
});

app.MapPost("/api/v1/alpha/auth/google/complete", async (HttpRequest request) =>
{
    JsonElement body = await ReadJson(request);
    var (status, account, token, expiresAt) = accounts.Complete(Text(body, "state"), Text(body, "authorizationCode"),
        Text(body, "codeVerifier"), Text(body, "inviteCode"));
    return status != HttpStatusCode.OK ? Results.StatusCode((int)status)
        : Results.Json(new { accessToken = token, simulated = false, accountId = account.Id.ToString("D"), expiresAt = Time(expiresAt) });
});

app.MapPost("/api/v1/alpha/auth/google/logout", (HttpRequest request) =>
    accounts.Revoke(Bearer(request)) ? Results.NoContent() : Results.Unauthorized());

app.MapGet("/api/v1/alpha/profile", (HttpRequest request) =>
{
    Account account = accounts.Authenticate(Bearer(request));
    if (account == null) return Results.Unauthorized();
    Guid? after = null;
    if (request.Query.ContainsKey("after"))
    {
        if (!Guid.TryParseExact(request.Query["after"], "D", out Guid cursor)) return Results.BadRequest();
        after = cursor;
    }
    var (units, next) = AlphaAccounts.Page(account, after);
    return Results.Json(new
    {
        accountId = account.Id.ToString("D"), displayName = account.DisplayName, profileXp = account.ProfileXp,
        ownedUnits = units.Select(unit => new
        {
            instanceId = unit.InstanceId.ToString("D"), definitionId = unit.DefinitionId,
            definitionRevision = unit.DefinitionRevision, xp = unit.Xp,
        }),
        nextCursor = next?.ToString("D"),
    });
});

app.MapGet("/api/v1/alpha/formation", (HttpRequest request) =>
{
    Account account = accounts.Authenticate(Bearer(request));
    return account == null ? Results.Unauthorized() : FormationReply(account.Formation);
});

app.MapPut("/api/v1/alpha/formation", async (HttpContext context) =>
{
    Account account = accounts.Authenticate(Bearer(context.Request));
    if (account == null) return Results.Unauthorized();
    using var reader = new StreamReader(context.Request.Body);
    string text = await reader.ReadToEndAsync();
    long expectedVersion;
    var selection = new List<FormationSlot>();
    try
    {
        JsonElement body = JsonDocument.Parse(text).RootElement;
        expectedVersion = body.GetProperty("expectedVersion").GetInt64();
        foreach (JsonElement slot in body.GetProperty("selection").EnumerateArray())
            selection.Add(new FormationSlot(slot.GetProperty("slotIndex").GetInt32(), slot.GetProperty("unitInstanceId").GetGuid()));
    }
    catch (Exception error) when (error is JsonException || error is InvalidOperationException || error is FormatException
        || error is KeyNotFoundException)
    {
        return Results.BadRequest();
    }
    if (!Guid.TryParseExact(context.Request.Headers["Idempotency-Key"], "D", out Guid key) || selection.Count is < 1 or > 5
        || selection.Select((slot, i) => slot.SlotIndex < 0 || slot.SlotIndex > 4 || i > 0 && slot.SlotIndex <= selection[i - 1].SlotIndex).Any(bad => bad)
        || selection.Select(slot => slot.UnitInstanceId).Distinct().Count() != selection.Count)
        return Results.BadRequest();
    var (status, code, result) = accounts.SaveFormation(account, key, text, expectedVersion, selection);
    return status == HttpStatusCode.OK ? FormationReply(result)
        : Results.Json(new { code, traceId = context.TraceIdentifier }, statusCode: (int)status);
});

app.Run();

static IResult FormationReply(Formation formation) => Results.Json(new
{
    version = formation.Version,
    selection = formation.Selection.Select(slot => new { slotIndex = slot.SlotIndex, unitInstanceId = slot.UnitInstanceId.ToString("D") }),
});

static async Task<JsonElement> ReadJson(HttpRequest request)
{
    try { return (await JsonDocument.ParseAsync(request.Body)).RootElement; }
    catch (JsonException) { return default; }
}

static string Text(JsonElement body, string name) =>
    body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
        ? value.GetString() : null;

static string Bearer(HttpRequest request)
{
    string header = request.Headers.Authorization;
    return header != null && header.StartsWith("Bearer ", StringComparison.Ordinal) ? header.Substring(7) : null;
}

static string Time(DateTimeOffset value) => value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);
