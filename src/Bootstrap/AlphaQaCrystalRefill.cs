/*
 * Prepares an internal QA crystal refill without saving it. Only two fixed amounts are accepted,
 * and the new total is computed with overflow checking and returned in a prepared session change.
 * AlphaQaCrystalSnapshot holds the refill state read-only for display.
 */
using System;
using IxlaLix.Tactics.Session;

namespace IxlaLix.Tactics.Bootstrap;

public static class AlphaQaCrystalRefill
{
    public const long SmallAmount = 1200;
    public const long LargeAmount = 5000;
    public const string OriginFlag = "alpha.qa.crystal-refill.used";

    /// <summary>
    /// Only the exact amounts 1200 and 5000 are accepted; any other value is rejected.
    /// </summary>
    public static bool IsAllowedAmount(long amount) => amount == SmallAmount || amount == LargeAmount;

    // Purely derives an updated session value. No progress, inventory or wallet object is mutated.
    public static M7PreparedSessionChange Prepare(
        M3ApplicationSession source,
        long crystals,
        long amount)
    {
        // A null session throws, as does a negative balance; a disallowed amount returns
        // InvalidSelection with the balance unchanged.
        if (source == null) throw new ArgumentNullException(nameof(source));
        if (crystals < 0) throw new ArgumentOutOfRangeException(nameof(crystals));
        if (!IsAllowedAmount(amount))
            return new M7PreparedSessionChange(M7CommandStatus.InvalidSelection,
                "Choose 1,200 or 5,000 TEST Crystals.", source, crystals);
        try
        {
            // checked makes a sum above long.MaxValue throw, so a balance of long.MaxValue - 100
            // plus 1200 returns ArithmeticOverflow with the original balance.
            long refilled = checked(crystals + amount);
            return new M7PreparedSessionChange(M7CommandStatus.Committed,
                "Prepared explicit ALPHA INTERNAL QA refill; not yet saved.",
                M7SessionTransactions.WithState(source, source.M7State), refilled);
        }
        catch (OverflowException)
        {
            return new M7PreparedSessionChange(M7CommandStatus.ArithmeticOverflow,
                "TEST Crystals would exceed the existing wallet limit; nothing changed.",
                source, crystals);
        }
    }
}

public sealed class AlphaQaCrystalSnapshot
{
    public long Crystals { get; }
    public string IntentToken { get; }
    public bool CanRefill { get; }
    public bool HasPending { get; }
    public bool AwaitingAcknowledgment { get; }
    public string Detail { get; }

    public AlphaQaCrystalSnapshot(
        long crystals,
        string intentToken,
        bool ready,
        bool pending,
        bool awaitingAcknowledgment,
        string detail)
    {
        Crystals = crystals;
        // Null strings become empty, so readers never see null.
        IntentToken = intentToken ?? string.Empty;
        CanRefill = ready;
        HasPending = pending;
        AwaitingAcknowledgment = awaitingAcknowledgment;
        Detail = detail ?? string.Empty;
    }
}
