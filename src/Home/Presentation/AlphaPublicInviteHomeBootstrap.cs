/*
 * Keeps the required scene entry disabled until the public invite configuration checks out. It
 * configures the service origin, builds the economic battle binding and binds the castle, training
 * and scrolls features in turn. When scrolls are enabled, the binding is the variant built with
 * the scroll library; otherwise it is the basic one. The entry is re-enabled only when every step
 * succeeds. Any failure or exception logs a single error and leaves the entry disabled.
 */
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.OnlinePve02.Presentation;
using IxlaLix.Tactics.UI.Presentation;
using UnityEngine;

namespace IxlaLix.Tactics.Home.Presentation
{
    /// <summary>
    /// Public invite runtime composition. It binds the verified content and the optional
    /// public features before enabling the scene entry; any mismatch leaves the entry disabled.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(AlphaGoogleQaSceneEntry))]
    public sealed class AlphaPublicInviteHomeBootstrap : MonoBehaviour
    {
        [SerializeField] private TextAsset verifiedContent;
        [SerializeField] private ScriptableObject battleVisuals;
        [SerializeField] private GoogleQaEconomicBattleBinding.PublicInviteLimits limits;
        [SerializeField] private HomeShellPresenter publicHome;
        [SerializeField] private bool enablePublicTraining;
        [SerializeField] private TextAsset publicScrollLibrary;
        [SerializeField] private bool enablePublicScrolls;
        [SerializeField] private bool enablePublicCharacterKits;
        [SerializeField] private bool enablePublicEquipment;

        private void Awake()
        {
            AlphaGoogleQaSceneEntry entry = GetComponent<AlphaGoogleQaSceneEntry>();
            // Disabled first so that an exception or failed check below leaves the entry off.
            entry.enabled = false;
            try
            {
                if (!entry.ConfigureServiceOrigin()) throw new System.InvalidOperationException("No valid service origin.");
                // enablePublicEquipment is passed for two separate parameters of the
                // scroll-enabled factory.
                GoogleQaEconomicBattleBinding binding = enablePublicScrolls ? GoogleQaEconomicBattleBinding.CreatePublicP2FromAssets(verifiedContent, publicScrollLibrary, battleVisuals, limits, enablePublicCharacterKits, enablePublicEquipment, enablePublicEquipment) : GoogleQaEconomicBattleBinding.CreatePublicFromAssets(verifiedContent, battleVisuals, limits);
                // The conditions short-circuit, so binding stops at the first failure. The
                // presenter check passes only when both are null or both are the same component.
                // The castle is bound only when publicHome is set, and scrolls require a library
                // asset.
                if (GetComponent<HomeShellPresenter>() != publicHome ||
                    !entry.TryBindEconomicBattle(binding) ||
                    (publicHome != null && !entry.TryBindPublicCastle(publicHome)) ||
                    (enablePublicTraining && !entry.TryBindPublicTraining(session => session.OpenPublicTraining())) ||
                    (enablePublicScrolls && (publicScrollLibrary == null || !entry.TryBindPublicScrolls(session => session.OpenPublicScrolls(publicScrollLibrary.bytes), publicScrollLibrary.bytes))))
                    throw new System.InvalidOperationException("The public invite scene does not match its binding.");
                entry.enabled = true;
            }
            catch (System.Exception)
            {
                // The exception is discarded and the same message is logged for every failure, so
                // its details are not reported.
                Debug.LogError("Public Alpha custody or configuration is unavailable.", this);
            }
        }
    }
}
