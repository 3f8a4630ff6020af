/*
 * Builds and refreshes a Unity battle panel that shows an admitted session feed and turns clicks
 * into intent requests. Build lays out the static controls once. Render clears the dynamic unit
 * and skill rows with ClearDynamic and rebuilds them from the current feed. Click handlers check
 * IsCurrent and LifecycleReady before Emit creates an intent and passes it to requested along with
 * the active entity id. When d1Interactive is set, clicks go to the D1 methods instead. Enabling
 * or disabling the panel returns it to the awaiting state, and disabling also drops the current
 * feed and its events.
 */
namespace IxlaLix.Tactics.OnlinePve02.Presentation;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.OnlinePve02.Client;
using IxlaLix.Tactics.UI.Presentation;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>Owned Unity panel for F02 candidate input and official feed display.</summary>
public sealed partial class F02ClientBattlePanel : MonoBehaviour, IDisposable
{
    /// <summary>
    /// Area and Rect take anchor fractions as (minX, minY, maxX, maxY). Controls placed with
    /// Rect(commands, ...) are positioned relative to the commands region, not the whole panel.
    /// Static handlers go into fixedClicks so that ClearDynamic, which only removes dynamicClicks,
    /// leaves them attached.
    /// </summary>
    private void Build()
    {
        FantasyUiTheme.AddPanel((RectTransform)transform, FantasyUiTheme.Midnight);
        status = Label(Area("Status", 0f, 0.82f, 1f, 1f), "Awaiting admitted feed", 16f);
        unitArea = Area("Official units", 0f, 0.30f, .58f, .82f);
        commands = Area("QA intent composer", .6f, 0.30f, 1f, .82f);
        disclaimer = Label(Rect(commands, "Disclaimer", 0f, .87f, 1f, 1f), "ISOLATED QA - intentions only; no connection or local legality.", 14f);
        xInput = Input(Rect(commands, "Move X", 0f, .70f, .46f, .86f));
        zInput = Input(Rect(commands, "Move Z", .5f, .70f, .96f, .86f));
        Configure(() => xInput.text = "0");
        Configure(() => zInput.text = "0");
        move = MakeButton(Rect(commands, "Request Move", 0f, .53f, .46f, .68f), "Request Move", EmitMove, fixedClicks);
        // The lambda reads current when clicked rather than when built, because this button
        // outlives any single feed. A null ability makes EmitTarget build a basic attack instead
        // of UseAbility.
        attack = MakeButton(Rect(commands, "Request Attack", .5f, .53f, .96f, .68f), "Request Attack", () => EmitTarget(null, current), fixedClicks);
        skillArea = Rect(commands, "Official skills", 0f, 0f, 1f, .51f);
        targetText = Label(Area("Target", 0f, .23f, 1f, .29f), "Target: none", 14f);
        // Each facing button is .19 wide with a .01 gap, so index 2 spans .38 to .56. Outside
        // d1Interactive a click only records chosenFacing and relabels the buttons, and only when
        // LifecycleReady passes. The facing is sent later as part of End Turn.
        for (int i = 0; i < Directions.Length; i++) { Facing direction = Directions[i]; Button facing = MakeButton(Area("Facing " + direction, i * .19f, .15f, (i + 1) * .19f - .01f, .22f), direction.ToString(), () => { if (d1Interactive) D1ChooseFacing(direction); else if (LifecycleReady()) { chosenFacing = direction; UpdateFacingLabels(); } }, fixedClicks); facings.Add(facing); }
        // The end-turn intent carries whatever chosenFacing holds at click time, together with
        // budget.
        end = MakeButton(Area("Request End Turn", .77f, .15f, 1f, .22f), "Request End Turn", () => { if (d1Interactive) PrepareD1Intent(CurrentD1Frame, () => F02Intent.EndTurn(chosenFacing, budget)); else Emit(current, () => F02Intent.EndTurn(chosenFacing, budget)); }, fixedClicks);
        feedback = Label(Area("Local feedback", 0f, .10f, 1f, .14f), string.Empty, 14f);
        eventText = Label(Area("Admitted events", 0f, 0f, 1f, .10f), "No newly applied events", 12f);
        BuildResponsiveLayout();
    }

    /// <summary>
    /// Reward figures appear only when the last receipt has a result and its StateVersion matches
    /// the snapshot. For example, a receipt at version 7 against snapshot version 8 yields "Reward
    /// details unavailable".
    /// </summary>
    private static string ResultText(F02ClientPresentationFeed feed)
    {
        F02Snapshot snapshot = feed.CurrentSnapshot;
        if (!snapshot.Projection.State.Completed) return "Result: ongoing";
        string text = "Result: " + snapshot.Projection.State.Result.WinningTeam;
        F02Receipt receipt = feed.Session.LastReceipt;
        return receipt?.Result == null || receipt.StateVersion != snapshot.StateVersion
            ? text + " | Reward details unavailable"
            : text + FormattableString.Invariant($" | Gold {receipt.Result.GoldGranted} | Profile XP {receipt.Result.ProfileXpGranted} | Unit XP {receipt.Result.UnitXpGranted}");
    }

    /// <summary>
    /// ClearDynamic must run before any rows are added, because units and skills are keyed by id
    /// and Add would throw on an id left over from the previous render. Availability and layout
    /// come last so they see the freshly created buttons.
    /// </summary>
    private void Render()
    {
        F02Snapshot snapshot = current.CurrentSnapshot;
        F02State state = current.Projection.State;
        status.text = "Official session " + snapshot.SessionId.ToString("D") + " | state " + snapshot.StateVersion.ToString(CultureInfo.InvariantCulture) + " | activation " + (snapshot.ActivationVersion?.ToString(CultureInfo.InvariantCulture) ?? "-") + " | actor " + (state.ActiveEntityId?.ToString("D") ?? "-") + "\n" + ResultText(current) + " | pending=" + (current.Session.Pending != null) + " | recovery=" + current.Session.RecoveryReason + " | expired=" + current.Session.ExpiryObserved + " | received=" + current.TransportOutcome;
        ClearDynamic();
        RenderUnitRows(state);
        F02Unit activeUnit = ActiveUnit(current);
        // BasicAttack is left out here because the fixed Attack button already covers it.
        string[] activeSkillIds = activeUnit == null ? Array.Empty<string>() : Array.FindAll(activeUnit.AbilityIds.ToArray(), id => id != "BasicAttack");
        for (int i = 0; i < activeSkillIds.Length; i++)
        {
            string id = activeSkillIds[i];
            // Each row captures its own feed, so outside d1Interactive a click made after a newer
            // render fails IsCurrent in EmitTarget.
            F02ClientPresentationFeed source = current;
            // The skill area is split into equal slices from the top, with a .02 gap. With 4
            // skills, row 1 spans 1-2/4 = .5 up to 1-1/4-.02 = .73.
            RectTransform row = Rect(skillContent, "Request " + id, 0f, 1f - (i + 1f) / activeSkillIds.Length, 1f, 1f - i * 1f / activeSkillIds.Length - .02f);
            dynamicObjects.Add(row.gameObject); skillRows.Add(row); skills.Add(id, MakeButton(row, "Request " + id, () => EmitTarget(id, source), dynamicClicks));
        }
        System.Text.StringBuilder builder = new();
        // At most eventLines entries are shown, each as version:root:fact kind. The next line
        // counts the rest: with eventLines 3 and 5 events, three lines are followed by "+ 2 more
        // admitted events".
        for (int i = 0; i < Math.Min(eventLines, visibleEvents.Count); i++) { F02Event admitted = visibleEvents[i]; builder.Append(admitted.StateVersion.ToString(CultureInfo.InvariantCulture)).Append(':').Append(admitted.RootIndex).Append(':').Append(admitted.FactIndex).Append(' ').Append(admitted.Payload.Kind).AppendLine(); }
        if (visibleEvents.Count > eventLines) builder.Append("+ ").Append(visibleEvents.Count - eventLines).Append(" more admitted events");
        eventText.text = builder.Length == 0 ? "No newly applied events" : builder.ToString();
        feedback.text = string.Empty;
        UpdateAvailability();
        ApplyResponsiveLayout();
    }

    /// <summary>
    /// Builds one row per unit in unitArea, using the same equal-slice layout as the skills but
    /// with a .015 gap. Each row is registered in dynamicObjects and unitRows so ClearDynamic can
    /// remove it.
    /// </summary>
    private void RenderUnitRows(F02State state)
    {
        IReadOnlyList<F02Unit> rows = state.Units;
        // In d1ReadOnly the active unit comes first, then units are grouped by team with living
        // units before defeated ones. Ordering produces a new list, so state.Units keeps its own
        // order.
        if (d1ReadOnly) rows = [.. rows.OrderByDescending(unit => unit.EntityId == state.ActiveEntityId).ThenBy(unit => unit.Team).ThenByDescending(unit => unit.IsAlive)];
        for (int i = 0; i < rows.Count; i++)
        {
            F02Unit u = rows[i]; Guid unitId = u.EntityId; F02ClientPresentationFeed source = current;
            // Outside d1ReadOnly the name is the full Guid text. In d1ReadOnly it comes from
            // d1Names.
            string visibleName = unitId.ToString("D"); if (d1ReadOnly) visibleName = d1Names[unitId];
            string label = visibleName + " [" + u.Team + "]\nHP " + u.HP + "/" + u.MaxHP + "  MP " + u.MP + "/" + u.MaxMP + "  (" + u.X + "," + u.Z + ") " + u.Facing + "\nRoot: " + (u.Root?.RemainingOwnActivations.ToString(CultureInfo.InvariantCulture) ?? "-");
            if (d1ReadOnly)
            {
                // In d1ReadOnly the detailed label is replaced by the unit's role this turn plus
                // either its HP/MP or a defeated marker.
                string turn = unitId == state.ActiveEntityId ? " · ATIVO" : u.Team == CombatTeam.Player ? " · Aliado" : " · Inimigo";
                string health = u.IsAlive ? "\nPV " + u.HP + "/" + u.MaxHP + "  ·  PM " + u.MP + "/" + u.MaxMP : "\nDerrotado";
                label = visibleName + turn + health;
            }
            if (d1ReadOnly && d1KitTextState != null) { string hint = D1StatusText(unitId); if (hint.Length > 0) label += "\n" + hint; }
            RectTransform row = Rect(unitArea, "Unit " + unitId, 0f, 1f - (i + 1f) / rows.Count, 1f, 1f - i * 1f / rows.Count - .015f);
            dynamicObjects.Add(row.gameObject); unitRows.Add(row);
            // In portrait mode the tile stays clickable for defeated units, and their portrait is
            // only dimmed. Its targetGraphic is stored in d1PortraitBorders under the unit id.
            if (d1ReadOnly && d1Portraits != null)
            {
                Button tile = MakeButton(row, "", () => D1ChooseTarget(state, unitId), dynamicClicks); units.Add(unitId, tile);
                d1PortraitBorders.Add(unitId, tile.targetGraphic as Image);
                Image portrait = Rect(row, "Unit Face", .07f, .20f, .93f, .97f).gameObject.AddComponent<Image>();
                portrait.sprite = d1Portraits[unitId]; portrait.preserveAspect = true; portrait.raycastTarget = false; portrait.color = u.IsAlive ? Color.white : new Color(.45f, .45f, .45f);
                RectTransform side = Rect(row, "Unit Side", .04f, .01f, .96f, .19f);
                TMP_Text badge = Label(side, unitId == state.ActiveEntityId ? "EM AÇÃO" : u.Team == CombatTeam.Player ? "ALIADO" : "INIMIGO", 9f);
                badge.alignment = TextAlignmentOptions.Center; badge.raycastTarget = false;
                RectTransform track = Rect(row, "Portrait HP Track", .08f, .20f, .92f, .24f);
                FantasyUiTheme.AddPanel(track, new Color32(15, 20, 30, 255)).raycastTarget = false;
                // The HP fill width is HP/MaxHP, guarded to 0 when MaxHP is 0. For example, 30 of
                // 120 HP fills .25 of the track.
                FantasyUiTheme.AddPanel(Rect(track, "Portrait HP", 0f, 0f, u.MaxHP == 0 ? 0f : (float)u.HP / u.MaxHP, 1f), new Color32(101, 205, 150, 255)).raycastTarget = false;
            }
            else if (d1ReadOnly) Label(row, label, 14f);
            else
            {
                // The row sets target only while its captured feed is still current. Defeated
                // units get a disabled button and cannot be selected.
                Button button = MakeButton(row, label, () => { if (IsCurrent(source)) { target = unitId; UpdateAvailability(); } }, dynamicClicks);
                units.Add(unitId, button);
                button.interactable = u.IsAlive;
            }
        }
    }

    /// <summary>
    /// Returns null for a null feed, and also when no unit matches ActiveEntityId, including when
    /// that id is null.
    /// </summary>
    private static F02Unit ActiveUnit(F02ClientPresentationFeed feed)
    {
        F02ClientPresentationFeed usableFeed = feed;
        return usableFeed == null
            ? null
            : System.Linq.Enumerable.FirstOrDefault(usableFeed.Projection.State.Units,
                unit => unit.EntityId == feed.Projection.State.ActiveEntityId);
    }
    /// <summary>
    /// This is a reference comparison, so any replacement feed invalidates handlers built for the
    /// old one, even if its content is equal.
    /// </summary>
    private bool IsCurrent(F02ClientPresentationFeed source) => !disposed && isActiveAndEnabled && ReferenceEquals(current, source) && current != null;

    /// <summary>
    /// Ready means a requested listener exists and the panel is live and enabled with a feed. It
    /// also needs no pending request, no recovery, no observed expiry, an ongoing battle, an active
    /// entity, and a binding for that entity whose Controller is "Account". Every enable state and
    /// emit path depends on this check.
    /// </summary>
    private bool LifecycleReady()
    {
        if (requested == null || disposed || !isActiveAndEnabled || current == null) return false;
        F02ClientSession session = current.Session; F02State s = current.Projection.State;
        if (session.Pending != null || session.RecoveryRequired || session.ExpiryObserved || s.Completed || s.ActiveEntityId == null) return false;
        return System.Linq.Enumerable.Any(current.CurrentSnapshot.Bindings, b => b.EntityId == s.ActiveEntityId.Value && b.Controller == "Account");
    }
    private void UpdateAvailability()
    {
        // Without a listener the coordinate fields are locked. The buttons below also end up
        // disabled, because ready is false.
        if (requested == null)
        {
            if (xInput != null) xInput.interactable = false;
            if (zInput != null) zInput.interactable = false;
        }
        bool ready = LifecycleReady();
        // Move additionally needs the active unit not to have moved yet. Attack and skills need
        // CanAct. End turn and facing need only ready.
        bool actorCanAct = ready && current.Projection.State.CanAct;
        if (move != null) move.interactable = ready && !current.Projection.State.HasActiveUnitMoved;
        if (attack != null) attack.interactable = actorCanAct;
        if (end != null) end.interactable = ready;
        foreach (Button facing in facings)
            if (facing != null) facing.interactable = ready;
        foreach (Button skill in skills.Values) if (skill != null) skill.interactable = actorCanAct;
        if (targetText != null)
            targetText.text = "Target: " + (target?.ToString("D") ?? "none");
        UpdateFacingLabels();
    }

    /// <summary>
    /// In d1Interactive the buttons show D1CompassLetters, with the chosen one coloured Gold.
    /// Otherwise the chosen direction's name is prefixed with "&gt; ".
    /// </summary>
    private void UpdateFacingLabels()
    {
        for (int i = 0; i < facings.Count; i++)
        {
            if (facings[i] == null) continue;
            string facingLabel = Directions[i].ToString();
            if (d1Interactive)
            {
                TMP_Text label = facings[i].GetComponentInChildren<TMP_Text>(true);
                label.text = D1CompassLetters[i];
                label.color = chosenFacing == Directions[i] ? FantasyUiTheme.Gold : FantasyUiTheme.Ivory;
            }
            else facings[i].GetComponentInChildren<TMP_Text>(true).text =
                (chosenFacing == Directions[i] ? "> " : string.Empty) + facingLabel;
        }
    }

    private void EmitMove()
    {
        if (d1Interactive) return;
        F02ClientPresentationFeed source = current;
        if (!LifecycleReady() || source.Projection.State.HasActiveUnitMoved) return;
        // Parsing uses the invariant culture with integer style only, so text such as "1.5" or an
        // empty field produces feedback and no intent.
        if (!int.TryParse(xInput.text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int x) ||
            !int.TryParse(zInput.text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int z))
        { feedback.text = "Enter integer X and Z."; return; }
        Emit(source, () => F02Intent.Move(x, z, budget));
    }
    private void EmitTarget(string ability, F02ClientPresentationFeed source)
    {
        if (d1Interactive) { PrepareD1Target(ability); return; }
        if (!IsCurrent(source) || !LifecycleReady() || !source.Projection.State.CanAct) return;
        if (target == null) { feedback.text = "Select an official unit as target."; return; }
        Guid selected = target.Value;
        Emit(source, () => ability == null ? F02Intent.BasicAttack(selected, budget) : F02Intent.UseAbility(ability, selected, budget));
    }
    /// <summary>
    /// Intent construction is deferred into create so that argument, invalid-data and overflow
    /// exceptions become panel feedback instead of escaping the click handler. Any other exception
    /// type still propagates.
    /// </summary>
    private void Emit(F02ClientPresentationFeed source, Func<F02Intent> create)
    {
        if (!IsCurrent(source) || !LifecycleReady()) return;
        F02Intent intent; try { intent = create(); } catch (Exception ex) when (ex is ArgumentException or InvalidDataException or OverflowException) { feedback.text = "Invalid candidate input or explicit budget."; return; }
        // The non-null assertion holds because LifecycleReady, checked just above, requires
        // ActiveEntityId.
        requested?.Invoke(source, source.Projection.State.ActiveEntityId!.Value, intent);
    }
    private void RequireVisible()
    {
        if (disposed) throw new ObjectDisposedException(nameof(F02ClientBattlePanel));
        // Binding and presenting require the panel to be initialized, not disposed, and active and
        // enabled in the hierarchy.
        if (!initialized || !isActiveAndEnabled) throw new InvalidOperationException("Show the owned panel before binding/presenting.");
    }
    private void OnEnable() { if (initialized && !disposed) Awaiting(); }
    private void OnDisable()
    {
        // Focus is released first so that no control inside the panel or d1Dock stays selected
        // while hidden.
        ClearOwnFocus(); d1Showing = false; d1MoveSelection = null;
        if (d1Dock != null) d1Dock.gameObject.SetActive(false);
        if (d1ReadOnly && eventText != null) ClearD1OwnFacts();
        if (initialized && !disposed)
        {
            // Dropping the feed, events and target means a later OnEnable starts from a blank
            // awaiting view rather than stale data.
            current = null; visibleEvents = Array.Empty<F02Event>(); target = null;
            Awaiting();
        }
    }

    private void OnDestroy() => Release();

    private void Awaiting()
    {
        // The status text depends on d1ReadOnly, and the other two texts are reset so no old
        // output remains.
        if (status != null) status.text = d1ReadOnly ? "Aguardando o estado da batalha." : "ISOLATED QA - awaiting admitted feed (no connection).";
        if (eventText != null) eventText.text = "No newly applied events";
        if (feedback != null) feedback.text = string.Empty;
        ClearDynamic();
        // In d1Interactive the D1 draft and controls are reset. Otherwise UpdateAvailability
        // disables everything, since current is null or fails LifecycleReady.
        if (d1Interactive)
        {
            target = null;
            ResetD1Draft(); RefreshD1Controls();
        }
        else UpdateAvailability();
        ApplyResponsiveLayout();
    }

    private void ClearOwnFocus()
    {
        EventSystem eventSystem = EventSystem.current;
        if (eventSystem == null || eventSystem.currentSelectedGameObject == null) return;
        Transform selected = eventSystem.currentSelectedGameObject.transform;
        // The selection is cleared only when it belongs to this panel or d1Dock, so focus in
        // unrelated UI is left alone.
        if (selected.IsChildOf(transform) || (d1Dock != null && selected.IsChildOf(d1Dock)))
            eventSystem.SetSelectedGameObject(null);
    }

    private static void RemoveClicks(List<Click> clicks)
    {
        // Each listener is removed individually, so other listeners on the same button stay
        // attached.
        foreach (Click entry in clicks) if (entry.Button != null) entry.Button.onClick.RemoveListener(entry.Handler);
        clicks.Clear();
    }

    private void ClearDynamic()
    {
        // The epoch is bumped and layout is marked dirty so that later layout work knows the rows
        // have changed.
        renderEpoch++;
        layoutDirty = true;
        RemoveClicks(dynamicClicks); units.Clear(); skills.Clear(); unitRows.Clear(); skillRows.Clear(); d1PortraitBorders.Clear();
        foreach (GameObject value in dynamicObjects)
            if (value != null) { value.SetActive(false); if (d1ReadOnly) DestroyOwned(value); else Destroy(value); }
        dynamicObjects.Clear();
    }

    private static void AttemptOwnedCleanup(Action release, List<Exception> faults)
    {
        // Each release runs on its own and its exception is collected, so one failing step does
        // not skip the remaining cleanups.
        try { release(); } catch (Exception exception) { faults.Add(exception); }
    }

    private static void DestroyOwned(UnityEngine.Object value)
    {
        if (value == null) return;
        // Destroy is used in play mode. DestroyImmediate is used outside it, where Destroy is not
        // permitted.
        if (Application.isPlaying) UnityEngine.Object.Destroy(value); else UnityEngine.Object.DestroyImmediate(value);
    }
}
