/*
 * Holds the state of a home-screen presenter and, in the methods shown, runs the castle reconnect
 * overlay and the dungeon scroll-reward polling. The presenter must call
 * CreateCastleBattleRecovery before RefreshCastleBattleRecovery does anything, because Refresh
 * returns early while the root is null. RefreshCastleBattleRecovery asks the economic battle
 * binding whether a retained public battle is waiting, at most once every half second, and
 * ShowCastleBattleNotice skips that wait. ReleaseCastleBattleRecovery destroys the overlay and
 * clears its references. TickDungeonScrollReward starts a reward read for the current battle only
 * while that battle's result is shown. The read is retried up to three times and never overlaps
 * another read.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.Characters.CombatKits;
using IxlaLix.Tactics.Items.Presentation;
using IxlaLix.Tactics.OnlinePve02.Presentation;
using IxlaLix.Tactics.UI.Presentation;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace IxlaLix.Tactics.Home.Presentation
{
    public sealed partial class AlphaGoogleHomePresenter : MonoBehaviour, IPrivateQaUiFontOwner
{
    /// <summary>
    /// Root of the reconnect overlay. It stays null until CreateCastleBattleRecovery runs and is
    /// set back to null by ReleaseCastleBattleRecovery, and refresh code treats null as "no
    /// overlay".
    /// </summary>
    private RectTransform castleRecoveryRoot;
    private TMP_Text castleRecoveryText;
    private FantasyNavigationButton castleRecoveryButton;
    /// <summary>
    /// Unscaled-time deadline before which the binding is not queried again; setting it to 0 makes
    /// the next refresh query right away.
    /// </summary>
    private float nextCastleRecoveryRefresh;
    /// <summary>
    /// Non-null while a reward read is in flight, and TickDungeonScrollReward will not start a
    /// second read during that time.
    /// </summary>
    private CancellationTokenSource commonRewardRead;
    /// <summary>
    /// Battle id that the reward counters below belong to. When the shell reports a different id,
    /// those counters are released and this field is overwritten.
    /// </summary>
    private Guid commonRewardBattle;
    /// <summary>
    /// Number of reward reads tried for commonRewardBattle. TickDungeonScrollReward stops starting
    /// reads once it reaches 3.
    /// </summary>
    private int commonRewardAttempts;
    /// <summary>
    /// Unscaled time before which no new reward read is started.
    /// </summary>
    private float commonRewardRetryAt;
    /// <summary>
    /// Once true, no more reward reads are started for the current battle.
    /// </summary>
    private bool commonRewardDone;
    private RectTransform dungeonRewardsRoot;
    private CanvasGroup dungeonWorldGroup;
    private const string DungeonLootSha =
        "4A58E2D6172E83682F32F5893DF97E63F2921770907AA0B17103121A4C75604F";
    private Func<AlphaGoogleQaSession, AlphaGoogleQaSession.EquipmentAccess> createEquipment;
    private AlphaGoogleQaSession.EquipmentAccess equipmentAccess;
    private AlphaEquipmentInventory equipmentInventory;
    private AlphaEquipmentVictories equipmentVictories;
    private FantasyNavigationButton equipmentVictoriesButton;
    private Guid? equipmentVictoryGoal;
    private Guid? equipmentVictoryDraft;
    private RectTransform equipmentRoot;
    private RectTransform equipmentRows;
    private TextMeshProUGUI equipmentStatus, equipmentGold, equipmentDetails, equipmentUnit;
    private TMP_InputField equipmentCode;
    private IReadOnlyDictionary<string, IllustratedEquipmentIconCatalog.Entry> equipmentArtwork;
    private Image equipmentPreview;
    private Image equipmentDetailFrame;
    private TextMeshProUGUI equipmentDetailName, equipmentRarityText, equipmentCount;
    private FantasyNavigationButton equipmentAttributesTab;
    private FantasyNavigationButton equipmentCompareTab;
    private ScrollRect equipmentDetailScroll;
    private bool equipmentCompare;
    private FantasyNavigationButton equipmentSlotButton, equipmentSetButton,
        equipmentRarityButton, equipmentClearFilters;
    private RectTransform equipmentPickerRoot, equipmentPickerOptions;
    private TextMeshProUGUI equipmentPickerTitle, equipmentPickerHint, equipmentPickerCount;
    private FantasyNavigationButton equipmentPickerPrevious, equipmentPickerNext;
    private int equipmentPickerKind, equipmentPickerPage;
    private AlphaGoogleQaSession equipmentPickerOwner;
    private AlphaGoogleQaProfile equipmentPickerRoster;
    private IReadOnlyDictionary<string, Sprite> equipmentUnitPortraits;
    private FantasyNavigationButton equipmentEquip, equipmentEnhance, equipmentUnequip,
        equipmentConfirm, equipmentRecover, equipmentRetry, equipmentRedeem, equipmentRefresh,
        equipmentBack, equipmentPrevious, equipmentNext, equipmentUnitButton;
    private Guid equipmentSelected, equipmentUnitId;
    private int equipmentPage;
    private string equipmentDraft;
    private bool equipmentPending, equipmentUnknown, equipmentCanRetry;
    private RectTransform victoryChoiceRoot;
    private TextMeshProUGUI victoryChoiceName, victoryChoiceStats, victoryChoiceStatus;
    private Image victoryChoiceIcon, victoryRarityPlate;
    private Outline victoryCardBorder, victoryIconBorder, victoryRarityBorder;
    private TextMeshProUGUI victoryRarityName, victoryRarityTier;
    private FantasyNavigationButton victoryReceive, victorySell, victoryRecover,
        victoryRetry, victoryConsult;
    private AlphaGoogleQaSession victoryChoiceOwner;
    private AlphaGoogleQaProfile victoryChoiceProfile;
    private F02ClientQaBattleShell victoryChoiceShell;
    private AlphaGoogleQaSession.EquipmentAccess victoryChoiceAccess;
    private AlphaEquipmentOwnedItem victoryChoiceItem;
    private Guid victoryChoiceBattle;
    private bool victoryChoicePending, victoryChoiceRetry, victoryChoiceSold,
        victoryChoiceRecovered;
    private RectTransform founderConditions;
    private TMP_Text founderConditionsText;
    private int founderPixOrderOffset;
    private UnityEngine.UI.Button founderPixMode, founderPixRecent, founderPixOlder;
    private TMP_Text founderPixNotice, founderPixConsentText;
    private RectTransform founderPixView;
    private TMP_Text founderPixStatus, founderPixReceipt;
    private UnityEngine.UI.Button founderPixCreate, founderPixRefresh, founderPixCopy;
    private TMP_InputField founderPixCode;
    private FounderPixQrView founderPixQr;
    private UnityEngine.UI.Toggle founderPixConsent;
    private CancellationTokenSource founderPixLifetime;
    private bool founderPixBusy;
    private bool founderPixUnconfirmed;
    private AlphaFounderPackageShop founderPixSnapshot;
    private AlphaFounderPendingPurchase founderPixPending;
    private bool founderPixCanRetry;
    private TMP_Text founderPixPrice, founderPixBenefits;
    private int founderPixSelected;
    private AlphaPlayGuideView playGuide;
    private Guid guideIntroducedAccount;
    /// <summary>
    /// Factory for scroll access from a session. While it is null, TickDungeonScrollReward releases
    /// any reward state and never reads.
    /// </summary>
    private Func<AlphaGoogleQaSession, AlphaGoogleQaSession.ScrollsAccess> createScrolls;
    private AlphaGoogleQaSession.ScrollsAccess scrolls;
    private AlphaScrollInventory scrollInventory;
    private AlphaScrollCatalog scrollDisplayCatalog;
    private PresentationAudioRuntime scrollAudio;
    private RectTransform scrollRoot;
    private TextMeshProUGUI scrollStatus, scrollPity, scrollElemental, scrollLightDark, scrollCommon;
    private FantasyNavigationButton scrollSelectElemental, scrollSelectLightDark,
        scrollSelectCommon, scrollConfirm, scrollRecover, scrollRefresh, scrollBack;
    private string selectedScroll;
    private bool scrollPending, scrollCustodyUnknown;
    private Func<AlphaGoogleQaSession, AlphaGoogleQaSession.TrainingAccess> createTraining;
    private AlphaGoogleQaSession.TrainingAccess training;
    private AlphaTrainingInventory trainingInventory;
    private RectTransform trainingRoot;
    private TextMeshProUGUI trainingItems, trainingUnit, trainingVictory, trainingStatus;
    private FantasyNavigationButton trainingChooseUnit, trainingChooseVictory, trainingClaim,
        trainingUse, trainingFirstPage, trainingNextPage, trainingRecover, trainingRefresh,
        trainingClose;
    private bool trainingPending, trainingPendingUnknown;
    private int trainingUnitIndex, trainingVictoryIndex;
    private UnitsScreenView publicUnits;
    private UnitShowcaseCameraOwner publicUnitsCamera;
    private AlphaGoogleQaSession publicUnitsOwner;
    private AlphaRosterArtwork publicUnitArtwork;
    private AlphaKitProfileLibrary publicUnitLibrary;
    private Guid selectedPublicUnit;
    private Vector2Int publicUnitsSize;
    private Rect publicUnitsSafeArea;
    private RectTransform worldRoot, worldFloors, pauseRoot;
    private TMP_Text worldStatus, worldSelection, pauseStatus;
    private FantasyNavigationButton worldEnter, worldResume, worldTeam,
        pauseGuide, pauseContinue, pauseAbandon, pauseConfirm, pauseBack;
    private bool worldFormationOpen;
    private bool pauseConfirming;
    private bool battleLeaseBusy;
    private AlphaGoogleQaSession.WindCampaignProgress windAdmission;
    private float nextBattlePing;
    private bool battleQuitRequested;
    private string worldPresetContext;
    private string battleLeaseMessage;
    private AlphaGoogleQaSession.EquipmentAccess battleLeaseAccess;
    /// <summary>
    /// Active session. The reconnect overlay stays hidden while it is null.
    /// </summary>
    private AlphaGoogleQaSession session;
    private CancellationTokenSource operation;
    private TaskCompletionSource<bool> quitDrain;
    private bool logoutInFlight;
    /// <summary>
    /// Set while the presenter is shutting down. It hides the reconnect overlay and stops dungeon
    /// reward polling.
    /// </summary>
    private bool quitting;
    private bool allowQuit;
    private RectTransform signInHost;
    private AlphaGoogleSignInPanel signIn;
    private TextMeshProUGUI signInDetail;
    private RectTransform reconciliationView;
    private ProfileView profile;
    private Guid accountId;
    private Guid? after;
    private Guid? nextCursor;
    private bool privateBattleEnabled;
    private GoogleQaEconomicBattleBinding economicBattle;
    private F02ClientQaBattleShell economicShell;
    /// <summary>
    /// True while a battle is on screen. The reconnect overlay hides during a battle, and reward
    /// polling runs only during one.
    /// </summary>
    private bool battleVisible;
    private RectTransform battleLoadingRoot;
    private RectTransform battleLoadingSpinner;
    private TMP_Text battleLoadingHint;
    private CancellationTokenSource battleLoadingOwner;
    private float battleLoadingSince;
    private Camera homeBackground;
    private HomeShellPresenter publicHome;
    private RectTransform founderShop;
    private ScrollRect founderShopScroll;
    private HomeAudioSettings publicAudioSettings;
    private RectTransform publicAudioPanel;
    /// <summary>
    /// True while the public castle is shown. It is required both to show the reconnect overlay and
    /// to act on its button.
    /// </summary>
    private bool publicCastleVisible;
    private bool publicProfileUnavailable;
    private bool publicCastleDrainUnconfirmed;
    private Material privateFont;
    private GoogleQaHomeBattleOffer battleOffer;
    private CancellationTokenSource pendingStartLifetime;
    /// <summary>
    /// Player-facing message saying that a battle opening was not confirmed and must be reconciled
    /// before another one starts.
    /// </summary>
    private const string UnconfirmedStart =
        "A abertura da batalha está sem confirmação. A reconciliação é necessária antes de iniciar outra.";
    private GoogleQaHomeSnapshotOffer snapshotOffer;
    private F02ClientBattlePanel snapshotPanel;
    private TextMeshProUGUI founderCopyStatus;
    /// <summary>
    /// Contact address shown with the founder shop text.
    /// </summary>
    private const string FounderEmail = "contato@loja.example";
    /// <summary>
    /// Earlier player-facing founder shop conditions, in Portuguese. The runs of four line breaks
    /// separate paragraphs.
    /// </summary>
    private const string FounderLegacyShopTerms = "Compras, dúvidas e sugestões: contato@loja.example. Você também pode falar com Paulo pelo mesmo canal do convite.\n\n\n\nCatálogo informativo. Esta tela não cria pedidos, recebe pagamentos ou entrega itens. Confirme com Paulo a disponibilidade e os prazos antes de pagar.\n\n\n\nValores de ouro e materiais provisórios para a Alpha; o balanceamento pode mudar no Beta.\n\n\n\nOs itens e invocações dependem da liberação dos respectivos sistemas online. Auras, asas, título e emblema serão entregues na primeira atualização de conteúdo após a jornada da Alpha.\n\n\n\nCada compra de pacote é independente, pelo valor integral, e concede todos os benefícios novamente. Equipamentos, Ouro, essências, pergaminhos, asas e auras são cumulativos, sem limite de compras. Não há abatimento pelo pacote anterior. Título, emblema e registro de Fundador permanecem como direitos da conta.\n\n\n\nApós o reset, consumíveis pagos serão concedidos uma vez novamente e o conjunto será sorteado uma vez com valor equivalente. As unidades sorteadas podem mudar; os direitos permanentes serão preservados.\n\n\n\nCada cópia equipa uma unidade por vez e pode ser transferida gratuitamente fora da batalha. Asas: humanoides compatíveis de 4 ou 5 estrelas. Aparências de pacotes anteriores são mantidas.";
    /// <summary>
    /// Current player-facing founder package conditions, in Portuguese, with paragraphs separated
    /// by four line breaks. It covers package contents, delivery, payment, inventory limits, reset,
    /// support and privacy.
    /// </summary>
    private const string FounderShopTerms = "PACOTES FUNDADOR — CONDIÇÕES DA ALPHA — VERSÃO 3, 10/12/2026\n\n\n\nFornecedor: Estúdio Exemplo — 00.000.000 Paulo Exemplo. CNPJ 00.000.000/0001-00. Rua Exemplo, 100 — Cidade/UF — CEP 00000-000. Compras, dúvidas, sugestões, privacidade e cancelamentos: contato@loja.example.\n\n\n\nA Alpha Windows é um jogo em desenvolvimento, com acesso por convite e conta Google admitida. O teste gratuito não exige compra. Conteúdo, desempenho e balanceamento podem mudar; há reset previsto. Os pacotes não prometem acesso a conteúdo futuro ainda indisponível. Abertura pública das compras depende da validação final; enquanto a loja indicar compras desativadas, não faça pagamentos.\n\n\n\nCada pacote é uma compra independente pelo valor integral, em reais, sem abatimento de compras anteriores e sem tarifa adicional cobrada pelo Estúdio Exemplo. R$50: 1 pergaminho elemental de 5 estrelas, 1 Luz/Trevas, 750 Ouro, 20 essências, 1 conjunto normal de 6 equipamentos, 1 aura e 1 asa. R$150: 1 elemental de 5 estrelas, 3 Luz/Trevas, 1.500 Ouro, 40 essências, 1 conjunto normal de 6 equipamentos, 1 aura e 1 asa. R$250: 2 elementais de 5 estrelas, 5 Luz/Trevas, 2.250 Ouro, 60 essências, 1 conjunto normal de 6 equipamentos, 2 auras e 1 asa. R$500: 3 elementais de 5 estrelas, 10 Luz/Trevas, 3.750 Ouro, 100 essências, 1 conjunto normal de 6 equipamentos, 3 auras e 2 asas. Todos incluem título, emblema e registro permanente de Fundador; skins pagas não estão incluídas.\n\n\n\nEntrega após confirmação do pagamento pelo provedor e processamento no servidor: pergaminhos, Ouro, essências e os seis equipamentos normais sorteados de um dos dois conjuntos atuais, físico ou mágico. O registro permanente da compra fica associado à conta. Auras, asas, título e emblema serão entregues na primeira atualização de conteúdo após a jornada da Alpha; ainda não há data de calendário anunciada. Os ícones de aura e asa são exemplos conceituais, não a aparência final. Não se promete que esses cosméticos já possam ser equipados nesta versão.\n\n\n\nEquipamentos, Ouro, essências, pergaminhos, asas e auras são cumulativos a cada compra, sem limite de compras. Título, emblema e registro de Fundador são direitos da conta. Cada cópia equipa uma unidade por vez e pode ser transferida gratuitamente fora da batalha. Asas: humanoides compatíveis de 4 ou 5 estrelas. Aparências de pacotes anteriores são mantidas. Ouro, materiais e atributos são provisórios para a Alpha e o balanceamento pode mudar no Beta.\n\n\n\nO pergaminho elemental garante unidade de 5 estrelas; elemento normal e unidade são sorteados no catálogo disponível. Luz/Trevas: 85% de 3 estrelas, 14% de 4 estrelas e 1% de 5 estrelas; garantia compartilhada na 100ª tentativa sem obter 5 estrelas, reiniciada ao obter uma unidade de 5 estrelas. Não é garantida uma unidade específica.\n\n\n\nPagamento exclusivamente pelo Pix do pedido gerado dentro do jogo, por Mercado Pago. Confira o pacote, valor e identificação do recebedor antes de pagar. O QR Code e o código Copia e Cola representam o mesmo pedido; pague apenas uma vez. Não use o CNPJ da identificação como instrução de transferência manual. Um pagamento pode levar algum tempo para ser confirmado. Se a conexão cair, reabra PIX / MINHAS COMPRAS e confira o pedido original; não gere nem pague outro pedido para recuperar o primeiro. O prazo para pagar consta no pedido. Não pague código expirado.\n\n\n\nInventário: 200 equipamentos. A entrega exige seis vagas livres; se estiver cheio, a compra paga permanece pendente até haver espaço e o servidor concluir a entrega. Não é necessário pagar novamente. O histórico distingue testes simulados de compras reais e retém os registros originais, inclusive pedidos encerrados. Só a confirmação do servidor entrega benefícios; copiar um código ou apresentar comprovante não confirma pagamento.\n\n\n\nApós o reset, os consumíveis pagos serão concedidos uma vez novamente por compra paga e os seis equipamentos serão sorteados uma vez com valor equivalente. As unidades obtidas nas invocações podem mudar; não há garantia de repetir as mesmas unidades. Os direitos permanentes serão preservados. Lotes simulados de teste não são compras pagas nem criam direitos Fundador pagos.\n\n\n\nSuporte e cancelamento: use o contato da loja no jogo ou contato@loja.example, informando o identificador do pedido e o problema, sem enviar senha ou token. O canal permite solicitar cancelamento, reembolso e exercer os direitos previstos no Código de Defesa do Consumidor, inclusive o direito de arrependimento de sete dias quando aplicável. Estas condições não afastam direitos legais. O tratamento de uma solicitação não exige uma segunda compra. Guarde esta versão das condições junto ao registro do pedido.\n\n\n\nPrivacidade: o Estúdio Exemplo usa a identidade e o e-mail verificados pelo Google para autenticação, convite e vinculação dos pedidos; o e-mail verificado é enviado ao Mercado Pago como contato do pagador. O jogo não recebe a senha Google nem credenciais bancárias. A API e o banco mantêm coleção, formações, inventário, progresso e registros de pedidos, pagamentos, entregas e direitos para persistência, recuperação, prevenção de duplicidade e atendimento. O pagamento é processado pelo Mercado Pago conforme suas próprias condições e política de privacidade. Para acesso, correção, exclusão ou dúvidas sobre dados, contate o suporte; registros necessários ao cumprimento de obrigações legais e à comprovação das transações podem precisar ser mantidos.\n\n";
    private Func<AlphaGoogleQaSession, CancellationToken, AlphaCrossroadsFormation> createFormation;
    private CancellationTokenSource formationLifetime;
    private AlphaCrossroadsFormation formation;
    private AlphaCrossroadsFormationPanel formationPanel;
    /// <summary>
    /// Roster profile page. Together with session, it is passed to the economic battle binding to
    /// decide whether the reconnect overlay applies.
    /// </summary>
    private AlphaGoogleQaProfile rosterPage;
    private bool refreshFormationRoster;
    /// <summary>
    /// Builds the reconnect overlay, hidden, as a separate screen-space canvas. Keeping it on its
    /// own canvas lets it sort above the home UI whatever the parent canvas is doing.
    /// </summary>
    private void CreateCastleBattleRecovery(RectTransform canvas)
    {
        castleRecoveryRoot = Place(canvas, "Castle battle reconnect", 0f, 0f, 1f, 1f);
        // The root is laid out under the given canvas and then moved under this object. Passing
        // false keeps the anchors that Place set instead of keeping the world position. After the
        // move the root is no longer inside a canvas, which is why it gets its own below.
        castleRecoveryRoot.SetParent(transform, false);
        // overrideSorting with order 120 draws this overlay above overlay canvases that have a
        // lower sorting order.
        Canvas recoveryCanvas = castleRecoveryRoot.gameObject.AddComponent<Canvas>();
        recoveryCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
        recoveryCanvas.overrideSorting = true;
        recoveryCanvas.sortingOrder = 120;
        // Scales against 1280×720 with a width/height match of 0.5, so the card blends both axes
        // when the aspect ratio differs.
        CanvasScaler recoveryScaler = castleRecoveryRoot.gameObject.AddComponent<CanvasScaler>();
        recoveryScaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        recoveryScaler.referenceResolution = new Vector2(1280f, 720f);
        recoveryScaler.matchWidthOrHeight = 0.5f;
        // A separate canvas needs its own raycaster, or the button would never receive clicks.
        castleRecoveryRoot.gameObject.AddComponent<GraphicRaycaster>();
        // Places the card in the horizontal 22%–78% band and the vertical 66%–85% band, so it sits
        // in the upper part of the screen.
        RectTransform card = Place(castleRecoveryRoot, "Reconnect card",
            0.22f, 0.66f, 0.78f, 0.85f);
        FantasyUiTheme.AddOutline(FantasyUiTheme.AddPanel(
            card, new Color32(17, 42, 50, 250)), FantasyUiTheme.GoldDark, 2f);
        castleRecoveryText = ELabel(card, "Reconnect message",
            "Uma partida anterior precisa ser verificada. Retome pelo mesmo ponto, dentro do prazo de 5 minutos.", 0.035f, 0.42f, 0.965f, 0.96f, 17, FantasyUiTheme.Ivory);
        // Auto-sizing between 11 and 17 points lets the longer status texts set by the refresh fit
        // the same card.
        castleRecoveryText.enableAutoSizing = true;
        castleRecoveryText.fontSizeMin = 11f;
        castleRecoveryText.fontSizeMax = 17f;
        castleRecoveryButton = EButton(card, "Return to interrupted battle",
            "VOLTAR À BATALHA", 0.22f, 0.06f, 0.78f, 0.39f,
            () =>
            {
                // The click handler checks the castle state again because the button may be
                // pressed after the state changed between refreshes. It clears any public notice
                // before recovery starts so an old message does not stay on screen.
                if (!CanUsePublicCastle() || !publicCastleVisible) return;
                publicHome.SetPublicOnlineNotice(null);
                RecoverWorldBattle();
            });
        // The overlay starts hidden, and RefreshCastleBattleRecovery alone decides when it
        // appears.
        castleRecoveryRoot.gameObject.SetActive(false);
    }

    /// <summary>
    /// Meant to be called repeatedly. The cheap local checks run on every call, while the binding
    /// queries about retained battles run at most every 0.5 s of unscaled time, so pausing or time
    /// scaling does not stall them.
    /// </summary>
    private void RefreshCastleBattleRecovery()
    {
        if (castleRecoveryRoot == null) return;
        // The overlay applies only when the castle is visible, no battle is showing, the presenter
        // is not quitting, session and roster exist, and the binding says this profile is the
        // current public one. If any of these fails, it hides at once without waiting for the
        // throttle.
        bool available = publicCastleVisible && !battleVisible && !quitting &&
            session != null && rosterPage != null &&
            economicBattle.IsCurrentPublicProfile(session, rosterPage);
        if (!available)
        {
            castleRecoveryRoot.gameObject.SetActive(false);
            return;
        }
        // Between throttled queries, only the button's availability is updated, and only if the
        // overlay is already visible. The message and visibility stay as the last query left them.
        if (Time.unscaledTime < nextCastleRecoveryRefresh)
        {
            if (castleRecoveryRoot.gameObject.activeSelf)
                castleRecoveryButton.SetAvailable(CanUsePublicCastle(), "");
            return;
        }
        // Example: a query at unscaled time 10.2 s sets the next one for 10.7 s, so calls at 10.4
        // s only take the branch above.
        nextCastleRecoveryRefresh = Time.unscaledTime + 0.5f;
        // A retained battle shows the overlay only while the binding also refuses to start another
        // battle. If either condition fails, the overlay hides.
        bool pending = economicBattle.HasRetainedPublicBattle(session, rosterPage) &&
            !economicBattle.CanStartAnotherBattle;
        castleRecoveryRoot.gameObject.SetActive(pending);
        if (!pending) return;
        // An unconfirmed start changes both the message and the button. The message asks the
        // player to check or finish the same request without creating a new match, and the button
        // reads as a check. Otherwise the message points to returning within the 5-minute
        // reconnect window.
        bool unconfirmed = economicBattle.CanRetryUnconfirmedStart(session, rosterPage);
        castleRecoveryText.text = unconfirmed
            ? "A entrada anterior ficou sem confirmação. Consulte ou conclua a mesma solicitação, sem criar outra partida." : "Há uma partida para verificar. Volte à batalha dentro de 5 minutos após a queda de conexão. Se o prazo terminou, avisaremos aqui.";
        // The equipment button-label helper is reused here to set the button's caption.
        EquipmentButtonText(castleRecoveryButton, unconfirmed
            ? "CONFERIR ENTRADA" : "VOLTAR À BATALHA");
        castleRecoveryButton.SetAvailable(CanUsePublicCastle(), "");
    }

    /// <summary>
    /// Shows a notice on the public home (skipped if that presenter is null). It then resets the
    /// throttle deadline to 0 so the refresh that follows queries the binding immediately rather
    /// than up to 0.5 s later.
    /// </summary>
    private void ShowCastleBattleNotice(string message)
    {
        publicHome?.SetPublicOnlineNotice(message);
        nextCastleRecoveryRefresh = 0f;
        RefreshCastleBattleRecovery();
    }

    /// <summary>
    /// Destroys the overlay and clears all three references. Refresh then returns early until
    /// CreateCastleBattleRecovery builds a new overlay.
    /// </summary>
    private void ReleaseCastleBattleRecovery()
    {
        if (castleRecoveryRoot != null)
            Destroy(castleRecoveryRoot.gameObject);
        castleRecoveryRoot = null;
        castleRecoveryText = null;
        castleRecoveryButton = null;
    }

    /// <summary>
    /// Decides on each call whether to start a scroll-reward read. Reward state is released
    /// whenever the presenter is quitting, no battle is visible, the shell is missing, the result
    /// is not presented, the guide owner is not current, or scroll access cannot be created.
    /// </summary>
    private void TickDungeonScrollReward()
    {
        if (quitting || !battleVisible || economicShell == null ||
            !economicShell.IsD1ResultPresented || !GuideOwnerCurrent() ||
            createScrolls == null)
        {
            ReleaseDungeonScrollReward();
            return;
        }
        Guid battle = economicShell.CurrentPublicBattleId;
        // An empty battle id returns without releasing anything, so the state already gathered for
        // the last real battle is kept.
        if (battle == Guid.Empty) return;
        // Switching battles releases the previous battle's reward state first and then records the
        // new id, so attempts and completion never carry over from one battle to the next.
        if (commonRewardBattle != battle)
        {
            ReleaseDungeonScrollReward();
            commonRewardBattle = battle;
        }
        // Nothing starts while a read is in flight, the reward is done, three attempts are used,
        // or the retry time has not come. Example: after the third attempt, no read starts for
        // this battle until the id changes or state is released.
        if (commonRewardRead != null || commonRewardDone ||
            commonRewardAttempts >= 3 || Time.unscaledTime < commonRewardRetryAt)
            return;
        ReadDungeonScrollReward(battle);
    }

}
}
