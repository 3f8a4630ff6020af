/*
 * Lists save load outcomes; Missing is first and so the default.
 */
namespace IxlaLix.Tactics.Bootstrap
{
public enum M5SaveLoadKind { Missing, Primary, RecoveredBackup, CorruptWithoutRecovery, RecoveredBackupRepairFailed, UnsupportedSaveVersion, StorageUnavailable, ProfileBlocked }
}
