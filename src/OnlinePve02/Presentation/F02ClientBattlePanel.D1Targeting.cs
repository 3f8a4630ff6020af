/*
 * Turns the player's targeting, movement and facing choices on the authenticated frame path into a
 * staged intent, which RunD1Click later confirms, or uses to recover a pending command. It also
 * formats the status, passive, ability and fact text shown in the HUD. Board callers pass the
 * frame they rendered to the Can/Has predicates and then to the Select/Stage/Reject methods, which
 * compare that frame by reference with CurrentD1Frame so input from an older frame is dropped.
 * Choices share target, d1TargetingAbility, d1MoveSelection and the draft, and ResetD1Draft clears
 * the draft whenever a new choice starts. The feed-based path is at the end: CreatePanel builds
 * the component, and Bind sets the feed that Present requires.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using IxlaLix.Tactics.Characters;
using IxlaLix.Tactics.Characters.CombatKits;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Combat.Presentation;
using IxlaLix.Tactics.OnlinePve02.Client;
using IxlaLix.Tactics.UI.Presentation;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxlaLix.Tactics.OnlinePve02.Presentation
{
    public sealed partial class F02ClientBattlePanel : MonoBehaviour, IDisposable
    {
        /// <summary>
        /// With recover false this sends the staged draft through d1Confirm, and with recover true
        /// it asks d1Recover to settle the frame's pending command. Being async void, it catches
        /// every failure itself, because no caller can observe the exception.
        /// </summary>
        private async void RunD1Click(bool recover)
        {
            // The frame and draft are read once before any await, so a newer frame or draft
            // arriving mid-request cannot change what is sent. In auto mode a confirm goes ahead
            // only while d1AutoDispatch is set.
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame frame=CurrentD1Frame;if(d1ClickBusy||frame==null||(!recover&&d1AutoOn&&!d1AutoDispatch))return;F02Intent intent=d1Draft;
            // Recovery needs a pending command that the owner and d1CanRecover accept.
            // Confirmation needs the player to be acting and a draft built for this exact frame
            // object.
            if(recover?!frame.HasPendingCommand||!d1Owner.CanRecoverPendingCommand(frame.BattleId)||!d1CanRecover(frame):(!D1Acting(frame)||intent==null||!ReferenceEquals(d1DraftFrame,frame)))return;
            if(!recover)
            {
                // A targeted draft is checked against a fresh range preview, with a null AbilityId
                // meaning BasicAttack. If the target has left the preview's targets, the draft is
                // cancelled instead of sent.
                if(intent.TargetEntityId.HasValue)
                {
                    F02ClientWorldView.AbilityPreview preview=d1TargetPreview?.Invoke(frame,intent.AbilityId??"BasicAttack");
                    if(preview==null||!preview.Targets.Contains(intent.TargetEntityId.Value))
                    {
                        CancelD1Draft();
                        return;
                    }
                }
            }
            // The busy flag is set and the draft cleared before the await, so a second click
            // during the round trip returns at the first check and RefreshD1Controls sees the busy
            // state.
            d1ClickBusy=true;d1TargetingAbility=null;ResetD1Draft();RefreshD1Controls();bool unavailable=false;
            try
            {
                if(recover)await d1Recover(frame);else
                {
                     // Feedback is played only after d1Confirm completes without throwing.
                     await d1Confirm(frame,intent);PlayD1ConfirmedFeedback(frame,intent);
                }
            }
            catch(Exception){unavailable=true;}
            finally{d1ClickBusy=false;if(!disposed&&isActiveAndEnabled){RefreshD1Controls();if(unavailable&&ReferenceEquals(frame,CurrentD1Frame)&&!frame.HasPendingCommand)
                        feedback.text="Não foi possível confirmar o comando.";
}}
        }

        /// <summary>
        /// Plays a cue only when the frame current after confirmation is a later state of the same
        /// battle and context with nothing pending. Example: before is at StateVersion 7 and after
        /// at 8 with the same BattleId and ContextSha256, so the cue plays; if after is still at 7,
        /// nothing plays.
        /// </summary>
        private void PlayD1ConfirmedFeedback(
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame before,
            F02Intent intent)
        {
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame after =
                CurrentD1Frame;
            if (before == null || after == null || intent == null ||
                after.HasPendingCommand || before.BattleId != after.BattleId ||
                before.ContextSha256 != after.ContextSha256 ||
                after.StateVersion <= before.StateVersion)
            {
                return;
            }

            // Only Move and EndTurn intents map to a cue; attacks and abilities produce none here.
            UiBattleFeedbackCue? cue;
            if (intent.Kind == "Move") cue = UiBattleFeedbackCue.Move;
            else if (intent.Kind == "EndTurn") cue = UiBattleFeedbackCue.Turn;
            else cue = null;
            if (cue != null) FantasyUiTheme.TryPlayScopedBattleFeedback(transform, cue.Value);
        }

        internal void BindD1KitReadQuery(
            Func<CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame,
                 CombatState> query)
        { d1KitReadQuery = query; }

        internal void BindD1TargetPreview(
            Func<CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame,
                 string,F02ClientWorldView.AbilityPreview> preview)
        { d1TargetPreview=preview; }

        /// <summary>
        /// Returns null for any frame that is not current or not acting, so an older frame never
        /// shows the armed ability.
        /// </summary>
        internal string D1TargetingAbility(
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame frame)
        {
            return ReferenceEquals(frame,CurrentD1Frame)&&D1Acting(frame)
                ?d1TargetingAbility:null;
        }
internal Guid? D1SelectedTarget
        {
            get { return target; }
        }

        /// <summary>
        /// Inspection, the details refresh and camera focus happen for any unit, even in auto mode
        /// or off-turn. Only when the player is acting manually is the unit stored as target and
        /// the move mode dropped.
        /// </summary>
        private void D1ChooseTarget(F02State state, Guid entity)
        {
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame frame =
                CurrentD1Frame;
            if (frame == null || !ReferenceEquals(frame.State, state)) return;
            d1Inspected=entity;RefreshD1Details(frame);d1FocusCamera?.Invoke(frame,entity);if(d1AutoOn||!D1Acting(frame))return;
            target=entity;d1MoveSelection=null;ResetD1Draft();
            // With an ability already armed, picking a unit stages that ability right away instead
            // of just refreshing the controls.
            if(d1TargetingAbility!=null){StageD1SelectedAbility(frame);return;}
            RefreshD1Controls();
        }

        /// <summary>
        /// Stages the armed ability only when the preview lists the selected target. Otherwise it
        /// clears the draft and shows either a wait message, when there is no preview yet, or the
        /// preview's message plus an invalid-target note if a target is selected.
        /// </summary>
        private void StageD1SelectedAbility(
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame frame)
        {
            F02ClientWorldView.AbilityPreview preview=d1TargetPreview?.Invoke(
                frame,d1TargetingAbility);
            if(preview==null||!target.HasValue||!preview.Targets.Contains(target.Value))
            {
                ResetD1Draft();RefreshD1Controls();feedback.text=preview==null?
                    "Aguarde a apresentação do alcance.":preview.Message+
                    (target.HasValue?" O alvo selecionado não é válido para esta habilidade.":"");
                return;
            }
            // The target is copied to a local so the intent factory uses the value checked above.
            Guid entity=target.Value;
            // BasicAttack has its own intent factory; every other ability id goes through
            // UseAbility.
            PrepareD1Intent(frame,()=>d1TargetingAbility=="BasicAttack"?

                F02Intent.BasicAttack(entity,budget):
                F02Intent.UseAbility(d1TargetingAbility,entity,budget));
        }

        private void D1ChooseFacing(Facing direction)
        {
            // The facing is kept in chosenFacing, which the intent factory reads and which Bind
            // and Present reset to the active unit's facing.
            if(d1AutoOn||!D1Acting(CurrentD1Frame))return;chosenFacing=direction;
            PrepareD1Intent(CurrentD1Frame,()=>F02Intent.EndTurn(chosenFacing,budget));
        }

        private void PrepareD1Target(string ability)
        {
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame frame=
                CurrentD1Frame;
            if (d1AutoOn || !D1Acting(frame) || !frame.State.CanAct) return;
            // A null ability means the basic attack. The move selection is cleared so targeting
            // and moving are never armed together.
            d1TargetingAbility = ability ?? "BasicAttack";
            d1MoveSelection=null;
            ResetD1Draft();
            StageD1SelectedAbility(frame);
        }

        internal bool CanPickD1BoardTarget(
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame expected)
        { return !d1AutoOn && expected != null && ReferenceEquals(expected, CurrentD1Frame) && D1Acting(expected) && expected.State.CanAct; }

        internal void SelectD1BoardTarget(
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame expected, Guid entity)
        {
            // Rejects ids that are not a living unit of the expected frame's state, then proceeds
            // as a normal choice.
            if (!CanPickD1BoardTarget(expected)||!expected.State.Units.Any(unit=>unit.EntityId==entity&&unit.IsAlive)) return;
            D1ChooseTarget(expected.State,entity);
        }

        /// <summary>
        /// Same checks as board targeting, plus the active unit must not have moved yet this turn.
        /// </summary>
        internal bool CanStageD1BoardMove(
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame expected)
        { return !d1AutoOn && expected != null && ReferenceEquals(expected,CurrentD1Frame)&&D1Acting(expected)&&expected.State.CanAct&&!expected.State.HasActiveUnitMoved; }

        /// <summary>
        /// d1MoveSelection holds the frame on which the mover was picked, so a selection made on an
        /// earlier frame no longer counts.
        /// </summary>
        internal bool HasD1MoveSelection(
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame expected)
        { return CanStageD1BoardMove(expected) && ReferenceEquals(d1MoveSelection,expected); }

        internal GridCoordinate? D1MoveDestination(
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame expected)
        {
            // A destination is reported only while the move selection and the draft both belong to
            // this frame and the draft has both X and Z.
            return HasD1MoveSelection(expected)&&ReferenceEquals(d1DraftFrame,expected)&&
                d1Draft?.X.HasValue==true&&d1Draft.Z.HasValue
                ?new GridCoordinate(d1Draft.X.Value,d1Draft.Z.Value):(GridCoordinate?)null;
        }

        internal void ClearD1MoveSelection() { d1MoveSelection=null; }

        internal void SelectD1Mover(
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame expected,
            bool hasReachableDestination)
        {
            if (!CanStageD1BoardMove(expected)) return;
            d1TargetingAbility=null;
            // Without a reachable cell no move selection is kept, and the player is told the
            // active unit has nowhere to go.
            d1MoveSelection=hasReachableDestination?expected:null;ResetD1Draft();
            RefreshD1Controls();
            if(!hasReachableDestination)feedback.text="A unidade ativa não tem casas alcançáveis.";
        }

        internal void StageD1BoardMove(
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame expected,
            GridCoordinate coordinate)
        {
            if(!HasD1MoveSelection(expected))return;
            // Stages a move only while a mover is selected on this frame; range is left to the
            // caller, which calls RejectD1Destination for out-of-range cells.
            PrepareD1Intent(expected,()=>F02Intent.Move(coordinate.X,coordinate.Z,budget));
        }

        internal void RejectD1Destination(
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame expected)
        {
            if(!HasD1MoveSelection(expected))return;
            // Drops any staged move but keeps the mover selected, so the player can pick another
            // highlighted cell.
            ResetD1Draft();RefreshD1Controls();
            feedback.text="Casa fora do alcance. Escolha uma casa destacada.";
        }

        /// <summary>
        /// Finds the active unit's kernel id through the bindings, its captured witness by that id,
        /// and the catalog kit matching the witness's DefinitionId and KitId. Single throws unless
        /// exactly one binding has the active entity. The result is an empty string without a kit
        /// snapshot, an active entity, witnesses or a matching definition.
        /// </summary>
        private static string D1PassiveSummary(
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame frame)
        {
            if (frame.State.KitSnapshot == null || !frame.State.ActiveEntityId.HasValue)
                return "";
            F02Binding binding = frame.Bindings
                .Single(b=>b.EntityId==frame.State.ActiveEntityId.Value);
            if (frame.CapturedWitnesses == null) return "";
            CrossroadsD1P2Library.Witness witness =
                frame.CapturedWitnesses.FirstOrDefault(w=>w.ActorId==binding.KernelUnitId);
            AlphaCharacterKitDefinition definition =
                AlphaCharacterKitCatalog.All.FirstOrDefault(k=>
                k.DefinitionId==witness.DefinitionId&&k.KitId==witness.KitId);
            return definition==null?"":"\nPassiva · "+definition.Passive.DisplayName+
                "\n"+definition.Passive.Description;
        }

        /// <summary>
        /// Lists the unit's statuses from the state captured for kit text, joined by " · ".
        /// Example: root with 2 activations left and Burn at 3 stacks with 1 left gives
        /// "Imobilização (2) · Queimadura ×3 (1)". Any periodic status other than Burn is labelled
        /// as regeneration.
        /// </summary>
        private string D1StatusText(Guid entity)
        {
            if (d1KitTextFrame == null || d1KitTextState == null) return "";
            string actor=d1KitTextFrame.Bindings.Single(b=>b.EntityId==entity).KernelUnitId;CombatState state=d1KitTextState;var items=new List<string>();
            RootStatus root=state.GetRootStatus(actor);if(root!=null)items.Add("Imobilização ("+root.RemainingOwnActivations+")");
            SilenceStatus silence=state.GetSilenceStatus(actor);if(silence!=null)items.Add("Silêncio ("+silence.RemainingOwnActivations+")");
            SleepStatus sleep=state.GetSleepStatus(actor);if(sleep!=null)items.Add("Sono ("+sleep.RemainingOwnActivations+")");
            var blocked=state.GetHealingSuppressionDuration(actor);if(blocked!=null)items.Add("Cura bloqueada ("+blocked.RemainingActivations+")");
            foreach(var status in state.GetStatuses().Where(s=>s.TargetId==actor))items.Add((status.Kind==PeriodicStatusKind.Burn?"Queimadura":"Regeneração")+" ×"+status.Stacks+" ("+status.RemainingOwnActivations+")");
            // Initiative gauges with a zero modifier are skipped; a positive percent reads as
            // haste and a negative one as slow.
            foreach(var gauge in state.GetInitiativeGauges())if(gauge.UnitId==actor&&gauge.ModifierPercent!=0)items.Add((gauge.ModifierPercent>0?"Aceleração":"Lentidão")+" ("+gauge.RemainingOwnActivations+")");
            return string.Join(" · ",items);
        }

        private static string D1AbilityName(string id)
        {
            // Kit actives take precedence; three built-in ids have fixed names and any other id
            // gets a generic label.
            AlphaKitActive active; if(D1KitActives.TryGetValue(id,out active))return active.DisplayName;
            switch(id){case "MagicBolt":return "Projétil Arcano";case "Heal":return "Cura";case "AlphaPhysicalShot":return "Disparo";default:return "Habilidade";}
        }

        private void BuildD1Skills(F02State state)
        {
            // Lists the active unit's abilities except BasicAttack, which is reached through the
            // targeting path. A missing active unit gives no rows.
            F02Unit active=state.Units.FirstOrDefault(unit=>unit.EntityId==state.ActiveEntityId);string[] extra=active?.AbilityIds.Where(id=>id!="BasicAttack").ToArray()??Array.Empty<string>();
            // Rows split the height evenly from the top with a 0.02 gap below each. Example with
            // two abilities: row 0 spans y 0.5 to 0.98 and row 1 spans 0 to 0.48.
            for(int i=0;i<extra.Length;i++){string id=extra[i];RectTransform row=Rect(skillContent,"Request "+id,0,1-(i+1f)/extra.Length,1,1-(float)i/extra.Length-.02f);dynamicObjects.Add(row.gameObject);skillRows.Add(row);
                string label=D1AbilityName(id)+(D1KitActives.TryGetValue(id,out AlphaKitActive alpha)?" · "+alpha.Ability.MPCost+" PM":"");
                // The click is ignored unless the state these buttons were built from is still the
                // current frame's state.
                Button button=MakeButton(row,label,()=>{if(ReferenceEquals(CurrentD1Frame?.State,state))PrepareD1Target(id);},dynamicClicks);StyleD1Control(button,FantasyUiTheme.DeepBlue);
                // Long ability labels are scaled to fit their row instead of overlapping rows.
                TMP_Text buttonLabel=button.GetComponentInChildren<TMP_Text>();buttonLabel.enableAutoSizing=true;buttonLabel.fontSizeMin=11;buttonLabel.fontSizeMax=15;
                // Buttons are keyed by ability id, so a repeated id keeps only its last button in
                // this map.
                skills[id]=button;
            }
        }

        internal void ShowD1OwnFacts(
            CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame frame,
            IReadOnlyList<F02Fact> facts)
        {
            // Runs only in read-only mode, for the current frame, with at least one fact; facts
            // without display text are dropped.
            if(!d1ReadOnly||frame==null||!ReferenceEquals(CurrentD1Frame,frame)||
                facts.Count==0)return;
            string[] lines=facts.Select(D1FactText).Where(line=>line!=null).ToArray();
            if(lines.Length==0)return;
            eventText.text=string.Join("\n",lines.Take(eventLines));
            // Lines past the limit are summarized. Example: with eventLines 3 and five lines,
            // three are shown and then "+ 2 mais ações resolvidas".
            if(lines.Length>eventLines)eventText.text+=
                FormattableString.Invariant($"\n+ {lines.Length-eventLines} mais ações resolvidas");
            eventText.gameObject.SetActive(true);
            ApplyResponsiveLayout();
            // Checked again after layout: if the current frame has changed since, the facts just
            // shown are cleared.
            if(!disposed&&eventText!=null&&!ReferenceEquals(CurrentD1Frame,frame))
                ClearD1OwnFacts();
        }

        private string D1FactText(F02Fact fact)
        {
            switch(fact)
            {
                // Moves with an empty path and any other fact type return null, which the caller
                // filters out.
                case F02MovedFact moved when moved.Path.Count>0:
                    return FormattableString.Invariant($"{d1Names[moved.EntityId]} se moveu · custo {moved.TotalCost}.");
                case F02AttackResolvedFact attack:
                    return FormattableString.Invariant($"{d1Names[attack.ActorEntityId]} atacou {d1Names[attack.TargetEntityId]} · {attack.Damage} de dano.");
                case F02AbilityResolvedFact ability:
                    return FormattableString.Invariant($"{D1AbilityName(ability.AbilityId)} em {d1Names[ability.TargetEntityId]} · {ability.Damage} de dano · {ability.Healing} de cura · {ability.MPSpent} PM.");
                default: return null;
            }
        }

        private void ClearD1OwnFacts()
        {
            eventText.text=string.Empty;eventText.gameObject.SetActive(false);
        }

        internal void ParkD1()
        {
            // In read-only mode, stops automation and clears the result, kit text, targeting, move
            // selection, focus, dock and facts before returning to the awaiting view.
            if(disposed||!d1ReadOnly)return;StopD1Automation(null);if(d1Result!=null)d1Result.gameObject.SetActive(false);d1Showing=false;d1KitTextFrame=null;d1KitTextState=null;d1TargetingAbility=null;d1MoveSelection=null;ClearOwnFocus();if(d1Dock!=null)d1Dock.gameObject.SetActive(false);ClearD1OwnFacts();Awaiting();
        }

        private static F02ClientBattlePanel CreatePanel(
            RectTransform parent,
            F02ParseBudget budget,
            int maximumVisibleEventLines,
            Action<F02ClientPresentationFeed, Guid, F02Intent> onIntent,
            Action<F02ClientPresentationFeed, IReadOnlyList<F02Event>> onApplied)
        {
            // Checks the arguments first, then creates a root inset 12 units from the parent on
            // every side and adds the panel to it.
            if(parent==null)throw new ArgumentNullException("parent");
            if(budget==null)throw new ArgumentNullException("budget");
            if(maximumVisibleEventLines<=0)throw new ArgumentOutOfRangeException(
                "maximumVisibleEventLines");
            RectTransform owned=FantasyUiTheme.CreateRect(parent,
                "F02 isolated QA HUD",Vector2.zero,Vector2.one,
                new Vector2(12,12),new Vector2(-12,-12));
            F02ClientBattlePanel result=
                owned.gameObject.AddComponent<F02ClientBattlePanel>();
            result.ownedRoot=owned.gameObject;
            try
            {
                result.budget=budget;result.eventLines=maximumVisibleEventLines;
                result.requested=onIntent;result.applied=onApplied;
                result.InitializeOwnedFont();result.Build();
                result.RequireConstructionAlive();result.initialized=true;
                result.Awaiting();result.RequireConstructionAlive();return result;
            }
            catch(Exception construction)
            {
                // If construction fails, the panel is disposed. A cleanup failure is attached to
                // the construction exception's Data and the original is rethrown. Only if even
                // that attachment fails is an AggregateException of all three thrown.
                try{result.Dispose();}
                catch(Exception cleanup)
                {
                    try
                    {
                        construction.Data["IxlaLix.Tactics.F02ClientBattlePanel.FactoryCleanupFailure"]=cleanup;
                    }
                    catch(Exception attach)
                    {
                        throw new AggregateException(
                            "QA panel construction, cleanup and cleanup attachment failed.",
                            construction,cleanup,attach);
                    }
                }throw;
            }
        }

        /// <summary>Binds the initial feed as the board.</summary>
        public void Bind(F02ClientPresentationFeed initial)
        {
            RequireVisible();
            // This feed path is refused in read-only mode. Binding clears the visible events and
            // the target and takes the active unit's facing, or South when there is none.
            if(d1ReadOnly)throw new InvalidOperationException(
                "The Crossroads HUD requires its authenticated frame.");
            if(initial==null)throw new ArgumentNullException("initial");
            current=initial;visibleEvents=Array.Empty<F02Event>();
            target=null;chosenFacing=ActiveUnit(initial)?.Facing??Facing.South;Render();
        }

        /// <summary>
        /// Presents exactly one feed. The first feed has only its newly applied
        /// events; a replacement feed has a fresh start and therefore no old events.
        /// </summary>
        public void Present(F02ClientPresentationFeed expectedCurrent,F02ClientPresentationFeed next)
        {
            RequireVisible();if(next==null)throw new ArgumentNullException("next");
            if(current==null || !ReferenceEquals(current,expectedCurrent))
                throw new InvalidOperationException("The owner must present from the currently bound feed.");
            if(next.CurrentSnapshot.SessionId!=current.CurrentSnapshot.SessionId)
                throw new InvalidOperationException("Bind a new session explicitly.");
            // Presenting the same feed again only re-renders: events, target and facing are kept
            // and applied is not raised again.
            bool replay=ReferenceEquals(current,next);current=next;
            if(!replay)
            {
                // Only an applied feed carries over its newly applied
                // events; any other disposition starts empty.
                visibleEvents=next.Disposition==F02SessionDisposition.Applied?
                    next.NewlyAppliedEvents:Array.Empty<F02Event>();
                // A target that is no longer a living unit in the new projection is cleared.
                if(target!=null&&!next.Projection.State.Units.Any(
                    unit=>unit.EntityId==target&&unit.IsAlive))target=null;
                chosenFacing=ActiveUnit(next)?.Facing??Facing.South;
            }
            // applied fires after rendering, and only for a new feed with events to show.
            Render();if(!replay&&visibleEvents.Count>0)applied?.Invoke(next,visibleEvents);
        }

        /// <summary>Selects a target only from the currently displayed feed.</summary>
        public bool TrySelectTarget(
            F02ClientPresentationFeed expectedCurrent,Guid entityId)
        {
            if(!IsCurrent(expectedCurrent)||!current.Projection.State.Units.Any(
                unit=>unit.EntityId==entityId&&unit.IsAlive))return false;
            // The target is kept only if it is a living unit in the feed currently shown;
            // availability is then recomputed.
            target=entityId;UpdateAvailability();return true;
        }

        /// <summary>Replaces only the move-destination candidate fields.</summary>
        public bool TrySetMoveCandidate(
            F02ClientPresentationFeed expectedCurrent,GridCoordinate coordinate)
        {
            if(!IsCurrent(expectedCurrent)||xInput==null||zInput==null)return false;
            // SetTextWithoutNotify fills the fields without raising their change events. Invariant
            // culture keeps the digits in plain form.
            xInput.SetTextWithoutNotify(coordinate.X.ToString(CultureInfo.InvariantCulture));
            zInput.SetTextWithoutNotify(coordinate.Z.ToString(CultureInfo.InvariantCulture));
            return true;
        }
    }
}
