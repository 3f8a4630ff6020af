/*
 * Lists save failure reasons, with None first and so the default value.
 */
namespace IxlaLix.Tactics.Bootstrap
{
public enum M5SaveFailureReason { None, InvalidPayload, AccessDenied, IoFailure, PublicationFailure, UnsupportedSaveVersion, IncompatibleContent, ExplicitRecoveryRequired, ProfileChoiceRequired }
}
