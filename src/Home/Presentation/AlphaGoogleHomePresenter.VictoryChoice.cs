/*
 * Runs a post-battle panel that previews, claims, recovers or sells the one equipment piece tied
 * to a victory, and redraws the equipment inventory screen. Both open methods store the owner
 * session, profile, shell and battle in the victoryChoice fields and build an equipment access,
 * then hand off to RunVictoryChoice. That method runs a single server action while the shared
 * operation token is set, so any other call finds operation non-null and returns.
 * RefreshVictoryChoice then derives every button and label from the item, sold, pending and retry
 * fields. RefreshEquipmentUi rebuilds the filtered inventory six cards per page, and the tail of
 * the file covers teardown and founder offer selection.
 */
using System;
using System.Linq;
using System.Threading;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.Items.Presentation;
using IxlaLix.Tactics.OnlinePve02.Presentation;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.UI.Presentation;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace IxlaLix.Tactics.Home.Presentation;
public sealed partial class AlphaGoogleHomePresenter:MonoBehaviour,
    IPrivateQaUiFontOwner {
    /// <summary>
    /// Does nothing while the panel is hidden, and closes it once the choice stops being current.
    /// Otherwise it reads only the shared fields, so it can be called after any action.
    /// </summary>
    void RefreshVictoryChoice() {
        if (victoryChoiceRoot==null || !victoryChoiceRoot.gameObject.activeSelf)
            return;
        if (!VictoryChoiceCurrent()) { HideVictoryChoice(); return; }
        var idle=operation==null;
        victoryReceive.SetAvailable(idle && !victoryChoicePending);
        // A sold piece reads CONCLUIR, a choice with no piece offers a way back to the result, and
        // otherwise the player receives the piece.
        EquipmentButtonText(victoryReceive,
            victoryChoiceSold ? "CONCLUIR" : victoryChoiceItem==null
                ? "Voltar ao resultado" : "RECEBER");
        victorySell.gameObject.SetActive(victoryChoiceItem!=null
            && !victoryChoiceSold && !victoryChoicePending);
        if (victoryChoiceItem!=null) {
            var item=victoryChoiceItem.Item;
            var d=AlphaEquipmentCatalog.Get(item.DefinitionId);
            ShowVictoryRarity(d.Rarity);
            victoryChoiceName.text=EquipmentName(d)+" +"+item.Level;
            victoryChoiceIcon.sprite=EquipmentIcon(d);
            victoryChoiceIcon.enabled=victoryChoiceIcon.sprite!=null;
            // Any set id other than set.vanguard is labelled Arcanista. Affix rolls are stored in
            // basis points and shown with integer division, so 1250 shows as 12%.
            victoryChoiceStats.text=SlotName(d.Slot)
                +"\n"+(d.SetId=="set.vanguard" ? "Conjunto Vanguarda" : "Conjunto Arcanista")
                +"\n\n"+StatName(d.MainStat)+" +"
                +AlphaEquipmentRules.MainValue(item)+"\n"
                +string.Join("\n",item.Affixes.Select(a=>StatName(a.Stat)+" +"
                    +(item.SecondaryBasisPoints(a.Stat)/100)+"%"));
            EquipmentButtonText(victorySell,"VENDER · "+VictorySalePrice(item)+" OURO");
            // Selling is allowed only for an untouched piece: available, level 0, no boosts and
            // not equipped on a unit.
            victorySell.SetAvailable(idle && victoryChoiceItem.Available
                && item.Level==0 && item.Boosts.Count==0
                && victoryChoiceItem.EquippedUnitId==null);
        } else {
            ShowVictoryRarity(null);
            victoryChoiceIcon.enabled=false;
            victoryChoiceName.text=victoryChoiceSold
                ? "Equipamento já vendido" : "Equipamento da vitória";
            victoryChoiceStats.text="";
        }
        // Consult appears only when nothing is pending, no piece is loaded and nothing was sold,
        // which is the state after a preview that returned no piece.
        victoryConsult.gameObject.SetActive(!victoryChoicePending
            && victoryChoiceItem==null && !victoryChoiceSold);
        victoryConsult.SetAvailable(idle);
        // Recover and Retry are exclusive and both depend on a pending send; victoryChoiceRetry
        // picks which one is shown.
        victoryRecover.gameObject.SetActive(victoryChoicePending && !victoryChoiceRetry);
        victoryRecover.SetAvailable(idle);
        victoryRetry.gameObject.SetActive(victoryChoicePending && victoryChoiceRetry);
        victoryRetry.SetAvailable(idle);
        // Moving the panel to the last sibling draws it above the other children of its parent.
        victoryChoiceRoot.SetAsLastSibling();
    }
    /// <summary>
    /// If any guard fails it returns without opening. The battle must be non-empty, have a
    /// confirmed result and belong to the current public profile, and no other operation may be
    /// running.
    /// </summary>
    void OpenVictoryEquipmentAfterBattle(Guid battle) {
        if (operation!=null || quitting || victoryChoiceRoot==null
            || victoryChoiceRoot.gameObject.activeSelf || !battleVisible
            || economicShell==null
            || !economicBattle.HasConfirmedBattleResult(
                session,rosterPage,battle) || battle==Guid.Empty
            || createEquipment==null || session==null || rosterPage==null
            || !economicBattle.IsCurrentPublicProfile(session,rosterPage))
            return;
        // HideVictoryChoice runs before the new owner, profile, shell and battle are stored, so
        // these values are set after it.
        HideVictoryChoice();
        victoryChoiceOwner=session;
        victoryChoiceProfile=rosterPage;
        victoryChoiceShell=economicShell;
        victoryChoiceBattle=battle;
        victoryChoiceRoot.gameObject.SetActive(true);
        // Forcing a canvas update before the log makes the logged root-canvas and visibility
        // values reflect the panel just activated.
        Canvas.ForceUpdateCanvases();
        Debug.Log("[DALVEREX reward choice] Opened standalone="
            +victoryChoiceRoot.GetComponent<Canvas>().isRootCanvas
            +" visible="+victoryChoiceRoot.gameObject.activeInHierarchy);
        victoryChoiceStatus.text="Consultando a peça desta vitória…";
        // If creating the access or reading its pending state throws, the panel stays open with an
        // error message and no action runs.
        try {
            victoryChoiceAccess=createEquipment(session);
            victoryChoicePending=victoryChoiceAccess.HasPending(rosterPage);
        } catch {
            victoryChoiceStatus.text=
                "Não foi possível abrir o inventário. Volte ao resultado e tente novamente.";
            RefreshVictoryChoice(); return;
        }
        // A pending earlier send blocks the preview; the refresh shows Recover or Retry so that
        // send is resolved first.
        if (victoryChoicePending) {
            victoryChoiceStatus.text=
                "Há um envio anterior pendente. Recupere a confirmação antes de escolher.";
            RefreshVictoryChoice(); return;
        }
        RunVictoryChoice("Preview");
    }
    /// <summary>
    /// Opens a choice while no battle is shown, without an economic shell, and marks it recovered.
    /// Unlike the after-battle path, a failure here closes the panel and reports through the castle
    /// notice.
    /// </summary>
    void OpenRecoveredVictoryEquipment(Guid battle) {
        if (operation!=null || quitting || battleVisible
            || createEquipment==null || victoryChoiceRoot==null
            || !economicBattle.HasConfirmedBattleResult(
                session,rosterPage,battle)) return;
        HideVictoryChoice();
        victoryChoiceOwner=session; victoryChoiceProfile=rosterPage;
        victoryChoiceBattle=battle; victoryChoiceRecovered=true;
        victoryChoiceShell=null;
        victoryChoiceRoot.gameObject.SetActive(true);
        victoryChoiceStatus.text="Conferindo o equipamento da vitória original…";
        try {
            victoryChoiceAccess=createEquipment(session);
            victoryChoicePending=victoryChoiceAccess.HasPending(rosterPage);
        } catch {
            HideVictoryChoice();
            ShowCastleBattleNotice(
                "Não foi possível conferir o equipamento. Ele pode ser consultado no Inventário.");
            return;
        }
        // With a send pending it only refreshes, leaving the player to recover before any preview.
        if (victoryChoicePending) { RefreshVictoryChoice(); return; }
        RunVictoryChoice("Preview");
    }
    /// <summary>
    /// Runs one action named by the string: Preview, Claim, Recover, or any other value, which is
    /// handled as Sell. A sold choice rejects every action. As an async void method, its caller
    /// gets nothing back.
    /// </summary>
    async void RunVictoryChoice(string action) {
        if (operation!=null||victoryChoiceSold)
            return;
        // Setting operation marks the presenter busy; RefreshVictoryChoice treats a null operation
        // as idle, and every button is disabled until the action ends.
        var cts=new CancellationTokenSource();operation=cts;
        victoryReceive.SetAvailable(false);victorySell.SetAvailable(false);
        victoryConsult.SetAvailable(false); victoryRecover.SetAvailable(false);
        victoryRetry.SetAvailable(false);
        // An unrecognised action string gets the generic "Concluindo…" status.
        victoryChoiceStatus.text=action=="Preview" ? "Consultando a peça…" :
            action=="Claim" ? "Recebendo equipamento…" :
            action=="Recover" ? "Recuperando confirmação…" :
            action=="Sell" ? "Vendendo equipamento…" : "Concluindo…";
        // A receipt names the piece; its attributes come from the inventory read after it.
        async System.Threading.Tasks.Task<AlphaEquipmentOwnedItem> Piece(AlphaEquipmentReceipt receipt)=>
            receipt.AffectedItemIds.Count==0 ? null
                : (await victoryChoiceAccess.ReadAsync(victoryChoiceProfile,cts.Token)).Items
                    .FirstOrDefault(x=>x.Item.Id==receipt.AffectedItemIds[0]);
        try {
            if (action=="Preview") {
                var r=await victoryChoiceAccess.PreviewVictoryAsync(
                    victoryChoiceProfile,victoryChoiceBattle,cts.Token);
                // "Sold" means the piece of this victory was already sold.
                victoryChoiceSold=r.Outcome=="Sold";
                // Piece gives null when the receipt lists no affected item or when that id is
                // missing from the fresh inventory read.
                victoryChoiceItem=await Piece(r);
                victoryChoiceStatus.text="Equipamento exclusivo desta vitória.";
            } else if (action=="Claim") {
                var r=await victoryChoiceAccess.ClaimVictoryAsync(
                    victoryChoiceProfile,victoryChoiceBattle,cts.Token);
                // Claim follows up with a preview to learn which piece it affected, since the
                // piece is resolved from a receipt.
                victoryChoiceRecovered=r.Outcome=="AlreadyClaimed";
                victoryChoiceItem=await Piece(await victoryChoiceAccess
                    .PreviewVictoryAsync(victoryChoiceProfile,victoryChoiceBattle,
                        cts.Token));
                victoryChoicePending=false;victoryChoiceRetry=false;
                // Applied means newly received and AlreadyClaimed means recovered; any other
                // outcome is reported as the victory reward being disabled.
                victoryChoiceStatus.text=r.Outcome=="Applied"
                    ? "Equipamento recebido no Inventário."
                    : victoryChoiceRecovered
                        ? "Equipamento recuperado no Inventário."
                        : "Equipamento da vitória desativado; contagem de vitórias mantida.";
            } else if (action=="Recover") {
                // Recover takes the piece from the receipt returned by RecoverAsync and clears
                // both pending and retry flags.
                victoryChoiceItem=await Piece(await victoryChoiceAccess
                    .RecoverAsync(victoryChoiceProfile,cts.Token));
                victoryChoicePending=false;victoryChoiceRetry=false;
                victoryChoiceStatus.text="Equipamento confirmado pelo servidor.";
            } else {
                // The access was opened for the choice's owner session, which may differ from
                // the current session. "Sold" means an earlier send already sold it.
                var price=VictorySalePrice(victoryChoiceItem.Item);
                // The sale sends the item id, its revision and the price computed here, so the
                // server can check the piece is unchanged.
                var r=await victoryChoiceAccess.SellVictoryAsync(
                    victoryChoiceProfile,victoryChoiceBattle,victoryChoiceItem.Item.Id,
                    victoryChoiceItem.Item.Revision,price,cts.Token);
                // Applied or Sold both count as sold and drop the piece. Any other outcome keeps
                // the piece and explains the outcome through EquipmentOutcome.
                victoryChoiceSold=r.Outcome=="Applied"||r.Outcome=="Sold";
                if (victoryChoiceSold) victoryChoiceItem=null;
                victoryChoiceStatus.text=victoryChoiceSold
                    ? "Equipamento vendido por "+price+" Ouro."
                    : "Venda não concluída: "+EquipmentOutcome(r.Outcome);
            }
        } catch (Exception ex) when(ex is not OperationCanceledException) {
            // Cancellation is not caught and reaches the caller after the finally block. For other
            // failures the pending state is read again, because the send may have reached the
            // server.
            victoryChoicePending=victoryChoiceAccess.HasPending(victoryChoiceProfile);
            // The equipment access reports no send as retryable, so the player recovers the
            // confirmation first.
            victoryChoiceRetry=false;
            if (victoryChoicePending) {
                // Because victoryChoiceRetry was just set to false, the unknown-confirmation
                // wording is the one used here.
                var custody=victoryChoiceRetry
                    ? ". A confirmação original está preservada."
                    : " com confirmação desconhecida. Recupere antes de tentar de novo.";
                // The message names the exception type, for example "Ação de TimeoutException"
                // followed by the custody text.
                victoryChoiceStatus.text="Ação de "+ex.GetType().Name+custody;
            } else if (ex is AlphaGoogleQaException { ResponseFields: { } fields }
                && fields.TryGetValue("code",out var code)) {
                // A request conflict during Sell is treated as the piece already being sold, so
                // the panel moves to its concluding state.
                if (code=="request_conflict") {
                    if (action=="Sell") {
                        victoryChoiceSold=true;victoryChoiceItem=null;
                    }
                    victoryChoiceStatus.text=action=="Preview"
                        ? "Peça já resolvida; atualize o resumo." :
                        action=="Claim"
                        ? "Outro equipamento público ainda está pendente."
                        : "A peça já foi resolvida; consulte o inventário atualizado.";
                } else if (code
                    =="material_stale"
                    ||code=="not_found_conflict") {
                    // Stale or missing material clears the loaded piece; Claim words this as the
                    // victory no longer being eligible.
                    victoryChoiceItem=null;
                    victoryChoiceStatus.text=action=="Claim"
                        ? "Esta vitória não está mais elegível para equipamento."
                        : "Este equipamento mudou ou não está mais disponível.";
                } else if ((code=="request_rejected"||
                    code=="input_validation_failed")
                    && action=="Claim") {
                    // Rejection and validation codes get this wording only for Claim; for other
                    // actions they fall to the generic retry message below.
                    victoryChoiceStatus.text=
                        "Esta vitória não está mais elegível para equipamento.";
                }else victoryChoiceStatus.text=
                    "Não foi possível recuperar a confirmação agora. Tente novamente.";
            } else victoryChoiceStatus.text=
                "Não foi possível concluir a operação; tente novamente.";
        } finally {
            // The token is cleared only if it is still this action's, so an operation started
            // meanwhile keeps its own.
            cts.Dispose();
            if (ReferenceEquals(operation,cts))operation=null;
        }
        // This runs after the finally block. If the presenter is quitting or the panel was
        // destroyed, the UI is not touched again.
        if (quitting||victoryChoiceRoot==null)
            return;
        var stillCurrent=VictoryChoiceCurrent();
        // While a battle is shown, the panel closes unless the choice is still current and
        // recovered. The exception is a completed sale on a current choice, which stays open to
        // show CONCLUIR. For example, an applied Claim after a battle leaves recovered false, so
        // the panel closes.
        if (battleVisible && (!stillCurrent || !victoryChoiceRecovered)
            && !(action=="Sell" && victoryChoiceSold && stillCurrent)) {
            HideVictoryChoice();return;
        }
        RefreshVictoryChoice();RefreshEquipmentUi();RefreshBattleButtons();
        // With no battle shown, a current choice ends by hiding the panel and starting the return
        // coroutine with the presenter's current economicShell.
        if (!battleVisible && stillCurrent) {
            HideVictoryChoice();
            StartCoroutine(ReturnAfterVictoryChoice(economicShell,
                victoryChoiceBattle));
            return;
        }
    }
    /// <summary>
    /// Maps a server outcome code to a phrase; any other value, including null, falls to the
    /// state-changed message.
    /// </summary>
    static string EquipmentOutcome(string s)=>s switch{
        "AlreadyClaimed"=>"o equipamento desta vitória já foi recebido.",
        "AlreadyRedeemed"=>"este código já foi resgatado.",
        "InsufficientGold"=>"Ouro insuficiente.",
        "AtCap"=>"a peça já está em +12.",
        "Unavailable"=>"item, código ou vitória indisponível. Atualize para consultar os resgates elegíveis.",
        _=>"o estado mudou; escolha novamente após atualizar." };
    /// <summary>
    /// Does nothing unless the equipment screen is open. canUse gates navigation, while actions
    /// also needs a loaded inventory and no pending or unknown send.
    /// </summary>
    void RefreshEquipmentUi() {
        if(!EquipmentOpen)return;
        bool canUse=CanUsePublicCastle(),actions=canUse && equipmentInventory!=null && !equipmentPending && !equipmentUnknown;
        // Old cards are destroyed before new ones are drawn; Unity removes them at the end of the
        // frame.
        foreach(Transform child in equipmentRows)UnityEngine.Object.Destroy(child.gameObject);
        var items=FilteredEquipmentItems();int total=items.Length;
        // Clamps the page to the last page holding items. With 13 items the last index is (13-1)/6
        // = 2, so page 5 becomes 2; with 0 items it is 0.
        equipmentPage=Math.Max(0,Math.Min(equipmentPage,Math.Max(0,(total-1)/6)));
        // If the chosen unit is no longer in the roster, the first owned unit becomes the target.
        if(rosterPage!=null && !rosterPage.OwnedUnits.Any(u=>u.InstanceId==equipmentUnitId))equipmentUnitId=rosterPage.OwnedUnits[0].InstanceId;
        var u=rosterPage?.OwnedUnits.FirstOrDefault(x=>x.InstanceId==equipmentUnitId);
        equipmentUnit.text=u==null?"":PublicCollectedUnitName(u.DefinitionId,u.DefinitionRevision);
        // The victory count gets a trailing "+" when the server reports more victories than were
        // listed.
        EquipmentButtonText(equipmentVictoriesButton,"Vitórias · "+(equipmentVictories?.BattleIds.Count ?? 0)
            +(equipmentVictories?.HasMore ?? false?"+":""));
        equipmentVictoriesButton.SetAvailable(actions &&
            (equipmentVictories?.BattleIds.Count ?? 0)>0);
        equipmentGold.text=equipmentInventory==null?"Ouro: consultando…":"Ouro: "+equipmentInventory.Gold;
        // When filters hide items it shows "shown de available". The page count rounds up: 13
        // items give (13+5)/6 = 3, shown as "pág. 1/3" on the first page.
        equipmentCount.text=(total!=(equipmentInventory?.Items.Count(i=>i.Available) ?? 0)?
                total+" de "+(equipmentInventory?.Items.Count(i=>i.Available) ?? 0):total.ToString())
            +" itens · pág. "+
            (total==0?0:equipmentPage+1)+"/"+Math.Max(1,(total+5)/6);
        // Each filter uses -1 for off; the set filter shows 0 as Vanguarda and any other value as
        // Arcanista.
        EquipmentButtonText(equipmentSlotButton,equipmentSlotFilter<0?"Slot":SlotName((EquipmentSlot)equipmentSlotFilter));
        equipmentSlotButton.SetSelected(equipmentSlotFilter>=0);
        EquipmentButtonText(equipmentSetButton,equipmentSetFilter<0?"Conjunto":equipmentSetFilter==0?"Vanguarda":"Arcanista");
        equipmentSetButton.SetSelected(equipmentSetFilter>=0);
        EquipmentButtonText(equipmentRarityButton,equipmentRarityFilter<0?"Raridade":RarityName((EquipmentRarity)equipmentRarityFilter));
        equipmentRarityButton.SetSelected(equipmentRarityFilter>=0);
        equipmentSlotButton.SetAvailable(actions);equipmentSetButton.SetAvailable(actions);
        equipmentRarityButton.SetAvailable(actions);
        equipmentClearFilters.gameObject.SetActive(equipmentSlotFilter>=0 || equipmentSetFilter>=0 || equipmentRarityFilter>=0);
        equipmentClearFilters.SetAvailable(actions);
        // Draws only the current page's slice, and each card receives its position on the page,
        // from 0 to 5.
        if(items!=null)foreach(var x in items.Skip(equipmentPage*6).Take(6).Select((v,i)=>(v,i)))DrawEquipmentCard(x.v,x.i,canUse);
        var selected=SelectedEquipment();
        equipmentPreview.enabled=selected!=null;
        if(selected!=null){var item=selected.Item;var d=AlphaEquipmentCatalog.Get(item.DefinitionId);var rarity=EquipmentRarityStyle.For(d.Rarity).Color;
            equipmentPreview.sprite=EquipmentIcon(d);
            equipmentPreview.enabled=equipmentPreview.sprite!=null;
            equipmentDetailName.text=EquipmentName(d)+" +"+item.Level;equipmentRarityText.text=RarityName(d.Rarity)+" · "+SlotName(d.Slot);
            equipmentRarityText.color=rarity;
            // Affix percentages use the same basis-point integer division as the victory panel, in
            // a highlight colour.
            string secondary=string.Join("\n", item.Affixes.Select(a=>StatName(a.Stat)+"   <color=#A9D8DA>+"+(item.SecondaryBasisPoints(a.Stat)/100)+"%</color>"));
            string set=d.SetId=="set.vanguard"?"Vanguarda":"Arcanista";
            equipmentDetails.text="<color=#E4BF74>ATRIBUTO PRINCIPAL</color>\n<b>"+StatName(d.MainStat)+" +"+AlphaEquipmentRules.MainValue(item)+"</b>"
                +"\n\n<color=#E4BF74>ATRIBUTOS SECUNDÁRIOS</color>\n"+(secondary.Length==0?"Esta peça não possui secundários.":secondary)
                +"\n\n<color=#E4BF74>CONJUNTO · "+set.ToUpperInvariant()+"</color>\nBônus em 2 / 4 / 6 peças."
                +"\n\nMelhoria +"+item.Level+" / +12 · Reforços "+item.Boosts.Count+" / 4\nNos níveis +3, +6, +9 e +12, um atributo secundário existente recebe um reforço."
                +"\n\nPercentuais acima são os rolos originais. Na R26, seu peso em batalha é 80% (Agilidade: 100%), com arredondamento final. Os atributos completos aparecem em Unidades.";
        } else {
            equipmentDetailName.text="Selecione uma peça";
            equipmentRarityText.text="Atributos e conjuntos";
            equipmentRarityText.color=FantasyUiTheme.Ivory;
            // With no cards shown, the text depends on whether the inventory is empty or the
            // filters are hiding all of it.
            equipmentDetails.text=total==0
                ? equipmentInventory?.Items.Count>0
                    ? "Nenhuma peça corresponde aos filtros.\n\n"
                    +"Use Limpar filtros para voltar ao inventário completo."
                    : "Seu inventário está vazio.\n\n"
                    +"Vença batalhas para ganhar equipamentos e consulte "
                    +"Recompensas de vitória. Códigos de presente continuam "
                    +"disponíveis no campo abaixo."
                : "Clique em um cartão para ver atributos, conjunto e melhorias.";
        }
        equipmentAttributesTab.SetSelected(!equipmentCompare);equipmentCompareTab.SetSelected(equipmentCompare);
        equipmentAttributesTab.SetAvailable(equipmentInventory!=null);
        equipmentCompareTab.SetAvailable(selected!=null);
        // Compare mode replaces the attribute text built above with the comparison for the
        // selected piece.
        if(equipmentCompare){
            equipmentDetails.text=EquipmentComparisonText(selected);
        }
        // Equipping needs an available piece and a chosen unit; unequipping needs the piece to be
        // on some unit.
        equipmentEquip.SetAvailable(actions && selected?.Available==true && equipmentUnitId!=Guid.Empty);equipmentUnequip.SetAvailable(actions && selected?.EquippedUnitId!=null);
        // Enhancing stops at +12 and needs gold at least equal to the cost of the next level.
        bool enhance=actions && selected?.Available==true && selected.Item.Level<12 && equipmentInventory.Gold>=AlphaEquipmentRules.NextCost(selected.Item.Level);
        equipmentEnhance.SetAvailable(enhance);var et=equipmentEnhance.transform.Find("Label")?.GetComponent<TMP_Text>();
        if(et!=null)et.text=selected==null?"Melhorar":selected.Item.Level>=12?"Nível máximo +12":"Melhorar · "+AlphaEquipmentRules.NextCost(selected.Item.Level)+" Ouro";
        // Confirm is replaced by Recover or Retry while a send's outcome is unknown. Retry appears
        // only when that send can be retried.
        equipmentConfirm.gameObject.SetActive(!equipmentUnknown);equipmentRecover.gameObject.SetActive(equipmentUnknown && !equipmentCanRetry);equipmentRetry.gameObject.SetActive(equipmentUnknown && equipmentCanRetry);equipmentConfirm.SetAvailable(actions && equipmentDraft!=null);equipmentRecover.SetAvailable(canUse && equipmentUnknown && !equipmentPending);equipmentRetry.SetAvailable(canUse && equipmentUnknown && !equipmentPending && equipmentCanRetry);equipmentRedeem.SetAvailable(canUse && !equipmentPending && !equipmentUnknown);
        // The gift-code field follows the same rule as Redeem, locked while a send is pending or
        // unknown.
        equipmentCode.interactable=canUse && !equipmentPending && !equipmentUnknown;
        equipmentRefresh.SetAvailable(canUse);equipmentBack.SetAvailable(canUse);
        // Next is enabled only while items remain after this page: with 12 items on page 1,
        // (1+1)*6 < 12 is false.
        equipmentUnitButton.SetAvailable(actions);equipmentPrevious.SetAvailable(canUse && equipmentPage>0);equipmentNext.SetAvailable(canUse && (equipmentPage+1)*6<total);
    }
    /// <summary>
    /// The slot cast to int picks one of six names, with the Guardian names for set.vanguard and
    /// the arcane names for any other set.
    /// </summary>
    static string EquipmentName(AlphaEquipmentDefinition d){return(d.SetId=="set.vanguard"?
        new[]{"Lâmina do Guardião","Elmo do Guardião","Armadura do Guardião","Luvas do Guardião","Grevas do Guardião","Símbolo do Guardião"}:
        new[]{"Bastão Arcano","Diadema Oracular","Túnica Mística","Luvas Rúnicas","Botas do Vento","Amuleto Astral"})[(int)d.Slot];}
    /// <summary>
    /// The slot value cast to int indexes the six slot names in order.
    /// </summary>
    static string SlotName(EquipmentSlot s)=>new[]{"Arma","Cabeça","Armadura","Luvas","Botas","Acessório"}[(int)s];
    static string StatName(EquipmentStat s)=>new[]
        {"Vida","PM","Ataque físico","Ataque mágico","Defesa física","Defesa mágica","Agilidade"}[(int)s];
    /// <summary>
    /// Closes the victory panel and picker, turns off all three filters and drops the access,
    /// drafts, victories, selection and send flags, so the next opening starts from a clean state.
    /// </summary>
    void HideEquipment(){HideVictoryChoice();
        HideEquipmentPicker();equipmentSlotFilter=equipmentSetFilter=equipmentRarityFilter=-1;
        if(equipmentRoot!=null)equipmentRoot.gameObject.SetActive(false);equipmentAccess=null;equipmentDraft=null;equipmentVictories=null;equipmentVictoryDraft=equipmentVictoryGoal=null;equipmentSelected=Guid.Empty;
        equipmentCompare=false;equipmentPending=equipmentUnknown=equipmentCanRetry=false;
        if(equipmentCode!=null)equipmentCode.text="";}
    /// <summary>
    /// Destroys both panel roots and clears createEquipment, so both victory open methods return
    /// early until an equipment factory is set again.
    /// </summary>
    void ReleaseEquipment(){HideEquipment();
        if(victoryChoiceRoot!=null)Destroy(victoryChoiceRoot.gameObject);victoryChoiceRoot=null;
        equipmentInventory=null;createEquipment=null;
        if(equipmentRoot!=null)Destroy(equipmentRoot.gameObject);equipmentRoot=null;}
    /// <summary>
    /// A commercial snapshot asks whether the selected offer can be purchased, otherwise whether a
    /// test can be created; with no snapshot or offer the answer is false.
    /// </summary>
    bool CanCreateFounder=>founderPixSnapshot?.IsCommercial==true
        ? SelectedFounderOffer?.CanPurchase==true
        : SelectedFounderOffer?.CanCreateTest==true;
    AlphaFounderPackageOffer SelectedFounderOffer=>
        founderPixSnapshot?.Offers[founderPixSelected];
    /// <summary>
    /// Ignored while busy, during an operation, with a pending order, without a snapshot, or for an
    /// index outside 0 to 3. Choosing an offer resets the order offset and unticks consent before
    /// redrawing.
    /// </summary>
    void SelectFounderOffer(int index) {
        if(founderPixBusy || operation!=null || founderPixPending!=null
            || founderPixSnapshot==null || index<0 || index>=4)return;
        founderPixSelected=index;founderPixOrderOffset=0;
        founderPixConsent.isOn=false;ShowFounderPixState();RefreshFounderPixButtons();
    }
}
