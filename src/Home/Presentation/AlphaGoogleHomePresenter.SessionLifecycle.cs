/*
 * Runs the signed-in life of the home screen: it shows a fetched profile page and roster, opens
 * and closes the formation panel, and maps sign-in failures to messages. It can also replace
 * sign-in with a blocking reconciliation screen, and it tears the UI and session down on quit,
 * disable or destroy. The `operation` token source marks the request in flight: Owns tests whether
 * an attempt still holds it, and Finish clears it, refreshes controls and completes any quit
 * drain. WantsToQuit refuses the first quit and hands off to QuitWhenDrained. That method cancels
 * the running operation, waits for Finish or Release to complete the drain, ends the server
 * session if an account remains, and then quits for real.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.Characters.CombatKits;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.Items.Presentation;
using IxlaLix.Tactics.OnlinePve02.Presentation;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.UI.Presentation;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxlaLix.Tactics.Home.Presentation
{
    public sealed partial class AlphaGoogleHomePresenter : MonoBehaviour, IPrivateQaUiFontOwner
    {
        int equipmentSlotFilter = -1;
        int equipmentSetFilter = -1;
        int equipmentRarityFilter = -1;
        readonly List<Image> victoryRarityPips = new List<Image>();
        bool founderPixCommercial = true;
        readonly Button[] founderPixOffers = new Button[4];
        /// <summary>
        /// A guide counts as seen only when its PlayerPrefs key holds exactly 1. The key is the
        /// prefix plus the id in "N" format, which is 32 hex digits with no hyphens. A key that was
        /// never written reads as the default 0.
        /// </summary>
        Func<Guid, bool> guideSeen = id => PlayerPrefs.GetInt("DALVEREX.Alpha.Guide.v1." + id.ToString("N"), 0) == 1;
        /// <summary>
        /// Writes 1 under the same key that guideSeen reads and saves at once. Any exception is
        /// swallowed, so a failed write only means the guide counts as unseen again later.
        /// </summary>
        Action<Guid> guideMarkSeen = id =>
        {
            try
            {
                PlayerPrefs.SetInt("DALVEREX.Alpha.Guide.v1." + id.ToString("N"), 1);
                PlayerPrefs.Save();
            }
            catch (Exception)
            {
            }
        };
        string worldElement = "Wind";
        int worldFloor = 1;
        /// <summary>
        /// These three arrays are parallel by index: the internal element key, its Portuguese label
        /// and its tint. For example, index 2 gives "Wind", "Vento" and a green colour, so all
        /// three must stay the same length and order.
        /// </summary>
        static readonly string[] WorldElements = { "Fire", "Water", "Wind", "Light", "Dark" };
        static readonly string[] WorldElementNames = { "Fogo", "Água", "Vento", "Luz", "Escuridão" };
        static readonly Color32[] WorldElementColors =
        {
            new Color32(228, 115, 69, 255),
            new Color32(97, 175, 225, 255),
            new Color32(107, 199, 144, 255),
            new Color32(235, 203, 114, 255),
            new Color32(181, 136, 217, 255)
        };
        readonly Dictionary<Guid, string> reconnectPresetContexts = new Dictionary<Guid, string>();
        /// <summary>
        /// Keyed by account id, since Present looks up page.AccountId here. Release clears it along
        /// with the pending-start token source.
        /// </summary>
        readonly Dictionary<Guid, GoogleQaPendingStart> pendingStarts = new Dictionary<Guid, GoogleQaPendingStart>();

        /// <summary>
        /// Serializable with public fields, so Unity serialization can fill it. Each floor row
        /// carries its floor number and an int weight array.
        /// </summary>
        [Serializable]
        sealed class DungeonLootDocument
        {
            public string schema;
            public int revision;
            public string[] rarities;
            public DungeonLootRow[] floors;
        }

        [Serializable]
        sealed class DungeonLootRow
        {
            public int floor;
            public int[] weights;
        }
        /// <summary>
        /// Holds a snapshot and save pair per id. Release clears it.
        /// </summary>
        readonly Dictionary<Guid, (AlphaFormationSnapshot Snapshot, AlphaFormationSave Save)> reconnects =
            new Dictionary<Guid, (AlphaFormationSnapshot Snapshot, AlphaFormationSave Save)>();
        /// <summary>
        /// Applies one fetched profile page. It installs the public unit name and details resolvers
        /// on both views, then records `after` (the cursor used for this page) and `nextCursor`. It
        /// refreshes the open formation roster, the profile and the public unit list, then resets
        /// the training unit index to 0 and refreshes the training and scroll UI.
        /// </summary>
        void Present(
            AlphaGoogleQaProfile page,
            Guid? cursor)
        {
            {
                profile.SetPublicUnitNameResolver(PublicCollectedUnitName);
                profile.SetPublicUnitDetailsResolver(PublicCollectedUnitDetails);
                formationPanel?.SetUnitNameResolver(PublicCollectedUnitName);
                formationPanel?.SetUnitDetailsResolver(PublicCollectedUnitDetails);
                // A null cursor means the first page, so after.HasValue is false and the profile
                // and roster get no backward paging.
                after = cursor;
                nextCursor = page.NextCursor;
                // The roster page is cached only while a formation exists. OpenFormation later
                // reads rosterPage to fill the panel at once.
                if (formation != null)
                {
                    rosterPage = page;
                    if (formationPanel.IsOpen)
                    {
                        formationPanel.SetRoster(
                            page.OwnedUnits,
                            after.HasValue,
                            nextCursor.HasValue);
                        // An empty status clears any earlier roster error left by
                        // ReportRosterFailure.
                        formationPanel.SetRosterStatus("");
                    }
                }
                profile.Show(page);
                if (publicUnits?.IsOpen == true) RefreshPublicUnits();
                profile.SetControls(
                    after.HasValue,
                    nextCursor.HasValue,
                    true);
                if (publicHome != null)
                {
                    publicHome.ShowPublicOnlineProfile(
                        page.DisplayName,
                        page.ProfileXp);
                }
                trainingUnitIndex = 0;
                RefreshTrainingUi();
                RefreshScrollUi();
                // An account whose start is still unconfirmed sees the UnconfirmedStart status
                // again after every page refresh.
                if (pendingStarts.ContainsKey(page.AccountId))
                    profile.SetStatus(UnconfirmedStart);
            }
        }

        /// <summary>
        /// Does nothing while quitting, while an operation is running, when signed out, when there
        /// is no formation, or while a castle drain is unconfirmed. Otherwise it shows the cached
        /// roster, swaps the profile for the panel and starts a formation reload.
        /// </summary>
        void OpenFormation()
        {
            if (quitting || operation != null || accountId == Guid.Empty
                || formation == null
                || publicCastleDrainUnconfirmed)
            {
                return;
            }
            formationPanel.SetRoster(
                rosterPage.OwnedUnits,
                after.HasValue,
                nextCursor.HasValue);
            profile.SetVisible(false);
            formationPanel.SetVisible(true);
            RunFormation(FormationAction.Reload);
        }

        /// <summary>
        /// Does nothing while quitting, while an operation runs, or when the panel is closed. A
        /// panel opened from the world (worldFormationOpen) returns to the world view and refreshes
        /// it; otherwise the profile reappears.
        /// </summary>
        void CloseFormation()
        {
            if (quitting || operation != null || formationPanel?.IsOpen != true) return;
            formationPanel.SetVisible(false);
            if (worldFormationOpen)
            {
                worldFormationOpen = false;
                worldRoot.gameObject.SetActive(true);
                RefreshWorld();
            }
            else profile.SetVisible(true);
        }

        /// <summary>
        /// With no pending send, the status is a generic retry message. When a send is still
        /// unconfirmed, CanRetryPending decides between asking for the same send again and asking
        /// for a formation reload first.
        /// </summary>
        void ShowFormationFailure()
        {
            string detail =
                "Não foi possível atualizar a formação. Tente novamente.";
            if (formation.Pending != null)
            {
                detail = formation.CanRetryPending
                    ? "Envio sem confirmação. Repita o mesmo envio para verificar."
                    : "Envio sem confirmação. Recarregue a formação para poder repetir o envio.";
            }
            formationPanel.SetStatus(detail);
        }

        /// <summary>
        /// Hides every sub-screen, clears the public flags, retires the battle and drops the
        /// formation, roster and panel state. Finally it cancels and disposes the formation
        /// lifetime token.
        /// </summary>
        void RetireFormation()
        {
            HideTraining();
            HideScrolls();
            HideEquipment();
            HidePublicCastle();
            HideWorld();
            if (pauseRoot != null) pauseRoot.gameObject.SetActive(false);
            publicProfileUnavailable = false;
            publicCastleDrainUnconfirmed = false;
            publicHome?.SetPublicOnlineNotice(null);
            RetireBattle();
            formation = null;
            rosterPage = null;
            refreshFormationRoster = false;
            if (formationPanel != null)
            {
                formationPanel.SetVisible(false);
                formationPanel.Reset();
            }
            // The field is nulled before Cancel, so cancellation callbacks, which run
            // synchronously inside Cancel, already see no lifetime. Cancel wraps callback
            // exceptions in AggregateException, which is ignored, and finally disposes the source
            // in every case.
            CancellationTokenSource lifetime = formationLifetime;
            formationLifetime = null;
            if (lifetime == null) return;
            try
            {
                lifetime.Cancel();
            }
            catch (AggregateException) { }
            finally { lifetime.Dispose(); }
        }

        /// <summary>
        /// Sends the error to the formation panel when it is open, otherwise to the profile status.
        /// </summary>
        void ReportRosterFailure()
        {
            if (formationPanel?.IsOpen == true)
            {
                formationPanel.SetRosterStatus(
                    "Não foi possível carregar a coleção. Tente novamente.");
            }
            else profile.SetStatus("Não foi possível carregar a coleção. Tente novamente.");
        }

        /// <summary>
        /// HTTP 400 asks the user to check the invite code, 401 asks for a new sign-in, and 403
        /// points to the invited Google account; each keeps the Ready phase. Any other code,
        /// including null when there was no response, shows Unavailable with an empty detail.
        /// </summary>
        void ShowSignInFailure(HttpStatusCode? status)
        {
            if (status == HttpStatusCode.BadRequest)
            {
                ShowSignIn(
                    AlphaGoogleSignInPhase.Ready,
                    "Confira o código do convite e tente novamente.");
            }
            else if (status == HttpStatusCode.Unauthorized)
            {
                ShowSignIn(
                    AlphaGoogleSignInPhase.Ready,
                    "A autorização expirou ou foi recusada. Tente entrar novamente.");
            }
            else if (status == HttpStatusCode.Forbidden)
            {
                ShowSignIn(
                    AlphaGoogleSignInPhase.Ready,
                    "Use a conta Google convidada ou procure o suporte da Alpha.");
            }
            else ShowSignIn(AlphaGoogleSignInPhase.Unavailable);
        }

        /// <summary>
        /// Clears the account and cursors as ShowSignIn does, but then blocks sign-in with a
        /// full-screen message to contact support. While quitting, it only logs the unconfirmed
        /// revocation and builds no UI.
        /// </summary>
        void ShowReconciliation()
        {
            RetireFormation();
            accountId = Guid.Empty;
            after = nextCursor = null;
            profile.Clear();
            if (quitting)
            {
                LogUnconfirmedQuit();
                return;
            }
            profile.SetVisible(false);
            signInHost.gameObject.SetActive(false);
            // Anchors 0,0 to 1,1 fill the parent. raycastTarget on the panel makes it catch clicks
            // aimed at anything behind it.
            reconciliationView = Place(signInHost.parent, "Alpha Sign-in Reconciliation", 0, 0, 1, 1);
            FantasyUiTheme.AddPanel(reconciliationView, FantasyUiTheme.Midnight).raycastTarget = true;
            TextMeshProUGUI message = FantasyUiTheme.CreateText(
                Place(reconciliationView, "Alpha Reconciliation Message Region", .10f, .35f, .90f, .65f),
                "Alpha Reconciliation Message",
                "A confirmação da sessão está pendente. Procure o suporte da Alpha antes de tentar entrar novamente.",
                24,
                FantasyUiTheme.Ivory,
                TextAlignmentOptions.Center);
            // The text auto-sizes between 14 and 24 points inside the band 10%–90% wide and
            // 35%–65% high.
            message.enableAutoSizing = true;
            message.fontSizeMin = 14;
            message.fontSizeMax = 24;
        }
        /// <summary>
        /// Closes the shop and audio settings, retires the formation and clears the account and
        /// cursors. While quitting, it stops before touching the profile or sign-in UI. An empty
        /// detail clears any earlier failure text.
        /// </summary>
        void ShowSignIn(
            AlphaGoogleSignInPhase phase,
            string detail = "")
        {
            HideFounderShop();
            HidePublicAudioSettings();
            RetireFormation();
            accountId = Guid.Empty;
            after = nextCursor = null;
            if (quitting) return;
            profile.Clear();
            profile.SetVisible(false);
            signIn.Show(phase);
            signInDetail.text = detail;
            signInHost.gameObject.SetActive(true);
        }

        /// <summary>
        /// `this != null` uses Unity's destroyed-object check. An attempt that Release cleared, or
        /// that a newer operation replaced, no longer owns the screen.
        /// </summary>
        bool Owns(CancellationTokenSource attempt)
        {
            return this != null && session != null && operation == attempt;
        }

        /// <summary>
        /// Always disposes the attempt, but only the current attempt clears `operation` and
        /// refreshes controls. A stale attempt that finishes late therefore cannot clobber a newer
        /// one. CompleteQuitDrain wakes a QuitWhenDrained that is waiting on this operation.
        /// </summary>
        void Finish(CancellationTokenSource attempt)
        {
            bool current = operation == attempt;
            if (current) operation = null;
            attempt.Dispose();
            if (current)
            {
                if (publicHome != null) RefreshBattleButtons();
                RefreshTrainingUi();
                RefreshScrollUi();
                CompleteQuitDrain();
            }
        }

        /// <summary>
        /// Returning true lets the application quit. Quit is allowed at once when allowQuit is set,
        /// when there is no session, or when the user is signed out and idle. Further requests are
        /// refused while quitting. In every other case QuitWhenDrained is started; it later sets
        /// allowQuit and calls Application.Quit, so that second pass returns true.
        /// </summary>
        bool WantsToQuit()
        {
            if (allowQuit || session == null) return true;
            if (quitting) return false;
            if (operation == null && accountId == Guid.Empty) return true;
            // An unfinished public battle turns the quit into the pause menu with a confirmation
            // prompt, but only when idle. The quit is refused either way, and quitting is not set.
            if (publicHome != null && battleVisible && economicShell != null
                && !economicShell.IsPublicBattleCompleted)
            {
                if (operation == null)
                {
                    OpenBattlePause();
                    battleQuitRequested = true;
                    pauseConfirming = true;
                    RefreshBattlePause();
                }
                return false;
            }
            quitting = true;
            QuitWhenDrained(session);
            return false;
        }

        /// <summary>
        /// async void, because it starts from the quit handler and nothing awaits it. It locks the
        /// profile and panel controls and shows a closing status before waiting for the current
        /// operation.
        /// </summary>
        async void QuitWhenDrained(AlphaGoogleQaSession owner)
        {
            signIn.Show(AlphaGoogleSignInPhase.Canceling);
            if (formationPanel?.IsOpen == true)
            {
                formationPanel.SetControls(true, formation);
                formationPanel.SetStatus("Encerrando a sessão…");
            }
            profile.SetControls(false, false, false);
            profile.SetStatus("Encerrando a sessão…");
            CancellationTokenSource attempt = operation;
            if (attempt != null)
            {
                // RunContinuationsAsynchronously keeps TrySetResult in Finish or Release from
                // running the rest of this method inline on their call stacks.
                TaskCompletionSource<bool> drain = quitDrain =
                    new TaskCompletionSource<bool>(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                // A logout already in flight is left to finish on its own rather than being
                // cancelled.
                if (!logoutInFlight)
                {
                    try
                    {
                        attempt.Cancel();
                    }
                    catch (AggregateException) { }
                }
                await drain.Task;
            }
            // Release nulls `session` and completes the drain, so after a teardown this check
            // returns instead of quitting.
            if (this == null || session != owner) return;
            if (accountId != Guid.Empty)
            {
                // A fresh operation makes the EndSession attempt the owner, so Owns(current) holds
                // during it and other actions stay blocked. Finish then clears it.
                CancellationTokenSource current = operation =
                    new CancellationTokenSource();
                try
                {
                    await EndSession(owner, current, AlphaGoogleSignInPhase.Ready);
                }
                finally { Finish(current); }
            }
            // Yields once, then re-checks the component and session, since either can change
            // across the awaits.
            await Task.Yield();
            if (this == null || session != owner) return;
            allowQuit = true;
            Application.Quit();
        }

        /// <summary>
        /// The field is swapped to null first, so each drain completes at most once. TrySetResult
        /// also tolerates a task that is already complete.
        /// </summary>
        void CompleteQuitDrain()
        {
            TaskCompletionSource<bool> drain = quitDrain;
            quitDrain = null;
            if (drain == null) return;
            drain.TrySetResult(true);
        }

        static void LogUnconfirmedQuit()
        {
            Debug.LogWarning(
                "A revogação da sessão no servidor não foi confirmada antes da saída da Alpha.");
        }

        /// <summary>
        /// OnDisable releases only when publicHome is set, while OnDestroy always releases.
        /// </summary>
        void OnDisable()
        {
            if (publicHome != null) Release();
        }

        void OnDestroy()
        {
            Release();
        }

        /// <summary>
        /// Captures `operation` and `session` before clearing them, so Owns turns false for any
        /// in-flight attempt while the UI is torn down. The captured objects are cancelled and
        /// disposed only at the end.
        /// </summary>
        void Release()
        {
            Application.wantsToQuit -= WantsToQuit;
            CancellationTokenSource attempt = operation;
            AlphaGoogleQaSession owner = session;
            ReleaseDungeonScrollReward();
            ReleasePlayGuide();
            ReleaseWorldNavigation();
            HideBattleLoading(battleLoadingOwner);
            if (battleLoadingRoot != null)
            {
                Destroy(battleLoadingRoot.gameObject);
                battleLoadingRoot = null;
                battleLoadingSpinner = null;
                battleLoadingHint = null;
            }
            operation = null;
            session = null;
            accountId = Guid.Empty;
            after = nextCursor = null;
            RetireFormation();
            // Same cancel-then-dispose pattern as the formation lifetime: an AggregateException
            // from callbacks is ignored, and disposal and nulling happen regardless.
            try
            {
                pendingStartLifetime?.Cancel();
            }
            catch (AggregateException) { }
            finally
            {
                pendingStartLifetime?.Dispose();
                pendingStartLifetime = null;
            }
            pendingStarts.Clear();
            formationPanel?.Dispose();
            formationPanel = null;
            createFormation = null;
            reconnects.Clear();
            if (privateFont != null) Destroy(privateFont);
            privateFont = null;
            ReleasePublicUnits();
            ReleaseTraining();
            ReleaseScrolls();
            ReleaseEquipment();
            HidePublicAudioSettings();
            publicAudioSettings?.Dispose();
            publicAudioSettings = null;
            if (publicAudioPanel != null) Destroy(publicAudioPanel.gameObject);
            publicAudioPanel = null;
            HideFounderShop();
            if (founderShop != null) Destroy(founderShop.gameObject);
            founderShop = null;
            if (founderPixView != null) Destroy(founderPixView.gameObject);
            founderPixView = null;
            founderShopScroll = null;
            founderCopyStatus = null;
            if (publicHome != null) publicHome.RetirePublicOnline();
            publicHome = null;
            signIn?.Dispose();
            signIn = null;
            profile?.Dispose();
            profile = null;
            if (signInHost != null)
            {
                signInHost.gameObject.SetActive(false);
                Destroy(signInHost.gameObject);
            }
            signInHost = null;
            signInDetail = null;
            if (reconciliationView != null)
            {
                reconciliationView.gameObject.SetActive(false);
                Destroy(reconciliationView.gameObject);
            }
            reconciliationView = null;
            // The nested finally blocks dispose the session even if Cancel throws, and complete
            // the quit drain even if Dispose throws. A waiting QuitWhenDrained therefore always
            // resumes, finds session != owner and returns.
            try
            {
                attempt?.Cancel();
            }
            catch (AggregateException) { }
            finally
            {
                try
                {
                    owner?.Dispose();
                }
                finally
                {
                    CompleteQuitDrain();
                }
            }
        }

        /// <summary>
        /// Anchors a child to the given fractions of its parent with zero offsets, so it scales
        /// with the parent. For example, .10, .35, .90, .65 gives a central band 80% wide and 30%
        /// tall.
        /// </summary>
        static RectTransform Place(
            Transform parent,
            string name,
            float left,
            float bottom,
            float right,
            float top)
        {
            return FantasyUiTheme.CreateRect(
                parent,
                name,
                new Vector2(left, bottom),
                new Vector2(right, top),
                Vector2.zero,
                Vector2.zero);
        }

        sealed partial class ProfileView : IDisposable
        {
            readonly RectTransform root;
            readonly RectTransform card;
            readonly TextMeshProUGUI name;
            readonly TextMeshProUGUI xp;
            readonly TextMeshProUGUI profileTitle;
            readonly TextMeshProUGUI collectionTitle;
            readonly RectTransform collectionBody;
            readonly TextMeshProUGUI collection;
            readonly TextMeshProUGUI status;
            readonly ScrollRect scroll;
            RectTransform publicCards;
            readonly FantasyNavigationButton first;
            readonly FantasyNavigationButton more;
            readonly FantasyNavigationButton logout;
            readonly FantasyNavigationButton formationEntry;
            FantasyNavigationButton battleEntry;
            FantasyNavigationButton confirmBattle;
            FantasyNavigationButton publicCastleBack;
            FantasyNavigationButton trainingEntry;
            RectTransform returnHost;
            FantasyNavigationButton resumeBattle;
            Func<string, int, long, string> publicUnitDetailsResolver;
            Func<string, int, string> publicUnitNameResolver;

            /// <summary>
            /// The back button is created unavailable, and SetPublicCastleBack enables it later.
            /// </summary>
            internal void AddPublicCastleBack(Action onBack)
            {
                publicCastleBack = Button(card, "Alpha Back to Castle", "VOLTAR", "", .025f, .19f, onBack);
                publicCastleBack.SetAvailable(false, "");
                StylePublicMenuButton(publicCastleBack);
            }

            /// <summary>
            /// Skips SetAvailable when the state already matches.
            /// </summary>
            internal void SetPublicCastleBack(bool available)
            {
                if (publicCastleBack != null && publicCastleBack.IsAvailable != available)
                    publicCastleBack.SetAvailable(available, "");
            }

            internal void AddTrainingEntry(Action onTraining)
            {
                trainingEntry = Button(card, "Alpha Open Training", "Treinamento", "", .75f, .97f, onTraining);
                StylePublicMenuButton(trainingEntry);
                ReflowPublicActions();
            }

            /// <summary>
            /// Does nothing until publicCards exists. Then it hides the battle, confirm, formation
            /// and training buttons and moves the back button to the top-left, x .035–.18, y
            /// .90–.98.
            /// </summary>
            void ReflowPublicActions()
            {
                if (publicCards == null) return;
                foreach (FantasyNavigationButton action in new[] { battleEntry, confirmBattle, formationEntry, trainingEntry })
                {
                    if (action != null) action.gameObject.SetActive(false);
                }
                if (publicCastleBack != null)
                    Bounds((RectTransform)publicCastleBack.transform, .035f, .9f, .18f, .98f);
            }

            internal void SetPublicCollectionActions(bool available)
            {
                formationEntry?.SetAvailable(available, "");
                trainingEntry?.SetAvailable(available, "");
                SetPublicCastleBack(available);
            }

            /// <summary>
            /// Does nothing when there is no resume button, which castle mode never creates.
            /// Availability is only updated while the button is visible.
            /// </summary>
            internal void SetSnapshotControl(bool visible, bool enabled)
            {
                if (resumeBattle == null) return;
                if (resumeBattle.gameObject.activeSelf != visible)
                    resumeBattle.gameObject.SetActive(visible);
                if (visible && resumeBattle.IsAvailable != enabled)
                    resumeBattle.SetAvailable(enabled, "");
            }

            /// <summary>
            /// Builds the entry, confirm and optional resume buttons, plus a return button in a
            /// separate host on root's parent. The host gets an override-sorting Canvas at order
            /// 32767, the highest sorting order, so it draws above other canvases. It also gets a
            /// GraphicRaycaster, because a nested canvas needs its own raycaster to receive clicks.
            /// Castle mode moves the host to the top-right and labels it "PAUSAR"; the return
            /// button starts hidden.
            /// </summary>
            internal void AddBattleControls(
                bool economic,
                bool publicCastle,
                Action onPrepare,
                Action onConfirm,
                Action onReturn,
                Action onSnapshot)
            {
                // Button's own placement is overwritten with a shared slot at x .42–.70, y
                // .56–.64, and every button created here starts inactive.
                FantasyNavigationButton BattleButton(string objectName, string title, Action onClick)
                {
                    FantasyNavigationButton button = Button(card, objectName, title, "", .42f, .7f, onClick);
                    RectTransform bounds = (RectTransform)button.transform;
                    bounds.anchorMin = new Vector2(.42f, .56f);
                    bounds.anchorMax = new Vector2(.7f, .64f);
                    button.gameObject.SetActive(false);
                    return button;
                }

                battleEntry = BattleButton("Alpha Prepare Battle", economic ? "Batalha 5×5" : "Preparar batalha", onPrepare);
                confirmBattle = BattleButton("Alpha Confirm Battle", economic ? "Nova batalha" : "Confirmar início", onConfirm);
                // In economic mode, confirm moves to x .20–.40 at the same height, so it sits left
                // of the entry button instead of on top of it.
                if (economic)
                {
                    RectTransform confirmBounds = (RectTransform)confirmBattle.transform;
                    confirmBounds.anchorMin = new Vector2(.2f, confirmBounds.anchorMin.y);
                    confirmBounds.anchorMax = new Vector2(.4f, confirmBounds.anchorMax.y);
                }
                if (!publicCastle)
                    resumeBattle = BattleButton("Alpha Resume Battle", "Consultar batalha", onSnapshot);
                returnHost = Place((RectTransform)root.parent, "Alpha Battle Return Host", .015f, .92f, .2f, .985f);
                Canvas returnCanvas = returnHost.gameObject.AddComponent<Canvas>();
                returnCanvas.overrideSorting = true;
                returnCanvas.sortingOrder = 32767;
                returnHost.gameObject.AddComponent<GraphicRaycaster>();
                if (publicCastle)
                {
                    returnHost.anchorMin = new Vector2(.86f, .925f);
                    returnHost.anchorMax = new Vector2(.985f, .99f);
                    returnHost.offsetMin = returnHost.offsetMax = Vector2.zero;
                }
                FantasyNavigationButton returnButton = FantasyNavigationButton.Create(
                    returnHost,
                    "Alpha Return From Battle",
                    publicCastle ? "PAUSAR" : "Voltar ao perfil",
                    "",
                    onReturn);
                RectTransform returnBounds = (RectTransform)returnButton.transform;
                returnBounds.anchorMin = Vector2.zero;
                returnBounds.anchorMax = Vector2.one;
                returnBounds.offsetMin = returnBounds.offsetMax = Vector2.zero;
                if (publicCastle) StylePublicMenuButton(returnButton);
                SetBattleReturn(false);
            }

            /// <summary>
            /// An unconfirmed-start retry gives "Consultar entrada" and "Repetir entrada".
            /// Otherwise a prior battle gives "Consultar batalha", no prior battle gives "Batalha
            /// 5×5", and confirm reads "Nova batalha". A missing "Label" child is skipped, and text
            /// is written only when it differs.
            /// </summary>
            internal void SetPublicBattleEntryLabel(bool hasPriorBattle, bool retryUnconfirmedStart = false)
            {
                if (battleEntry == null) return;
                TMP_Text entryLabel = battleEntry.transform.Find("Label")?.GetComponent<TMP_Text>();
                string entryText = retryUnconfirmedStart
                    ? "Consultar entrada"
                    : hasPriorBattle ? "Consultar batalha" : "Batalha 5×5";
                if (entryLabel != null && entryLabel.text != entryText) entryLabel.text = entryText;
                TMP_Text confirmLabel = confirmBattle?.transform.Find("Label")?.GetComponent<TMP_Text>();
                string confirmText = retryUnconfirmedStart ? "Repetir entrada" : "Nova batalha";
                if (confirmLabel != null && confirmLabel.text != confirmText) confirmLabel.text = confirmText;
            }
        }
    }
}
