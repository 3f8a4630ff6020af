/*
 * Declares three profile choices: copy existing data, start fresh and isolated, or recover the
 * latest snapshot.
 */
using IxlaLix.Tactics.Characters.Composition;
using IxlaLix.Tactics.Core;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.Items.Authoring;
using IxlaLix.Tactics.Summon;
using IxlaLix.Tactics.Summon.Authoring;

namespace IxlaLix.Tactics.Bootstrap
{
    public enum AlphaProfileAction
    { CopyExisting, StartFreshIsolated, RecoverLatestSnapshot }
}
