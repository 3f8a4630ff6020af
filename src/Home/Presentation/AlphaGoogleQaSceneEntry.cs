/*
 * Builds the QA home scene at Start and wires its parts together. Binding methods register an
 * economic battle, a public castle, scrolls and training; they only succeed before Start runs, and
 * each depends on the one before it. Start first checks the service origin and picks a session
 * factory, either from the bound battle or from a pinned private root. It then creates a
 * background camera, input, an overlay canvas and a safe-area panel, and hands them with the
 * bindings to the required home presenter. When the public castle is bound, the entry also owns a
 * presentation audio runtime. LateUpdate switches the audio context to match the current screen
 * and keeps the safe-area anchors in step with the screen.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxlaLix.Tactics.Bootstrap;
using UnityEngine;
using UnityEngine.UI;
using IxlaLix.Tactics.OnlinePve02.Presentation;
using IxlaLix.Tactics.SceneNavigation;
using IxlaLix.Tactics.UI.Presentation;
using BootAudioRuntime = IxlaLix.Tactics.Bootstrap.PresentationAudioRuntime;

namespace IxlaLix.Tactics.Home.Presentation
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(AlphaGoogleHomePresenter))]
    public sealed class AlphaGoogleQaSceneEntry
        : MonoBehaviour, IUiClickAudioOwner, IUiBattleAudioOwner
    {
        /// <summary>
        /// Read twice: Awake passes it to AlphaServiceOrigin.TryConfigure, and Start parses it as a
        /// URI. Start accepts only an absolute HTTPS origin that is not loopback and has no user
        /// info, query or fragment, with path "/".
        /// </summary>
        [SerializeField] private string serviceOrigin;
        [SerializeField] private bool enableFormationCandidate;
        /// <summary>
        /// Chooses private TLS mode or public transport; a battle binding is accepted only when its
        /// UsesPublicTransport is the opposite of this flag.
        /// </summary>
        [SerializeField] private bool usePrivateQaTls;
        /// <summary>
        /// Base64 text decoded in SelectSessionFactory. It must be non-empty and at most 21848
        /// characters when private TLS runs without a battle binding, and it must be empty when
        /// private TLS is off.
        /// </summary>
        [SerializeField] private string privateQaRootDer;
        [SerializeField] private string privateQaRootSha256;
        [SerializeField] private string privateQaLeafSha256;

        private RectTransform safeCanvas;
        private GoogleQaEconomicBattleBinding economicBattle;
        private HomeShellPresenter publicHome;
        private Func<AlphaGoogleQaSession, AlphaGoogleQaSession.TrainingAccess> trainingFactory;
        private Func<AlphaGoogleQaSession, AlphaGoogleQaSession.ScrollsAccess> scrollsFactory;
        private AlphaScrollCatalog scrollDisplayCatalog;
        /// <summary>
        /// Set at the very start of Start, and every TryBind method refuses once it is true, so all
        /// binding has to happen before the first frame.
        /// </summary>
        private bool started;
        private BootAudioRuntime publicAudio;
        private AlphaGoogleHomePresenter publicAudioHome;
        /// <summary>
        /// The last context sent to the audio runtime; clearing it forces the next refresh to send
        /// the context again.
        /// </summary>
        private string publicAudioContext;

        /// <summary>
        /// Returns whether the origin was accepted; Awake ignores that result.
        /// </summary>
        internal bool ConfigureServiceOrigin() => AlphaServiceOrigin.TryConfigure(serviceOrigin);

        private void Awake() => ConfigureServiceOrigin();

        internal bool TryBindPublicCastle(HomeShellPresenter castle)
        {
            // A castle can bind only once, only after a public-transport battle binding, and only
            // when it sits on this same GameObject in public online visual mode.
            if (started || publicHome != null || economicBattle?.UsesPublicTransport != true
                || castle == null || castle.gameObject != gameObject
                || !castle.IsPublicOnlineVisualMode)
            {
                return false;
            }

            publicHome = castle;
            return true;
        }

        internal bool TryBindPublicScrolls(Func<AlphaGoogleQaSession, AlphaGoogleQaSession.ScrollsAccess> factory,
            byte[] catalog)
        {
            // Requires the castle to be bound first. The catalog is loaded before the factory is
            // stored, so the factory is only set if Load returns.
            if (started || scrollsFactory != null || publicHome == null
                || economicBattle?.UsesPublicTransport != true || factory == null)
            {
                return false;
            }
            scrollDisplayCatalog = AlphaScrollCatalog.Load(catalog);
            scrollsFactory = factory;
            return true;
        }

        internal bool TryBindPublicTraining(Func<AlphaGoogleQaSession, AlphaGoogleQaSession.TrainingAccess> factory)
        {
            if (started || trainingFactory != null || publicHome == null
                || economicBattle?.UsesPublicTransport != true || factory == null)
            {
                return false;
            }
            trainingFactory = factory;
            return true;
        }

        public bool TryBindEconomicBattle(GoogleQaEconomicBattleBinding binding)
        {
            // Example: with usePrivateQaTls false, only a binding that uses public transport
            // passes. The formation candidate must be enabled, and the binding must match the
            // parsed service origin.
            if (started || economicBattle != null || binding == null
                || binding.UsesPublicTransport == usePrivateQaTls
                || !enableFormationCandidate
                || !Uri.TryCreate(serviceOrigin, UriKind.Absolute, out Uri origin)
                || !binding.MatchesOrigin(origin))
            {
                return false;
            }
            economicBattle = binding;
            return true;
        }

        public bool TryPlayUiClick()
        {
            return isActiveAndEnabled && publicAudio != null
                && publicAudio.Play(PresentationSoundCue.UiClick);
        }

        public bool TryPlayBattleFeedback(UiBattleFeedbackCue cue)
        {
            if (!isActiveAndEnabled || publicAudio == null)
            {
                return false;
            }
            // Maps UI cues to sound cues: Move plays UnitSelect and MagicImpact plays Impact.
            // Unlisted cues return false and play nothing.
            switch (cue)
            {
                case UiBattleFeedbackCue.Physical:
                    return publicAudio.Play(PresentationSoundCue.Physical);
                case UiBattleFeedbackCue.Heal:
                    return publicAudio.Play(PresentationSoundCue.Heal);
                case UiBattleFeedbackCue.Move:
                    return publicAudio.Play(PresentationSoundCue.UnitSelect);
                case UiBattleFeedbackCue.MagicImpact:
                    return publicAudio.Play(PresentationSoundCue.Impact);
                case UiBattleFeedbackCue.Turn:
                    return publicAudio.Play(PresentationSoundCue.Turn);
                default:
                    return false;
            }
        }

        private void Start()
        {
            // Set before validation, so a failed start still blocks any later binding.
            started = true;
            if (!Uri.TryCreate(serviceOrigin, UriKind.Absolute, out Uri origin)
                || origin.Scheme != Uri.UriSchemeHttps || origin.IsLoopback
                || origin.UserInfo.Length != 0 || origin.AbsolutePath != "/"
                || origin.Query.Length != 0 || origin.Fragment.Length != 0)
            {
                Debug.LogError("The Alpha QA entry has no valid HTTPS configuration.", this);
                return;
            }

            Func<AlphaGoogleQaSession> factory;
            // SelectSessionFactory throws ArgumentException for conflicting settings and
            // FormatException for bad Base64. Either way the error is logged and no UI is built.
            try
            {
                factory = SelectSessionFactory(origin);
            }
            catch (Exception exception) when (exception is ArgumentException
                || exception is FormatException)
            {
                Debug.LogError(
                    "The Alpha QA entry has an invalid private TLS configuration.", this);
                return;
            }
            if (publicHome != null && GetComponent<AlphaWindowDisplay>() == null)
            {
                // Public Alpha is windowed.
                gameObject.AddComponent<AlphaWindowDisplay>();
            }
            GameObject cameraObject = new GameObject("Alpha Background",
                typeof(Camera));
            Camera camera = cameraObject.GetComponent<Camera>();
            camera.transform.SetParent(transform, false);
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(0.025f, 0.045f, 0.07f);
            // A culling mask of zero draws no layers, so the camera only clears to the solid
            // colour behind the overlay canvas.
            camera.cullingMask = 0;

            AlphaGoogleQaInput.Create(transform);
            GameObject canvasObject = new GameObject("Alpha Canvas",
                typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler),
                typeof(GraphicRaycaster));
            canvasObject.transform.SetParent(transform, false);
            Canvas canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            CanvasScaler scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1280f, 720f);
            // 0.5 weights width and height equally when scaling from the 1280x720 reference.
            scaler.matchWidthOrHeight = 0.5f;
            GameObject safeObject = new GameObject("Alpha Safe Area",
                typeof(RectTransform));
            // Starts stretched over the whole canvas; LateUpdate later narrows its anchors to
            // Screen.safeArea.
            safeCanvas = (RectTransform)safeObject.transform;
            safeCanvas.SetParent(canvasObject.transform, false);
            safeCanvas.anchorMin = Vector2.zero;
            safeCanvas.anchorMax = Vector2.one;
            safeCanvas.offsetMin = Vector2.zero;
            safeCanvas.offsetMax = Vector2.zero;

            AlphaGoogleHomePresenter home =
                GetComponent<AlphaGoogleHomePresenter>();
            try
            {
                // All Enable and Configure calls run before Initialize. The private battle entry
                // is enabled in private TLS mode or whenever a battle binding exists.
                if (usePrivateQaTls || economicBattle != null)
                {
                    home.EnablePrivateBattleEntry(camera, economicBattle);
                }
                if (publicHome != null)
                {
                    home.EnablePublicCastle(publicHome, (RectTransform)canvasObject.transform, camera);
                }
                if (trainingFactory != null)
                {
                    home.ConfigurePublicTraining(trainingFactory);
                }
                if (scrollsFactory != null)
                {
                    home.ConfigurePublicScrolls(scrollsFactory, scrollDisplayCatalog);
                }
                // Equipment has no binding of its own; it is configured exactly when scrolls are
                // bound.
                if (scrollsFactory != null)
                {
                    home.ConfigurePublicEquipment(owner => owner.OpenPublicEquipment());
                }
                // The formation factory is passed only when the candidate flag is set. The session
                // factory is null in public mode without a battle binding.
                home.Initialize(safeCanvas, origin,
                    enableFormationCandidate
                        ? new Func<AlphaGoogleQaSession, CancellationToken, AlphaCrossroadsFormation>(CreateFormation)
                        : null, factory);
                // Audio starts only for a bound castle on public transport.
                if (publicHome != null && economicBattle?.UsesPublicTransport == true)
                {
                    StartPublicAudio(home);
                }
            }
            catch (ArgumentException) when (usePrivateQaTls)
            {
                Debug.LogError("The Alpha QA entry could not create its private TLS session.", this);
            }
        }

        public bool OfferPrivateBattle(GoogleQaHomeBattleOffer offer)
        {
            if (!usePrivateQaTls || offer == null)
            {
                return false;
            }
            // Private offers are taken only in private TLS mode, and only while no battle binding
            // is set.
            return economicBattle == null
                && GetComponent<AlphaGoogleHomePresenter>().AcceptPrivateBattle(offer);
        }

        public bool OfferPrivateSnapshot(GoogleQaHomeSnapshotOffer offer)
        {
            return usePrivateQaTls && economicBattle == null && offer != null && GetComponent<AlphaGoogleHomePresenter>().AcceptPrivateSnapshot(offer);
        }

        private Func<AlphaGoogleQaSession> SelectSessionFactory(Uri origin)
        {
            // Public mode rejects any private TLS setting. It returns null without a battle
            // binding, or else a factory that opens sessions through the binding.
            if (!usePrivateQaTls)
            {
                if (!string.IsNullOrEmpty(privateQaRootDer)
                    || !string.IsNullOrEmpty(privateQaRootSha256)
                    || !string.IsNullOrEmpty(privateQaLeafSha256))
                {
                    throw new ArgumentException("Private TLS settings require explicit QA mode.");
                }
                return economicBattle == null ? (Func<AlphaGoogleQaSession>)null
                    : () => economicBattle.CreateSession(origin);
            }
            // The origin check comes first, so a battle binding cannot make private TLS accept
            // another origin.
            if (!AlphaGoogleQaSession.MatchesPrivateQaOrigin(origin))
            {
                throw new ArgumentException(
                    "Private TLS belongs to the configured QA origin.");
            }
            // A battle binding takes precedence: the root and hash settings are neither checked
            // nor used.
            if (economicBattle != null)
            {
                return () => economicBattle.CreateSession(origin);
            }
            if (string.IsNullOrEmpty(privateQaRootDer)
                || privateQaRootDer.Length > 21848)
            {
                throw new ArgumentException("A bounded public root is required.");
            }
            // Decoded once here, and every session the closure creates reuses this same array.
            byte[] root = Convert.FromBase64String(privateQaRootDer);
            return () => AlphaGoogleQaSession.CreatePrivateQaSession(
                origin, root, privateQaRootSha256, privateQaLeafSha256);
        }

        private static AlphaCrossroadsFormation CreateFormation(
            AlphaGoogleQaSession owner, CancellationToken lifetime)
        {
            // Ties reads and saves to the given session and lifetime token, converting between QA
            // and home snapshot types.
            return new AlphaCrossroadsFormation(
                token => ReadFormation(owner, token),
                (request, token) => SaveFormation(owner, request, token), lifetime);
        }

        private static async Task<AlphaFormationSnapshot> ReadFormation(
            AlphaGoogleQaSession owner, CancellationToken token)
        {
            return ToHomeSnapshot(await owner.ReadFormationAsync(token));
        }

        private static async Task<AlphaFormationSnapshot> SaveFormation(
            AlphaGoogleQaSession owner, AlphaFormationSave request,
            CancellationToken token)
        {
            try
            {
                return ToHomeSnapshot(await owner.SaveFormationAsync(request.ExpectedVersion,
                    request.Selection.Select(slot =>
                            new AlphaQaFormationSlot(slot.SlotIndex, slot.UnitInstanceId))
                        .ToArray(), request.IdempotencyKey, token));
            }
            catch (AlphaGoogleQaException exception)
                when (exception.Status.HasValue)
            {
                AlphaFormationConflictException conflict =
                    AlphaFormationConflictException.FromResponse(
                        exception.Status.Value, exception.ResponseFields);
                if (conflict != null)
                {
                    throw conflict;
                }
                throw;
            }
        }

        private static AlphaFormationSnapshot ToHomeSnapshot(
            AlphaQaFormationSnapshot snapshot)
        {
            return new AlphaFormationSnapshot(snapshot.Version,
                snapshot.Selection.Select(slot => new AlphaFormationSlot(
                    slot.SlotIndex, slot.UnitInstanceId)).ToArray());
        }

        private void StartPublicAudio(AlphaGoogleHomePresenter home)
        {
            // Kept outside the try block so that a failure after Create can dispose the runtime
            // and leave both fields null.
            BootAudioRuntime created = null;
            try
            {
                PresentationAudioCatalog catalog =
                    Resources.Load<PresentationAudioCatalog>("BattleEvolutionAudio");
                // A missing catalog leaves audio off without a warning.
                if (catalog == null)
                {
                    return;
                }
                created = BootAudioRuntime.Create(transform, catalog, (IAudioPreferenceStore)null);
                home.ConfigurePublicAudio(created);
                publicAudio = created;
                publicAudioHome = home;
                RefreshPublicAudio();
            }
            catch (Exception exception) when (exception is ArgumentException
                || exception is InvalidOperationException
                || exception is UnityException)
            {
                if (created != null)
                {
                    created.Dispose();
                }
                publicAudio = null;
                publicAudioHome = null;
                Debug.LogWarning("Public Alpha presentation audio is unavailable.", this);
            }
        }

        private void RefreshPublicAudio()
        {
            if (publicAudio == null || !publicAudio.isActiveAndEnabled)
            {
                return;
            }
            // The sign-in screen takes priority over battle, and battle over home. The context is
            // null when the home presenter is missing or inactive.
            string context = publicAudioHome != null && publicAudioHome.isActiveAndEnabled
                ? (publicAudioHome.IsPublicSignInPresented
                    ? "DALVEREX/ALPHA/LOGIN"
                    : publicAudioHome.IsPublicBattlePresented
                        ? "Assets/_Game/Scenes/10_Battle.unity"
                        : "Assets/_Game/Scenes/01_Home.unity")
                : null;
            // Ordinal compare, so SetContext runs only when the context changes rather than on
            // every frame.
            if (StringComparer.Ordinal.Equals(context, publicAudioContext))
            {
                return;
            }
            publicAudio.SetContext(context);
            publicAudioContext = context;
        }

        private void OnEnable()
        {
            if (publicAudio == null)
            {
                return;
            }
            publicAudio.enabled = true;
            // Cleared so the context is sent again after re-enabling, even if the screen has not
            // changed.
            publicAudioContext = null;
            RefreshPublicAudio();
        }

        private void OnDisable()
        {
            if (publicAudio != null)
            {
                publicAudio.enabled = false;
            }
            publicAudioContext = null;
        }

        private void OnDestroy()
        {
            if (publicAudio != null)
            {
                publicAudio.Dispose();
            }
            // Both fields are nulled, so later refreshes and cue requests do nothing.
            publicAudio = null;
            publicAudioHome = null;
        }

        private void LateUpdate()
        {
            // Runs every frame, before the guards that stop the safe-area update.
            RefreshPublicAudio();
            if (safeCanvas == null || Screen.width < 1 || Screen.height < 1)
            {
                return;
            }

            Rect safeArea = Screen.safeArea;
            if (safeArea.width <= 0f || safeArea.height <= 0f)
            {
                return;
            }
            // Example: on a 2000x1000 screen with a safe area spanning x 100–1900 and y 0–950,
            // anchorMin is (0.05, 0) and anchorMax is (0.95, 0.95).
            Vector2 min = new Vector2(safeArea.xMin / Screen.width,
                safeArea.yMin / Screen.height);
            Vector2 max = new Vector2(safeArea.xMax / Screen.width,
                safeArea.yMax / Screen.height);
            // Skips assigning the anchors when they already match the safe area.
            if (safeCanvas.anchorMin == min && safeCanvas.anchorMax == max)
            {
                return;
            }
            safeCanvas.anchorMin = min;
            safeCanvas.anchorMax = max;
        }
    }
}
