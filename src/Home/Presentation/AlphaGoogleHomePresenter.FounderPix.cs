/*
 * Builds and drives a full-screen Pix checkout for founder packages, with Portuguese UI text.
 * CreateFounderPix builds the widgets once and keeps them in fields. OpenFounderPix and
 * SwitchFounderPixMode reset the shared state and start a polling loop, and HideFounderPix cancels
 * that loop. The loop calls LoadFounderOfferings every four seconds until all offers are idle and
 * no order is active. ShowFounderPixState renders the selected offer and its order into the price,
 * benefits, status, receipt, code and QR widgets. One CancellationTokenSource in
 * founderPixLifetime ties each loop to the opening that started it, and founderPixCommercial
 * switches between purchases and the separate test history.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.Characters.CombatKits;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.Items.Presentation;
using IxlaLix.Tactics.Persistence;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.UI.Presentation;
using IxlaLix.Tactics.Session;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace IxlaLix.Tactics.Home.Presentation
{
    public sealed partial class AlphaGoogleHomePresenter : MonoBehaviour, IPrivateQaUiFontOwner
    {
        /// <summary>
        /// Each Place call takes anchor fractions (minX, minY, maxX, maxY) relative to its parent.
        /// The top-row slots then add pixel offsets so they form fixed-height strips pinned to the
        /// top edge.
        /// </summary>
        private void CreateFounderPix(RectTransform safeCanvas)
        {
            founderPixView = Place(safeCanvas, "Founder Pix Checkout", 0f, 0f, 1f, 1f);
            // The panel starts hidden and is only shown by OpenFounderPix.
            founderPixView.gameObject.SetActive(false);
            // With raycastTarget on, the full-screen background receives pointer events itself, so
            // clicks on empty areas do not reach UI behind the checkout.
            FantasyUiTheme.AddPanel(founderPixView, new Color32(12, 23, 33, 255)).raycastTarget = true;
            var titleSlot = Place(founderPixView, "Pix Title", .24f, 1f, .66f, 1f); titleSlot.offsetMin = new Vector2(0, -66); titleSlot.offsetMax = new Vector2(0, -16); FantasyUiTheme.CreateText(titleSlot, "Title", "PIX · MINHAS COMPRAS", 28f, FantasyUiTheme.Gold, TextAlignmentOptions.Left).fontStyle = FontStyles.Bold;
            // Back hides the checkout, which cancels polling, and re-shows the shop.
            // OpenFounderPix needs that shop to be active before the checkout can open again.
            var backSlot = Place(founderPixView, "Pix Back", .035f, 1f, .2f, 1f); backSlot.offsetMin = new Vector2(0, -64); backSlot.offsetMax = new Vector2(0, -14); FounderButton(backSlot, "Pix Back", "VOLTAR", delegate { HideFounderPix(); if (founderShop != null) founderShop.gameObject.SetActive(true); });
            var modeSlot = Place(founderPixView, "Pix Mode", .69f, 1f, .96f, 1f); modeSlot.offsetMin = new Vector2(0, -64); modeSlot.offsetMax = new Vector2(0, -14); founderPixMode = PixButton(modeSlot, "Pix Mode", "TESTES ANTERIORES", SwitchFounderPixMode);
            var noticeSlot = Place(founderPixView, "Pix Simulation Notice", .04f, .86f, .96f, .91f); founderPixNotice = FantasyUiTheme.CreateText(noticeSlot, "Notice", "AMBIENTE DE TESTE · Não faça nenhum pagamento real.\nA simulação aprova automaticamente e entrega um lote de teste só à conta admitida.", 17f, FantasyUiTheme.Ivory, TextAlignmentOptions.Center);
            // choice copies i so each delegate captures its own index; capturing i directly would
            // leave every button seeing 4 after the loop. With a step of .23, button 0 spans x
            // .04–.25 and button 3 spans .73–.94. founderPixOffers must hold at least four
            // entries.
            int[] amounts = { 50, 150, 250, 500 }; for (int i = 0; i < 4; i++) { int choice = i; var slot = Place(founderPixView, "Pix Offer " + i, .04f + .23f * i, .79f, .25f + .23f * i, .85f); founderPixOffers[i] = PixButton(slot, "Pix Offer " + i, "R$ " + amounts[i], delegate { SelectFounderOffer(choice); }); }
            var packageSlot = Place(founderPixView, "Pix Package", .04f, .54f, .47f, .76f); FantasyUiTheme.AddPanel(packageSlot, new Color32(32, 62, 74, 255));
            var priceSlot = Place(packageSlot, "Package Price", .05f, .76f, .95f, .96f); founderPixPrice = FantasyUiTheme.CreateText(priceSlot, "Price", "PACOTES FUNDADOR · SIMULAÇÃO", 23f, FantasyUiTheme.Gold, TextAlignmentOptions.Left); founderPixPrice.fontStyle = FontStyles.Bold;
            var benefitsSlot = Place(packageSlot, "Package Contents", .06f, .05f, .94f, .76f); founderPixBenefits = FantasyUiTheme.CreateText(benefitsSlot, "Benefits", "1 pergaminho elemental de 5 estrelas\n1 pergaminho Luz/Trevas\n750 Ouro · 20 essências\n1 conjunto de 6 equipamentos\n\nNeste teste não são concedidos direitos\nde Fundador pagos nem cosméticos futuros.", 18f, FantasyUiTheme.Ivory, TextAlignmentOptions.TopLeft);
            // Turns the benefits slot into a vertical-only scroll viewport. RectMask2D clips the
            // text, the clear Image gives the ScrollRect a graphic that receives drag and wheel
            // events, and the benefits text is the scrolled content.
            benefitsSlot.gameObject.AddComponent<RectMask2D>(); var viewport = benefitsSlot.gameObject.AddComponent<Image>(); viewport.color = Color.clear; viewport.raycastTarget = true; var benefitsScroll = benefitsSlot.gameObject.AddComponent<ScrollRect>(); benefitsScroll.viewport = benefitsSlot; benefitsScroll.content = founderPixBenefits.rectTransform; benefitsScroll.horizontal = false; benefitsScroll.vertical = true; benefitsScroll.movementType = ScrollRect.MovementType.Clamped; benefitsScroll.scrollSensitivity = 24f;
            // The text is anchored to the top with a top pivot, so the ContentSizeFitter below
            // grows it downward. The ScrollRect then has extra height to scroll whenever the text
            // is taller than the viewport.
            founderPixBenefits.rectTransform.anchorMin = new Vector2(0, 1); founderPixBenefits.rectTransform.anchorMax = Vector2.one; founderPixBenefits.rectTransform.pivot = new Vector2(.5f, 1f); founderPixBenefits.rectTransform.offsetMin = founderPixBenefits.rectTransform.offsetMax = Vector2.zero;
            founderPixBenefits.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var statusPanel = Place(founderPixView, "Pix Purchase Progress", .50f, .48f, .96f, .78f); FantasyUiTheme.AddPanel(statusPanel, new Color32(22, 44, 58, 255));
            var statusSlot = Place(statusPanel, "Pix Status", .05f, .58f, .95f, .95f); founderPixStatus = FantasyUiTheme.CreateText(statusSlot, "Status", "Consultando suas compras…", 21f, FantasyUiTheme.Gold, TextAlignmentOptions.TopLeft);
            var receiptSlot = Place(statusPanel, "Pix Receipt", .05f, .16f, .95f, .58f); founderPixReceipt = FantasyUiTheme.CreateText(receiptSlot, "Receipt", "O pedido fica salvo no servidor.\nVolte a esta tela para recuperar a compra.", 17f, FantasyUiTheme.Ivory, TextAlignmentOptions.TopLeft);
            // Both paging buttons go through NavigateFounderOrders: -1 moves toward newer orders
            // and +1 toward older ones.
            var prevSlot = Place(statusPanel, "Pix More Recent", .05f, .02f, .49f, .13f); founderPixRecent = PixButton(prevSlot, "Pix More Recent", "MAIS RECENTES", delegate { NavigateFounderOrders(-1); });
            var nextSlot = Place(statusPanel, "Pix Older", .51f, .02f, .95f, .13f); founderPixOlder = PixButton(nextSlot, "Pix Older", "MAIS ANTIGAS", delegate { NavigateFounderOrders(1); });
            var paymentSlot = Place(founderPixView, "Pix Payment", .04f, .23f, .96f, .45f); FantasyUiTheme.AddPanel(paymentSlot, new Color32(24, 39, 49, 255));
            var codeLabelSlot = Place(paymentSlot, "Pix Code Label", .02f, .80f, .71f, .98f); FantasyUiTheme.CreateText(codeLabelSlot, "Label", "PIX COPIA E COLA · MESMO PAGAMENTO DO QR CODE", 13f, FantasyUiTheme.Gold, TextAlignmentOptions.Left);
            // A read-only multi-line TMP_InputField lets the player select the code without
            // editing it. The child text has 12 px horizontal and 5 px vertical padding and is cut
            // off with an ellipsis.
            var codeSlot = Place(paymentSlot, "Pix Code", .02f, .25f, .71f, .77f); FantasyUiTheme.AddPanel(codeSlot, new Color32(12, 25, 35, 255)); founderPixCode = codeSlot.gameObject.AddComponent<TMP_InputField>(); TMP_Text codeText = FantasyUiTheme.CreateText(codeSlot, "Code Text", "", 14f, FantasyUiTheme.Ivory, TextAlignmentOptions.Left); codeText.rectTransform.offsetMin = new Vector2(12, 5); codeText.rectTransform.offsetMax = new Vector2(-12, -5); codeText.overflowMode = TextOverflowModes.Ellipsis; founderPixCode.textViewport = codeSlot; founderPixCode.textComponent = codeText; founderPixCode.readOnly = true; founderPixCode.lineType = TMP_InputField.LineType.MultiLineNewline;
            // Nothing is copied while the code field is empty. The status message depends on the
            // current mode.
            var copySlot = Place(paymentSlot, "Pix Copy", .02f, .025f, .71f, .21f); founderPixCopy = PixButton(copySlot, "Pix Copy", "COPIAR CÓDIGO PIX", delegate { if (!string.IsNullOrEmpty(founderPixCode.text)) { GUIUtility.systemCopyBuffer = founderPixCode.text; founderPixStatus.text = founderPixCommercial ? "Código Pix do pedido original copiado." : "Código de TESTE copiado. Não pague."; } });
            // The QR view gets a callback that blanks the code and disables the copy button; when
            // it fires is decided inside FounderPixQrView.
            var qrSlot = Place(paymentSlot, "Pix QR", .745f, .02f, .99f, .98f); founderPixQr = qrSlot.gameObject.AddComponent<FounderPixQrView>(); founderPixQr.Initialize(qrSlot, founderPixView, delegate { if (founderPixCode != null) founderPixCode.text = ""; if (founderPixCopy != null) founderPixCopy.interactable = false; });
            // The toggle is built by hand: a 28 px box at the left edge, a gold check shown when
            // on, and a label offset 40 px that ignores raycasts so clicks reach the toggle. It
            // starts off, and every change re-runs RefreshFounderPixButtons so actions can depend
            // on consent.
            var consentSlot = Place(founderPixView, "Pix Consent", .04f, .13f, .96f, .21f); founderPixConsent = consentSlot.gameObject.AddComponent<Toggle>(); var box = Place(consentSlot, "Consent Box", 0, .2f, 0, .8f); box.sizeDelta = new Vector2(28, 0); Image boxGraphic = FantasyUiTheme.AddPanel(box, new Color32(80, 130, 140, 255)); founderPixConsent.targetGraphic = boxGraphic; var check = Place(box, "Consent Check", .18f, .18f, .82f, .82f); founderPixConsent.graphic = FantasyUiTheme.AddPanel(check, FantasyUiTheme.Gold); var cLabel = Place(consentSlot, "Consent Label", 0, 0, 1, 1); cLabel.offsetMin = new Vector2(40, 0); founderPixConsentText = FantasyUiTheme.CreateText(cLabel, "Consent", "Entendi: é um teste simulado, sem pagamento real e sem direitos Fundador pagos.", 16f, FantasyUiTheme.Ivory, TextAlignmentOptions.Left); founderPixConsentText.raycastTarget = false; founderPixConsent.isOn = false; founderPixConsent.onValueChanged.AddListener(_ => RefreshFounderPixButtons());
            // The retry flag is true only when an unsent request exists and may be retried;
            // otherwise this is a plain reload. It uses the same page argument, -1, as the polling
            // loop.
            var refreshSlot = Place(founderPixView, "Pix Refresh", .04f, .035f, .46f, .115f); founderPixRefresh = PixButton(refreshSlot, "Pix Refresh", "CONFERIR COMPRA", delegate { if (founderPixLifetime != null) _ = LoadFounderOfferings(founderPixLifetime.Token, founderPixPending != null && founderPixCanRetry, false, -1); });
            // This is the only caller here that passes true as the third argument to
            // LoadFounderOfferings.
            var createSlot = Place(founderPixView, "Pix Create", .50f, .035f, .96f, .115f); founderPixCreate = PixButton(createSlot, "Pix Create", "INICIAR TESTE PIX", delegate { if (founderPixLifetime != null) _ = LoadFounderOfferings(founderPixLifetime.Token, false, true, -1); });
            // The conditions screen opens only while the castle is usable and the checkout is on
            // screen.
            var conditionsSlot = Place(founderPixView, "Pix Conditions Entry", .04f, .48f, .47f, .535f); PixButton(conditionsSlot, "Pix Conditions Entry", "CONDIÇÕES / SUPORTE", delegate { if (CanUsePublicCastle() && founderPixView.gameObject.activeInHierarchy) ShowFounderConditions(); });
            CreateFounderConditions();
            // Every text may now only shrink. Its maximum stays at its authored size and its
            // minimum is min(size, 12), so 17 pt text can drop to 12 while 11 pt text stays fixed
            // at 11.
            foreach (var text in founderPixView.GetComponentsInChildren<TMP_Text>(true)) { text.enableAutoSizing = true; text.fontSizeMin = Mathf.Min(text.fontSize, 12f); text.fontSizeMax = text.fontSize; }
            // Benefits scroll instead of shrinking, so auto-sizing is turned off again and the
            // size fixed at 16.
            founderPixBenefits.enableAutoSizing = false; founderPixBenefits.fontSize = 16f;
            RefreshFounderPixButtons();
        }

        /// <summary>
        /// Opens only from the visible shop. Consent, snapshot, pending request, selection, order
        /// offset, code and QR are all reset, so nothing from a previous opening shows, and
        /// commercial mode is the default.
        /// </summary>
        private void OpenFounderPix()
        {
            if (!CanUsePublicCastle() || founderPixView == null || founderShop == null || !founderShop.gameObject.activeInHierarchy) return;
            founderShop.gameObject.SetActive(false); founderConditions.gameObject.SetActive(false);
            founderPixView.gameObject.SetActive(true);
            founderPixConsent.isOn = false; founderPixSnapshot = null; founderPixPending = null; founderPixCanRetry = false; founderPixSelected = 0; founderPixUnconfirmed = true; founderPixCode.text = ""; founderPixQr?.Clear(); founderPixCommercial = true;
            founderPixOrderOffset = 0;
            // A pending purchase the session holds for this profile decides the starting mode. Any
            // exception is swallowed and the commercial default stays.
            try { var preload = session.PendingFounderPurchase(rosterPage); if (preload != null) founderPixCommercial = preload.IsCommercial; } catch (Exception) { }
            UpdateFounderPixCopy();
            founderPixLifetime = new CancellationTokenSource();
            // Fire-and-forget: the loop checks founderPixLifetime itself to know whether it still
            // owns the view.
            _ = PollFounderPix(founderPixLifetime);
        }

        private void SwitchFounderPixMode()
        {
            // Switching is refused while a load is busy, another operation runs, an unconfirmed
            // request is pending, or the view is closed. These states all belong to the current
            // mode.
            if (founderPixBusy || operation != null || founderPixPending != null || founderPixLifetime == null) return;
            // Cancelling first makes the old loop's Task.Delay throw and its identity check fail.
            // The new source then owns only the loop started below.
            founderPixLifetime.Cancel(); founderPixLifetime.Dispose(); founderPixLifetime = new CancellationTokenSource();
            founderPixCommercial = !founderPixCommercial; founderPixSnapshot = null; founderPixSelected = 0; founderPixOrderOffset = 0;
            founderPixConsent.isOn = false; founderPixUnconfirmed = true; founderPixCode.text = ""; founderPixQr?.Clear();
            UpdateFounderPixCopy();
            _ = PollFounderPix(founderPixLifetime);
        }

        /// <summary>
        /// Returns early if CreateFounderPix has not run. The notice has three cases: test history;
        /// commercial with real payments enabled; and commercial otherwise, which also covers "no
        /// snapshot yet" through ?? false.
        /// </summary>
        private void UpdateFounderPixCopy()
        {
            if (founderPixNotice == null) return;
            if (founderPixSnapshot == null) { founderPixPrice.text = founderPixCommercial ? "PACOTES FUNDADOR" : "PACOTES FUNDADOR · SIMULAÇÃO"; founderPixBenefits.text = "Consultando o catálogo e os pedidos salvos…"; }
            founderPixNotice.text = !founderPixCommercial ? "HISTÓRICO DE TESTES · Sem pagamento real.\nEssas entregas simuladas permanecem separadas das compras Fundador."
                : (founderPixSnapshot?.RealPaymentsEnabled ?? false) ? "PIX · Cada pacote é uma compra independente pelo valor integral.\nO pedido fica salvo. Use somente o código da compra selecionada."
                : "COMPRAS REAIS DESATIVADAS · Catálogo em preparação para validação final.\nVocê pode consultar os benefícios e seus testes anteriores.";
            founderPixConsentText.text = founderPixCommercial
                ? "Li os benefícios, condições e prazos de entrega e confirmo o pacote selecionado."
                : "Entendi: é um teste simulado, sem pagamento real e sem direitos Fundador pagos.";
            // The mode button names the mode it switches to, written into its first non-empty text
            // child.
            var label = founderPixMode.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t => !string.IsNullOrEmpty(t.text));
            if (label != null) label.text = founderPixCommercial ? "TESTES ANTERIORES" : "COMPRAS";
        }

        /// <summary>
        /// Moves the offset among the selected product's orders on the loaded page and falls
        /// through to the adjacent page at either edge. Example: 3 orders, offset 2, delta +1 gives
        /// target 3, out of range, so page+1 loads if HasMore and the offset resets to 0. Delta -1
        /// at offset 0 on page 0 gives page -1 and stops.
        /// </summary>
        private void NavigateFounderOrders(int delta)
        {
            if (!founderPixCommercial || founderPixBusy || operation != null || founderPixPending != null || founderPixSnapshot == null) return;
            var orders = founderPixSnapshot.Orders.Where(o => o.ProductId == SelectedFounderOffer.ProductId).ToArray();
            int target = founderPixOrderOffset + delta;
            if (target >= 0 && target < orders.Length) { founderPixOrderOffset = target; ShowFounderPixState(); RefreshFounderPixButtons(); return; }
            int page = founderPixSnapshot.HistoryPage + (delta > 0 ? 1 : -1);
            if (page < 0 || (delta > 0 && !founderPixSnapshot.HasMore)) return;
            founderPixOrderOffset = 0;
            _ = LoadFounderOfferings(founderPixLifetime.Token, false, false, page);
        }

        private void HideFounderPix()
        {
            // The field is nulled before cancelling so the running loop's founderPixLifetime ==
            // owner check fails, and the cancel interrupts its pending Delay.
            var lifetime = founderPixLifetime; founderPixLifetime = null; if (lifetime != null) { lifetime.Cancel(); lifetime.Dispose(); }
            if (founderPixView != null) founderPixView.gameObject.SetActive(false);
            // Clearing the snapshot makes the next opening start from "consulting" text rather
            // than stale orders.
            founderPixBusy = false; founderPixSnapshot = null; if (founderPixCode != null) founderPixCode.text = ""; founderPixQr?.Clear();
        }

        /// <summary>
        /// True only when the token is live, the game is not quitting, the checkout is still
        /// visible, and the same profile object with the same account id is still loaded as when
        /// the work began.
        /// </summary>
        private bool OwnsFounderPix(CancellationToken token, AlphaGoogleQaProfile original) => !token.IsCancellationRequested && !quitting && founderPixView != null && founderPixView.gameObject.activeInHierarchy && rosterPage == original && original.AccountId == accountId;

        /// <summary>
        /// Polls until the owner is replaced or cancelled. Cancellation during a load or delay
        /// exits quietly; other exceptions end up in the discarded task.
        /// </summary>
        private async Task PollFounderPix(CancellationTokenSource owner)
        {
            var token = owner.Token;
            try
            {
                while (founderPixLifetime == owner && !owner.IsCancellationRequested)
                {
                    await LoadFounderOfferings(token, false, false, -1);
                    // Stops polling once nothing is in flight: every offer idle and no order in an
                    // active state.
                    if (founderPixSnapshot != null && founderPixSnapshot.Offers.All(IsFounderOfferIdle) && founderPixSnapshot.Orders.All(o => !ActiveState(o.State))) return;
                    await Task.Delay(4000, token);
                }
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// The code field is cleared first, so only the in-progress test-order case below puts a
        /// Pix code back.
        /// </summary>
        private void ShowFounderPixState()
        {
            UpdateFounderPixCopy();
            founderPixCode.text = "";
            var offer = SelectedFounderOffer;
            if (offer == null) { founderPixQr?.Clear(); return; }
            // AmountMinor is integer-divided by 100, so 15000 shows as "R$ 150" and 15050 also
            // shows 150, dropping the cents.
            founderPixPrice.text = "PACOTE R$ " + (offer.AmountMinor / 100) + (founderPixCommercial ? "" : " · SIMULAÇÃO");
            founderPixBenefits.text = offer.ElementalFive + " pergaminho(s) elemental de 5 estrelas\n" + offer.LightDark + " pergaminho(s) Luz/Trevas\n" + offer.Gold + " Ouro · " + offer.Essence + " essências\n1 conjunto de 6 equipamentos\n\nCatálogo: " + offer.Aura + " aura(s) · " + offer.Wings + " asa(s)\nCosméticos ficam para a atualização prevista.\n" + (founderPixCommercial ? "Cada compra concede seus benefícios novamente.\nCosméticos: primeira atualização após a jornada Alpha.\nDireitos da compra preservados após o reset." : "O teste não concede direitos Fundador pagos.");
            // A pending request that was never confirmed takes priority over snapshot orders. No
            // code or QR is shown, and the receipt depends on whether the request may be resent.
            if (founderPixPending != null)
            {
                founderPixQr?.Clear();
                founderPixStatus.text = "SOLICITAÇÃO ORIGINAL PRESERVADA";
                founderPixReceipt.text = founderPixCanRetry ? "A solicitação ainda não chegou ao servidor.\nConfirme o aviso e use RETOMAR PEDIDO.\nA mesma chave e pacote serão preservados." : "O envio ainda não foi confirmado.\nUse CONFERIR SOLICITAÇÃO antes de tentar de novo.\nNenhuma outra compra será iniciada.";
                return;
            }
            // Commercial mode counts orders from any policy, while test mode counts only the
            // snapshot's current policy. The order shown is the one at founderPixOrderOffset among
            // the matches for this product.
            var pixOrder = founderPixSnapshot.Orders.Where(o => (founderPixCommercial || o.PolicyId == founderPixSnapshot.PolicyId) && o.ProductId == offer.ProductId).Skip(founderPixOrderOffset).FirstOrDefault();
            if (pixOrder == null)
            {
                founderPixQr?.Clear();
                if (founderPixCommercial) { founderPixStatus.text = offer.CanPurchase ? "Pronto para comprar" : "Compras reais desativadas"; founderPixReceipt.text = founderPixSnapshot.HistoryPage > 0 ? "Nenhum pedido deste pacote nesta página.\nUse MAIS RECENTES ou MAIS ANTIGAS." : "Nenhuma compra comercial deste pacote registrada.\nOs testes anteriores estão no histórico separado."; }
                else { founderPixStatus.text = offer.CanCreateTest ? "Pronto para testar este pacote" : "Compras reais desativadas"; founderPixReceipt.text = offer.CanCreateTest ? "Um teste de cada pacote, só na conta de Helena.\nConfirme o aviso e inicie uma única vez.\nA aprovação será simulada, sem pagamento." : "O catálogo está disponível para consulta.\nAs simulações são restritas à conta admitida."; if (founderPixSnapshot.Orders.Any(o => o.PolicyId != founderPixSnapshot.PolicyId)) founderPixReceipt.text += "\nSeu teste anterior permanece salvo."; }
                return;
            }
            // Commercial orders are rendered by ShowCommercialFounderOrder; everything below is
            // for test orders only.
            if (founderPixCommercial) { ShowCommercialFounderOrder(pixOrder, offer); return; }
            founderPixQr?.Clear();
            // Listed states are final or blocked and show no code. Any other state, including
            // "Pending", falls to default, which is the only case that shows the copy-and-paste
            // code.
            switch (pixOrder.State)
            {
                case "Delivered":
                    founderPixStatus.text = "TESTE CONCLUÍDO · ITENS ENTREGUES";
                    founderPixReceipt.text = "6 equipamentos no Inventário\n" + offer.ElementalFive + " elemental de 5 estrelas · " + offer.LightDark + " Luz/Trevas\n" + offer.Gold + " Ouro · " + offer.Essence + " essências\n\nEntrega salva. Reabrir não duplica os itens.";
                    break;
                case "PendingInventorySpace":
                    founderPixStatus.text = "Pagamento de teste confirmado";
                    founderPixReceipt.text = "Libere 6 espaços no Inventário.\nA entrega será retomada automaticamente.\nNão é necessário criar outro pedido.";
                    break;
                case "PendingAccountReview":
                case "Reversed":
                    founderPixStatus.text = "Compra em conferência";
                    founderPixReceipt.text = "Fale com o suporte da Alpha.\nO pedido original está preservado.";
                    break;
                case "Closed":
                    founderPixStatus.text = "Pedido de teste encerrado";
                    founderPixReceipt.text = "Nenhuma nova cobrança foi criada.\nO registro permanece disponível.";
                    break;
                default:
                    // Only "Pending" says the test Pix was generated; any other unlisted state
                    // reads as still processing.
                    founderPixStatus.text = pixOrder.State == "Pending" ? "PIX DE TESTE GERADO" : "Processando seu pedido…";
                    founderPixReceipt.text = "Aguarde a aprovação automática do Mercado Pago.\nNão faça pagamento real.\nPode fechar o jogo e retornar a MINHAS COMPRAS.";
                    founderPixCode.text = pixOrder.CopyAndPaste ?? "";
                    break;
            }
        }

    }
}
