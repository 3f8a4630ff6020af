/*
 * Runs the home screen's battle flow and its sign-in, roster and logout steps on one presenter. A
 * single `operation` token source serves as a lock for async work. Each async entry point refuses
 * to start while it is set, claims it with a fresh attempt, checks `Owns(attempt)` after every
 * await, and hands it to `Finish(attempt)` in a finally block. `LateUpdate` polls every frame: it
 * animates or hides the loading overlay and leaves or retires stale battles, then calls
 * `RefreshBattleButtons`. There are two battle paths: the economic path, where `economicBattle` is
 * set and works with `economicShell`, and the offer path, which uses `battleOffer` and
 * `snapshotOffer`. `Initialize` must run once before sign-in. `SignIn` sets `accountId`, and
 * `ReadPage` and `Logout` require it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Characters.CombatKits;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.Items.Presentation;
using IxlaLix.Tactics.SceneNavigation;
using IxlaLix.Tactics.OnlinePve02.Presentation;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.Session;
using IxlaLix.Tactics.UI.Presentation;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxlaLix.Tactics.Home.Presentation
{
    public sealed partial class AlphaGoogleHomePresenter : MonoBehaviour, IPrivateQaUiFontOwner
    {
        /// <summary>
        /// Runs each frame after Update. The loading overlay is checked first and on its own, so it
        /// is hidden or animated even when the battle branches below return early.
        /// </summary>
        private void LateUpdate()
        {
            if (battleLoadingRoot != null && battleLoadingRoot.gameObject.activeInHierarchy)
            {
                // The overlay is hidden once its owner no longer matches the running operation or
                // has been cancelled. Passing the owner itself means the identity check in
                // HideBattleLoading always passes, even when the owner is null.
                if (battleLoadingOwner == null
                    || operation != battleLoadingOwner
                    || battleLoadingOwner.IsCancellationRequested)
                    HideBattleLoading(battleLoadingOwner);
                else
                {
                    // Unscaled time keeps the spinner turning when Time.timeScale is zero. The
                    // spin is 100 degrees per second, clockwise: at 2.5 s the Z angle is -250.
                    battleLoadingSpinner.localRotation = Quaternion.Euler(
                        0f, 0f, -Time.unscaledTime * 100f);
                    // The hint changes after 4 seconds. An overlay shown at 10.0 s shows the first
                    // text until 13.99 s and the second from 14.0 s.
                    var elapsed = Time.unscaledTime - battleLoadingSince;
                    battleLoadingHint.text = elapsed < 4f
                        ? "Consultando acesso, formação e partida.\nAguarde um instante."
                        : "Aguardando confirmação e preparando o campo.\nSeu progresso permanece salvo.";
                }
            }
            // The economic path always returns here, so the snapshot and offer checks below run
            // only when economicBattle is null.
            if (economicBattle != null)
            {
                // A visible battle whose shell is missing or disposed sends the player back.
                if (battleVisible && (economicShell == null || economicShell.IsDisposed))
                    ReturnFromPrivateBattle();
                RefreshBattleButtons();
                return;
            }
            // A snapshot offer takes precedence. When it goes stale, a visible battle is left, and
            // otherwise everything is retired silently.
            if (snapshotOffer != null && accountId != Guid.Empty)
            {
                if (!snapshotOffer.IsCurrent)
                    if (battleVisible)
                        ReturnFromPrivateBattle();
                    else
                        RetireBattle();
            }
            else if (battleVisible && battleOffer?.IsCurrent != true)
                ReturnFromPrivateBattle();
            else if (operation == null && accountId != Guid.Empty
                     && battleOffer != null && !battleOffer.IsCurrent)
                RetireBattle();
            RefreshBattleButtons();
        }

        /// <summary>
        /// The four ticks run before the guard, so they run even when private battle is disabled or
        /// profile is null.
        /// </summary>
        private void RefreshBattleButtons()
        {
            TickDungeonScrollReward();
            TickBattleLease();
            RefreshVictoryChoice();
            RefreshCastleBattleRecovery();
            if (!privateBattleEnabled || profile == null) return;
            // During a visible economic battle the profile stays hidden. The return button is
            // offered only until the shell reports the public battle completed.
            if (economicBattle != null)
            {
                if (battleVisible)
                {
                    profile.SetVisible(false);
                    profile.SetBattleReturn(economicShell != null && !economicShell.IsPublicBattleCompleted);
                    return;
                }
                // The controls are shown only in the public castle, when not quitting and when the
                // loaded roster page belongs to the signed-in account. The primary action is
                // enabled for a new start or a reconcilable unconfirmed start, and it is clickable
                // only while no operation runs.
                var publicCastle = RefreshPublicCastleActions();
                TickPublicUnits();
                var canStart = economicBattle.CanStartAnotherBattle;
                var canReconcile = publicCastle
                    && economicBattle.CanRetryUnconfirmedStart(session, rosterPage);
                profile.SetBattleControls(
                    publicCastle
                        && !quitting
                        && accountId != Guid.Empty
                        && rosterPage?.AccountId == accountId,
                    canStart || canReconcile,
                    operation == null,
                    true);
                // The entry label tells a fresh start apart from a retry, but only when there is a
                // public home.
                if (publicHome != null)
                    profile.SetPublicBattleEntryLabel(canStart, canReconcile);
                return;
            }
            // Snapshot viewing needs a signed-in account and a readable snapshot offer. Its button
            // is clickable only while idle.
            profile.SetSnapshotControl(
                !quitting && accountId != Guid.Empty && snapshotOffer?.CanRead == true,
                operation == null);
            // Confirm is offered only once the offer reports ReadyForConfirmation. The &&
            // short-circuit keeps battleOffer from being dereferenced when it is null.
            var available = !quitting && accountId != Guid.Empty
                            && battleOffer?.IsAvailable == true;
            profile.SetBattleControls(
                available,
                available && battleOffer.ReadyForConfirmation,
                operation == null,
                false);
        }

        /// <summary>
        /// Async void, so every failure must be caught here. On the economic path a confirm press
        /// turns into a retry when an unconfirmed start can be retried, and the two flags are never
        /// both true. Examples: confirm with retry possible gives (false, true), confirm alone
        /// gives (true, false), and prepare gives (false, false).
        /// </summary>
        private async void OpenPrivateBattle(bool confirm)
        {
            if (economicBattle != null)
            {
                var retry = confirm && economicBattle.CanRetryUnconfirmedStart(session, rosterPage);
                await OpenEconomicBattleAsync(confirm && !retry, retry);
                return;
            }
            // The offer is captured locally so that, after the await, a comparison with
            // battleOffer detects whether it was replaced meanwhile.
            var offer = battleOffer;
            // confirm must equal ReadyForConfirmation. Prepare works only before the offer is
            // ready, and Confirm works only after.
            if (operation != null || quitting || accountId == Guid.Empty
                || offer?.IsAvailable != true
                || confirm != offer.ReadyForConfirmation) return;
            // Claiming the operation slot first makes the following RefreshBattleButtons disable
            // every action button.
            var attempt = operation = new CancellationTokenSource();
            RefreshBattleButtons();
            try
            {
                // The prepare path returns here, and the finally block still releases the attempt.
                if (!confirm)
                {
                    await offer.PrepareAsync(transform, attempt.Token);
                    return;
                }
                await offer.ConfirmAsync(attempt.Token);
                // The result is dropped if another operation took over, the offer was replaced or
                // the attempt was cancelled while confirming.
                if (!Owns(attempt) || offer != battleOffer || attempt.IsCancellationRequested) return;
                var shell = offer.StartedShell;
                // A missing or unready shell goes through the owning catch. There the
                // unconfirmed-start message is shown if a start may already exist.
                if (shell == null || !shell.IsReady)
                    throw new InvalidOperationException("The Start result needs reconciliation.");
                ShowPrivateBattle(shell);
            }
            catch (Exception) when (Owns(attempt))
            {
                // UnconfirmedStart is chosen when the offer or pendingStarts records a start for
                // the account. Otherwise a generic failure is shown.
                profile.SetStatus(offer.HasUnconfirmedStart
                    || pendingStarts.ContainsKey(offer.AccountId)
                    ? UnconfirmedStart
                    : "Não foi possível confirmar a batalha da Alpha.");
                RetireBattle();
            }
            catch (Exception) when (!Owns(attempt))
            {
                // Cancellation or logout owns this failure; it is not user feedback.
            }
            finally
            {
                // The slot is released on success, early return and failure alike.
                Finish(attempt);
            }
        }

        /// <summary>
        /// The overlay is built only when there is a public home. Otherwise battleLoadingRoot stays
        /// null, and both LateUpdate and ShowBattleLoading skip it.
        /// </summary>
        private void CreateBattleLoading(RectTransform parent)
        {
            if (publicHome == null) return;
            battleLoadingRoot = Place(parent, "Alpha Battle Loading", 0f, 0f, 1f, 1f);
            battleLoadingRoot.gameObject.SetActive(false);
            // An own canvas with override sorting at 32767, the top of the 16-bit sorting range,
            // draws the cover above other canvases. Its raycaster and the raycast-target backdrop
            // swallow clicks meant for the UI beneath.
            var cover = battleLoadingRoot.gameObject.AddComponent<Canvas>();
            cover.overrideSorting = true;
            cover.sortingOrder = 32767;
            battleLoadingRoot.gameObject.AddComponent<GraphicRaycaster>();
            FantasyUiTheme.AddPanel(battleLoadingRoot, new Color32(12, 28, 40, 255)).raycastTarget = true;
            // The card spans 68% of the width (0.16 to 0.84) and 50% of the height (0.25 to 0.75).
            var card = Place(battleLoadingRoot, "Battle Loading Card", 0.16f, 0.25f, 0.84f, 0.75f);
            FantasyUiTheme.AddPanel(card, new Color32(21, 49, 61, 255)).raycastTarget = false;
            TacticalUiDecoration.Add(card, "Loading frame", TacticalUiSymbol.Sword,
                Color.white, true);
            var spinner = TacticalUiDecoration.Add(
                card, "Preparing field", TacticalUiSymbol.Compass, FantasyUiTheme.Gold);
            battleLoadingSpinner = (RectTransform)spinner.transform;
            // A centred pivot at the card's 75% height point makes the 52-pixel icon rotate in
            // place.
            battleLoadingSpinner.anchorMin = battleLoadingSpinner.anchorMax = new Vector2(0.5f, 0.75f);
            battleLoadingSpinner.pivot = new Vector2(0.5f, 0.5f);
            battleLoadingSpinner.sizeDelta = new Vector2(52f, 52f);
            var title = FantasyUiTheme.CreateText(
                Place(card, "Loading heading", 0.06f, 0.43f, 0.94f, 0.62f),
                "Loading title", "Preparando batalha", 28f,
                FantasyUiTheme.Gold, TextAlignmentOptions.Center);
            title.fontStyle = FontStyles.Bold;
            // Auto sizing lets the title shrink from 28 down to 18 to fit the card.
            title.enableAutoSizing = true;
            title.fontSizeMin = 18f;
            title.fontSizeMax = 28f;
            battleLoadingHint = FantasyUiTheme.CreateText(
                Place(card, "Loading message", 0.08f, 0.17f, 0.92f, 0.43f),
                "Loading status", "", 16f, FantasyUiTheme.Ivory, TextAlignmentOptions.Center);
            battleLoadingHint.enableAutoSizing = true;
            battleLoadingHint.fontSizeMin = 12f;
            battleLoadingHint.fontSizeMax = 16f;
            // Rich text is off so the hint strings are shown literally.
            battleLoadingHint.richText = false;
            FantasyUiTheme.CreateText(
                Place(card, "Loading footer", 0.05f, 0.025f, 0.95f, 0.13f),
                "Loading footer text", "IXLALIX: TACTICS", 12f,
                FantasyUiTheme.Cyan, TextAlignmentOptions.Center).richText = false;
        }

        /// <summary>
        /// Only the attempt that currently owns the operation can show the overlay. The owner and
        /// start time recorded here drive LateUpdate's spin, hint switch and hide checks.
        /// </summary>
        private void ShowBattleLoading(CancellationTokenSource attempt)
        {
            if (battleLoadingRoot == null || !Owns(attempt)) return;
            battleLoadingOwner = attempt;
            battleLoadingSince = Time.unscaledTime;
            // The hint is reset to the first message so a reused overlay does not keep the late
            // text from an earlier attempt.
            battleLoadingHint.text = "Consultando acesso, formação e partida.\nAguarde um instante.";
            battleLoadingRoot.gameObject.SetActive(true);
            battleLoadingRoot.SetAsLastSibling();
        }

        /// <summary>
        /// Only the recorded owner can hide the overlay, so cleanup from an older attempt cannot
        /// hide the overlay of a newer one.
        /// </summary>
        private void HideBattleLoading(CancellationTokenSource attempt)
        {
            if (attempt != battleLoadingOwner) return;
            battleLoadingOwner = null;
            if (battleLoadingRoot != null) battleLoadingRoot.gameObject.SetActive(false);
        }

        /// <summary>
        /// The callbacks compare economicShell with this shell, so a callback raised by a replaced
        /// or retired shell does nothing.
        /// </summary>
        private void ShowPrivateBattle(F02ClientQaBattleShell shell)
        {
            if (shell == null || !shell.IsReady || accountId == Guid.Empty || quitting) return;
            if (economicBattle != null)
                shell.BindD1ResultReturn(() =>
                {
                    if (!quitting && battleVisible && economicShell == shell)
                        ReturnFromBattleResultToWorld();
                });
            if (economicBattle != null && publicHome != null && createEquipment != null)
                shell.BindD1VictoryEquipment(battle =>
                {
                    if (!quitting && battleVisible && economicShell == shell)
                        OpenVictoryEquipmentAfterBattle(battle);
                });
            // Every home surface is hidden. The profile stays hidden, but its return flag is set
            // for the battle screen.
            battleVisible = true;
            HideWorld();
            HidePublicCastle();
            if (publicHome != null)
            {
                HideTraining();
                HideScrolls();
                HideEquipment();
                formationPanel?.SetVisible(false);
                signInHost.gameObject.SetActive(false);
            }
            profile.SetVisible(false);
            if (homeBackground != null) homeBackground.enabled = false;
            profile.SetBattleReturn(true);
        }

        /// <summary>
        /// With a public home the drain-and-restore path takes over. Otherwise the confirmed reward
        /// summary is captured before retiring and shown as status. On the economic path it is also
        /// passed to the refresh so it survives the roster reload.
        /// </summary>
        private void ReturnFromPrivateBattle()
        {
            if (!battleVisible) return;
            if (publicHome != null)
            {
                ReturnToPublicCastle();
                return;
            }
            var completed = economicBattle?.ReadConfirmedRewardSummary();
            RetireBattle();
            if (accountId != Guid.Empty && !quitting)
            {
                profile.SetVisible(true);
                // A null summary clears the status line.
                profile.SetStatus(completed ?? "");
                if (economicBattle != null) ReadPage(null, true, completed);
            }
        }

        private async void ReturnToPublicCastle()
        {
            await ReturnToPublicCastleCoreAsync();
        }

        /// <summary>
        /// This refuses while any operation runs or a previous drain is still unconfirmed. The flag
        /// is cleared only on success, so after a failed return it stays set and every later call
        /// returns false. Session, page and shell are captured to check after the await.
        /// </summary>
        private async Task<bool> ReturnToPublicCastleCoreAsync(bool refreshProfile = true)
        {
            if (operation != null || quitting || publicCastleDrainUnconfirmed) return false;
            var owner = session;
            var page = rosterPage;
            var originalBattle = economicShell;
            publicCastleDrainUnconfirmed = true;
            var attempt = operation = new CancellationTokenSource();
            // The reward summary is read before RetireBattle runs.
            var reward = economicBattle.ReadConfirmedRewardSummary();
            var restored = false;
            try
            {
                // RetireBattle nulls economicShell, so the local originalBattle is the only
                // reference left for awaiting the drain.
                RetireBattle();
                profile.SetVisible(false);
                profile.SetControls(false, false, false);
                if (originalBattle == null)
                    throw new InvalidOperationException("The original battle drain is unavailable.");
                await originalBattle.DrainCompletion;
                // After the drain, the return is abandoned if the attempt lost ownership or the
                // session, page or public profile changed. When the attempt is still owned, the
                // finally block then shows the exit failure.
                if (!Owns(attempt) || quitting || attempt.IsCancellationRequested
                    || session != owner
                    || rosterPage != page
                    || !economicBattle.IsCurrentPublicProfile(owner, page)) return false;
                publicHome.SetPublicOnlineNotice(reward);
                ShowPublicCastle();
                publicCastleDrainUnconfirmed = false;
                restored = true;
            }
            catch (Exception)
            {
            }
            finally
            {
                // The nested finally makes Finish run even if one of the failure UI calls throws.
                try
                {
                    if (!restored && Owns(attempt) && !quitting)
                    {
                        HidePublicCastle();
                        profile.SetVisible(true);
                        profile.SetControls(false, false, true);
                        profile.SetPublicCollectionActions(false);
                        profile.SetStatus("Não foi possível confirmar a saída da batalha. Saia da conta e entre novamente.");
                    }
                }
                finally
                {
                    Finish(attempt);
                }
            }
            // ReadPage returns at once while operation is set, so the profile refresh is started
            // only after Finish has run.
            if (restored && refreshProfile && CanUsePublicCastle())
                ReadPage(null, true, reward);
            return restored;
        }

        /// <summary>
        /// Each field is nulled before its object is disposed, so code reached during disposal sees
        /// it gone. The try/finally pairs dispose the offer even if the panel throws, and the
        /// battle offer even if the shell throws.
        /// </summary>
        private void RetireBattle()
        {
            if (battleVisible)
            {
                battleVisible = false;
                profile?.SetBattleReturn(false);
                if (homeBackground != null) homeBackground.enabled = true;
            }
            var panel = snapshotPanel;
            snapshotPanel = null;
            var offer = snapshotOffer;
            snapshotOffer = null;
            try { panel?.Dispose(); }
            finally { offer?.Dispose(); }
            var shell = economicShell;
            economicShell = null;
            var battleOfferValue = battleOffer;
            battleOffer = null;
            try { shell?.Dispose(); }
            finally { battleOfferValue?.Dispose(); }
            RefreshBattleButtons();
        }

        /// <summary>
        /// This public overload runs without a formation factory, so no formation panel or
        /// formation button is created.
        /// </summary>
        public void Initialize(RectTransform safeCanvas, Uri admittedOrigin)
            => Initialize(safeCanvas, admittedOrigin, null);

        /// <summary>
        /// A second call throws before anything changes. Any failure while building the UI calls
        /// Release and then rethrows. sessionFactory replaces the default session, and a factory
        /// returning null is rejected.
        /// </summary>
        internal void Initialize(
            RectTransform safeCanvas,
            Uri admittedOrigin,
            Func<AlphaGoogleQaSession, CancellationToken, AlphaCrossroadsFormation> formationFactory,
            Func<AlphaGoogleQaSession> sessionFactory = null)
        {
            if (session != null) throw new InvalidOperationException("A sessão da Alpha já foi inicializada.");
            if (safeCanvas == null) throw new ArgumentNullException(nameof(safeCanvas));
            if (admittedOrigin == null) throw new ArgumentNullException(nameof(admittedOrigin));
            session = sessionFactory == null
                ? new AlphaGoogleQaSession(admittedOrigin)
                : sessionFactory() ?? throw new InvalidOperationException("A sessão de QA não foi criada.");
            createFormation = formationFactory;
            try
            {
                // The private font is ensured before any text element is created.
                if (privateBattleEnabled) EnsurePrivateFont(safeCanvas);
                signInHost = Place(safeCanvas, "Alpha Google Sign-in Host", 0, 0, 1, 1);
                signIn = new AlphaGoogleSignInPanel(
                    signInHost,
                    SignIn,
                    CancelSignIn,
                    AlphaWindowDisplay.Toggle);
                // The detail line sits in the top-left band: x from 4.5% to 47%, y from 87.5% to
                // 98%.
                var signInDetailRegion = Place(
                    signInHost,
                    "Alpha Sign-in Detail Region",
                    0.045f,
                    0.875f,
                    0.47f,
                    0.98f);
                signInDetail = FantasyUiTheme.CreateText(
                    signInDetailRegion,
                    "Alpha Sign-in Detail",
                    "",
                    17,
                    FantasyUiTheme.Ivory,
                    TextAlignmentOptions.Center);
                signInDetail.richText = false;
                signInDetail.enableAutoSizing = true;
                signInDetail.fontSizeMin = 13;
                signInDetail.fontSizeMax = 17;
                // The formation callback is passed only when a formation factory exists.
                profile = new ProfileView(
                    safeCanvas,
                    () => ReadPage(null),
                    ReadNextPage,
                    Logout,
                    createFormation == null ? null : OpenFormation);
                if (privateBattleEnabled)
                {
                    // The battle-return callback opens the pause screen with a public home and
                    // returns directly without one.
                    profile.AddBattleControls(
                        economicBattle != null,
                        publicHome != null,
                        () => OpenPrivateBattle(false),
                        () => OpenPrivateBattle(true),
                        publicHome != null
                            ? OpenBattlePause
                            : ReturnFromPrivateBattle,
                        OpenPrivateSnapshot);
                }
                if (publicHome != null)
                {
                    profile.AddPublicCastleBack(BackToPublicCastle);
                    profile.UsePublicCollectionCards();
                    CreateFounderShop(safeCanvas);
                    CreateFounderPix(safeCanvas);
                }
                CreateTrainingUi(safeCanvas);
                CreateScrollUi(safeCanvas);
                CreateEquipmentUi(safeCanvas);
                CreateBattleLoading(safeCanvas);
                if (publicHome != null)
                {
                    CreateWorldNavigation(safeCanvas);
                    CreatePlayGuide(safeCanvas);
                }
                if (createFormation != null)
                    formationPanel = new AlphaCrossroadsFormationPanel(
                        safeCanvas,
                        () => ReadPage(null),
                        ReadNextPage,
                        () => RunFormation(FormationAction.Reload),
                        () => RunFormation(FormationAction.Save),
                        () => RunFormation(FormationAction.Replay),
                        CloseFormation);
                // The quit hook is subscribed last, only after every UI piece was built.
                Application.wantsToQuit += WantsToQuit;
            }
            catch
            {
                Release();
                throw;
            }
        }

        /// <summary>
        /// Sign-in requires no running operation, no signed-in account and no open reconciliation
        /// view. The outer finally releases the slot on every path.
        /// </summary>
        private async void SignIn(string invite)
        {
            if (quitting || session == null || operation != null || accountId != Guid.Empty
                || reconciliationView != null) return;
            signInDetail.text = "";
            var owner = session;
            var attempt = operation = new CancellationTokenSource();
            try
            {
                AlphaGoogleQaProfile result;
                try
                {
                    result = await owner.SignInAsync(invite, attempt.Token);
                    // If the attempt was superseded, the result is ignored. If cancel or quit came
                    // after a successful sign-in, the session is ended so no signed-in state
                    // remains.
                    if (!Owns(attempt)) return;
                    if (attempt.IsCancellationRequested || quitting)
                    {
                        await EndSession(owner, attempt, AlphaGoogleSignInPhase.Ready);
                        return;
                    }
                    // A missing profile or empty account id is treated as the service being
                    // unavailable.
                    if (result == null || result.AccountId == Guid.Empty)
                    {
                        await EndSession(
                            owner,
                            attempt,
                            AlphaGoogleSignInPhase.Unavailable);
                        return;
                    }
                    // From here on accountId is set. Any unexpected exception therefore goes to
                    // the general catch, which ends the session instead of only showing the
                    // sign-in panel.
                    accountId = result.AccountId;
                    BindBattleToProfile();
                    if (createFormation != null)
                    {
                        // Each sign-in gets a new formation lifetime. With a public home, a preset
                        // context saved for this account restores the world formation; otherwise
                        // the factory builds one.
                        formationLifetime = new CancellationTokenSource();
                        if (publicHome != null
                            && reconnectPresetContexts.TryGetValue(accountId, out var restoredContext))
                            worldPresetContext = restoredContext;
                        else worldPresetContext = null;
                        formation = publicHome != null && worldPresetContext != null
                            ? CreateWorldFormation(owner, worldPresetContext)
                            : createFormation(owner, formationLifetime.Token);
                        formation = formation
                                    ?? throw new InvalidOperationException("A formação Alpha não foi configurada.");
                        // A retained reconnect snapshot is resumed once and then removed, so a
                        // later sign-in does not replay it.
                        if (reconnects.TryGetValue(accountId,
                                out var retained))
                        {
                            formation.ResumePending(
                                retained.Snapshot,
                                retained.Save);
                            reconnects.Remove(accountId);
                        }
                    }
                    signInHost.gameObject.SetActive(false);
                    profile.SetVisible(true);
                    Present(result, null);
                    if (publicHome != null)
                    {
                        publicProfileUnavailable = false;
                        publicHome.SetPublicOnlineNotice(null);
                        ShowPublicCastle();
                    }
                }
                catch (OperationCanceledException) when (attempt.IsCancellationRequested)
                {
                    if (Owns(attempt))
                        ShowSignIn(AlphaGoogleSignInPhase.Ready);
                }
                catch (AlphaGoogleQaException error) when (Owns(attempt))
                {
                    // An AlphaGoogleQaException from a superseded attempt fails this filter and
                    // falls to the general catch, where the owner checks make it do nothing.
                    if (error.RequiresReconciliation) ShowReconciliation();
                    else if (attempt.IsCancellationRequested)
                        ShowSignIn(AlphaGoogleSignInPhase.Ready);
                    else ShowSignInFailure(error.Status);
                }
                catch (Exception)
                {
                    // A failure after the account was set ends the session. A failure before that
                    // only shows the unavailable state.
                    if (Owns(attempt) && accountId != Guid.Empty)
                    {
                        await EndSession(
                            owner,
                            attempt,
                            AlphaGoogleSignInPhase.Unavailable);
                        return;
                    }
                    if (Owns(attempt)) ShowSignIn(AlphaGoogleSignInPhase.Unavailable);
                }
            }
            finally
            {
                Finish(attempt);
            }
        }

        /// <summary>
        /// Only the current operation is cancelled, and the request is ignored while quitting.
        /// </summary>
        private void CancelSignIn()
        {
            if (!quitting) operation?.Cancel();
        }

        /// <summary>
        /// Nothing happens when there is no next page.
        /// </summary>
        private void ReadNextPage()
        {
            if (nextCursor != null) ReadPage(nextCursor);
        }

        /// <param name="completionStatus">Reward text retained through the roster reload.</param>
        private async void ReadPage(
            Guid? cursor,
            bool refresh = false,
            string completionStatus = null)
        {
            // Without refresh, a read is accepted only for the first page (null) or the current
            // page's next cursor. Any other cursor is dropped.
            if (quitting || session == null || operation != null || accountId == Guid.Empty
                || (!refresh && cursor != null && cursor != nextCursor)) return;
            // The session is captured so EndSession acts on the session that made the read, even
            // if it changes during the await.
            var owner = session;
            var attempt = operation = new CancellationTokenSource();
            try
            {
                profile.SetControls(false, false, false);
                // The loading status goes to the formation panel when it is open and to the
                // profile otherwise.
                if (formationPanel?.IsOpen == true)
                {
                    formationPanel.SetControls(true, formation);
                    formationPanel.SetRosterStatus("Carregando a coleção…");
                }
                else profile.SetStatus("Carregando a coleção…");
                var page = await owner.ReadProfileAsync(cursor, attempt.Token);
                if (!Owns(attempt) || attempt.IsCancellationRequested || quitting) return;
                // A missing page or one for a different account ends the session as access denied.
                if (page == null || page.AccountId != accountId)
                {
                    await EndSession(
                        owner,
                        attempt,
                        AlphaGoogleSignInPhase.AccessDenied);
                    return;
                }
                Present(page, cursor);
                // A completion status replaces whatever status Present set, so a battle reward
                // stays visible after the reload.
                if (!string.IsNullOrEmpty(completionStatus))
                    profile.SetStatus(completionStatus);
            }
            catch (AlphaGoogleQaException error) when (Owns(attempt))
            {
                // Unauthorized and Forbidden both end the session as access denied. Other statuses
                // report a roster failure unless quitting.
                if (error.RequiresReconciliation) ShowReconciliation();
                else if (error.Status == HttpStatusCode.Unauthorized)
                    await EndSession(
                        owner,
                        attempt,
                        AlphaGoogleSignInPhase.AccessDenied);
                else if (error.Status == HttpStatusCode.Forbidden)
                    await EndSession(
                        owner,
                        attempt,
                        AlphaGoogleSignInPhase.AccessDenied);
                else if (!quitting) ReportRosterFailure();
            }
            catch (Exception)
            {
                if (Owns(attempt) && !quitting) ReportRosterFailure();
            }
            finally
            {
                // Controls are re-enabled only when still owned, not quitting and still signed in.
                // The first flag follows whether after is set, and the second follows whether a
                // next cursor exists.
                if (Owns(attempt) && !quitting && accountId != Guid.Empty)
                {
                    profile.SetControls(after != null, nextCursor != null, true);
                    if (formationPanel?.IsOpen == true)
                        formationPanel.SetControls(false, formation);
                }
                Finish(attempt);
            }
        }

        /// <summary>
        /// Logout takes the operation slot so it cannot overlap a read, battle or sign-in, and it
        /// returns to the ready sign-in phase.
        /// </summary>
        private async void Logout()
        {
            if (quitting || session == null || operation != null || accountId == Guid.Empty) return;
            var owner = session;
            var attempt = operation = new CancellationTokenSource();
            try
            {
                await EndSession(owner, attempt, AlphaGoogleSignInPhase.Ready);
            }
            finally
            {
                Finish(attempt);
            }
        }
    }
}
