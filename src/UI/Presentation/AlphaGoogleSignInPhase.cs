/*
 * Lists the phases a Google sign-in flow can report, covering the waiting, reading, canceling and
 * failure states.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace IxlaLix.Tactics.UI.Presentation
{
    public enum AlphaGoogleSignInPhase
    {
        Ready,
        WaitingForGoogle,
        ReadingProfile,
        Canceling,
        AccessDenied,
        Unavailable,
    }
}
