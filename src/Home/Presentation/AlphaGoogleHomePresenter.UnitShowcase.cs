/*
 * Opens the units showcase from the public castle and loads or changes founder package purchases
 * through the session. Each async path stores its CancellationTokenSource in the shared operation
 * field and passes it to Finish when done. After every await, results are applied only if Owns
 * still accepts that source and the session and roster page are the same ones captured before the
 * call. ShowPublicUnits builds the units view once and reuses it. LoadFounderOfferings reads,
 * creates or retries a purchase and keeps the founderPix fields in step with its buttons.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.Items.Presentation;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.Characters.CombatKits;
using IxlaLix.Tactics.UI.Presentation;
using UnityEngine;

namespace IxlaLix.Tactics.Home.Presentation
{
    public sealed partial class AlphaGoogleHomePresenter : MonoBehaviour, IPrivateQaUiFontOwner
    {
        private async void ShowPublicUnits()
        {
            // A null rosterPage makes the lifted comparison false, so the method only returns
            // early here for an empty roster or an unusable castle.
            if (!CanUsePublicCastle() || rosterPage?.OwnedUnits.Count == 0)
                return;
            if (createEquipment != null)
            {
                var owner = session;
                var page = rosterPage;
                CancellationTokenSource token;
                operation = token = new CancellationTokenSource();
                try
                {
                    IxlaLix.Tactics.Bootstrap.AlphaEquipmentInventory inventory =
                        await createEquipment(owner).ReadAsync(page, token.Token);
                    // The session or page may have changed while the read was awaited, so a stale
                    // inventory is dropped instead of stored.
                    if (!Owns(token) || !ReferenceEquals(owner, session) || !ReferenceEquals(page, rosterPage))
                        return;
                    equipmentInventory = inventory;
                }
                catch (Exception)
                {
                    // The error status is shown only while this load still owns the operation.
                    if (Owns(token))
                        profile.SetStatus("Atualize o inventário antes de consultar os atributos das unidades.");
                    return;
                }
                finally
                {
                    Finish(token);
                }
                // The castle may have become unusable during the inventory read, so it is checked
                // again before any screen is swapped.
                if (!CanUsePublicCastle())
                    return;
            }

            HidePublicCastle();
            profile.SetVisible(false);
            try
            {
                // The view, camera, artwork and kit library are built on the first call only, and
                // later calls reuse them.
                if (publicUnits == null)
                {
                    publicUnits = new UnitsScreenView(
                        (RectTransform)signInHost.parent,
                        () =>
                        {
                            if (CanUsePublicCastle())
                            {
                                HidePublicUnits();
                                ShowPublicCastle();
                            }
                        },
                        () => { },
                        () =>
                        {
                            if (CanUsePublicCastle())
                            {
                                HidePublicUnits();
                                ShowPublicCollection();
                                OpenFormation();
                            }
                        },
                        (OwnedUnitId id) =>
                        {
                            // Selection accepts only a hyphenated GUID in "D" format that matches
                            // a unit on the current roster page, so an unknown id leaves the
                            // selection unchanged.
                            Guid instance;
                            if (CanUsePublicCastle()
                                && Guid.TryParseExact(id.Value, "D", out instance)
                                && rosterPage.OwnedUnits.Any((AlphaGoogleQaUnit u) => u.InstanceId == instance))
                            {
                                selectedPublicUnit = instance;
                                RefreshPublicUnits();
                            }
                        },
                        (OwnedEquipmentId? item) => { });
                    publicUnits.ConfigureOnlineInspection();
                    publicUnitsCamera = new UnitShowcaseCameraOwner(homeBackground, false);
                    publicUnits.ConfigureShowcase(
                        publicUnitsCamera,
                        transform,
                        Resources.Load<UnitsShowcaseCatalog>("UnitsShowcaseCatalog"));
                    publicUnitArtwork = new AlphaRosterArtwork();
                    publicUnitLibrary = new AlphaKitProfileLibrary(
                        "EA33BF4408844206F71C2E5F9E6A226A2AE02BF1C0BAED8779596125B0C9D8A6",
                        "ADB2BA66BA1761D4B3119998527D05B782250728AC0B427FA570E6A98532B258");
                }
                // Records which session the shown units belong to before they are refreshed and
                // shown.
                publicUnitsOwner = session;
                RefreshPublicUnits();
                publicUnits.Show();
                var screenSize = new Vector2Int(Screen.width, Screen.height);
                // The layout is reapplied only when the screen size or safe area differs from the
                // last applied values, for example after a rotation from 1080×1920 to 1920×1080.
                if (publicUnitsSize != screenSize || publicUnitsSafeArea != Screen.safeArea)
                {
                    publicUnitsSize = screenSize;
                    publicUnitsSafeArea = Screen.safeArea;
                    publicUnits.ApplyResponsiveLayout(Screen.width, Screen.height);
                }
            }
            catch (InvalidOperationException)
            {
                // A failed setup releases the partly built view and shows the profile again with a
                // status message.
                ReleasePublicUnits();
                profile.SetVisible(true);
                profile.SetStatus("A apresentação das unidades está indisponível. Sua coleção está preservada.");
            }
            catch (ArgumentException)
            {
                ReleasePublicUnits();
                profile.SetVisible(true);
                profile.SetStatus("Não foi possível apresentar esta página da coleção.");
            }
        }

        private async Task LoadFounderOfferings(
            CancellationToken token,
            bool retryOriginal,
            bool create,
            int requestedPage)
        {
            // Stops if another operation is running, a founder request is busy, or no roster page
            // is loaded.
            if (operation != null || founderPixBusy || rosterPage == null) return;
            var page = rosterPage;
            // A retry needs a pending purchase, an allowed retry and consent. A create needs no
            // pending or unconfirmed purchase, creation to be allowed, and consent.
            if (!OwnsFounderPix(token, page) || retryOriginal && (founderPixPending == null || !founderPixCanRetry || !founderPixConsent.isOn) || create && (founderPixPending != null || founderPixUnconfirmed || !CanCreateFounder || !founderPixConsent.isOn)) return;
            // Marked before the request so that a failed create keeps blocking further creates
            // until a later successful load clears the flag.
            if (create) founderPixUnconfirmed = true;
            founderPixCanRetry = false;
            CancellationTokenSource attempt;
            // The linked source lets the caller's token cancel this attempt too.
            operation = attempt = CancellationTokenSource.CreateLinkedTokenSource(token);
            founderPixBusy = true;
            RefreshFounderPixButtons();
            try
            {
                founderPixStatus.text = create
                    ? founderPixCommercial ? "Registrando seu pedido…" : "Registrando seu pedido de teste…"
                    : "Conferindo a compra no servidor…";
                bool hadPendingPurchase = founderPixPending != null;
                // retryOriginal takes priority over create. Each create sends a new Guid. A
                // negative requestedPage reuses the current snapshot's HistoryPage, or 0 if there
                // is no snapshot, so -1 with HistoryPage 2 reads page 2.
                IxlaLix.Tactics.Bootstrap.AlphaFounderPackageShop snapshot = retryOriginal
                    ? await session.RetryFounderOriginalAsync(page, attempt.Token)
                    : create
                        ? founderPixCommercial
                            ? await session.CreateFounderCommercialAsync(
                                page, SelectedFounderOffer, Guid.NewGuid(), attempt.Token)
                            : await session.CreateFounderPackageTestAsync(
                                page, SelectedFounderOffer, Guid.NewGuid(), attempt.Token)
                        : founderPixCommercial
                            ? await session.ReadFounderCommercialAsync(
                                page,
                                requestedPage < 0
                                    ? founderPixSnapshot == null ? 0 : founderPixSnapshot.HistoryPage
                                    : requestedPage,
                                attempt.Token)
                            : await session.ReadFounderPackagesAsync(page, attempt.Token);
                // A result that arrives after this attempt has been superseded is discarded.
                if (!Owns(attempt) || !OwnsFounderPix(token, page)) return;
                founderPixSnapshot = snapshot;
                founderPixPending = session.PendingFounderPurchase(page);
                // A retry is offered only after a plain read that finds a pending purchase. A
                // commercial purchase also needs real payments to be enabled.
                founderPixCanRetry = !create && !retryOriginal && founderPixPending != null
                    && (!founderPixPending.IsCommercial || snapshot.RealPaymentsEnabled);
                // The selection moves to the offer matching the pending product. If several offers
                // match, the last one wins.
                if (founderPixPending != null)
                    for (int index = 0; index < snapshot.Offers.Count; index++)
                        if (snapshot.Offers[index].ProductId == founderPixPending.ProductId)
                            founderPixSelected = index;
                // Consent is cleared after a create or retry, or when a pending purchase has gone
                // away.
                if (create || retryOriginal
                    || hadPendingPurchase && founderPixPending == null)
                    founderPixConsent.isOn = false;
                founderPixUnconfirmed = false;
                ShowFounderPixState();
            }
            catch (OperationCanceledException) { }
            catch (Exception)
            {
                if (Owns(attempt) && OwnsFounderPix(token, page))
                {
                    founderPixCode.text = "";
                    founderPixQr?.Clear();
                    // The text depends on whether a commercial shop has ever loaded.
                    founderPixStatus.text = founderPixCommercial && founderPixSnapshot == null
                        ? "Compras ainda indisponíveis"
                        : "Não foi possível confirmar agora.";
                    founderPixReceipt.text = "O pedido permanece salvo. Use "
                        + "CONFERIR / RECUPERAR.\nSe acabou de entrar, saia e "
                        + "entre com Google novamente para renovar o contato "
                        + "verificado.";
                }
            }
            finally
            {
                if (Owns(attempt) && OwnsFounderPix(token, page))
                {
                    // The pending state is read again even after a failure. If that read throws,
                    // the purchase is marked unconfirmed.
                    try { founderPixPending = session.PendingFounderPurchase(page); }
                    catch (Exception) { founderPixUnconfirmed = true; }
                    founderPixBusy = false;
                    RefreshFounderPixButtons();
                }
                // Finish runs for every attempt, including cancelled or superseded ones.
                Finish(attempt);
            }
        }
    }
}
