/*
 * Runs the interactive side of the Crossroads battle panel: it attaches the command dock, keeps
 * buttons and feedback in step with the current authenticated frame, drives the automatic player
 * and fills the end-of-battle result card. EnableD1Controls binds the confirm and recover
 * callbacks once and builds the buttons. A command is then staged as a draft through
 * PrepareD1Intent, either by the player or by TickD1Automation. RefreshD1Controls turns that draft
 * into visible confirm and cancel buttons, and RunD1Click sends it. Automation is switched on by
 * an asynchronous unlock read in ToggleD1Automation and switched off by StopD1Automation. The busy
 * flags, d1Draft with d1DraftFrame and the d1Auto fields are shared by all these paths.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.OnlinePve02.Client;
using IxlaLix.Tactics.UI.Presentation;
using IxlaLix.Tactics.Characters.CombatKits;

namespace IxlaLix.Tactics.OnlinePve02.Presentation
{
    public sealed partial class F02ClientBattlePanel : MonoBehaviour, IDisposable
    {
        /// <summary>
        /// Shows the result card instead of the readout viewport once the battle is over. When the
        /// authenticated economic receipt can be read, the card is filled with gold, per-unit XP
        /// and portraits; otherwise it stays in its pending-confirmation state.
        /// </summary>
        internal void RefreshD1Result(bool presentationBusy)
        {
            // Returns quietly after disposal or while no result card exists.
            if (disposed || d1Result == null) return;
            var frame = CurrentD1Frame;
            // The card waits until the frame is completed and no click or presentation is still
            // running, so it never covers a step that is still playing.
            var visible = d1Showing && frame != null && frame.IsCompleted &&
                !d1ClickBusy && !presentationBusy;
            d1Result.gameObject.SetActive(visible);
            // The card and the readout viewport are mutually exclusive: one is shown exactly when
            // the other is hidden.
            if (readoutViewport != null) readoutViewport.gameObject.SetActive(!visible);
            if (!visible) return;
            var safe = Screen.safeArea;
            // Caps the card at 1020 by 620 and keeps a 14-unit margin on each side. A 1280 by 720
            // safe area gives 1020 by 620, while a 900 by 600 safe area gives 872 by 572.
            float width = Mathf.Min(1020f, safe.width - 28f), height = Mathf.Min(620f, safe.height - 28f);
            // With anchors and pivot at the bottom-left, the position is the safe-area centre
            // minus half the size. A centre of (640, 360) and a width of 1020 put the card's left
            // edge at x = 130.
            d1ResultCard.anchorMin = d1ResultCard.anchorMax = Vector2.zero; d1ResultCard.pivot = Vector2.zero;
            d1ResultCard.anchoredPosition = new Vector2(safe.center.x - width * .5f, safe.center.y - height * .5f);
            d1ResultCard.sizeDelta = new Vector2(width, height);
            // Stays 0 unless the receipt is read, so every face slot gets hidden further down in
            // the unconfirmed case.
            int participants = 0;
            // The title depends only on the winning team, so it is correct whether or not the
            // receipt is available.
            d1ResultTitle.text = frame.State.Result.WinningTeam == CombatTeam.Player ? "VITÓRIA" : "DERROTA";
            d1ResultReward.text = "—";
            d1ResultUnits.text = "Aguardando confirmação da recompensa.\nUse Recuperar confirmação para consultar o resultado original.";
            d1ResultGoldState.text = "Confirmação pendente";
            // Set right after the receipt read returns. It decides the visibility of the unit
            // text, the equipment note and the equipment button.
            bool confirmed = false;
            try {
                var receipt = d1Owner.ReadAuthenticatedEconomicReceipt();
                confirmed = true;
                d1ResultGoldState.text = "Ouro confirmado" +
                    (d1AdditionalRewardBattle == frame.BattleId ? "\n" + d1AdditionalRewardText : "");
                d1ResultReward.text = "+" + receipt.GoldDelta.ToString(CultureInfo.InvariantCulture);
                d1ResultUnits.text = string.Join("\n", receipt.Participants.Select(p => {
                    // Single matches each receipt participant to exactly one binding by owned
                    // instance id. Finding none or several throws InvalidOperationException, which
                    // the catch below absorbs.
                    var b = frame.Bindings.Single(b => b.OwnedUnitInstanceId == p.InstanceId);
                    return d1Names[b.EntityId] + "  +" +
                        p.XpDelta.ToString(CultureInfo.InvariantCulture) + " XP";
                }));
                // This count marks where the hiding loop after the try block starts.
                participants = receipt.Participants.Count;
                int faceIndex = 0;
                foreach (var p in receipt.Participants) {
                    // Participants beyond the number of face slots get no slot.
                    if (faceIndex >= d1ResultFaces.Count) break;
                    var b = frame.Bindings.Single(b => b.OwnedUnitInstanceId == p.InstanceId);
                    d1ResultFaces[faceIndex].sprite = d1Portraits[b.EntityId];
                    // Activates the slot's parent only when it is inactive, so a slot already
                    // shown is left alone.
                    if (!d1ResultFaces[faceIndex].transform.parent.gameObject.activeSelf)
                        d1ResultFaces[faceIndex].transform.parent.gameObject.SetActive(true);
                    d1ResultNames[faceIndex].text = d1Names[b.EntityId];
                    d1ResultXp[faceIndex].text = "+" + p.XpDelta.ToString(CultureInfo.InvariantCulture) + " XP";
                    faceIndex++;
                }
            } catch (InvalidOperationException) { }
            // The multi-line unit text is shown only while the reward is unconfirmed. Once it is
            // confirmed, the face slots carry names and XP instead.
            d1ResultUnits.gameObject.SetActive(!confirmed);
            // Hides every slot from the participant count onward. With 2 participants and 4 slots,
            // slots 2 and 3 are hidden; when unconfirmed, all slots are hidden.
            for (int i = participants; i < d1ResultFaces.Count; i++)
                if (d1ResultFaces[i].transform.parent.gameObject.activeSelf)
                    d1ResultFaces[i].transform.parent.gameObject.SetActive(false);
            d1ResultEquipmentNote.gameObject.SetActive(confirmed &&
                frame.State.Result.WinningTeam == CombatTeam.Player);
            // The recover button appears whenever a command is pending. It is clickable only if
            // the callback is bound, the owner still admits recovery for this battle and the
            // callback accepts the frame.
            d1ResultRecover.gameObject.SetActive(frame.HasPendingCommand);
            d1ResultRecover.interactable = frame.HasPendingCommand && d1CanRecover != null &&
                d1Owner.CanRecoverPendingCommand(frame.BattleId) && d1CanRecover(frame);
            // Equipment is offered only after a confirmed victory with no pending command, and
            // only when a victory equipment handler exists.
            d1ResultEquipment.gameObject.SetActive(d1VictoryEquipment != null && confirmed &&
                frame.State.Result.WinningTeam == CombatTeam.Player && !frame.HasPendingCommand);
            // While the panel is leaving, both ways out are disabled so a second departure cannot
            // start.
            d1ResultEquipment.interactable = !d1ResultLeaving;
            d1ResultBack.interactable = d1ResultReturn != null && !d1ResultLeaving;
            // Moves the card to the end of its parent's children so it draws above its siblings.
            // It only moves when it is not already last.
            if (d1Result.transform.GetSiblingIndex() != d1Result.transform.parent.childCount - 1)
                d1Result.transform.SetAsLastSibling();
        }

        internal bool IsD1Automatic { get { return d1AutoOn; } }

        /// <summary>
        /// Button handler that either stops automation or asks the owner whether automation is
        /// unlocked for this frame. Being async void, it catches its own exceptions and reports
        /// them through d1AutoNote.
        /// </summary>
        private async void ToggleD1Automation()
        {
            if (d1AutoOn) {
                StopD1Automation("Automático pausado. Controle manual disponível."); return;
            }
            var expected = CurrentD1Frame;
            // These preconditions match the auto button's interactable rule in RefreshD1Controls,
            // so a stray call during loading, a pending command or a click does nothing.
            if (d1AutoLoading || expected == null || expected.IsCompleted ||
                expected.HasPendingCommand || d1ClickBusy || expected.State.KitSnapshot == null) return;
            var attempt = new CancellationTokenSource();
            // Keeping the attempt in d1AutoRead lets StopD1Automation cancel it. It also lets the
            // finally block tell whether this attempt is still the latest one.
            d1AutoRead = attempt;
            d1AutoLoading = true;
            d1AutoNote = null;
            // Refreshes before awaiting so the button shows its loading label while the read runs.
            RefreshD1Controls();
            try {
                bool unlocked = await d1Owner.ReadAutomationUnlockAsync(expected, attempt.Token);
                // The unlock answer is dropped if the panel was disposed or disabled, the attempt
                // was cancelled, or another frame became current during the await.
                if (disposed || !isActiveAndEnabled || attempt.IsCancellationRequested ||
                    !ReferenceEquals(expected, CurrentD1Frame)) return;
                d1AutoLocked = !unlocked;
                if (!unlocked) { d1AutoNote = "Auto bloqueado: vença esta fase primeiro."; return; }
                // Clears any manual draft and ability targeting before automation takes over. The
                // preconditions above already rule out a running click, which would make
                // CancelD1Draft return early.
                CancelD1Draft();
                // Resetting the submitted version to -1 keeps an earlier automatic run's version
                // from blocking the first tick. The 0.6-second delay uses unscaled time, so it is
                // not affected by Time.timeScale.
                d1AutoOn = true; d1AutoCommands = 0; d1AutoSubmittedVersion = -1;
                d1AutoNextAction = Time.unscaledTime + .6f;
            } catch (Exception) {
                // A failure note is set only if the panel and frame it concerns are still current.
                if (!disposed && isActiveAndEnabled && ReferenceEquals(expected, CurrentD1Frame))
                    d1AutoNote = "Automático indisponível. Continue no manual.";
            } finally {
                // StopD1Automation nulls d1AutoRead, so a cancelled attempt skips this block and
                // does not overwrite newer state. The token source is disposed either way.
                if (ReferenceEquals(d1AutoRead, attempt)) {
                    d1AutoRead = null; d1AutoLoading = false;
                    if (!disposed && isActiveAndEnabled) RefreshD1Controls();
                }
                attempt.Dispose();
            }
        }

        /// <summary>
        /// Cancels any in-flight unlock read and clears the automation flags. A non-null message is
        /// kept in d1AutoNote, so later refreshes show it until a draft reset clears it.
        /// </summary>
        internal void StopD1Automation(string message = null)
        {
            d1AutoNote = message;
            d1AutoOn = false;
            d1AutoRead?.Cancel(); d1AutoRead = null; d1AutoLoading = false;
            // Writes the message after the refresh because RefreshD1Controls rewrites the feedback
            // text.
            if (!disposed && d1Interactive && isActiveAndEnabled) { RefreshD1Controls(); if (message != null) feedback.text = message; }
        }

        /// <summary>
        /// Called by the surface after each LateUpdate feedback tick. While automation is on, it
        /// stages one command chosen by CrossroadsD1AutoDecision on the verified kit state of the
        /// current frame and sends it through the confirm path, at most once per state version
        /// and no sooner than d1AutoNextAction. It waits while feedback plays, a click runs or no
        /// frame is current, and stops (handing control back) when the battle ends or the frame
        /// no longer admits automation or an automatic command.
        /// </summary>
        internal void TickD1Automation(bool busy)
        {
            // Any running feedback, click or outside busy state postpones the tick to a later
            // frame without stopping automation.
            if (!d1AutoOn || disposed || !d1Interactive || busy || d1MovementFeedbackBusy || d1ClickBusy) return;
            var frame = CurrentD1Frame;
            if (frame == null || Time.unscaledTime < d1AutoNextAction) return;
            // The end of battle stops automation without a message, so the result card and summary
            // speak instead.
            if (frame.IsCompleted) { StopD1Automation(null); return; }
            // With no kit query bound, or no state returned, the state is null and the check below
            // stops automation.
            CombatState state = d1KitReadQuery?.Invoke(frame);
            // A version already sent and still current means that command did not settle.
            if (frame.StateVersion == d1AutoSubmittedVersion || !d1Owner.CanUseAutomation(frame) || !D1Acting(frame) ||
                state == null || !CrossroadsD1AutoDecision.TryChoose(state, out CrossroadsD1AutoDecision.Choice choice))
            { StopD1Automation("Automático indisponível. Continue no manual."); return; }
            // The decision names its target by kernel unit id. This maps it to the panel's entity
            // id through the bindings; when there is no target, Guid.Empty is passed.
            Guid target = choice.Target == null ? Guid.Empty : frame.Bindings.Single(b => b.KernelUnitId == choice.Target).EntityId;
            // Any kind other than Move, BasicAttack or UseAbility becomes an end turn with the
            // chosen facing. PrepareD1Intent checks D1Acting and frame currency again before
            // building it.
            PrepareD1Intent(frame, () =>
                choice.Kind == "Move" ? F02Intent.Move(choice.Destination.X, choice.Destination.Z, budget) :
                choice.Kind == "BasicAttack" ? F02Intent.BasicAttack(target, budget) :
                choice.Kind == "UseAbility" ? F02Intent.UseAbility(choice.Ability, target, budget) :
                F02Intent.EndTurn(choice.Facing, budget));
            // PrepareD1Intent reports failure only by leaving no draft tied to this frame, so that
            // is the success test here.
            if (d1Draft == null || !ReferenceEquals(d1DraftFrame, frame))
            { StopD1Automation("Automático indisponível. Continue no manual."); return; }
            // d1AutoCommands counts the commands automation has sent.
            d1AutoSubmittedVersion = frame.StateVersion; d1AutoCommands++;
            d1AutoNextAction = Time.unscaledTime + .6f;
            // RunD1Click reads d1AutoDispatch before its first await.
            d1AutoDispatch = true;
            // The finally block clears the flag even if RunD1Click throws before its first await.
            try { RunD1Click(false); } finally { d1AutoDispatch = false; }
        }

        /// <summary>
        /// Binds the camera callbacks once, on a read-only surface. The toggle and reset callbacks
        /// are required and the focus callback is optional.
        /// </summary>
        internal void BindD1TurnCamera(Action<CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame> toggle,
            Action<CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame> reset,
            Action<CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame, Guid> focus = null)
        {
            if (d1ToggleCamera != null || !d1ReadOnly)
                throw new InvalidOperationException("Bind the camera to its Crossroads surface once.");
            if (toggle == null) throw new ArgumentNullException(nameof(toggle));
            // The toggle callback is stored last, after both null checks pass, so a failed bind
            // leaves d1ToggleCamera null and the bind can be retried.
            d1ResetCamera = reset ?? throw new ArgumentNullException(nameof(reset)); d1ToggleCamera = toggle;
            d1FocusCamera = focus;
        }

        /// <summary>
        /// Does nothing when the mode is unchanged. Otherwise it updates the camera button label
        /// with the same label pair used when the button is built.
        /// </summary>
        internal void SetD1CameraOverview(bool overview)
        {
            if (d1CameraOverview == overview) return;
            d1CameraOverview = overview;
            if (d1CameraButton != null) d1CameraButton.GetComponentInChildren<TMPro.TMP_Text>(true).text =
                overview ? "Seguir unidade" : "Câmera livre";
        }

        /// <summary>
        /// Turns the read-only panel interactive. It must be called once, on the panel's thread,
        /// with the frame that is current.
        /// </summary>
        internal void EnableD1Controls(CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame frame,
            Func<CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame, F02Intent, Task> confirm,
            Func<CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame, Task> recover,
            Func<CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame, bool> canRecover)
        {
            if (Thread.CurrentThread.ManagedThreadId != d1Thread || !d1ReadOnly || frame == null ||
                !ReferenceEquals(CurrentD1Frame, frame) || d1Interactive)
                throw new InvalidOperationException("Attach controls once to the current Crossroads panel.");
            // The callbacks are checked before any button is built, so a null argument leaves the
            // panel untouched.
            d1Confirm = confirm ?? throw new ArgumentNullException(nameof(confirm));
            d1Recover = recover ?? throw new ArgumentNullException(nameof(recover));
            d1CanRecover = canRecover ?? throw new ArgumentNullException(nameof(canRecover));
            d1ConfirmButton = MakeButton(Rect(d1Dock, "Confirm D1 command", 0, 0, 1, 1), "Confirmar",
                () => RunD1Click(false), fixedClicks);
            d1CancelButton = MakeButton(Rect(d1Dock, "Cancel D1 command", 0, 0, 1, 1), "Cancelar", CancelD1Draft, fixedClicks);
            d1RecoverButton = MakeButton(Rect(d1Dock, "Recover D1 command", 0, 0, 1, 1), "Recuperar / repetir",
                () => RunD1Click(true), fixedClicks);
            d1CameraButton = MakeButton(Rect(d1Dock, "Crossroads Camera Mode", 0, 0, 1, 1),
                d1CameraOverview ? "Seguir unidade" : "Câmera livre",
                () => { var visible = CurrentD1Frame; if (visible != null) d1ToggleCamera?.Invoke(visible); }, fixedClicks);
            d1ResetCameraButton = MakeButton(Rect(d1Dock, "Crossroads Camera Reset", 0, 0, 1, 1), "Vista iso",
                () => { var visible = CurrentD1Frame; if (visible != null) d1ResetCamera?.Invoke(visible); }, fixedClicks);
            // The auto button is built in the dock and then re-parented into the details area with
            // its local layout kept.
            d1AutoButton = MakeButton(Rect(d1Dock, "Crossroads Automatic", .015f, .03f, .275f, .23f),
                "Automático", ToggleD1Automation, fixedClicks);
            StyleD1Control(d1AutoButton, FantasyUiTheme.DeepBlue);
            d1AutoButton.transform.SetParent(d1Details, false);
            // Set before the result card is built and the frame presented. From here on,
            // RefreshD1Controls no longer returns at its guard.
            d1Interactive = true;
            BuildD1Result();
            // The coordinate inputs and the move button are hidden, so movement is staged on the
            // board instead.
            xInput.gameObject.SetActive(false); zInput.gameObject.SetActive(false);
            move.gameObject.SetActive(false);
            StyleD1Control(attack, FantasyUiTheme.DeepBlue);
            TacticalUiDecoration.Button(attack, TacticalUiSymbol.Sword, false, false);
            StyleD1Control(end, FantasyUiTheme.DeepBlue);
            TacticalUiDecoration.Button(end, TacticalUiSymbol.Compass, false, false);
            StyleD1Control(d1ConfirmButton, new Color32(42, 91, 79, 255));
            StyleD1Control(d1CancelButton, FantasyUiTheme.Slate);
            StyleD1Control(d1RecoverButton, FantasyUiTheme.DeepBlue);
            StyleD1Control(d1CameraButton, FantasyUiTheme.Slate);
            StyleD1Control(d1ResetCameraButton, FantasyUiTheme.Slate);
            foreach (var facing in facings) StyleD1Control(facing, FantasyUiTheme.Slate);
            disclaimer.gameObject.SetActive(false);
            commands.gameObject.SetActive(true);
            foreach (var facing in facings) facing.gameObject.SetActive(true);
            end.gameObject.SetActive(true);
            targetText.gameObject.SetActive(true);
            feedback.gameObject.SetActive(true);
            PresentD1(frame, frame);
        }

        /// <summary>
        /// True only when nothing is busy, the owner admits a new command for this battle, nothing
        /// is pending or finished, and an activation is open. The active entity must also be bound
        /// to a unit whose Controller is "Account" and that has an owned instance id.
        /// </summary>
        private bool D1Acting(CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame frame)
        {
            return d1Interactive && !d1MovementFeedbackBusy && !d1ClickBusy && frame != null &&
                d1Owner.CanSubmitNewCommand(frame.BattleId) &&
                !frame.HasPendingCommand && !frame.IsCompleted &&
                frame.State.ActiveActivationVersion.HasValue &&
                frame.Bindings.Any(binding => binding.EntityId == frame.State.ActiveEntityId &&
                    binding.Controller == "Account" &&
                    binding.OwnedUnitInstanceId.HasValue);
        }

        private void PrepareD1Intent(CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame frame,
            Func<F02Intent> create)
        {
            // Returns without a change when the frame cannot act or is no longer current.
            if (!D1Acting(frame) || !ReferenceEquals(frame, CurrentD1Frame)) return;
            try { d1Draft = create(); }
            catch (Exception ex) when (ex is ArgumentException || ex is System.IO.InvalidDataException ||
                ex is OverflowException)
            { CancelD1Draft(); feedback.text = "Comando inválido."; return; }
            // Pairing the draft with its frame means RefreshD1Controls treats it as a confirmation
            // only while that exact frame reference is current.
            d1DraftFrame = frame; RefreshD1Controls();
        }

        private void CancelD1Draft()
        {
            // Ignored during a click, so the draft being sent is not cleared underneath it.
            if (d1ClickBusy) return;
            d1TargetingAbility = null; ResetD1Draft(); RefreshD1Controls();
        }

        /// <summary>
        /// Leaves ability targeting alone and does not refresh, so each caller decides both.
        /// </summary>
        private void ResetD1Draft() { d1AutoNote = null; d1Draft = null; d1DraftFrame = null; }

        /// <summary>
        /// Starting movement feedback drops any draft, and both the start and the end refresh the
        /// controls.
        /// </summary>
        internal void SetD1MovementFeedbackBusy(bool busy)
        {
            if (disposed || d1MovementFeedbackBusy == busy) return;
            d1MovementFeedbackBusy = busy;
            if (busy) ResetD1Draft();
            RefreshD1Controls();
        }

        /// <summary>
        /// Recomputes every control's visibility, enabled state and label, plus the feedback text,
        /// from the current frame and the draft and automation fields.
        /// </summary>
        private void RefreshD1Controls()
        {
            if (!d1Interactive || disposed) return;
            var frame = CurrentD1Frame;
            // When no frame is current, the last presented frame still drives what is shown, but
            // actions stay disabled because acting requires a current frame.
            var visibleFrame = frame ?? d1Frame;
            if (visibleFrame != null) {
                // The admission results are cached here and are refreshed only while some frame is
                // visible.
                d1LastWriteAdmission = d1Owner.CanSubmitNewCommand(visibleFrame.BattleId);
                d1LastRecoverAdmission = d1Owner.CanRecoverPendingCommand(visibleFrame.BattleId);
            }
            bool acting = D1Acting(frame);
            // Attack and skills additionally need CanAct and automation off. End turn and facings
            // need only acting.
            bool playerAct = acting && !d1AutoOn && frame.State.CanAct;
            bool confirmation = acting && d1Draft != null && ReferenceEquals(d1DraftFrame, frame);
            bool completed = visibleFrame?.IsCompleted == true;
            d1Dock.gameObject.SetActive(d1Showing && !completed);
            commands.gameObject.SetActive(!completed); end.gameObject.SetActive(!completed);
            // An end-turn draft switches the dock to the compass-and-facing layout and hides the
            // auto button and the details.
            bool endFullscreen = confirmation && d1Draft.Kind == "EndTurn";
            d1AutoButton.gameObject.SetActive(!completed && !endFullscreen);
            // The auto button stays clickable while automation is on, so it can always be stopped.
            d1AutoButton.interactable = d1AutoOn || (!d1AutoLoading && frame != null &&
                !frame.HasPendingCommand && frame.State.KitSnapshot != null && !d1ClickBusy);
            // Below 760 units of dock width, labels get their short forms and the details panel is
            // hidden. A 700-wide dock shows the short stop label.
            bool narrowDock = d1DockLayoutSize.x < 760f;
            SetButtonLabel(d1AutoButton, d1AutoOn ? (narrowDock ? "Parar" : "Parar auto") : d1AutoLoading ? (narrowDock ? "…" : "Consultando…") : d1AutoLocked ? (narrowDock ? "Bloq." : "Auto bloqueado") : (narrowDock ? "Auto" : "Automático"));
            d1Compass.gameObject.SetActive(!completed && endFullscreen);
            d1Details.gameObject.SetActive(!endFullscreen && d1DockLayoutSize.x >= 760f);
            foreach (var facing in facings) facing.gameObject.SetActive(!completed && endFullscreen);
            d1ConfirmButton.gameObject.SetActive(!completed && confirmation);
            d1CancelButton.gameObject.SetActive(!completed && (confirmation || d1TargetingAbility != null || target != null));
            d1RecoverButton.gameObject.SetActive(!completed && visibleFrame?.HasPendingCommand == true);
            // Overrides the earlier end-button visibility: the button is also hidden while
            // confirming or while a command is pending.
            end.gameObject.SetActive(!completed && !confirmation && visibleFrame?.HasPendingCommand != true);
            if (confirmation) SetButtonLabel(d1ConfirmButton, d1Draft.Kind == "EndTurn" ? "Encerrar turno" : d1Draft.Kind == "Move" ? "Confirmar movimento" : "Confirmar ação");
            d1CameraButton.gameObject.SetActive(true); d1ResetCameraButton.gameObject.SetActive(true);
            d1CameraButton.interactable = frame != null && d1ToggleCamera != null;
            d1ResetCameraButton.interactable = frame != null && d1ResetCamera != null;
            targetText.gameObject.SetActive(!completed); feedback.gameObject.SetActive(!completed);
            attack.interactable = playerAct && !d1AutoOn;
            end.interactable = acting && !d1AutoOn;
            foreach (var facing in facings) facing.interactable = acting && !d1AutoOn;
            foreach (var s in skills.Values) s.interactable = playerAct;
            foreach (var item in units)
                item.Value.interactable = (acting || (frame != null && d1FocusCamera != null)) &&
                    frame.State.Units.Any(unit => unit.EntityId == item.Key && unit.IsAlive);
            d1ConfirmButton.interactable = d1CancelButton.interactable = confirmation && !d1AutoOn;
            bool pending = visibleFrame?.HasPendingCommand == true;
            // d1CanRecover is always set here, because EnableD1Controls assigns it before setting
            // d1Interactive.
            bool canRecover = pending && frame != null && d1LastRecoverAdmission &&
                d1CanRecover(frame);
            d1RecoverButton.interactable = canRecover && !d1ClickBusy;
            var activeUnit = visibleFrame?.State.Units.FirstOrDefault(unit =>
                unit.EntityId == visibleFrame.State.ActiveEntityId);
            targetText.text = "Alvo: " + (target == null ? "—" : d1Names[target.Value]) +
                "  ·  Direito gira · Meio move · Roda zoom";
            d1DirectionStatus.text = activeUnit == null ? "Norte do mapa" :
                "Atual:\n" + D1Direction(activeUnit.Facing) + (acting ? "\nProposta:\n" + D1Direction(chosenFacing) : "");
            // The first matching case wins: movement in progress, pending command, confirmation,
            // missing write admission, ability targeting, selected target, board-move hint, and
            // otherwise empty.
            feedback.text = d1MovementFeedbackBusy ? "Movimentando unidades... A câmera continua livre." :
                pending ? (d1LastRecoverAdmission
                    ? (canRecover ? "Selecione Recuperar para consultar o comando original." : "Chave do comando original indisponível.")
                    : "Volte ao perfil e reabra a batalha para recuperar o comando.") :
                confirmation ? D1DraftSummary(d1Draft) :
                visibleFrame != null && !completed && !d1LastWriteAdmission ? "Comandos indisponíveis. Volte e reabra a batalha." :
                d1TargetingAbility != null ? (d1TargetPreview?.Invoke(frame, d1TargetingAbility)?.Message ?? "Escolha um alvo.") :
                target != null ? "Alvo selecionado. Escolha Atacar ou uma habilidade e depois Confirmar." :
                CanStageD1BoardMove(frame) ? (HasD1MoveSelection(frame) ? "Escolha uma casa destacada." : "Clique na unidade ativa para mover, ou em um alvo para atacar ou usar uma habilidade.") : "";
            // While targeting an ability with a known kit snapshot, the ability's description is
            // placed above the chosen message.
            if (d1TargetingAbility != null && visibleFrame?.State.KitSnapshot != null &&
                D1KitActives.TryGetValue(d1TargetingAbility, out var d1ActiveText))
                feedback.text = d1ActiveText.Description + "\n" + feedback.text;
            // The automation message, or otherwise a stored automation note, replaces everything
            // above. The note applies even while a command is pending.
            if (d1AutoOn && !pending) feedback.text = "Automático ativo · use Parar auto para retomar o controle.";
            else if (d1AutoNote != null) feedback.text = d1AutoNote;
            UpdateFacingLabels();
            RefreshD1Details(visibleFrame);
        }

        /// <summary>
        /// Builds the outcome label plus the survivor and defeated counts, for example 3 survivors
        /// and 2 defeated.
        /// </summary>
        private static string CompletedD1Summary(F02State state)
        {
            var result = state.Result;
            string label = result.WinningTeam == CombatTeam.Player ? "VITÓRIA" : "DERROTA";
            return label + "\n" + "Batalha concluída · " + result.SurvivingEntityIds.Count + " sobreviventes · " + result.DefeatedEntityIds.Count + " derrotados";
        }
        /// <summary>
        /// Any facing outside the four cardinal values shows a dash.
        /// </summary>
        private static string D1Direction(Facing facing) {
            switch (facing) {
                case Facing.North: return "Norte"; case Facing.East: return "Leste";
                case Facing.South: return "Sul"; case Facing.West: return "Oeste"; default: return "—";
            }
        }
        /// <summary>
        /// Picks the text from which intent fields are set. X means a move, a target means an
        /// attack or an ability, and anything else is treated as an end turn, whose Facing must
        /// have a value.
        /// </summary>
        private string D1DraftSummary(F02Intent intent)
        {
            if (intent.X != null) return "Movimento preparado. Confirme ou cancele.";
            if (intent.TargetEntityId != null)
                return "Confirme " + (intent.AbilityId == null ? "o ataque" : D1AbilityName(intent.AbilityId)) +
                    " em " + d1Names[intent.TargetEntityId.Value] + ".";
            return "Confirme o fim do turno. Direção proposta: " + D1Direction(intent.Facing.Value) + ".";
        }
    }
}
