/*
 * Holds shared save constants, namely numbered schema versions and two currency id strings, plus
 * an enum of numbered save status codes.
 */
namespace IxlaLix.Tactics.Persistence;

public static class M5SaveContract
{
    public const int LegacySchemaVersion = 1;
    public const int PreviousSchemaVersion = 2;
    public const int SummonSchemaVersion = 3;
    public const int StageTeamSchemaVersion = 4;
    /// <summary>
    /// The current version has the same value, 4, as StageTeamSchemaVersion, so the two compare
    /// equal.
    /// </summary>
    public const int SchemaVersion = 4;
    public const string GoldCurrencyId = "currency.gold";
    public const string CrystalsCurrencyId = "currency.crystals";
}

public enum M5SaveStatus
{
    SeededNew = 0,
    LoadedPrimary = 1,
    RecoveredBackup = 2,
    SeededAfterCorruption = 3,
    Reset = 4,
    Saved = 5,
    SaveFailed = 6,
    RecoveredBackupRepairFailed = 7,
    UnsupportedSaveVersion = 8,
}
