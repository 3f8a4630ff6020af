/*
 * Drives F02ClientProjection's error and state parsers over raw UTF-8 bytes under an
 * F02ParseBudget and checks how strict they are. One well-formed state reply, State, is decoded
 * into typed values. Each refusal case then edits State in one place, or wraps it in extra bytes,
 * and expects InvalidDataException. A valid error reply is also refused when the budget is tight.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.OnlinePve02.Client;
using Xunit;

namespace IxlaLix.Tactics.Tests;

public class F02WireTests
{
    /// <summary>
    /// A generous budget that every well-formed reply here fits inside.
    /// </summary>
    static readonly F02ParseBudget Budget = new(65536, 16, 10000, 1000, 4096, 65536);
    const string Id = "7c9e6679-7425-40de-944b-e07fc1f90ae7";

    /// <summary>
    /// Large counters such as activeActivationVersion, currentActionTime, chargeNumerator and
    /// readyAtTick travel as decimal strings, while small values like hp and x are plain JSON
    /// numbers. The refusal cases below edit this exact text, so each of their find strings must
    /// stay present in it.
    /// </summary>
    const string State =
        "{\"usesDynamicInitiative\":true,\"usesPeriodicStatuses\":false,\"usesElementalAffinity\":false," +
        "\"activeEntityId\":\"" + Id + "\",\"activeActivationVersion\":\"2\",\"currentActionTime\":\"10000\"," +
        "\"hasActiveUnitMoved\":false,\"canAct\":true,\"completed\":false," +
        "\"units\":[{\"entityId\":\"" + Id + "\",\"team\":\"Player\",\"x\":3,\"z\":1,\"facing\":\"East\",\"hp\":100,\"maxHp\":100," +
        "\"mp\":17,\"maxMp\":20,\"isAlive\":true,\"abilityIds\":[\"MagicBolt\",\"BasicAttack\"],\"root\":null}]," +
        "\"gauges\":[{\"entityId\":\"" + Id + "\",\"chargeNumerator\":\"10000000\",\"chargeDenominator\":100000,\"threshold\":100," +
        "\"rawRateNumerator\":\"1000\",\"effectiveRateNumerator\":\"1000\",\"rateDenominator\":100,\"isReady\":true," +
        "\"readyAtTick\":\"10000\",\"modifierPercent\":0,\"remainingOwnActivations\":0}]," +
        "\"turnOrder\":[{\"entityId\":\"" + Id + "\",\"actionDelay\":\"10000\",\"nextActionTime\":\"10000\"}],\"result\":null}";

    static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text);

    // ---- F02 replies through the transport's readers ----

    [Fact]
    public void ErrorReplyIsReadAndMalformedOrOversizedOnesAreRefused()
    {
        // A JSON null for canonicalReason is read as a null string, not as an empty one.
        var error = F02ClientProjection.ParseError(Utf8("{\"code\":\"STALE_STATE\",\"traceId\":\"t-1\",\"canonicalReason\":null}"), Budget);
        Assert.Equal(("STALE_STATE", "t-1", (string)null), (error.Code, error.TraceId, error.CanonicalReason));

        // An empty code is refused even though the JSON is otherwise well formed.
        Assert.Throws<InvalidDataException>(() => F02ClientProjection.ParseError(Utf8("{\"code\":\"\",\"traceId\":\"t-1\",\"canonicalReason\":null}"), Budget));
        // The same valid error reply fails once the budget limits are this small, so the budget is
        // checked and not just accepted.
        Assert.Throws<InvalidDataException>(() => F02ClientProjection.ParseError(
            Utf8("{\"code\":\"STALE_STATE\",\"traceId\":\"t-1\",\"canonicalReason\":null}"), new F02ParseBudget(32, 16, 100, 10, 100, 100)));
    }

    [Fact]
    public void WellFormedStateIsDecodedIntoTypedValues()
    {
        var state = F02ClientProjection.ParseStateFormat(Utf8(State), Budget);

        // String-encoded values come back as numbers, for example "2" as 2L and "10000" as 10000L.
        Assert.Equal((Guid.Parse(Id), 2L, 10000L, true), (state.ActiveEntityId.Value, state.ActiveActivationVersion.Value, state.CurrentActionTime.Value, state.CanAct));
        var unit = state.Units.Single();
        Assert.Equal((CombatTeam.Player, 3, 1, Facing.East, 17), (unit.Team, unit.X, unit.Z, unit.Facing, unit.MP));
        // The wire lists MagicBolt before BasicAttack, but the parsed ability ids come back
        // ordered, with BasicAttack first.
        Assert.Equal(new[] { "BasicAttack", "MagicBolt" }, unit.AbilityIds);
        // The gauge's string chargeNumerator "10000000" decodes to the long 10,000,000.
        Assert.Equal((10_000_000L, 10000L), (state.Gauges.Single().ChargeNumerator, state.Gauges.Single().ReadyAtTick.Value));
        Assert.Null(state.Result);
    }

    // ---- Refusals ----

    [Theory]
    [InlineData("\"root\":null", "\"root\":null,\"extra\":1")]                  // unknown key
    [InlineData(",\"root\":null", "")]                                           // missing key
    [InlineData("\"hp\":100,", "\"hp\":100,\"hp\":100,")]                        // duplicate key
    [InlineData("\"result\":null}", "\"result\":null,}")]                        // trailing comma
    [InlineData("\"hp\":100,", "\"hp\":100.0,")]                                 // non-integer number
    [InlineData("\"x\":3", "\"x\":03")]                                          // leading zero
    [InlineData("\"activeEntityId\":\"7c9e", "\"activeEntityId\":\"7C9E")]     // uppercase UUID
    [InlineData("\"chargeNumerator\":\"1", "\"chargeNumerator\":\"01")]         // padded decimal string
    [InlineData("\"usesPeriodicStatuses\":false", "\"usesPeriodicStatuses\":true")]
    [InlineData("\"team\":\"Player\"", "\"team\":\"Player\",\"__type\":\"x\"")]  // serializer type hint
    [InlineData("MagicBolt", "Magic\u0001Bolt")]                                // raw control character
    public void MalformedStateRepliesAreRefused(string find, string replace)
    {
        // Replace rewrites every occurrence, so each find string carries enough context (such as a
        // key name) to match exactly one place.
        string json = State.Replace(find, replace);
        // Guards against a find string that no longer matches State, which would make the test
        // pass by parsing an unchanged reply.
        Assert.NotEqual(State, json);
        Assert.Throws<InvalidDataException>(() => F02ClientProjection.ParseStateFormat(Utf8(json), Budget));
    }

    [Fact]
    public void ByteOrderMarkAndTrailingDataAreRefused()
    {
        // The three bytes are the UTF-8 byte-order mark, so a reply that is otherwise valid but
        // starts with it is refused.
        Assert.Throws<InvalidDataException>(() => F02ClientProjection.ParseStateFormat(new byte[] { 0xEF, 0xBB, 0xBF }.Concat(Utf8(State)).ToArray(), Budget));
        // A second JSON value after the complete object counts as trailing data.
        Assert.Throws<InvalidDataException>(() => F02ClientProjection.ParseStateFormat(Utf8(State + "{}"), Budget));
    }
}
