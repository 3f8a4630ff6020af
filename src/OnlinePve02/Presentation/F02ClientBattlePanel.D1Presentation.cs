/*
 * Renders the D1 battle HUD from authenticated presentation frames: a unit detail card, a compass
 * of facing buttons oriented to screen axes, and a full-screen result overlay. PresentD1 is the
 * entry point: it checks that the incoming frame continues the current battle, rebuilds status,
 * rows, details and skills, and commits the frame to d1Frame only after confirming it is still
 * current. The result overlay is built lazily when the return action is bound. Its buttons run
 * owner-supplied callbacks guarded by d1ResultLeaving, which blocks re-entry while a callback
 * runs.
 */
using System;
using System.ComponentModel;
using System.Linq;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Combat.Presentation;
using IxlaLix.Tactics.OnlinePve02.Client;
using IxlaLix.Tactics.OnlinePve02;
using IxlaLix.Tactics.UI.Presentation;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxlaLix.Tactics.OnlinePve02.Presentation
{
    public sealed partial class F02ClientBattlePanel : MonoBehaviour, IDisposable
    {
        void RefreshD1Details(CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame frame)
        {
            if (frame == null || d1DetailText == null) return;
            // Shows the inspected unit if it is still in the state, otherwise falls back to the
            // active unit; null means neither exists, which is treated as a finished battle.
            var u = frame.State.Units.FirstOrDefault(x => d1Inspected.Equals(x.EntityId)) ?? frame.State.Units.FirstOrDefault(x => frame.State.ActiveEntityId.Equals(x.EntityId));
            if (u == null) { d1DetailText.text = "Batalha concluída"; return; }
            // The active unit is labelled as acting even if it belongs to the player, so the turn
            // marker takes precedence over the team label.
            string team = frame.State.ActiveEntityId.Equals(u.EntityId) ? "EM AÇÃO" : u.Team == CombatTeam.Player ? "ALIADO" : "INIMIGO";
            var status = D1StatusText(u.EntityId);
            var passive = "";
            // Single throws unless exactly one binding exists for the unit, so every displayed
            // unit must have a unique kernel binding.
            var b = frame.Bindings.Single(x => x.EntityId == u.EntityId);
            // With no witness list, or no witness for this kernel unit, cap stays default and its
            // null DefinitionId skips the passive lookup below.
            var cap = frame.CapturedWitnesses == null ? default : frame.CapturedWitnesses.FirstOrDefault(w => w.ActorId == b.KernelUnitId);
            if (cap.DefinitionId != null)
            {
                var k = Characters.CombatKits.AlphaCharacterKitCatalog.All.FirstOrDefault(x => x.DefinitionId == cap.DefinitionId && x.KitId == cap.KitId);
                if (k != null) passive = "\nPassiva: " + k.Passive.DisplayName;
            }
            d1DetailState.text = team;
            d1DetailName.text = d1Names[u.EntityId];
            d1DetailVitals.text = "PV " + u.HP + "/" + u.MaxHP + "    PM " + u.MP + "/" + u.MaxMP;
            // The passive text starts with a newline, which becomes a separator here, e.g.
            // "Direção: Norte  ·  Passiva: X  ·  status"; the status part is added only when
            // non-empty.
            d1DetailText.text = "Direção: " + D1Direction(u.Facing) + passive.Replace("\n", "  ·  ") + (status.Length == 0 ? "" : "  ·  " + status);
            d1DetailPortrait.sprite = d1Portraits[u.EntityId];
            // Dead units keep their portrait but drawn at half brightness.
            d1DetailPortrait.color = u.IsAlive ? Color.white : new Color(0.5f, 0.5f, 0.5f, 1f);
            // The displayed unit's border is gold and the rest are tinted by team; Single throws
            // if a border key has no matching unit in this frame's state.
            foreach (var p in d1PortraitBorders) p.Value.color = p.Key == u.EntityId ? FantasyUiTheme.Gold : (Color)(frame.State.Units.Single(x => x.EntityId == p.Key).Team == CombatTeam.Player ? new Color32(56, 164, 190, 255) : new Color32(196, 94, 74, 255));
        }
        internal void SetD1CompassAxes(Vector2 north, Vector2 east)
        {
            // Unchanged axes return early so repeated camera updates cause no relayout; in
            // non-interactive mode the axes are only stored until the compass is laid out later.
            if (d1ScreenNorth == north && d1ScreenEast == east) return;
            d1ScreenNorth = north;
            d1ScreenEast = east;
            if (d1Interactive) LayoutD1Compass();
        }
        bool LayoutD1Compass()
        {
            // Even indices follow the north axis and odd indices the east axis; indices 2 and 3
            // use the negated axis, giving the opposite directions.
            for (int i = 0; i < facings.Count; i++)
            {
                var axis = i % 2 == 0 ? d1ScreenNorth : d1ScreenEast;
                if (i >= 2) axis = -axis;
                // Maps an axis component in -1..1 to an anchor centre, e.g. north (0,1) gives x
                // 0.275 and y 0.66, so that button spans anchors 0.1925–0.3575 by 0.5575–0.7625.
                var center = 0.275f + 0.18f * axis.x;
                var middle = 0.40f + 0.26f * axis.y;
                // A failed placement stops the loop and returns false without laying out the
                // remaining buttons or calling LayoutAlive.
                if (!Normal((RectTransform)facings[i].transform, center - 0.0825f, middle - 0.1025f, center + 0.0825f, middle + 0.1025f, 1f)) return false;
            }
            return LayoutAlive();
        }
        static void StyleD1Control(Button button, Color fill)
        {
            // Assumes the button's target graphic is an Image; the cast throws otherwise.
            var img = (Image)button.targetGraphic;
            img.color = fill;
            FantasyUiTheme.AddOutline(img, FantasyUiTheme.GoldDark, 2f);
            var color = button.colors;
            color.highlightedColor = FantasyUiTheme.Gold;
            color.pressedColor = FantasyUiTheme.GoldDark;
            color.disabledColor = new Color(0.66f, 0.67f, 0.74f, 0.65f);
            button.colors = color;
            // Includes inactive children, so hidden labels are styled too.
            var text = button.GetComponentInChildren<TMP_Text>(true);
            text.fontStyle = FontStyles.Bold;
            text.fontSize = 15f;
            text.enableAutoSizing = true;
            text.fontSizeMin = 12f;
            text.fontSizeMax = 15f;
            text.alignment = TextAlignmentOptions.Center;
        }

        internal void PresentD1(CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame expected,
                                CrossroadsD1GoogleStartObservation.AuthenticatedPresentationFrame next)
        {
            RequireVisible();
            // expected must be the frame currently shown (reference comparison), the HUD must be
            // read-only, and next must be the owner's current authenticated frame.
            if (!d1ReadOnly || d1Frame != expected || !d1Owner.IsCurrentAuthenticatedPresentationFrame(next))
                throw new InvalidOperationException("Present the current authenticated Crossroads HUD frame.");
            // When expected is null (first frame) there is no continuity check; otherwise battle
            // id and context hash must match and the state version may not go backwards, though an
            // equal version is accepted.
            if (expected != null && (next.BattleId != expected.BattleId || next.ContextSha256 != expected.ContextSha256
                                     || next.StateVersion < expected.StateVersion))
                throw new InvalidOperationException("The Crossroads HUD battle changed.");

            ClearD1OwnFacts();
            var state = next.State;
            d1KitTextFrame = next;
            // Kit text is cleared when the state has no kit snapshot; otherwise an injected query
            // takes precedence over the owner's verified preview.
            d1KitTextState = next.State.KitSnapshot == null ? null : (d1KitReadQuery?.Invoke(next) ?? d1Owner.CreateVerifiedKitPreview(next));
            var who = state.ActiveEntityId.HasValue ? d1Names[state.ActiveEntityId.Value] : "-";
            string.Join(" · ", state.TurnOrder.Where(turn => state.ActiveEntityId == null || turn.EntityId != state.ActiveEntityId.Value)
                                                .Take(3).Select(turn => d1Names[turn.EntityId]));
            // A completed frame shows a result summary instead of the turn line.
            status.text = next.IsCompleted ? CompletedD1Summary(state) : "Turno · " + who;
            ClearDynamic();
            RenderUnitRows(state);
            RefreshD1Details(next);
            if (d1Interactive) BuildD1Skills(state);
            ApplyResponsiveLayout();
            // Publish a usable read-only frame only after all status, controls, details and
            // responsive readbacks were built from the still-current frame.
            if (!d1Owner.IsCurrentAuthenticatedPresentationFrame(next))
            {
                ParkD1();
                throw new InvalidOperationException("The Crossroads HUD frame changed during rendering.");
            }
            // d1Frame is set only here, after the recheck, so later PresentD1 calls compare
            // against a fully rendered frame.
            d1Frame = next;
            d1TargetingAbility = null;
            ResetD1Draft();
            d1MoveSelection = null;
            d1Showing = true;
            if (d1Interactive)
            {
                target = null;
                // The facing draft starts at the active unit's current facing, or North when there
                // is no active unit.
                chosenFacing = state.Units.FirstOrDefault(unit => state.ActiveEntityId.Equals(unit.EntityId))?.Facing ?? Facing.North;
                ResetD1Draft();
                RefreshD1Controls();
            }
        }
        internal bool IsD1ResultPresented { get { return d1Result != null && d1Result.gameObject.activeInHierarchy; } }
        internal void BindD1VictoryEquipment(Action<Guid> action)
        {
            // Each binding is allowed once, only while read-only and not disposed; a null action
            // is rejected.
            if (d1VictoryEquipment != null || action == null || !d1ReadOnly || disposed)
                throw new InvalidOperationException("Bind the victory equipment owner once.");
            d1VictoryEquipment = action;
        }
        internal void BindD1ResultReturn(Action action)
        {
            if (d1ResultReturn != null || action == null || !d1ReadOnly || disposed)
                throw new InvalidOperationException("Bind the battle result return once.");
            d1ResultReturn = action;
            // The result overlay is built on first bind, so result controls exist only after a
            // return action has been supplied.
            if (d1Result == null) BuildD1Result();
        }
        void BuildD1Result()
        {
            // Attached two levels above the dock and stretched to fill it, with zero offsets.
            d1Result = Rect((RectTransform)d1Dock.parent.parent, "Confirmed battle result", 0f, 0f, 1f, 1f);
            d1Result.offsetMin = d1Result.offsetMax = Vector2.zero;
            var canvas = d1Result.gameObject.AddComponent<Canvas>();
            // An overriding canvas at the maximum sorting order draws the overlay above sibling
            // HUD canvases.
            canvas.overrideSorting = true; canvas.sortingOrder = 32767;
            d1Result.gameObject.AddComponent<GraphicRaycaster>();
            // The raycast-blocking backdrop plus its own raycaster keeps clicks from reaching the
            // battle HUD beneath.
            FantasyUiTheme.AddPanel(d1Result, new Color32(5, 12, 21, 255)).raycastTarget = true;
            d1ResultCard = Rect(d1Result, "Battle Result Card", 0f, 0f, 1f, 1f);
            FantasyUiTheme.AddPanel(d1ResultCard, new Color32(14, 33, 46, 255)).raycastTarget = true;
            TacticalUiDecoration.Add(d1ResultCard, "Result frame", TacticalUiSymbol.Plate, Color.white, true);
            var head = Rect(d1ResultCard, "Result Heading", 0.035f, 0.81f, 0.965f, 0.97f);
            var crest = TacticalUiDecoration.Add(head, "Victory laurel", TacticalUiSymbol.Laurel, FantasyUiTheme.Gold, false);
            var crestRoot = (RectTransform)crest.transform; crestRoot.anchorMin = new Vector2(0.04f, 0.06f); crestRoot.anchorMax = new Vector2(0.17f, 0.96f);
            d1ResultTitle = Label(Rect(head, "Result title", 0.20f, 0.32f, 0.97f, 0.98f), "", 34f);
            d1ResultTitle.color = FantasyUiTheme.Gold; d1ResultTitle.fontStyle = FontStyles.Bold; d1ResultTitle.characterSpacing = 2f;
            d1ResultTitle.enableAutoSizing = true; d1ResultTitle.fontSizeMin = 20f; d1ResultTitle.fontSizeMax = 34f;
            d1ResultTitle.textWrappingMode = TextWrappingModes.NoWrap;
            Label(Rect(head, "Result subtitle", 0.20f, 0.03f, 0.97f, 0.34f), "JORNADA DA ALPHA  ·  RESULTADO DA BATALHA", 12f)
                .color = new Color32(151, 187, 198, 255);
            var reward = Rect(d1ResultCard, "Reward Card", 0.04f, 0.27f, 0.32f, 0.78f);
            FantasyUiTheme.AddPanel(reward, new Color32(31, 51, 59, 255)).raycastTarget = false;
            TacticalUiDecoration.Add(reward, "Reward frame", TacticalUiSymbol.Plate, Color.white, true);
            var coin = TacticalUiDecoration.Add(reward, "Gold coin", TacticalUiSymbol.Coin, FantasyUiTheme.Gold, false);
            var coinRoot = (RectTransform)coin.transform; coinRoot.anchorMin = coinRoot.anchorMax = new Vector2(0.5f, 0.76f);
            coinRoot.pivot = new Vector2(0.5f, 0.5f); coinRoot.sizeDelta = new Vector2(48f, 48f);
            var goldWord = Label(Rect(reward, "Gold motif", 0.05f, 0.43f, 0.95f, 0.57f), "OURO", 13f);
            goldWord.fontStyle = FontStyles.Bold; goldWord.color = FantasyUiTheme.Gold; goldWord.alignment = TextAlignmentOptions.Center;
            d1ResultReward = Label(Rect(reward, "Confirmed rewards", 0.06f, 0.20f, 0.94f, 0.44f), "", 42f);
            d1ResultReward.enableAutoSizing = true; d1ResultReward.fontSizeMin = 22f; d1ResultReward.fontSizeMax = 42f;
            d1ResultReward.fontStyle = FontStyles.Bold; d1ResultReward.alignment = TextAlignmentOptions.Center;
            d1ResultGoldState = Label(Rect(reward, "Gold confirmation", 0.05f, 0.04f, 0.95f, 0.20f), "Recompensa confirmada", 11f);
            d1ResultGoldState.alignment = TextAlignmentOptions.Center; d1ResultGoldState.color = new Color32(157, 190, 183, 255);
            var team = Rect(d1ResultCard, "Participants Card", 0.345f, 0.27f, 0.96f, 0.78f);
            FantasyUiTheme.AddPanel(team, new Color32(19, 44, 57, 255)).raycastTarget = false;
            TacticalUiDecoration.Add(team, "Team frame", TacticalUiSymbol.Plate, Color.white, false);
            var xpHead = Label(Rect(team, "XP Heading", 0.04f, 0.84f, 0.96f, 0.98f), "EVOLUÇÃO DA EQUIPE", 14f);
            xpHead.fontStyle = FontStyles.Bold; xpHead.color = FantasyUiTheme.Cyan;
            d1ResultUnits = Label(Rect(team, "Participant XP", 0.05f, 0.05f, 0.95f, 0.81f), "", 13f);
            // Five participant rows are prebuilt and stacked from the top down; all start hidden.
            for (int i = 0; i < 5; i++)
            {
                // Row i spans 0.04+(4−i)·0.155 to 0.04+(5−i)·0.155−0.009, e.g. row 0 is 0.66–0.806
                // and row 4 is 0.04–0.186, leaving a small gap between rows.
                var row = Rect(team, "Reward participant " + i, 0.04f, 0.04f + (4 - i) * 0.155f, 0.96f, 0.04f + (5 - i) * 0.155f - 0.009f);
                FantasyUiTheme.AddPanel(row, new Color32(25, 54, 66, 255)).raycastTarget = false;
                var face = Rect(row, "Reward portrait", 0.00f, 0.07f, 0.13f, 0.93f).gameObject.AddComponent<Image>();
                face.preserveAspect = true; face.raycastTarget = false; d1ResultFaces.Add(face);
                var name = Label(Rect(row, "Reward unit name", 0.15f, 0.06f, 0.74f, 0.94f), "", 14f);
                name.enableAutoSizing = true; name.fontSizeMin = 11f; name.fontSizeMax = 14f; name.textWrappingMode = TextWrappingModes.NoWrap; d1ResultNames.Add(name);
                var gain = Label(Rect(row, "Reward XP value", 0.75f, 0.06f, 0.98f, 0.94f), "", 14f);
                gain.color = FantasyUiTheme.Gold; gain.fontStyle = FontStyles.Bold; gain.alignment = TextAlignmentOptions.Right;
                gain.enableAutoSizing = true; gain.fontSizeMin = 11f; gain.fontSizeMax = 14f; gain.textWrappingMode = TextWrappingModes.NoWrap; d1ResultXp.Add(gain);
                row.gameObject.SetActive(false);
            }
            d1ResultEquipmentNote = Label(Rect(d1ResultCard, "Result Equipment note", 0.04f, 0.205f, 0.96f, 0.255f),
                "Recompensas confirmadas. Seu progresso está salvo.", 12f);
            d1ResultEquipmentNote.alignment = TextAlignmentOptions.Center; d1ResultEquipmentNote.color = new Color32(170, 199, 203, 255);
            d1ResultBack = MakeButton(Rect(d1ResultCard, "Return after result", 0.665f, 0.075f, 0.96f, 0.185f), "VOLTAR",
                delegate
                {
                    var local = CurrentD1Frame;
                    // Does nothing unless the frame is completed, the overlay is visible, no click
                    // is in progress, no other result action is running, and a return action is
                    // bound.
                    if (d1ResultLeaving || local == null || !local.IsCompleted || d1ClickBusy || !d1Result.gameObject.activeInHierarchy || d1ResultReturn == null) return;
                    d1ResultLeaving = true;
                    // The leaving flag is cleared after the callback even if it throws, but left
                    // set once disposed so no further result clicks run.
                    try { d1ResultReturn(); } finally { if (!disposed) d1ResultLeaving = false; }
                }, fixedClicks);
            // The recover and equipment buttons share the same anchors.
            d1ResultRecover = MakeButton(Rect(d1ResultCard, "Recover result confirmation", 0.04f, 0.075f, 0.64f, 0.185f),
                "Recuperar confirmação", delegate { RunD1Click(true); }, fixedClicks);
            d1ResultEquipment = MakeButton(Rect(d1ResultCard, "Claim victory equipment", 0.04f, 0.075f, 0.64f, 0.185f),
                "Resgatar equipamento", delegate
                {
                    var local = CurrentD1Frame;
                    // Equipment is offered only for a completed player victory with no pending
                    // command.
                    if (d1ResultLeaving || local == null || !local.IsCompleted || local.State.Result.WinningTeam != CombatTeam.Player || local.HasPendingCommand || d1ClickBusy
                        || !d1Result.gameObject.activeInHierarchy || d1VictoryEquipment == null) return;
                    // Reading the authenticated economic receipt gates the claim; if it throws
                    // InvalidOperationException the click is silently ignored.
                    try { d1Owner.ReadAuthenticatedEconomicReceipt(); }
                    catch (InvalidOperationException) { return; }
                    d1ResultLeaving = true;
                    // The callback receives the battle id of the frame checked above.
                    try { d1VictoryEquipment(local.BattleId); } finally { if (!disposed) d1ResultLeaving = false; }
                }, fixedClicks);
            var footer = Label(Rect(d1ResultCard, "Result footer", 0.04f, 0.015f, 0.96f, 0.06f),
                "Uma vitória, um resgate. Nenhum benefício é duplicado ao reabrir.", 11f);
            footer.alignment = TextAlignmentOptions.Center; footer.color = new Color32(137, 165, 175, 255);
            d1Result.gameObject.SetActive(false);
        }

        internal void ShowD1CommonScrollReward(Guid battle)
        {
            // Ignored unless the result overlay is showing the same battle; the stored battle id
            // and text are kept for later display rather than drawn here.
            if (disposed || !IsD1ResultPresented || CurrentD1Frame == null || CurrentD1Frame.BattleId != battle) return;
            d1AdditionalRewardBattle = battle;
            d1AdditionalRewardText = "+1 Pergaminho elemental 3–5 estrelas";
        }
    }
}
