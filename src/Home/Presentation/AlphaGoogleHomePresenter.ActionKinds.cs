/*
 * Declares private enums naming the actions the home presenter offers for formations, scrolls and
 * training screens.
 */
using IxlaLix.Tactics.UI.Presentation;
using UnityEngine;

namespace IxlaLix.Tactics.Home.Presentation
{
    public sealed partial class AlphaGoogleHomePresenter : MonoBehaviour, IPrivateQaUiFontOwner
    {
        private enum FormationAction { Reload, Save, Replay }
        private enum ScrollAction { Refresh, Use, Recover }
        private enum TrainingAction { Refresh, Claim, Use, Recover }
    }
}
