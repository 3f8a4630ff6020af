/*
 * Drives the signed-in screens: ending the server session, reading, saving or replaying the
 * formation, opening the economic battle, keeping its lease, and building the profile panel. The
 * async flows share one `operation` token source as a one-at-a-time guard. Each flow snapshots the
 * session, page or formation it started with before awaiting, and then only touches the screen if
 * `Owns(attempt)` and those snapshots still match. `Finish(attempt)` in each `finally` releases
 * the guard. `ProfileView` builds its panel once under the safe canvas and can switch its
 * collection from text lines to a card grid.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.OnlinePve02.Presentation;
using IxlaLix.Tactics.UI.Presentation;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace IxlaLix.Tactics.Home.Presentation
{
    public sealed partial class AlphaGoogleHomePresenter : MonoBehaviour, IPrivateQaUiFontOwner
    {
        /// <summary>
        /// Ends the server session of owner and returns to sign-in in the given phase. The revoke
        /// is sent without the attempt's token, so a cancelled sign-in or a quit still ends the
        /// session on the server; logoutInFlight tells QuitWhenDrained not to cancel it. A 401 means
        /// the server already dropped the session. Any other failure leaves its state unknown and
        /// needs reconciliation.
        /// </summary>
        private async Task EndSession(AlphaGoogleQaSession owner, CancellationTokenSource attempt,
            AlphaGoogleSignInPhase phase)
        {
            logoutInFlight = true;
            try
            {
                await owner.LogoutAsync(CancellationToken.None);
                // Only an attempt that still owns the presenter moves the screen; a superseded one
                // lets its revoke complete without touching the UI.
                if (Owns(attempt)) ShowSignIn(phase);
            }
            catch (AlphaGoogleQaException error) when (Owns(attempt) && !error.RequiresReconciliation)
            {
                // A failure that does not need reconciliation is handled like a finished logout
                // and goes back to sign-in.
                ShowSignIn(phase);
            }
            catch (Exception) when (Owns(attempt))
            {
                // This filter and the one above both require `Owns(attempt)`, so a failure on a
                // superseded attempt matches neither and propagates out of the returned Task.
                ShowReconciliation();
            }
            finally
            {
                // Cleared in `finally` so the flag drops even when the exception propagates.
                logoutInFlight = false;
            }
        }

        /// <summary>
        /// Reads, saves or replays the formation shown in the panel. A save that got no verdict is
        /// kept per account (with its world element), so the next sign-in resumes it instead of
        /// starting another; a resolved one is forgotten.
        /// </summary>
        private async void RunFormation(FormationAction action)
        {
            // A second request while any operation runs, or with the panel closed, is dropped
            // silently; being async void, no caller sees it.
            if (quitting || operation != null || formation == null || formationPanel?.IsOpen != true) return;
            // Owner, account and preset context are captured before awaiting, so the `finally`
            // files a pending save under the account that started it even if the sign-in changes
            // meanwhile.
            var owner = formation;
            var account = accountId;
            var context = worldPresetContext;
            // Setting `operation` blocks every other guarded flow until `Finish(attempt)` runs.
            var attempt = operation = new CancellationTokenSource();
            // Paired with the `SetControls(false, owner)` in `finally`, which only runs if this
            // attempt still owns the open panel.
            formationPanel.SetControls(true, owner);
            formationPanel.SetStatus(action == FormationAction.Reload
                ? "Carregando a formação…" : "Enviando a formação…");
            try
            {
                // Reload reads, Save sends the panel's captured formation, and any other action
                // replays the pending send.
                AlphaFormationSnapshot result = action == FormationAction.Reload
                    ? await owner.ReadAsync(attempt.Token)
                    : action == FormationAction.Save
                        ? await owner.SaveAsync(formationPanel.Capture(), attempt.Token)
                        : await owner.RetryPendingAsync(attempt.Token);
                // The result is dropped if a logout, a newer formation or a closed panel
                // superseded this call.
                if (!Owns(attempt) || formation != owner || formationPanel?.IsOpen != true) return;
                // Only a reload passes true to `Show`; save and retry results pass false.
                formationPanel.Show(result, action == FormationAction.Reload);
                formationPanel.SetStatus(action == FormationAction.Reload ? ""
                    : action == FormationAction.Save ? "Formação salva." : "Envio original confirmado.");
            }
            catch (Exception) when (Owns(attempt) && formation == owner && formationPanel?.IsOpen == true)
            {
                // Reported only when this call still owns the same open panel; every other failure
                // falls to the silent catch below.
                ShowFormationFailure();
            }
            catch (Exception)
            {
                // A logout, quit or newer formation owns this failure.
            }
            finally
            {
                // Runs after success, failure or a dropped result alike, so a save without a
                // verdict is remembered even after logout. For example, a timed-out save leaves
                // `Pending` set and is stored as (`Current`, `Pending`) for the account.
                if (owner.Pending != null)
                {
                    reconnects[account] = (owner.Current, owner.Pending);
                    // A null context leaves any earlier preset context for that account in place.
                    if (context != null) reconnectPresetContexts[account] = context;
                }
                else
                {
                    // Once nothing is pending, both per-account entries are dropped, so the next
                    // sign-in starts fresh.
                    reconnects.Remove(account);
                    reconnectPresetContexts.Remove(account);
                }
                if (Owns(attempt) && formation == owner && formationPanel?.IsOpen == true)
                    formationPanel.SetControls(false, owner);
                // Always reached, releasing the operation guard whether or not the panel is still
                // shown.
                Finish(attempt);
            }
        }

        /// <summary>
        /// Opens the public battle through the economic binding under this presenter, with the
        /// EventSystem and input module the entry built here, and shows it. A failed or stale open
        /// leaves no shell behind.
        /// </summary>
        private async Task OpenEconomicBattleAsync(bool another, bool retry)
        {
            // Needs a binding, a session, a roster page and a non-empty account, with no other
            // operation running.
            if (economicBattle == null || operation != null || quitting || session == null
                || rosterPage == null || accountId == Guid.Empty) return;
            var owner = session;
            var page = rosterPage;
            var attempt = operation = new CancellationTokenSource();
            // Paired with `HideBattleLoading(attempt)` in `finally`, which hides it on every path.
            ShowBattleLoading(attempt);
            RefreshBattleButtons();
            try
            {
                // If no child EventSystem exists, both it and the input module are passed as null.
                EventSystem events = GetComponentInChildren<EventSystem>();
                F02ClientQaBattleShell shell = await economicBattle.OpenEconomicBattleAsync(owner, page,
                    transform, events, events?.currentInputModule, another, retry, attempt.Token);
                // A shell that arrives after cancellation, logout or a page change is not kept.
                if (!Owns(attempt) || attempt.IsCancellationRequested || session != owner || rosterPage != page)
                {
                    // Disposing here is what keeps a stale open from leaving a shell behind.
                    shell.Dispose();
                    return;
                }
                economicShell = shell;
                ShowPrivateBattle(shell);
                // If showing did not leave the battle visible, it is retired at once.
                if (!battleVisible) RetireBattle();
            }
            catch (Exception) when (Owns(attempt))
            {
                // When the binding can still retry an unconfirmed start, the status offers that
                // path instead of the generic error.
                profile.SetStatus(economicBattle.CanRetryUnconfirmedStart(owner, page)
                    ? UnconfirmedStart : "Não foi possível abrir a batalha da Alpha.");
            }
            catch (Exception)
            {
                // Cancellation or logout owns this failure.
            }
            finally
            {
                HideBattleLoading(attempt);
                Finish(attempt);
            }
        }

        /// <summary>
        /// Returns to the retained battle, or repeats its unconfirmed Start under the original key.
        /// </summary>
        private void RecoverWorldBattle()
        {
            if (!CanUsePublicCastle()) return;
            // `another` is false here; the retry flag is true only when the binding reports an
            // unconfirmed start it can repeat.
            OpenWorldBattle(false, economicBattle.CanRetryUnconfirmedStart(session, rosterPage));
        }

        /// <summary>
        /// Shows the preset formation of the selected element. ENTRAR starts another battle when
        /// the binding holds a settled one, otherwise a new or the retained one.
        /// </summary>
        private void OpenWorldFormation()
        {
            if (!CanUsePublicCastle() || !WorldOpen || formationPanel == null || formationLifetime == null) return;
            // The formation is rebuilt only when none exists or the selected element changed, so
            // reopening the same element keeps its pending save.
            if (formation == null || worldPresetContext != worldElement)
            {
                formation = CreateWorldFormation(session, worldElement);
                worldPresetContext = worldElement;
                // Clears what the panel showed for the previous element.
                formationPanel.Reset();
            }
            worldFormationOpen = true;
            // The callback runs later, so it checks the castle and the open world formation again
            // before acting.
            formationPanel.SetWorldEntry(WorldName, WorldPlayable, () =>
            {
                if (!CanUsePublicCastle() || !worldFormationOpen) return;
                formationPanel.SetVisible(false);
                OpenWorldBattle(economicBattle.CanStartAnotherBattle);
            });
            // The world view is hidden while the formation panel covers the screen.
            worldRoot.gameObject.SetActive(false);
            // The paging flags come from whether `after` and `nextCursor` hold values.
            formationPanel.SetRoster(rosterPage.OwnedUnits, after.HasValue, nextCursor.HasValue);
            formationPanel.SetVisible(true);
            // If another operation is running, this reload is skipped and the panel shows without
            // fresh data.
            RunFormation(FormationAction.Reload);
        }

        /// <summary>
        /// Keeps the battle lease: a ping, or an abandon when asked. A lifecycle send that got no
        /// verdict is repeated as the same request first. A battle the server closed (abandoned or
        /// expired) is archived and the castle returns; a requested quit then proceeds.
        /// </summary>
        private async void RunBattleLease(bool abandon, bool closePause = false)
        {
            // `battleLeaseBusy` is separate from `operation`, so a lease send can run alongside
            // other flows but never twice at once.
            if (battleLeaseBusy || quitting || !battleVisible || economicShell == null) return;
            if (createEquipment == null)
            {
                // Without equipment custody there is no lease to keep.
                if (closePause && pauseRoot != null) pauseRoot.gameObject.SetActive(false);
                return;
            }
            // Captured so a result that arrives after logout or a battle switch can be recognised
            // and ignored.
            var owner = session;
            var page = rosterPage;
            var shell = economicShell;
            battleLeaseBusy = true;
            // Cleared before the send so `RefreshBattlePause` does not show the previous error
            // while busy.
            battleLeaseMessage = null;
            RefreshBattlePause();
            try
            {
                // A fresh equipment access is created for the current session on every run.
                battleLeaseAccess = createEquipment(owner);
                Guid battle = economicBattle.RetainedPublicBattleId(owner, page);
                // A pending lifecycle send takes precedence. If one is pending, an abandon request
                // only replays that send and the abandon itself is not sent on this run.
                AlphaEquipmentReceipt receipt = battleLeaseAccess.HasPending(page)
                    ? await battleLeaseAccess.RetryBattleLifecycleAsync(page, battle, CancellationToken.None)
                    : abandon
                        ? await battleLeaseAccess.AbandonBattleAsync(page, battle, CancellationToken.None)
                        : await battleLeaseAccess.BattlePingAsync(page, battle, CancellationToken.None);
                // Stale results return without a message; `finally` still clears the busy flag.
                if (quitting || session != owner || economicShell != shell) return;
                // Only these two outcome strings count as server-closed; any other outcome leaves
                // the battle open.
                if (receipt.Outcome == "Abandoned" || receipt.Outcome == "Expired")
                {
                    economicBattle.ArchiveServerClosedBattle(owner, page, receipt);
                    if (pauseRoot != null) pauseRoot.gameObject.SetActive(false);
                    ReturnFromPrivateBattle();
                    // A quit deferred until the server closed the battle proceeds only after the
                    // castle was restored.
                    if (battleQuitRequested)
                    {
                        battleQuitRequested = false;
                        Application.Quit();
                    }
                }
                else if (abandon)
                    battleLeaseMessage = "O servidor não confirmou o abandono. Tente novamente.";
                else if (closePause && pauseRoot != null)
                    pauseRoot.gameObject.SetActive(false);
            }
            catch (Exception)
            {
                // Every failure, including a stale one, sets this message; `finally` then
                // refreshes the pause view.
                battleLeaseMessage = "Não foi possível confirmar a partida com o servidor. Tente novamente.";
            }
            finally
            {
                battleLeaseBusy = false;
                RefreshBattlePause();
            }
        }

        /// <summary>
        /// An offer is idle while no purchase of its product awaits confirmation.
        /// </summary>
        private bool IsFounderOfferIdle(AlphaFounderPackageOffer offer) =>
            founderPixPending == null || founderPixPending.ProductId != offer.ProductId;

        /// <summary>
        /// Order states that still change on the server without the player: everything but the
        /// delivered, closed and review states the checkout shows as final.
        /// </summary>
        private static bool ActiveState(string state) =>
            state != "Delivered" && state != "Closed" && state != "Reversed" && state != "PendingAccountReview";

        /// <summary>
        /// After a recovered choice resolved off the battle screen, waits one frame for the overlay
        /// to go and shows the castle again, unless another battle or screen took over.
        /// </summary>
        private IEnumerator ReturnAfterVictoryChoice(F02ClientQaBattleShell shell, Guid battle)
        {
            // Yielding null resumes on the next frame, after the overlay is gone.
            yield return null;
            // Skipped if a quit started, a battle is visible, another shell replaced this one or
            // the castle is unavailable.
            if (!quitting && !battleVisible && economicShell == shell && CanUsePublicCastle())
                ShowPublicCastle();
        }

        sealed partial class ProfileView
        {
            /// <summary>
            /// Builds the whole hidden panel; if any step throws, `Dispose` destroys what was built
            /// and the exception is rethrown.
            /// </summary>
            internal ProfileView(RectTransform safeCanvas, Action onFirst, Action onMore, Action onLogout,
                Action onFormation)
            {
                root = Place(safeCanvas, "Alpha Profile", 0f, 0f, 1f, 1f);
                root.gameObject.SetActive(false);
                try
                {
                    // The raycast target makes the backdrop catch clicks meant for what lies
                    // behind the panel.
                    FantasyUiTheme.AddPanel(root, FantasyUiTheme.Midnight).raycastTarget = true;
                    card = Place(root, "Alpha Profile Card", .04f, .04f, .96f, .96f);
                    FantasyUiTheme.AddOutline(FantasyUiTheme.AddPanel(card, FantasyUiTheme.DeepBlue),
                        FantasyUiTheme.GoldDark, 2f);
                    profileTitle = Label("Alpha Profile Title", "PERFIL", 26f, FantasyUiTheme.Gold, .2f, .92f, .8f, .98f);
                    name = Label("Alpha Profile Name", "", 22f, FantasyUiTheme.Ivory, .2f, .85f, .8f, .92f);
                    xp = Label("Alpha Profile XP", "", 16f, FantasyUiTheme.Ivory, .2f, .79f, .8f, .85f);
                    collectionTitle = Label("Alpha Collection Title", "COLEÇÃO", 20f, FantasyUiTheme.Gold, .04f, .72f, .96f, .78f);
                    collectionBody = Place(card, "Alpha Collection", .04f, .23f, .96f, .71f);
                    FantasyUiTheme.AddPanel(collectionBody, FantasyUiTheme.Midnight).raycastTarget = true;
                    // The mask clips the scrolled content to the collection box.
                    collectionBody.gameObject.AddComponent<RectMask2D>();
                    // Anchored and pivoted at the top, so the size fitter grows the content
                    // downward as text is added.
                    var content = Place(collectionBody, "Alpha Collection Content", 0f, 1f, 1f, 1f);
                    content.pivot = new Vector2(.5f, 1f);
                    content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
                    collection = FantasyUiTheme.CreateText(content, "Alpha Collection Text", "", 16f,
                        FantasyUiTheme.Ivory, TextAlignmentOptions.TopLeft);
                    // Rich text is off, so unit names and details are shown literally.
                    collection.richText = false;
                    scroll = collectionBody.gameObject.AddComponent<ScrollRect>();
                    scroll.viewport = collectionBody; scroll.content = content;
                    scroll.horizontal = false; scroll.vertical = true;
                    // Clamped movement stops scrolling at the content edges.
                    scroll.movementType = ScrollRect.MovementType.Clamped;
                    status = Label("Alpha Profile Status", "", 16f, FantasyUiTheme.Ivory, .04f, .13f, .96f, .22f);
                    // The action row is split by x anchors: .21–.36, .38–.53, .55–.73 and .75–.97.
                    first = Button(card, "Alpha Collection First", "Início", "", .21f, .36f, onFirst);
                    more = Button(card, "Alpha Collection More", "Mais", "", .38f, .53f, onMore);
                    // Without a formation callback the entry is never built, which is why later
                    // calls use `?.`.
                    if (onFormation != null)
                        formationEntry = Button(card, "Alpha Open Formation", "Formação", "", .55f, .73f, onFormation);
                    logout = Button(card, "Alpha Logout", "Sair da conta", "", .75f, .97f, onLogout);
                    // All actions start disabled until the presenter enables them.
                    SetControls(false, false, false);
                }
                catch
                {
                    Dispose();
                    throw;
                }
            }

            public void Dispose()
            {
                // The return host is destroyed on its own first, since it may not sit under
                // `root`.
                if (returnHost != null) UnityEngine.Object.Destroy(returnHost.gameObject);
                returnHost = null;
                // `root` is still null if the first `Place` call threw.
                if (root == null) return;
                // Deactivated first because Unity destroys objects at the end of the frame, so the
                // panel vanishes at once.
                root.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(root.gameObject);
            }

            internal void SetVisible(bool visible) => root.gameObject.SetActive(visible);

            internal void SetStatus(string message) => status.text = message ?? "";

            /// <summary>
            /// Paging needs its cursor and enabled; the other actions only enabled.
            /// </summary>
            internal void SetControls(bool hasFirst, bool hasMore, bool enabled)
            {
                // Paging needs both its flag and `enabled`; for example, `hasMore` true with
                // `enabled` false leaves Mais disabled.
                first.SetAvailable(enabled && hasFirst, "");
                more.SetAvailable(enabled && hasMore, "");
                logout.SetAvailable(enabled, "");
                formationEntry?.SetAvailable(enabled, "");
                trainingEntry?.SetAvailable(enabled, "");
            }

            internal void Clear()
            {
                name.text = "";
                xp.text = "";
                collection.text = "";
                status.text = "";
                // Cards only exist in card mode, so text-only panels skip this.
                if (publicCards != null)
                    foreach (Transform child in publicCards) UnityEngine.Object.Destroy(child.gameObject);
            }

            internal void Show(AlphaGoogleQaProfile page)
            {
                name.text = page.DisplayName ?? "";
                // Invariant culture keeps the XP digits free of locale separators.
                xp.text = "XP de perfil: " + page.ProfileXp.ToString(CultureInfo.InvariantCulture);
                status.text = "";
                var lines = new List<string>();
                foreach (AlphaGoogleQaUnit unit in page.OwnedUnits)
                    lines.Add(UnitName(unit) + " · " + UnitDetails(unit));
                // The text list is filled in both modes; in card mode it is hidden.
                collection.text = lines.Count == 0 ? "Nenhuma unidade nesta página." : string.Join("\n", lines);
                if (publicCards == null) return;
                foreach (Transform child in publicCards)
                {
                    // Old cards are hidden at once because `Destroy` only takes effect at frame
                    // end, while the new cards are added now.
                    child.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(child.gameObject);
                }
                foreach (AlphaGoogleQaUnit unit in page.OwnedUnits)
                {
                    // The "N" format gives the instance id as 32 hex digits with no dashes,
                    // keeping each card name unique per unit.
                    var cardRect = FantasyUiTheme.CreateRect(publicCards, "Alpha Unit Card " + unit.InstanceId.ToString("N"),
                        Vector2.zero, Vector2.one);
                    FantasyUiTheme.AddOutline(FantasyUiTheme.AddPanel(cardRect, FantasyUiTheme.Slate), FantasyUiTheme.GoldDark, 2f);
                    var unitName = FantasyUiTheme.CreateText(Place(cardRect, "Unit Name Region", .05f, .5f, .95f, .95f),
                        "Unit Name", UnitName(unit), 16f, FantasyUiTheme.Gold, TextAlignmentOptions.Center);
                    var unitDetails = FantasyUiTheme.CreateText(Place(cardRect, "Unit Details Region", .05f, .05f, .95f, .5f),
                        "Unit Details", UnitDetails(unit), 13f, FantasyUiTheme.Ivory, TextAlignmentOptions.Center);
                    unitName.richText = unitDetails.richText = false;
                }
            }

            /// <summary>
            /// Falls back from the resolver result to `DefinitionId`, then to an empty string; a
            /// resolver returning null also falls through.
            /// </summary>
            string UnitName(AlphaGoogleQaUnit unit) =>
                publicUnitNameResolver?.Invoke(unit.DefinitionId, unit.DefinitionRevision) ?? unit.DefinitionId ?? "";

            /// <summary>
            /// Without a details resolver, a unit with Xp 1500 reads "XP 1500".
            /// </summary>
            string UnitDetails(AlphaGoogleQaUnit unit) =>
                publicUnitDetailsResolver?.Invoke(unit.DefinitionId, unit.DefinitionRevision, unit.Xp)
                ?? "XP " + unit.Xp.ToString(CultureInfo.InvariantCulture);

            internal void SetPublicUnitNameResolver(Func<string, int, string> resolver) => publicUnitNameResolver = resolver;

            internal void SetPublicUnitDetailsResolver(Func<string, int, long, string> resolver) => publicUnitDetailsResolver = resolver;

            /// <summary>
            /// The collection shows one card per unit instead of text lines.
            /// </summary>
            internal void UsePublicCollectionCards()
            {
                // A second call changes nothing.
                if (publicCards != null) return;
                collection.gameObject.SetActive(false);
                // The grid is placed beside the hidden text, anchored at the top so it grows
                // downward.
                publicCards = Place(collection.transform.parent, "Alpha Collection Cards", 0f, 1f, 1f, 1f);
                publicCards.pivot = new Vector2(.5f, 1f);
                var grid = publicCards.gameObject.AddComponent<GridLayoutGroup>();
                // Fixed 230×84 cells with 10-unit gaps and 8-unit padding; the fitter sizes the
                // height to the rows.
                grid.cellSize = new Vector2(230f, 84f);
                grid.spacing = new Vector2(10f, 10f);
                grid.padding = new RectOffset(8, 8, 8, 8);
                publicCards.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
                // Scrolling now moves the card grid instead of the text content.
                scroll.content = publicCards;
                ReflowPublicActions();
            }

            internal void SetBattleReturn(bool visible)
            {
                // Does nothing while no return host exists, and only toggles when the state
                // changes.
                if (returnHost != null && returnHost.gameObject.activeSelf != visible)
                    returnHost.gameObject.SetActive(visible);
            }

            /// <summary>
            /// Economic mode keeps the entry shown and adds the confirm beside it; otherwise the
            /// entry prepares and the confirm replaces it once the offer is ready. The public card
            /// layout keeps both hidden.
            /// </summary>
            internal void SetBattleControls(bool visible, bool canConfirm, bool enabled, bool economic)
            {
                if (battleEntry == null) return;
                // The card layout forces both buttons hidden.
                visible &= publicCards == null;
                // Example: with `visible` true, `economic` false and `canConfirm` true, the entry
                // hides and the confirm shows; with `economic` true, both show.
                bool entry = visible && (economic || !canConfirm);
                bool confirm = visible && canConfirm;
                // Active state and availability are only written when they change.
                if (battleEntry.gameObject.activeSelf != entry) battleEntry.gameObject.SetActive(entry);
                if (confirmBattle.gameObject.activeSelf != confirm) confirmBattle.gameObject.SetActive(confirm);
                if (entry && battleEntry.IsAvailable != enabled) battleEntry.SetAvailable(enabled, "");
                if (confirm && confirmBattle.IsAvailable != enabled) confirmBattle.SetAvailable(enabled, "");
            }

            /// <summary>
            /// Places a centred, auto-sized label on the card that shrinks from the given size down
            /// to 11 to fit its anchored region.
            /// </summary>
            TextMeshProUGUI Label(string objectName, string value, float size, Color color,
                float left, float bottom, float right, float top)
            {
                var label = FantasyUiTheme.CreateText(Place(card, objectName + " Region", left, bottom, right, top),
                    objectName, value, size, color, TextAlignmentOptions.Center);
                label.richText = false;
                label.enableAutoSizing = true;
                label.fontSizeMin = 11f;
                label.fontSizeMax = size;
                return label;
            }

            /// <summary>
            /// A button in the card's action row (y .03–.11) between the given x anchors.
            /// </summary>
            static FantasyNavigationButton Button(RectTransform parent, string objectName, string title,
                string sigil, float left, float right, Action onClick)
            {
                var button = FantasyNavigationButton.Create(parent, objectName, title, sigil, onClick);
                button.SetCompact(true);
                // Every action button shares the .03–.11 row height.
                Bounds((RectTransform)button.transform, left, .03f, right, .11f);
                return button;
            }

            static void StylePublicMenuButton(FantasyNavigationButton button) => button.SetCompact(true);

            static void Bounds(RectTransform rect, float left, float bottom, float right, float top)
            {
                rect.anchorMin = new Vector2(left, bottom);
                rect.anchorMax = new Vector2(right, top);
                // Zero offsets make the rect fill its anchors exactly.
                rect.offsetMin = rect.offsetMax = Vector2.zero;
            }
        }
    }
}
