/*
 * Builds and drives the elemental dungeon world map and the in-battle pause overlay, and also
 * wires the private snapshot battle entry and the public castle composition. CreateWorldNavigation
 * builds both UI roots once and leaves them hidden. OpenWorld shows the map and reloads wind
 * campaign progress into windAdmission. RefreshWorld then redraws the floor buttons and text from
 * worldElement, worldFloor and windAdmission. The shared operation token acts as a single
 * in-flight gate: handlers return early while it is set, and async results are dropped unless
 * Owns(attempt) still holds. The pause overlay swaps its buttons on pauseConfirming and hands
 * continue and abandon to RunBattleLease, while TickBattleLease pings the lease on a 25-second
 * unscaled timer.
 */
using System;
using System.Linq;
using System.Threading;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.Characters.CombatKits;
using IxlaLix.Tactics.SceneNavigation;
using IxlaLix.Tactics.OnlinePve02.Presentation;
using IxlaLix.Tactics.UI.Presentation;
using UnityEngine;
using UnityEngine.UI;

namespace IxlaLix.Tactics.Home.Presentation
{
    // Navegação elemental e preparação de combate real.
    public sealed partial class AlphaGoogleHomePresenter : MonoBehaviour, IPrivateQaUiFontOwner
    {
        /// <summary>
        /// Returns a formation editor for one element whose load and save delegates call the
        /// session's preset API and convert results through WorldSnapshot; its lifetime is bound to
        /// formationLifetime.Token.
        /// </summary>
        private AlphaCrossroadsFormation CreateWorldFormation(AlphaGoogleQaSession owner, string element)
        {
            return new AlphaCrossroadsFormation(
                async token => WorldSnapshot(await owner.ReadFormationPresetAsync(element, token)),
                async (request, token) =>
                {
                    try
                    {
                        // ExpectedVersion and IdempotencyKey pass through unchanged, and each
                        // selection entry maps one-to-one to a QA slot with the same SlotIndex and
                        // UnitInstanceId.
                        return WorldSnapshot(await owner.SaveFormationPresetAsync(element,
                            request.ExpectedVersion, request.Selection.Select(x =>
                                new AlphaQaFormationSlot(x.SlotIndex, x.UnitInstanceId)).ToArray(),
                            request.IdempotencyKey, token));
                    }
                    catch (AlphaGoogleQaException exception)
                    {
                        // Only a failure that carries a status is offered to FromResponse. When
                        // that yields a conflict, the typed conflict replaces the QA exception so
                        // the editor can react to a version clash.
                        var conflict = exception.Status.HasValue
                            ? AlphaFormationConflictException.FromResponse(exception.Status.Value,
                                exception.ResponseFields)
                            : null;
                        if (conflict != null) throw conflict;
                        // With no status, or when FromResponse returns null, the original
                        // exception is rethrown with its stack intact.
                        throw;
                    }
                }, formationLifetime.Token);
        }

        /// <summary>
        /// Assumes worldElement is one of WorldElements; otherwise IndexOf returns -1 and the
        /// indexer throws.
        /// </summary>
        private string WorldName => WorldElementNames[Array.IndexOf(WorldElements, worldElement)];
        private bool WorldOpen => worldRoot != null && worldRoot.gameObject.activeSelf;
        private int WorldIndex(int floor) => AlphaDungeonCampaign.Index(worldElement, floor);
        /// <summary>
        /// Is false for floors outside 1..10 and also while windAdmission is null (still loading or
        /// failed), so Enter stays disabled until progress arrives.
        /// </summary>
        private bool WorldPlayable => worldFloor >= 1 && worldFloor <= 10
            && (windAdmission?.IsWindUnlocked(WorldIndex(worldFloor)) ?? false);

        /// <summary>
        /// Anchors passed to Place, EButton and ELabel are fractions of the parent as left, bottom,
        /// right, top.
        /// </summary>
        private void CreateWorldNavigation(RectTransform canvas)
        {
            worldRoot = Place(canvas, "Alpha World Map", 0f, 0f, 1f, 1f);
            Image worldBackground = FantasyUiTheme.AddPanel(worldRoot,
                new Color32(11, 24, 33, 255));
            // A full-screen raycast target stops clicks from reaching the castle UI under the map.
            worldBackground.raycastTarget = true;
            EButton(worldRoot, "World back", "VOLTAR", .035f, .9f, .18f, .975f,
                () => { if (CanUsePublicCastle()) { HideWorld(); ShowPublicCastle(); } });
            TMPro.TextMeshProUGUI worldTitle = ELabel(worldRoot, "World title", "JORNADA DE IXLALIX",
                .22f, .9f, .58f, .975f, 24, FantasyUiTheme.Gold);
            worldTitle.enableAutoSizing = true;
            worldTitle.fontSizeMin = 12;
            EButton(worldRoot, "World help", "AJUDA", .6f, .9f, .735f, .975f, () => OpenPlayGuide(1));
            EButton(worldRoot, "Show dungeon rewards", "RECOMPENSAS", .75f, .9f, .965f, .975f,
                OpenDungeonRewards);
            WorldRegion("MASMORRAS ELEMENTAIS", "Escolha um elemento", .035f, .46f, .32f, .87f,
                TacticalUiSymbol.Spell);
            // Stacks five element buttons downward, each 0.05 tall on a 0.058 step: index 0 spans
            // .725–.775 and index 4 spans .493–.543.
            for (int index = 0; index < 5; index++)
            {
                // Declared inside the loop so each click closure keeps its own element rather than
                // a shared loop variable.
                string element = WorldElements[index];
                string label = WorldElementNames[index].ToUpperInvariant();
                FantasyNavigationButton button = EButton(worldRoot, "Dungeon " + element, label,
                    .055f, .725f - index * .058f, .3f, .775f - index * .058f, () =>
                {
                    if (!CanUsePublicCastle()) return;
                    // Picking an element resets to floor 1, and OpenWorld then reloads that
                    // element's progress.
                    worldElement = element;
                    worldFloor = 1;
                    OpenWorld();
                });
                FantasyUiTheme.AddOutline(button.GetComponent<Image>(), WorldElementColors[index], 2f)
                    .effectDistance = new Vector2(2f, -2f);
            }
            WorldRegion("HISTÓRIA", "Uma jornada além das ruínas", .35f, .46f, .65f, .87f,
                TacticalUiSymbol.Chest);
            // The story, tower and future-dungeon entries are shown disabled with no-op handlers.
            EButton(worldRoot, "Story missions", "MISSÕES DE HISTÓRIA", .375f, .52f, .625f, .6f, () => { })
                .SetAvailable(false, "Em preparação");
            WorldRegion("TORRE & EXPEDIÇÕES", "Novos desafios no horizonte", .68f, .46f, .965f, .87f,
                TacticalUiSymbol.Compass);
            EButton(worldRoot, "Endless tower", "TORRE", .705f, .535f, .94f, .605f, () => { })
                .SetAvailable(false, "Em preparação");
            EButton(worldRoot, "Future dungeons", "FUTURAS MASMORRAS", .705f, .46f, .94f, .53f, () => { })
                .SetAvailable(false, "Em preparação");
            worldSelection = ELabel(worldRoot, "Selected dungeon", "", .035f, .385f, .965f, .445f, 22,
                FantasyUiTheme.Gold);
            worldFloors = Place(worldRoot, "Dungeon floors", .035f, .16f, .965f, .38f);
            worldStatus = ELabel(worldRoot, "World status", "", .035f, .1f, .965f, .155f, 15,
                FantasyUiTheme.Ivory);
            worldStatus.enableAutoSizing = true;
            worldStatus.fontSizeMin = 11;
            worldStatus.fontSizeMax = 15;
            worldSelection.enableAutoSizing = true;
            worldSelection.fontSizeMin = 12;
            worldSelection.fontSizeMax = 22;
            worldResume = EButton(worldRoot, "Resume disconnected battle", "RECUPERAR PARTIDA", .035f,
                .025f, .315f, .095f, RecoverWorldBattle);
            worldTeam = EButton(worldRoot, "Element team", "VER FORMAÇÃO", .345f, .025f, .625f, .095f,
                OpenWorldFormation);
            // Enter and VER FORMAÇÃO open the same formation screen; they differ only in how
            // RefreshWorld gates their availability.
            worldEnter = EButton(worldRoot, "Enter selected dungeon", "ENTRAR", .655f, .025f, .965f,
                .095f, OpenWorldFormation);
            worldRoot.gameObject.SetActive(false);
            CreateCastleBattleRecovery(canvas);
            pauseRoot = Place(canvas, "Alpha Battle Pause", 0f, 0f, 1f, 1f);
            // The pause overlay gets its own canvas at sorting order 32767, the highest Unity
            // allows, so it draws above every other canvas. The added GraphicRaycaster lets this
            // override-sorted canvas receive clicks.
            Canvas pauseCanvas = pauseRoot.gameObject.AddComponent<Canvas>();
            pauseCanvas.overrideSorting = true;
            pauseCanvas.sortingOrder = 32767;
            pauseRoot.gameObject.AddComponent<GraphicRaycaster>();
            Image pauseBackground = FantasyUiTheme.AddPanel(pauseRoot, new Color32(5, 12, 21, 248));
            pauseBackground.raycastTarget = true;
            RectTransform card = Place(pauseRoot, "Pause card", .2f, .2f, .8f, .8f);
            FantasyUiTheme.AddOutline(FantasyUiTheme.AddPanel(card, new Color32(19, 36, 47, 255)),
                FantasyUiTheme.GoldDark, 2f);
            ELabel(card, "Pause heading", "PARTIDA PAUSADA", .06f, .77f, .94f, .96f, 28,
                FantasyUiTheme.Gold);
            pauseStatus = ELabel(card, "Pause status", "", .08f, .6f, .92f, .76f, 15,
                FantasyUiTheme.Ivory);
            pauseContinue = EButton(card, "Continue battle", "CONTINUAR", .08f, .43f, .92f, .56f,
                CloseBattlePause);
            pauseGuide = EButton(card, "Pause guide", "COMO JOGAR", .08f, .28f, .92f, .41f,
                () => OpenPlayGuide(3));
            pauseAbandon = EButton(card, "Abandon battle", "ABANDONAR PARTIDA", .08f, .12f, .92f, .28f,
                () =>
                {
                    // Abandon only switches the card to its confirm state and sends nothing; it is
                    // refused while an operation or lease call runs.
                    if (operation != null || battleLeaseBusy) return;
                    pauseConfirming = true;
                    RefreshBattlePause();
                });
            // Confirm and cancel split the same row abandon uses (.12–.28); RefreshBattlePause
            // shows one set or the other, so they never overlap.
            pauseConfirm = EButton(card, "Confirm abandon", "SIM, ABANDONAR", .08f, .12f, .49f, .28f,
                () => RunBattleLease(true));
            pauseBack = EButton(card, "Cancel abandon", "CANCELAR", .51f, .12f, .92f, .28f, () =>
            {
                pauseConfirming = false;
                // Cancel also drops any pending quit request so the default pause text returns.
                battleQuitRequested = false;
                RefreshBattlePause();
            });
            pauseRoot.gameObject.SetActive(false);
        }

        /// <summary>
        /// Draws a region panel with border and title. Only regions other than the elemental one
        /// get an emblem and subtitle, so for that title the subtitle and symbol arguments go
        /// unused.
        /// </summary>
        private void WorldRegion(string title, string subtitle, float l, float b, float r, float t,
            TacticalUiSymbol symbol)
        {
            RectTransform region = Place(worldRoot, title, l, b, r, t);
            Image regionBackground = FantasyUiTheme.AddPanel(region, new Color32(22, 43, 52, 255));
            // The backdrop ignores raycasts so it never intercepts clicks meant for buttons drawn
            // over the region.
            regionBackground.raycastTarget = false;
            TacticalUiDecoration.Add(region, "Region border", TacticalUiSymbol.Plate, Color.white, false);
            ELabel(region, "Region title", title, .04f, .8f, .96f, .98f, 20, FantasyUiTheme.Gold);
            RectTransform emblem;
            if (title != "MASMORRAS ELEMENTAIS")
            {
                emblem = (RectTransform)TacticalUiDecoration.Add(region, "Region emblem",
                    symbol, FantasyUiTheme.Gold, false).transform;
                emblem.anchorMin = new Vector2(.35f, .42f);
                emblem.anchorMax = new Vector2(.65f, .7f);
                emblem.offsetMin = emblem.offsetMax = Vector2.zero;
                ELabel(region, "Region subtitle", subtitle, .06f, .69f, .94f, .81f, 13, FantasyUiTheme.Ivory);
            }
        }

        /// <summary>
        /// Hides every other castle screen before showing the map.
        /// </summary>
        private async void OpenWorld()
        {
            if (!CanUsePublicCastle() || worldRoot == null) return;
            HidePublicCastle();
            HideEquipment();
            HidePublicUnits();
            HideFounderShop();
            HideScrolls();
            HideTraining();
            profile.SetVisible(false);
            worldRoot.gameObject.SetActive(true);
            RefreshWorld();
            // Captures session and rosterPage so a result can be discarded if the account or
            // roster page changed during the await.
            var loadingOwner = session;
            AlphaGoogleQaProfile loadingPage = rosterPage;
            windAdmission = null;
            // Clearing windAdmission and redrawing shows the "Consultando progresso" text and
            // locks every floor until the read finishes.
            RefreshWorld();
            // The new token becomes the shared operation, which blocks other actions;
            // Owns(attempt) later tells whether it is still current.
            var attempt = operation = new CancellationTokenSource();
            try
            {
                // Progress is requested from floor 1's campaign index for the current element.
                var progress = await loadingOwner.ReadWindCampaignProgressAsync(loadingPage,
                    WorldIndex(1), attempt.Token);
                // Stale results are dropped, leaving windAdmission null.
                if (!Owns(attempt) || loadingOwner != session || loadingPage != rosterPage) return;
                windAdmission = progress;
            }
            catch (Exception)
            {
                if (Owns(attempt) && WorldOpen)
                {
                    worldStatus.text = "Não foi possível consultar os andares. Volte ao Castelo e tente novamente.";
                }
            }
            finally
            {
                // Releases the attempt and redraws on both success and failure, but only for the
                // same session.
                Finish(attempt);
                if (loadingOwner == session && WorldOpen) RefreshWorld();
            }
        }

        private void HideWorld()
        {
            // Hiding the map also closes the rewards view and clears worldFormationOpen.
            CloseDungeonRewards();
            if (worldRoot != null) worldRoot.gameObject.SetActive(false);
            worldFormationOpen = false;
        }

        private void RefreshWorld()
        {
            if (!WorldOpen) return;
            // Object.Destroy waits until the end of the frame, so the old floor buttons are
            // deactivated first so they don't show alongside the rebuilt ones.
            foreach (Transform child in worldFloors)
            {
                child.gameObject.SetActive(false);
                Destroy(child.gameObject);
            }
            // Lays ten floors in two rows of five. For example, floor 7 gives column 1 and row 1,
            // so it spans x .202–.394 and y .02–.48.
            for (int floor = 1; floor <= 10; floor++)
            {
                int numbered = floor;
                int column = (floor - 1) % 5;
                int row = (floor - 1) / 5;
                bool unlocked = floor <= 10 && (windAdmission?.IsWindUnlocked(WorldIndex(floor)) ?? false);
                FantasyNavigationButton road = EButton(worldFloors, "Floor " + floor,
                    floor + (floor <= 10 && (windAdmission?.IsWindCleared(WorldIndex(floor)) ?? false)
                        ? " OK" : ""),
                    column * .202f, 1f - (row + 1) * .49f, column * .202f + .192f,
                    1f - (row * .49f) - .03f, () =>
                    {
                        if (!CanUsePublicCastle()) return;
                        worldFloor = numbered;
                        RefreshWorld();
                    });
                // Locked floors show "Conclua o andar anterior"; unlocked floor 10 is marked as
                // the level-50 boss and floor 5 as the miniboss.
                road.SetAvailable(unlocked, floor > 10 ? "Em preparação"
                    : !unlocked ? "Conclua o andar anterior" : floor == 10 ? "CHEFE NIVEL 50"
                    : floor == 5 ? "MINIBOSS" : "");
                // The highlight follows worldFloor, but only on an unlocked floor.
                road.SetSelected(unlocked && floor == worldFloor);
            }
            // Generic title, replaced below whenever worldFloor is at most 10.
            worldSelection.text = "MASMORRA DE " + WorldName.ToUpperInvariant() + " · NÍVEL " +
                worldFloor.ToString();
            if (worldFloor <= 10)
            {
                // The floor plan comes from the campaign index plus the pin CampaignPinFor gives
                // that index.
                var floorPlan = AlphaWindCampaign.Get(WorldIndex(worldFloor),
                    AlphaWindCampaign.CampaignPinFor(WorldIndex(worldFloor)));
                worldSelection.text = WorldName.ToUpperInvariant() + " " + worldFloor + " · " +
                    floorPlan.Name.ToUpperInvariant() + (floorPlan.IsMiniboss ? " · MINIBOSS"
                        : floorPlan.IsBoss ? " · CHEFE NIVEL 50" : "") + " · NV. SUGERIDO " +
                    floorPlan.SuggestedLevel;
                bool cleared = windAdmission?.IsWindCleared(WorldIndex(worldFloor)) ?? false;
                // Rewards text appears only after progress has loaded; the second line depends on
                // whether the floor is cleared and whether it is the final floor.
                worldStatus.text = windAdmission == null
                    ? "Consultando progresso no servidor…"
                    : floorPlan.Gold + " Ouro · " + floorPlan.UnitXp +
                        " XP/unidade · 1 equipamento por vitória\n" + (cleared
                        ? "ANDAR CONCLUÍDO · Consulte as chances em RECOMPENSAS." : worldFloor < 10
                        ? "Vença para liberar o próximo andar e o automático deste desafio."
                        : "CHEFE FINAL · Inimigos nível 50. O automático é liberado após a vitória.");
            }
            else worldStatus.text = "Conteúdo em preparação. Você já pode organizar e salvar a equipe deste elemento.";
            // With a retained battle, Enter is allowed only if economicBattle permits another
            // start; otherwise its hint points to recovery.
            bool retained = economicBattle.HasRetainedPublicBattle(session, rosterPage);
            worldEnter.SetAvailable(CanUsePublicCastle() && WorldPlayable &&
                (!retained || economicBattle.CanStartAnotherBattle),
                retained && !economicBattle.CanStartAnotherBattle
                    ? "Recupere a partida em andamento" : "");
            worldTeam.SetAvailable(CanUsePublicCastle(), "");
            bool retryStart = economicBattle.CanRetryUnconfirmedStart(session, rosterPage);
            // The resume button is kept hidden here. Its label reads REPETIR ENTRADA when an
            // unconfirmed start can be retried, and RECUPERAR PARTIDA otherwise.
            worldResume.gameObject.SetActive(false);
            EquipmentButtonText(worldResume, retryStart ? "REPETIR ENTRADA" : "RECUPERAR PARTIDA");
            worldResume.SetAvailable(CanUsePublicCastle(), "");
        }

        /// <summary>
        /// Copies the version and maps every QA slot to a formation slot with the same index and
        /// unit.
        /// </summary>
        private static AlphaFormationSnapshot WorldSnapshot(AlphaQaFormationSnapshot value)
        {
            return new AlphaFormationSnapshot(value.Version, value.Selection.Select(x =>
                new AlphaFormationSlot(x.SlotIndex, x.UnitInstanceId)).ToArray());
        }

        /// <summary>
        /// Refused while an operation runs or the app is quitting. The chosen floor's campaign
        /// index is registered with the binding before the battle opens.
        /// </summary>
        private async void OpenWorldBattle(bool another, bool retry = false)
        {
            if (operation != null || quitting) return;
            worldRoot.gameObject.SetActive(true);
            profile.SetVisible(false);
            economicBattle.SelectWindFloor(session, rosterPage, WorldIndex(worldFloor));
            await OpenEconomicBattleAsync(another, retry);
            // After the await, this != null uses Unity's equality to detect a destroyed presenter.
            // If no battle became visible for a still signed-in account, the open failed, so the
            // player returns to the castle with a notice that separates an expired battle from a
            // connection problem.
            if (this != null && !quitting && !battleVisible && session != null && accountId != Guid.Empty)
            {
                HideWorld();
                ShowPublicCastle();
                ShowCastleBattleNotice(economicBattle.HasVerifiedExpiredBattle
                    ? "O prazo desta partida terminou. Escolha uma nova masmorra."
                    : "Não foi possível abrir a partida. Verifique a conexão e tente novamente.");
            }
        }

        private async void ReturnFromBattleResultToWorld()
        {
            // The map is reopened only when the return to the castle succeeded.
            if (await ReturnToPublicCastleCoreAsync(false)) OpenWorld();
        }

        private void OpenBattlePause()
        {
            // Pausing is allowed only during a visible battle whose D1 result isn't yet presented
            // and with no operation running; D1 automation stops, and confirm state and lease
            // message reset.
            if (quitting || !battleVisible || economicShell == null
                || economicShell.IsD1ResultPresented
                || operation != null) return;
            economicShell.PauseD1Automation();
            pauseConfirming = false;
            battleQuitRequested = false;
            battleLeaseMessage = null;
            pauseRoot.gameObject.SetActive(true);
            RefreshBattlePause();
        }

        private void CloseBattlePause()
        {
            // Continue goes through RunBattleLease (false, true) instead of simply hiding the
            // card, and is ignored while any call is in flight.
            if (operation == null && !battleLeaseBusy && pauseRoot != null)
                RunBattleLease(false, true);
        }

        private void RefreshBattlePause()
        {
            if (pauseRoot == null || !pauseRoot.gameObject.activeSelf) return;
            // A lease message wins over everything else. In confirm mode the text depends on
            // whether a quit was requested, and otherwise it notes the stopped automation and the
            // 5-minute reconnect window.
            pauseStatus.text = battleLeaseMessage ?? (pauseConfirming
                ? battleQuitRequested
                    ? "Para fechar o jogo, confirme o abandono desta partida. Será uma derrota sem recompensas."
                    : "Abandonar encerra esta partida como derrota, sem recompensas. Confirmar?"
                : "O automático está parado. Após uma queda de conexão, você tem 5 minutos para retornar.");
            pauseGuide.gameObject.SetActive(!pauseConfirming);
            pauseContinue.gameObject.SetActive(!pauseConfirming);
            pauseAbandon.gameObject.SetActive(!pauseConfirming);
            pauseConfirm.gameObject.SetActive(pauseConfirming);
            pauseBack.gameObject.SetActive(pauseConfirming);
            // Every pause button is disabled while an operation or lease call is running.
            bool available = operation == null && !battleLeaseBusy;
            pauseGuide.SetAvailable(available, "");
            pauseContinue.SetAvailable(available, "");
            pauseAbandon.SetAvailable(available, "");
            pauseConfirm.SetAvailable(available, "");
            pauseBack.SetAvailable(available, "");
        }

        private void TickBattleLease()
        {
            // No ping is sent once the battle is done, the shell is gone, or a call is in flight.
            if (quitting || !battleVisible || economicShell == null || economicShell.IsDisposed
                || economicShell.IsPublicBattleCompleted || battleLeaseBusy
                || operation != null || Time.unscaledTime < nextBattlePing) return;
            // Time.unscaledTime ignores timeScale, so pings continue even if game time is frozen.
            // The next deadline is set before the call, so a failed ping waits the full 25
            // seconds.
            nextBattlePing = Time.unscaledTime + 25f;
            RunBattleLease(false);
        }

        private void ReleaseWorldNavigation()
        {
            // Tears down recovery UI and the map, destroys both roots, and clears the preset
            // contexts and lease access so nothing points at destroyed objects.
            ReleaseCastleBattleRecovery();
            HideWorld();
            if (worldRoot != null) Destroy(worldRoot.gameObject);
            worldRoot = null;
            if (pauseRoot != null) Destroy(pauseRoot.gameObject);
            reconnectPresetContexts.Clear();
            worldPresetContext = null;
            pauseRoot = null;
            battleLeaseAccess = null;
        }
        /// <summary>
        /// Exposes the copied font material to the interface's consumers.
        /// </summary>
        Material IPrivateQaUiFontOwner.PrivateFontMaterial => privateFont;

        internal bool AcceptPrivateSnapshot(GoogleQaHomeSnapshotOffer offer)
        {
            // Refuses a null offer, a second snapshot, an active battle offer, or a quit in
            // progress. When signed in, the offer must also bind to this session and account.
            if (offer == null || snapshotOffer != null || battleOffer != null
                || quitting) return false;
            if (accountId != Guid.Empty && !offer.BindProfile(session, accountId)) return false;
            snapshotOffer = offer;
            RefreshBattleButtons();
            return true;
        }

        private async void OpenPrivateSnapshot()
        {
            var offer = snapshotOffer;
            // Needs a signed-in account, no running operation, and an offer that can be read.
            if (operation != null || quitting || accountId == Guid.Empty || offer?.CanRead != true) return;
            var attempt = operation = new CancellationTokenSource();
            RefreshBattleButtons();
            try
            {
                // The panel is parented next to the sign-in host, under its parent.
                var panel = await offer.OpenPanelAsync((RectTransform)signInHost.parent, attempt.Token);
                // A panel that arrives after the offer changed or the attempt lost ownership is
                // disposed here, since nothing else holds it.
                if (!Owns(attempt) || snapshotOffer != offer || !offer.IsCurrent
                    || attempt.IsCancellationRequested)
                {
                    panel.Dispose();
                    return;
                }
                snapshotPanel = panel;
                battleVisible = true;
                profile.SetVisible(false);
                profile.SetBattleReturn(true);
            }
            catch (Exception)
            {
                // On failure, the battle state is retired only while this offer is still current.
                if (Owns(attempt) && snapshotOffer == offer)
                {
                    RetireBattle();
                    profile.SetStatus("Não foi possível consultar a batalha.");
                }
            }
            finally { Finish(attempt); }
        }

        /// <summary>
        /// Must run before EnablePublicCastle, which requires the same camera and a binding that
        /// uses public transport.
        /// </summary>
        internal void EnablePrivateBattleEntry(Camera background,
            GoogleQaEconomicBattleBinding economic = null)
        {
            homeBackground = background;
            economicBattle = economic;
            privateBattleEnabled = true;
        }

        internal void EnablePublicCastle(HomeShellPresenter castle, RectTransform canvas,
            Camera background)
        {
            // Refuses a second composition, a missing castle, or a camera other than the one given
            // to EnablePrivateBattleEntry.
            if (session != null || publicHome != null || castle == null
                || economicBattle?.UsesPublicTransport != true || background != homeBackground)
            {
                throw new System.InvalidOperationException(
                    "A public authenticated Home composition is required.");
            }
            try
            {
                EnsurePrivateFont(canvas);
                castle.InitializePublicOnline(canvas, background, transform,
                    RoutePublicCastle, OpenWorld);
                publicHome = castle;
            }
            catch
            {
                // A failed setup releases everything before rethrowing, so no half-built
                // composition remains.
                Release();
                throw;
            }
        }

        private void EnsurePrivateFont(RectTransform ownedCanvas)
        {
            // The canvas must sit under this presenter. The default TMP material is copied once,
            // and the copy is flagged DontSave so it is not saved with the scene.
            if (!ownedCanvas.IsChildOf(transform))
                throw new System.InvalidOperationException(
                    "The private Home font requires its owning canvas.");
            if (privateFont != null) return;
            Material source = TMPro.TMP_Settings.defaultFontAsset?.material;
            if (source == null)
                throw new System.InvalidOperationException(
                    "The private Home default font is unavailable.");
            privateFont = new Material(source) { hideFlags = HideFlags.DontSave };
        }

        private void RoutePublicCastle(HomeNavigationDestination destination)
        {
            // Routes are ignored unless the castle is visible and usable. Destinations not listed
            // in the switch do nothing.
            if (!publicCastleVisible || !CanUsePublicCastle()) return;
            switch (destination)
            {
                case HomeNavigationDestination.Settings:
                    OpenPublicAudioSettings();
                    break;
                case HomeNavigationDestination.Inventory:
                    OpenEquipment();
                    break;
                case HomeNavigationDestination.Summon:
                    OpenScrolls();
                    break;
                case HomeNavigationDestination.Shop:
                    OpenFounderShop();
                    break;
                case HomeNavigationDestination.Units:
                    ShowPublicUnits();
                    break;
                case HomeNavigationDestination.Profile:
                    ShowPublicCollection();
                    break;
                case HomeNavigationDestination.Battle:
                    OpenWorld();
                    break;
            }
        }

        /// <summary>
        /// The public flags are true only inside the public castle composition.
        /// </summary>
        internal bool IsPublicBattlePresented => publicHome != null && battleVisible;
        internal bool IsPublicSignInPresented => publicHome != null
            && signInHost != null && signInHost.gameObject.activeInHierarchy;
    }
}
