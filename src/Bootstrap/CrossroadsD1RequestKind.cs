/*
 * Lists four request kinds: start, recover, command and recover command.
 */
namespace IxlaLix.Tactics.Bootstrap
{
    internal enum CrossroadsD1RequestKind
    { Start, Recover, Command, RecoverCommand }
}
