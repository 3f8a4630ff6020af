/*
 * Drives three account-bound panels of the home screen: scroll consumption, training essences, and
 * read-only inspection of the public account's units. Each server action (RunScrolls, RunTraining,
 * OpenPublicUnits) makes a new CancellationTokenSource, stores it in the shared operation field,
 * and captures the current session and roster page. After each await it checks that this run still
 * owns the screen before writing any field or label, and it always ends in Finish. Scroll and
 * training flows send a use, claim or recover call, then read the inventory again and refresh
 * buttons from flags. Pending and unknown flags lock selection until Refresh or Recover confirms
 * the server state. Unit views are rebuilt from the roster page, display catalog, unit library,
 * kit catalog and equipment inventory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.Characters.CombatKits;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.Items.Presentation;
using IxlaLix.Tactics.SceneNavigation;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.Session;
using IxlaLix.Tactics.UI.Presentation;
using IxlaLix.Tactics.OnlinePve02.Presentation;
using IxlaLix.Tactics.Persistence;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace IxlaLix.Tactics.Home.Presentation
{
    public sealed partial class AlphaGoogleHomePresenter : MonoBehaviour, IPrivateQaUiFontOwner
    {
        private void SelectScroll(string definition)
        {
            // The selection is ignored while the panel is closed, the castle is unusable, a call
            // is running or its result is unconfirmed. It is also ignored when no balance for this
            // definition has an available item id, which includes the case where the inventory has
            // not been read yet.
            if (!ScrollsOpen || !CanUsePublicCastle() || scrollPending || scrollCustodyUnknown || Balance(definition)?.FirstAvailableItemId is null)
            {
                return;
            }
            selectedScroll = definition;
            // Any definition id other than the two elemental ids falls through to the Luz/Trevas
            // message.
            scrollStatus.text = definition == "scroll.alpha.elemental-five" ? "Elemental de 5 estrelas garantidas selecionado. Confirme para consumir 1 pergaminho."
                : definition == "scroll.alpha.elemental-3-5" ? "Elemental de 3–5 estrelas selecionado. Confirme para consumir 1 pergaminho."
                : "Luz/Trevas selecionado. Confirme para consumir 1 pergaminho.";
            RefreshScrollUi();
        }
        /// <summary>
        /// Does a linear scan of the last read inventory and returns the first balance with an
        /// equal definition id. It returns null when the inventory is unread or nothing matches,
        /// which is why callers use ?. on the result.
        /// </summary>
        private AlphaScrollBalance Balance(string definition)
        {
            if (scrollInventory is not null)
            {
                foreach (var balance in scrollInventory.Items)
                {
                    if (balance.DefinitionId == definition)
                    {
                        return balance;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// This is async void, so every failure must be caught here; all paths below end in
        /// Finish(attempt). A Refresh action skips both server calls and only rereads the balances.
        /// </summary>
        private async void RunScrolls(ScrollAction action)
        {
            // The source is kept in a local so that the ownership checks and Finish refer to this
            // run even if operation is replaced later.
            var attempt = operation = new CancellationTokenSource();
            var owner = session;
            var page = rosterPage;
            // Writes the failure text only while this run still owns the panel, so a stale run
            // cannot overwrite a newer status.
            void Fail() { if (OwnsScrolls(attempt, owner, page)) scrollStatus.text = "Não foi possível sincronizar os pergaminhos agora."; }
            AlphaGoogleQaSession.ScrollsAccess service;
            // The access opened with the panel is preferred. The factory is only the fallback.
            try { service = scrolls ?? (createScrolls is null ? null : createScrolls(owner)) ?? throw new InvalidOperationException("Scroll service unavailable."); }
            catch (OperationCanceledException) { if (Owns(attempt) && !quitting && !attempt.IsCancellationRequested) Fail(); Finish(attempt); return; }
            catch { Fail(); Finish(attempt); return; }
            // Sets both flags and the matching status together. With unknown true the player is
            // told to recover; otherwise the confirmed text is shown.
            void Pending(bool value, bool unknown)
            {
                if (OwnsScrolls(attempt, owner, page))
                {
                    scrollPending = value;
                    scrollCustodyUnknown = unknown;
                    scrollStatus.text = unknown ? "Resultado do pergaminho ainda não confirmado. Recupere o envio após reconectar." : "Resultado dos pergaminhos confirmado pelo servidor.";
                    RefreshScrollUi();
                }
            }
            // The flags are set before any await and without an ownership check, so select and
            // confirm are disabled for the whole call.
            scrollPending = true;
            scrollCustodyUnknown = false;
            RefreshScrollUi();
            try
            {
                // Use and Recover answer with the server's receipt; the balances are then read
                // again.
                AlphaScrollReceipt receipt = null;
                if (action == ScrollAction.Recover)
                {
                    // Nothing outstanding: pending is cleared and the current inventory is kept.
                    if (!service.HasPending(page)) { Pending(false, false); return; }
                    // Recover returns the receipt of the outstanding submission for this page.
                    receipt = await service.RecoverAsync(page, attempt.Token);
                }
                else if (action == ScrollAction.Use)
                {
                    // The item id comes from the balance snapshot held when the call starts, and
                    // the selected definition is sent with it.
                    receipt = await service.UseAsync(page, Balance(selectedScroll).FirstAvailableItemId.Value, selectedScroll, attempt.Token);
                }
                // The balances are read again after each action, so the shown counts come from the
                // server and not from local arithmetic.
                AlphaScrollInventory snap = await service.ReadAsync(page, attempt.Token);
                // This is the first ownership check after the awaits. A closed panel, a new
                // session or a replaced roster page drops the snapshot.
                if (!OwnsScrolls(attempt, owner, page)) return;
                scrollInventory = snap;
                // Pending clears both flags and writes its own confirmed text, which the next line
                // replaces with a more specific one.
                Pending(false, false);
                // A null receipt means the Refresh path. Otherwise HardPityApplied picks the pity
                // message over the generic authoritative one.
                scrollStatus.text = receipt != null ? (receipt.HardPityApplied ? "5 estrelas garantidas pela pity após 100 tentativas de Luz/Trevas." : "Resultado aplicado pelo contrato autoritativo.") : "Resultado sincronizado.";
                if (ScrollsOpen) RefreshScrollUi();
            }
            catch (OperationCanceledException) { if (Owns(attempt) && !quitting && !attempt.IsCancellationRequested) Pending(true, true); }
            catch
            {
                // On a non-cancel failure pending stays true so Recover stays enabled. Custody is
                // marked unknown only for Use, where an item may already have been spent without a
                // receipt. Recover and Refresh failures only report a sync error.
                if (OwnsScrolls(attempt, owner, page))
                {
                    scrollPending = true;
                    scrollCustodyUnknown = action == ScrollAction.Use;
                    scrollStatus.text = scrollCustodyUnknown ? "Resultado do pergaminho ainda não confirmado. Recupere o envio após reconectar." : "Não foi possível sincronizar os pergaminhos agora.";
                }
            }
            finally { Finish(attempt); }
        }
        /// <summary>
        /// Reference equality is used, so a reloaded page with the same content still counts as a
        /// different owner. The account id check also ties the page to the current account.
        /// </summary>
        private bool OwnsScrolls(CancellationTokenSource attempt, AlphaGoogleQaSession owner, AlphaGoogleQaProfile page)
        {
            return Owns(attempt) && !quitting && !attempt.IsCancellationRequested && ScrollsOpen && ReferenceEquals(owner, session) && ReferenceEquals(page, rosterPage) && accountId == page.AccountId;
        }
        /// <summary>
        /// ready requires a read inventory and no pending or unknown result. All select and confirm
        /// buttons depend on it, so nothing can be submitted twice while a call is unresolved.
        /// </summary>
        private void RefreshScrollUi()
        {
            if (!ScrollsOpen) return;
            var available = CanUsePublicCastle();
            var ready = available && scrollInventory is not null && !scrollPending && !scrollCustodyUnknown;
            var elemental = Balance("scroll.alpha.elemental-five"); var lightDark = Balance("scroll.alpha.light-dark-3-5"); var common = Balance("scroll.alpha.elemental-3-5");
            // Each balance label shows the not-consulted text until a balance with that definition
            // exists in the inventory.
            scrollCommon.text = common is null ? "Saldo não consultado" : "Disponíveis: " + common.AvailableCount.ToString(CultureInfo.InvariantCulture);
            scrollElemental.text = elemental is null ? "Saldo não consultado" : "Disponíveis: " + elemental.AvailableCount.ToString(CultureInfo.InvariantCulture);
            scrollLightDark.text = lightDark is null ? "Saldo não consultado" : "Disponíveis: " + lightDark.AvailableCount.ToString(CultureInfo.InvariantCulture);
            // The pity line shows the server's miss counter against the 100-attempt threshold, and
            // is blank until the inventory is read.
            scrollPity.text = scrollInventory is null ? "" : "Luz/Trevas: " + scrollInventory.LightDarkMisses.ToString(CultureInfo.InvariantCulture) + " de 100 tentativas sem 5 estrelas. Qualquer 5 estrelas reinicia o contador.";
            scrollSelectCommon.SetAvailable(ready && common?.FirstAvailableItemId is not null); scrollSelectElemental.SetAvailable(ready && elemental?.FirstAvailableItemId is not null); scrollSelectLightDark.SetAvailable(ready && lightDark?.FirstAvailableItemId is not null);
            scrollConfirm.SetAvailable(ready && Balance(selectedScroll)?.FirstAvailableItemId is not null);
            // Recover is offered only while pending. Refresh and Back need only castle
            // availability, so the player can always resync or leave.
            scrollRecover.SetAvailable(available && scrollPending); scrollRefresh.SetAvailable(available); scrollBack.SetAvailable(available);
        }
        /// <summary>
        /// Drops the access, inventory, selection and both flags, so the next open starts from a
        /// fresh read. Recover then relies on service.HasPending to find any outstanding
        /// submission.
        /// </summary>
        private void HideScrolls()
        {
            if (scrollRoot != null) scrollRoot.gameObject.SetActive(false);
            scrolls = null; scrollInventory = null; selectedScroll = null; scrollPending = scrollCustodyUnknown = false;
        }
        /// <summary>
        /// Also drops the factory, audio and display catalog. With the catalog gone,
        /// OpenPublicUnits returns early.
        /// </summary>
        private void ReleaseScrolls()
        {
            HideScrolls(); scrollAudio = null; createScrolls = null; scrollDisplayCatalog = null;
            if (scrollRoot != null) Destroy(scrollRoot.gameObject); scrollRoot = null;
        }
        private bool TrainingOpen => trainingRoot != null && trainingRoot.gameObject.activeSelf;
        /// <summary>
        /// This may be called only once, before a session exists, on a public Home whose battle
        /// uses public transport, and with a non-null factory. Any other case throws.
        /// </summary>
        internal void ConfigurePublicTraining(Func<AlphaGoogleQaSession, AlphaGoogleQaSession.TrainingAccess> factory)
        {
            if (session is not null || createTraining is not null || publicHome == null || economicBattle?.UsesPublicTransport != true || factory is null) throw new InvalidOperationException("Training requires an explicitly composed public Home.");
            createTraining = factory;
        }
        private void CreateTrainingUi(RectTransform canvas)
        {
            // Without a configured factory no training entry or panel is built, so OpenTraining
            // later finds trainingRoot null and does nothing.
            if (createTraining is null) return;
            profile.AddTrainingEntry(OpenTraining);
            // Place takes fractions of the parent: left, bottom, right, top. This panel covers
            // 6–94% of the width and 7–93% of the height.
            trainingRoot = Place(canvas, "Alpha Training", 0.06f, 0.07f, 0.94f, 0.93f);
            trainingRoot.gameObject.SetActive(false);
            FantasyUiTheme.AddPanel(trainingRoot, FantasyUiTheme.Midnight).raycastTarget = true;
            Label("Training Title", "Treinamento", 0.88f, 0.98f, 28f);
            trainingItems = Label("Training Inventory", "", 0.77f, 0.87f, 20f);
            trainingVictory = Label("Training Victory", "", 0.65f, 0.75f, 17f);
            trainingUnit = Label("Training Unit", "", 0.39f, 0.49f, 17f);
            trainingStatus = Label("Training Result", "", 0.15f, 0.25f, 17f);
            trainingChooseVictory = Button("Training Next Victory", "Outra vitória", 0.08f, 0.53f, 0.48f, 0.64f, NextTrainingVictory);
            trainingClaim = Button("Training Claim", "Resgatar", 0.52f, 0.53f, 0.92f, 0.64f, () => RunTraining(TrainingAction.Claim));
            trainingChooseUnit = Button("Training Next Unit", "Outra unidade", 0.08f, 0.28f, 0.30f, 0.38f, NextTrainingUnit);
            trainingFirstPage = Button("Training First Page", "Início", 0.32f, 0.28f, 0.48f, 0.38f, () => ReadPage(null, false, null));
            trainingNextPage = Button("Training Next Page", "Mais", 0.50f, 0.28f, 0.66f, 0.38f, ReadNextPage);
            trainingUse = Button("Training Use", "Usar essência", 0.68f, 0.28f, 0.92f, 0.38f, () => RunTraining(TrainingAction.Use));
            trainingRefresh = Button("Training Refresh", "Atualizar", 0.05f, 0.025f, 0.31f, 0.13f, () => RunTraining(TrainingAction.Refresh));
            trainingRecover = Button("Training Recover", "Recuperar envio", 0.34f, 0.025f, 0.66f, 0.13f, () => RunTraining(TrainingAction.Recover));
            // Rich text is off so server-supplied ids render literally. Auto sizing shrinks text
            // from the given size down to 12.
            TextMeshProUGUI Label(string name, string value, float bottom, float top, float size)
            {
                var text = FantasyUiTheme.CreateText(Place(trainingRoot, name + " Region", 0.08f, bottom, 0.92f, top), name, value, size, FantasyUiTheme.Ivory, TextAlignmentOptions.Center);
                text.richText = false; text.enableAutoSizing = true; text.fontSizeMin = 12f; text.fontSizeMax = size; return text;
            }
            // Stretches the created button to fill its placed region by zeroing the offsets over
            // full anchors.
            FantasyNavigationButton Button(string name, string value, float left, float bottom, float right, float top, Action click)
            {
                var item = FantasyNavigationButton.Create(Place(trainingRoot, name + " Region", left, bottom, right, top), name, value, "", click);
                var rect = (RectTransform)item.transform; rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero; return item;
            }
            trainingClose = Button("Training Back", "Voltar", 0.69f, 0.025f, 0.95f, 0.13f, CloseTraining);
        }
        /// <summary>
        /// Reuses an existing access or builds one from the factory. Any exception from building
        /// shows a status and leaves the profile view in place.
        /// </summary>
        private void OpenTraining()
        {
            if (!CanUsePublicCastle() || trainingRoot == null || TrainingOpen) return;
            try { training ??= createTraining(session) ?? throw new InvalidOperationException("Training is unavailable."); }
            catch (Exception) { profile.SetStatus("Não foi possível abrir a custódia de Treinamento."); return; }
            profile.SetVisible(false);
            trainingRoot.gameObject.SetActive(true);
            // Opening always starts with a Refresh read so the buttons have an inventory to work
            // with.
            RunTraining(TrainingAction.Refresh);
        }
        private void CloseTraining()
        {
            // Closing is refused while any operation is set, so the panel cannot close under a
            // running call.
            if (operation is not null || !TrainingOpen) return;
            HideTraining();
            profile.SetVisible(true);
        }
        private void HideTraining()
        {
            if (trainingRoot != null) trainingRoot.gameObject.SetActive(false);
            // Indices go back to zero and both pending flags are cleared, so a reopen starts
            // unselected and unlocked.
            training = null; trainingInventory = null; trainingUnitIndex = trainingVictoryIndex = 0; trainingPending = trainingPendingUnknown = false;
        }
        private void ReleaseTraining()
        {
            HideTraining(); if (trainingRoot != null) Destroy(trainingRoot.gameObject); trainingRoot = null; createTraining = null;
        }
        /// <summary>
        /// Needs at least two owned units. It cycles modulo the count, so with 3 units index 2
        /// wraps to 0.
        /// </summary>
        private void NextTrainingUnit()
        {
            if (operation is not null || !TrainingOpen || (rosterPage?.OwnedUnits.Count ?? 0) < 2) return;
            trainingUnitIndex = (trainingUnitIndex + 1) % rosterPage.OwnedUnits.Count;
            RefreshTrainingUi();
        }
        /// <summary>
        /// Does the same cycle over unclaimed victories, so with 2 victories index 1 wraps to 0.
        /// </summary>
        private void NextTrainingVictory()
        {
            if (operation is not null || !TrainingOpen || trainingInventory is null || trainingInventory.UnclaimedBattleIds.Count < 2) return;
            trainingVictoryIndex = (trainingVictoryIndex + 1) % trainingInventory.UnclaimedBattleIds.Count;
            RefreshTrainingUi();
        }
        /// <summary>
        /// Ownership is checked before Finish in the finally block. Only if this run still owned
        /// the panel is the roster page read again, which is how unit XP changed by Use reaches the
        /// screen.
        /// </summary>
        private async void RunTraining(TrainingAction action)
        {
            var attempt = operation = new CancellationTokenSource(); var owner = session; var page = rosterPage;
            // Used only when the access itself cannot be obtained.
            void Read() { if (OwnsTraining(attempt, owner, page)) trainingStatus.text = "Não foi possível consultar Treinamento agora."; }
            // refused is true for an AlphaGoogleQaException, meaning the server rejected the call
            // and nothing was debited. Pending stays true and unknown false: Recover is enabled,
            // but mutation stays locked until a later Store clears the flags.
            void Unknown(bool refused) { if (OwnsTraining(attempt, owner, page)) { trainingPending = true; trainingPendingUnknown = !refused; trainingStatus.text = refused ? "O servidor recusou a operação de Treinamento; nenhum item foi debitado." : "Resultado de Treinamento ainda não confirmado. Recupere o envio após reconectar."; RefreshTrainingUi(); } }
            async Task Store(AlphaTrainingInventory snapshot)
            {
                // Store yields first and then rechecks ownership, so the snapshot is only applied
                // to the owner captured at the start. Unit XP changed by Use comes back with the
                // roster read after the operation.
                await Task.Yield(); if (!OwnsTraining(attempt, owner, page)) return; trainingInventory = snapshot; trainingPending = false; trainingPendingUnknown = false; if (OwnsTraining(attempt, owner, page)) RefreshTrainingUi();
            }
            AlphaGoogleQaSession.TrainingAccess service;
            // Unlike scrolls, a missing factory throws here and is reported through Read.
            try { service = training ?? (createTraining is null ? throw new InvalidOperationException("Training is unavailable.") : createTraining(owner)) ?? throw new InvalidOperationException("Training is unavailable."); }
            catch (OperationCanceledException) { Finish(attempt); return; }
            catch { Read(); Finish(attempt); return; }
            // If the panel closed or the owner changed before any call, the run just ends.
            if (!OwnsTraining(attempt, owner, page)) { Finish(attempt); return; }
            trainingStatus.text = action == TrainingAction.Recover ? "Recuperando o mesmo envio de Treinamento…" : action == TrainingAction.Claim ? "Confirmando resgate private-qa/online-pve-02 com o servidor…" : (action == TrainingAction.Use ? "Confirmando uso private-qa/online-pve-02 com o servidor…" : "Consultando Treinamento…");
            try
            {
                // A Granted or Applied outcome means the same earlier claim or use was confirmed.
                // Any other outcome only refreshes the snapshot.
                if (action == TrainingAction.Recover)
                {
                    var result = await service.RecoverAsync(page, attempt.Token);
                    await Store(await service.ReadAsync(page, attempt.Token));
                    if (OwnsTraining(attempt, owner, page)) trainingStatus.text = result.Outcome is AlphaTrainingOutcome.Granted or AlphaTrainingOutcome.Applied ? "O mesmo resgate/uso private-qa/online-pve-02 confirmado." : "Recuperação confirmada; snapshot de leitura apenas.";
                }
                else if (action == TrainingAction.Claim && trainingInventory?.UnclaimedBattleIds.Count is > 0)
                {
                    // The index is valid here because RefreshTrainingUi resets it to 0 whenever it
                    // reaches the list count.
                    var selected = trainingInventory.UnclaimedBattleIds[trainingVictoryIndex];
                    var result = await service.ClaimAsync(page, selected, attempt.Token);
                    await Store(await service.ReadAsync(page, attempt.Token));
                    // A non-Granted outcome means this victory was already claimed. The reread
                    // inventory replaces the local one either way.
                    if (OwnsTraining(attempt, owner, page)) trainingStatus.text = result.Outcome == AlphaTrainingOutcome.Granted ? "Vitória resgatada sem duplicar as 5 essências." : "A recompensa desta vitória já estava resgatada; saldo cliente preservado.";
                }
                else if (action == TrainingAction.Use && trainingInventory?.FirstAvailableItemId is not null && rosterPage?.OwnedUnits.Count > 0)
                {
                    // The yield plus recheck makes sure rosterPage is still the captured page
                    // before it is indexed with trainingUnitIndex.
                    await Task.Yield();
                    if (!OwnsTraining(attempt, owner, page)) return;
                    var unit = rosterPage.OwnedUnits[trainingUnitIndex];
                    var result = await service.UseAsync(page, trainingInventory.FirstAvailableItemId.Value, unit.InstanceId, attempt.Token);
                    await Store(await service.ReadAsync(page, attempt.Token));
                    // A non-Applied outcome means the use was already confirmed for this revision.
                    if (OwnsTraining(attempt, owner, page)) trainingStatus.text = result.Outcome == AlphaTrainingOutcome.Applied ? "XP autoritativo aplicado a " + unit.DefinitionId + "." : "A aplicação já estava confirmada neste revision; saldo cliente preservado.";
                }
                else
                {
                    // Refresh lands here, and so do a Claim with no victories and a Use with no
                    // item or unit, which become a plain read.
                    var inventory = await service.ReadAsync(page, attempt.Token);
                    await Store(inventory);
                    if (OwnsTraining(attempt, owner, page)) trainingStatus.text = inventory.UnclaimedBattleIds.Count == 0 ? "Nenhuma vitória reivindicável; itens resgatados permanecem fora da seleção." : "Selecione uma unidade e uma recompensa específica antes de usar.";
                }
            }
            catch (AlphaGoogleQaException) { Unknown(true); }
            catch (OperationCanceledException) { Unknown(false); }
            catch { Unknown(false); }
            finally { var reread = OwnsTraining(attempt, owner, page); Finish(attempt); if (reread) ReadPage(null, false, null); }
        }
        /// <summary>
        /// Same rule as OwnsScrolls, but it requires the training panel to be open.
        /// </summary>
        private bool OwnsTraining(CancellationTokenSource attempt, AlphaGoogleQaSession owner, AlphaGoogleQaProfile page)
        { return Owns(attempt) && !quitting && !attempt.IsCancellationRequested && TrainingOpen && ReferenceEquals(owner, session) && ReferenceEquals(rosterPage, page) && accountId == page.AccountId; }
        private void RefreshTrainingUi()
        {
            if (!TrainingOpen) return;
            // Indices that drifted past the list end go back to 0. For example, after a claim
            // shrinks victories from 3 to 2, index 2 becomes 0.
            var units = rosterPage?.OwnedUnits; var unitCount = units?.Count ?? 0; if (trainingUnitIndex >= unitCount) trainingUnitIndex = 0;
            var victories = trainingInventory?.UnclaimedBattleIds; var victoryCount = victories?.Count ?? 0; if (trainingVictoryIndex >= victoryCount) trainingVictoryIndex = 0;
            trainingItems.text = trainingInventory is null ? "" : "Essências disponíveis: " + trainingInventory.AvailableCount.ToString(CultureInfo.InvariantCulture);
            // A GUID in "D" format is 36 characters, so Substring(28) shows its last 8 hex digits
            // as a short label.
            trainingVictory.text = victoryCount == 0 ? "" : "Vitória " + (trainingVictoryIndex + 1).ToString(CultureInfo.InvariantCulture) + "/" + victoryCount.ToString(CultureInfo.InvariantCulture) + " · " + victories[trainingVictoryIndex].ToString("D").Substring(28) + (trainingInventory.HasMore ? " · Mais após o resgate" : "");
            trainingUnit.text = unitCount == 0 ? "" : units[trainingUnitIndex].DefinitionId + " · " + units[trainingUnitIndex].InstanceId.ToString("D").Substring(28) + " · XP " + units[trainingUnitIndex].Xp.ToString(CultureInfo.InvariantCulture);
            var available = CanUsePublicCastle();
            var mutable = available && trainingInventory is not null && !trainingPending && !trainingPendingUnknown;
            trainingChooseUnit.SetAvailable(mutable && unitCount > 1);
            trainingChooseVictory.SetAvailable(mutable && victoryCount > 1);
            // Paging buttons ignore pending state. They depend only on availability and on whether
            // the after and nextCursor fields are set.
            trainingFirstPage.SetAvailable(available && after is not null); trainingNextPage.SetAvailable(available && nextCursor is not null);
            // Use also needs an available essence item id and at least one unit. Claim needs at
            // least one victory.
            trainingUse.SetAvailable(mutable && trainingInventory.FirstAvailableItemId is not null && unitCount > 0);
            trainingClaim.SetAvailable(mutable && victoryCount > 0);
            trainingRecover.SetAvailable(available && trainingPending); trainingRefresh.SetAvailable(available); trainingClose.SetAvailable(available);
        }
        private async void OpenPublicUnits()
        {
            // Returns when a battle is visible, transport is not public, the display catalog was
            // released, or another operation is running.
            if (battleVisible || economicBattle?.UsesPublicTransport != true || scrollDisplayCatalog is null || operation is not null) return;
            // This view owns a fresh token, and Finish in the finally block frees it on every exit
            // path.
            var attempt = new CancellationTokenSource();
            operation = attempt;
            var owner = session;
            var page = rosterPage;
            // Unlike OwnsScrolls, this check has no panel or account condition; it needs only the
            // same run, session and page.
            void Fail(string message)
            {
                if (!Owns(attempt) || quitting || attempt.IsCancellationRequested || !ReferenceEquals(session, owner) || !ReferenceEquals(rosterPage, page)) return;
                profile.SetStatus(message);
            }
            AlphaGoogleQaSession account;
            try
            {
                // A missing session throws here and is reported by the generic catch below.
                account = owner ?? throw new InvalidOperationException("Conta pública inválida.");
            }
            catch (OperationCanceledException)
            {
                Finish(attempt);
                return;
            }
            catch
            {
                Fail("A conta pública não pôde ser localizada.");
                Finish(attempt);
                return;
            }
            try
            {
                if (page is null)
                {
                    // A cached roster page is reused. Otherwise the first page is read.
                    page = await account.ReadProfileAsync(null, attempt.Token);
                }
                // The page is not compared here, because it may have just been read and differ
                // from rosterPage.
                if (!Owns(attempt) || quitting || attempt.IsCancellationRequested || !ReferenceEquals(session, owner))
                {
                    return;
                }
                // Ordinal sort by definition id, then by instance id, gives a stable order
                // independent of the server's list order.
                AlphaGoogleQaUnit[] orderedUnits = page.OwnedUnits.OrderBy(owned => owned.DefinitionId, StringComparer.Ordinal).ThenBy(owned => owned.InstanceId).ToArray();
                var views = new List<UnitInventoryUnitView>();
                try
                {
                    foreach (AlphaGoogleQaUnit owned in orderedUnits)
                    {
                        AlphaScrollDefinition definition = scrollDisplayCatalog.Find(owned.DefinitionId, owned.DefinitionRevision);
                        AlphaKitBaseDefinition baseDefinition = publicUnitLibrary.Definitions.SingleOrDefault(item => item.Id == owned.DefinitionId && item.Revision == owned.DefinitionRevision);
                        // One unit without catalog or library metadata, or with XP outside
                        // 0–240100, aborts the whole view. The outer catch then shows the
                        // verification failure.
                        if (definition is null || baseDefinition is null || owned.Xp is < 0L or > 240100L)
                        {
                            throw new InvalidOperationException("Unverified collection metadata.");
                        }
                        int level = M3InitialLevelProgression.Create().GetLevelForTotalExperience(owned.Xp);
                        // Base stats are projected at the XP-derived level with ascension fixed at
                        // A0.
                        CombatStats baseStats = CombatStatProjection.Project(AlphaBattleBalance.GrowthFor(baseDefinition.Id, baseDefinition.Revision, baseDefinition.SourceSha256), level, AscensionRank.A0, M3InitialAscensionModifiers.Create());
                        AlphaCharacterKitDefinition kit = AlphaCharacterKitCatalog.All.SingleOrDefault(candidate => candidate.DefinitionId == owned.DefinitionId && candidate.DefinitionRevision == owned.DefinitionRevision);
                        // Equipment counts only when the equipment inventory belongs to this
                        // page's account and the item is available and equipped on this unit
                        // instance.
                        AlphaEquipmentItem[] equipped = equipmentInventory?.AccountId == page.AccountId ? equipmentInventory.Items.Where(item => item.Available && item.EquippedUnitId == owned.InstanceId).Select(item => item.Item).ToArray() : Array.Empty<AlphaEquipmentItem>();
                        CombatStats effective = AlphaBattleBalance.ResolveEquipment(baseStats, equipped);
                        // The before column is level stats without equipment. The after column
                        // adds equipment and, when a kit exists, its passive projection.
                        CombatStats display = kit is null ? effective : kit.Passive.ProjectBase(effective);
                        int[] before = StatVector(baseStats), after = StatVector(display);
                        // Label order must match StatVector's field order, since both arrays are
                        // indexed by position.
                        UnitInventoryStatView[] stats = new[] { "Vida", "PM", "Ataque físico", "Ataque mágico", "Defesa física", "Defesa mágica", "Agilidade", "Movimento" }.Select((name, i) => new UnitInventoryStatView(name, before[i], after[i])).ToArray();
                        // BasicAttack is always the first skill. Legacy lists below filter it out
                        // to avoid a duplicate.
                        var skills = new List<UnitInventorySkillView> { new("BasicAttack", 0, "Inimigo", "", 0, "Ataque básico", "Ataque físico a um inimigo adjacente.") };
                        if (kit is not null)
                        {
                            foreach (AlphaKitActive active in kit.Actives)
                            {
                                // Descriptions swap MP for PM to match the Portuguese stat label.
                                skills.Add(new(active.Ability.Id, active.Ability.MPCost, active.Ability.TargetRelation.ToString(), "", 0, active.DisplayName, active.Description.Replace("MP", "PM")));
                            }
                            skills.Add(new(kit.Passive.Id, 0, "Passiva", "", 0, "Passiva · " + kit.Passive.DisplayName, kit.Passive.Description.Replace("MP", "PM")));
                        }
                        else
                        {
                            foreach (string id in baseDefinition.LegacyAbilityIds.Where(id => id != "BasicAttack"))
                            {
                                skills.Add(new(id, 0, "Kit original", "", 0, id, "Habilidade do conjunto original desta unidade."));
                            }
                        }
                        publicUnitArtwork.TryGet(owned.DefinitionId, out Sprite unitPortrait, out Color element, out Sprite badge);
                        // The collected-unit name wins; the catalog display name is the fallback.
                        views.Add(new UnitInventoryUnitView(new(owned.InstanceId.ToString("D")), PublicCollectedUnitName(owned.DefinitionId, owned.DefinitionRevision) ?? definition.DisplayName, level, definition.Rarity, publicUnitArtwork.GetArchetype(owned.DefinitionId, "Personagem"), ElementName(definition.Element), unitPortrait, skills, stats, 0L, element, badge, owned.DefinitionId, owned.Xp));
                    }
                }
                catch (ObjectDisposedException)
                {
                    // A disposed object while building ends silently; the finally block still
                    // calls Finish.
                    return;
                }
                if (views.Count == 0)
                {
                    // An empty roster returns the player to the profile with a preparing-unit
                    // message.
                    HidePublicUnits();
                    profile.SetVisible(true);
                    profile.SetStatus("A unidade inicial está sendo preparada.");
                    return;
                }
                if (!page.OwnedUnits.Any(unit => unit.InstanceId == selectedPublicUnit))
                {
                    // When the remembered selection is gone, it falls back to the first unit in
                    // page order, not the sorted order.
                    selectedPublicUnit = page.OwnedUnits[0].InstanceId;
                }
                publicUnits.Refresh(UnitInventorySnapshot.CreateOnlineInspection(views, new OwnedUnitId(selectedPublicUnit.ToString("D"))));
                // Resetting the size forces TickPublicUnits to apply the responsive layout on its
                // next call.
                publicUnitsSize = default;
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception)
            {
                Fail("As unidades da conta pública não puderam ser verificadas.");
            }
            finally
            {
                Finish(attempt);
            }
        }
        /// <summary>
        /// Does a synchronous rebuild in page order, unlike the sorted open path. It has no try
        /// here, so a metadata failure propagates to the caller.
        /// </summary>
        private void RefreshPublicUnits()
        {
            if (publicUnits is null || publicUnitsOwner is null || !ReferenceEquals(publicUnitsOwner, session) || quitting || battleVisible || publicProfileUnavailable || rosterPage?.AccountId != accountId)
            {
                return;
            }
            var page = rosterPage;
            var views = new List<UnitInventoryUnitView>();
            foreach (AlphaGoogleQaUnit owned in page.OwnedUnits)
            {
                AlphaScrollDefinition definition = scrollDisplayCatalog?.Find(owned.DefinitionId, owned.DefinitionRevision);
                AlphaKitBaseDefinition baseDefinition = publicUnitLibrary.Definitions.SingleOrDefault(item => item.Id == owned.DefinitionId && item.Revision == owned.DefinitionRevision);
                if (definition is null || baseDefinition is null || owned.Xp < 0L || owned.Xp > 240100L)
                {
                    throw new InvalidOperationException("Unverified collection metadata.");
                }
                int level = M3InitialLevelProgression.Create().GetLevelForTotalExperience(owned.Xp);
                CombatStats baseStats = CombatStatProjection.Project(AlphaBattleBalance.GrowthFor(baseDefinition.Id, baseDefinition.Revision, baseDefinition.SourceSha256), level, AscensionRank.A0, M3InitialAscensionModifiers.Create());
                AlphaCharacterKitDefinition kit = AlphaCharacterKitCatalog.All.SingleOrDefault(candidate => candidate.DefinitionId == owned.DefinitionId && candidate.DefinitionRevision == owned.DefinitionRevision);
                AlphaEquipmentItem[] equipped = equipmentInventory?.AccountId == page.AccountId ? equipmentInventory.Items.Where(item => item.Available && item.EquippedUnitId == owned.InstanceId).Select(item => item.Item).ToArray() : Array.Empty<AlphaEquipmentItem>();
                CombatStats effective = AlphaBattleBalance.ResolveEquipment(baseStats, equipped);
                CombatStats display = kit is null ? effective : kit.Passive.ProjectBase(effective);
                int[] baseVector = StatVector(baseStats), displayVector = StatVector(display);
                UnitInventoryStatView[] stats = new[] { "Vida", "PM", "Ataque físico", "Ataque mágico", "Defesa física", "Defesa mágica", "Agilidade", "Movimento" }.Select((name, i) => new UnitInventoryStatView(name, baseVector[i], displayVector[i])).ToArray();
                var skills = new List<UnitInventorySkillView> { new("BasicAttack", 0, "Inimigo", "", 0, "Ataque básico", "Ataque físico a um inimigo adjacente.") };
                if (kit is not null)
                {
                    foreach (AlphaKitActive active in kit.Actives)
                    {
                        skills.Add(new(active.Ability.Id, active.Ability.MPCost, active.Ability.TargetRelation.ToString(), "", 0, active.DisplayName, active.Description.Replace("MP", "PM")));
                    }
                    skills.Add(new(kit.Passive.Id, 0, "Passiva", "", 0, "Passiva · " + kit.Passive.DisplayName, kit.Passive.Description.Replace("MP", "PM")));
                }
                else
                {
                    foreach (string id in baseDefinition.LegacyAbilityIds.Where(id => id != "BasicAttack"))
                    {
                        skills.Add(new(id, 0, "Kit original", "", 0, id, "Habilidade do conjunto original desta unidade."));
                    }
                }
                publicUnitArtwork.TryGet(owned.DefinitionId, out Sprite unitPortrait, out Color element, out Sprite badge);
                views.Add(new UnitInventoryUnitView(new OwnedUnitId(owned.InstanceId.ToString("D")), PublicCollectedUnitName(owned.DefinitionId, owned.DefinitionRevision) ?? definition.DisplayName, level, definition.Rarity, publicUnitArtwork.GetArchetype(owned.DefinitionId, "Personagem"), ElementName(definition.Element), unitPortrait, skills, stats, 0L, element, badge, owned.DefinitionId, owned.Xp));
            }
            // An empty roster hides the view without a status message.
            if (views.Count == 0)
            {
                HidePublicUnits();
                profile.SetVisible(true);
                return;
            }
            if (!page.OwnedUnits.Any(unit => unit.InstanceId == selectedPublicUnit))
            {
                selectedPublicUnit = page.OwnedUnits[0].InstanceId;
            }
            publicUnits.Refresh(UnitInventorySnapshot.CreateOnlineInspection(views, new OwnedUnitId(selectedPublicUnit.ToString("D"))));
            publicUnitsSize = default;
        }
        /// <summary>
        /// Field order defines the stat rows: HP, MP, physical and magic attack, physical and magic
        /// defense, agility, movement.
        /// </summary>
        private static int[] StatVector(CombatStats s) => new[] { s.MaxHP, s.MaxMP, s.PhysicalAttack, s.MagicAttack, s.PhysicalDefense, s.MagicDefense, s.AGI, s.Movement };
        /// <summary>
        /// Unknown element names pass through unchanged.
        /// </summary>
        private static string ElementName(string s) => s switch { "Fire" => "Fogo", "Water" => "Água", "Wind" => "Vento", "Light" => "Luz", "Dark" => "Trevas", _ => s };
        private void TickPublicUnits()
        {
            if (publicUnits?.IsOpen != true)
            {
                return;
            }
            // Losing the session, account or profile, or a visible battle, hides the open view
            // instead of showing stale data.
            if (!ReferenceEquals(publicUnitsOwner, session) || quitting || battleVisible || publicProfileUnavailable || rosterPage?.AccountId != accountId)
            {
                HidePublicUnits();
                return;
            }
            // The layout is applied again only when the screen size or safe area changes from the
            // last applied values.
            if (publicUnitsSize != new Vector2Int(Screen.width, Screen.height) || publicUnitsSafeArea != Screen.safeArea)
            {
                publicUnitsSize = new Vector2Int(Screen.width, Screen.height);
                publicUnitsSafeArea = Screen.safeArea;
                publicUnits.ApplyResponsiveLayout(Screen.width, Screen.height);
            }
        }
        private void HidePublicUnits() => publicUnits?.Hide();
        private void ReleasePublicUnits()
        {
            // The owner is cleared first, so RefreshPublicUnits returns early and TickPublicUnits
            // hides the view during teardown.
            publicUnitsOwner = null;
            HidePublicUnits();
            publicUnitsCamera?.Dispose();
            publicUnitsCamera = null;
            if (publicUnits is not null)
            {
                Destroy(publicUnits.Root.gameObject);
            }
            publicUnits = null;
            publicUnitArtwork = null;
            publicUnitLibrary = null;
            // Guid.Empty matches no owned unit, so the next build selects the first unit.
            selectedPublicUnit = Guid.Empty;
        }
    }
}
