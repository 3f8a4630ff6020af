using IxlaLix.Tactics.OnlinePve02;

namespace IxlaLix.Tactics.OnlinePve02.Client;

/// <summary>Kind of a JSON value.</summary>
internal enum F02JsonKind { Object, Array, String, Number, Boolean, Null }

/// <summary>Outcome of a transport request.</summary>
public enum F02TransportOutcome
{
    /// <summary>A receipt arrived.</summary>
    Receipt,

    /// <summary>A snapshot arrived.</summary>
    Snapshot,

    /// <summary>An error arrived.</summary>
    Error,

    /// <summary>The request was cancelled locally.</summary>
    Cancelled,

    /// <summary>Transport outcome is unknown; the server may or may not have applied it.</summary>
    Uncertain,

    /// <summary>The response was rejected as invalid.</summary>
    InvalidResponse,

    /// <summary>A size or depth budget was exceeded.</summary>
    BudgetExceeded,

    /// <summary>Staged transport outcome.</summary>
    Stages,
}

/// <summary>How a server response affects the session.</summary>
public enum F02SessionDisposition
{
    /// <summary>The response was fully applied.</summary>
    Applied,

    /// <summary>An exact duplicate was received; no new behavior.</summary>
    ExactDuplicate,

    /// <summary>The input was stale and ignored.</summary>
    StaleIgnored,

    /// <summary>A recovery handshake is required.</summary>
    RecoveryRequired,
}

/// <summary>
/// Kinds of messages exchanged with the server. Members take implicit values from their position,
/// starting at zero, so inserting or reordering a member renumbers every member after it.
/// </summary>
internal enum F02WireKind
{
    /// <summary>
    /// Stages is the zero value, so an unassigned or default F02WireKind reads as Stages. There is
    /// no separate "none" member to tell it apart.
    /// </summary>
    Stages,
    Uuid, Sha256, Version, ActivationVersion, ExactInt64Decimal, Facing, Command, Start, Capabilities,
    Stage, Binding, RootStatus, Unit, Gauge, Projection, Snapshot, Result, Event, Receipt, EventPage,
    Error, Coordinate, Turn, CombatResult, State,
    /// <summary>
    /// The Intent and Fact members each name one specific kind. The general Fact and ClientIntent
    /// members follow them.
    /// </summary>
    IntentMove, IntentBasicAttack, IntentUseAbility, IntentEndTurn, FactMoved, FactFacingChanged,
    FactHpChanged, FactMpChanged, FactRootChanged, FactActivationChanged, FactAttackResolved,
    FactAbilityResolved, FactBattleCompleted, Fact, ClientIntent,
}

/// <summary>Reason a recovery is required.</summary>
public enum F02RecoveryReason
{
    /// <summary>No recovery is required.</summary>
    None,

    /// <summary>The response outcome is unknown.</summary>
    ResponseUncertain,

    /// <summary>Receipt did not match an in-flight client intent.</summary>
    UncorrelatedReceipt,

    /// <summary>Integrity or anchor conflict.</summary>
    IntegrityOrAnchorConflict,
}
