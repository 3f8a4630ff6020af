/*
 * Lists four team launch phases, with Preview first as the default.
 */
namespace IxlaLix.Tactics.Bootstrap
{
    public enum StageTeamLaunchPhase
    { Preview, Stale, RetryRequired, Prepared }
}
