/*
 * Creates a walkthrough overlay with its own screen-space canvas, a card holding a title, a page
 * counter, a scrollable body and three navigation buttons. ShowPage fills the card from the
 * parallel Titles and Bodies arrays and is the only way to make the overlay visible. The owner
 * supplies an isCurrent delegate that every button press, every ShowPage call and every frame's
 * Update consults; once it returns false, the overlay hides itself. Close, reached from VER DEPOIS
 * or from the last page's button, hides the overlay and notifies the owner through onClose. Hide
 * only deactivates.
 */
using IxlaLix.Tactics.UI.Presentation;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxlaLix.Tactics.Home.Presentation
{
    /// <summary>Persistent first-run/settings walkthrough rendered over the active screen.</summary>
    internal sealed class AlphaPlayGuideView : MonoBehaviour
    {
        /// <summary>
        /// Page i shows Titles[i] and Bodies[i]; the page count comes from Titles.Length, so Bodies
        /// needs an entry for every title.
        /// </summary>
        internal static readonly string[] Titles =
        {
            "SUA JORNADA COMEÇA AQUI",
            "ESCOLHA O DESAFIO",
            "PREPARE CINCO UNIDADES",
            "SEU TURNO, SUA DECISÃO",
            "HABILIDADES E DIREÇÃO",
            "VITÓRIA E EVOLUÇÃO"
        };
        internal static readonly string[] Bodies =
        {
            "O teste é gratuito por convite. Sua coleção e o progresso confirmado ficam vinculados à conta Google.\n\nNo Castelo, BATALHA abre as masmorras; UNIDADES mostra personagens e habilidades; INVENTÁRIO permite equipar e melhorar peças.\n\nVocê pode rever este guia em AJUDA no mapa, na pausa da batalha ou nas configurações.",
            "Abra BATALHA, escolha VENTO e comece no ANDAR 1. Confira o nível sugerido e as recompensas.\n\nVença um andar para liberar o seguinte daquele elemento. O automático é liberado após concluir o respectivo andar.\n\nO andar 5 tem miniboss; o 10 é o chefe, com inimigos nível 50. História e Torre ainda estão em preparação.",
            "Clique em ENTRAR para revisar a formação do elemento. Escolha uma vaga e depois uma unidade da coleção. São necessárias cinco unidades diferentes.\n\nCada elemento guarda seu próprio time. Confirme novamente em ENTRAR para salvar a escolha e iniciar a batalha.\n\nEquipamentos preparados no Castelo valem na próxima entrada em batalha.",
            "O destaque mostra a unidade em ação. Clique nela e depois em uma casa destacada para preparar um movimento. CONFIRMAR executa; CANCELAR desfaz a proposta.\n\nPara atacar, escolha ATACAR e um alvo ao alcance. Selecionar uma casa ou um alvo sozinho não gasta sua ação.\n\nCâmera: botão direito gira; botão do meio desloca; roda aproxima ou afasta. Os controles de câmera não consomem turno.",
            "Escolha uma habilidade para ver o alcance. Magias ofensivas precisam de inimigo válido; curas precisam de aliado ferido. Confira o custo em PM e confirme o alvo.\n\nAo FINALIZAR TURNO, escolha a direção final e confirme. A bússola identifica o Norte do mapa, mesmo com a câmera girada.\n\nNa pausa, você pode consultar este guia. Abandonar exige confirmação e encerra como derrota, sem recompensas.",
            "Na vitória, confira Ouro e XP confirmados. No equipamento sorteado, escolha RECEBER para guardar a peça ou VENDER pelo valor mostrado.\n\nNo INVENTÁRIO, escolha a unidade, compare a peça e confirme Equipar. Melhorias usam Ouro, vão até +12 e não quebram a peça.\n\nSe a conexão cair, volte com a mesma conta e RECUPERE a partida em até 5 minutos do último contato com o servidor. Recompensas já confirmadas permanecem salvas; não apague os dados para tentar recuperar."
        };
        /// <summary>
        /// Keeps the last page shown, even after the overlay is hidden.
        /// </summary>
        internal int Page => page;
        /// <summary>
        /// activeSelf stays true even while an ancestor is inactive.
        /// </summary>
        internal bool IsOpen => gameObject.activeSelf;
        /// <summary>
        /// Owner predicate, called on each button press, in ShowPage and every frame in Update; it
        /// must be set, since none of these check it for null.
        /// </summary>
        private System.Func<bool> current;
        private System.Action closed;
        private TMP_Text title;
        private TMP_Text body;
        private TMP_Text count;
        private Button previous;
        private Button next;
        private int page;

        /// <summary>
        /// Creates a child rect stretched between normalized anchors l, b, r and t with no pixel
        /// offsets; SetParent with false keeps the new rect's local values.
        /// </summary>
        private static RectTransform Box(Transform parent, string name, float l, float b, float r, float t)
        {
            RectTransform rect = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
            rect.SetParent(parent, false);
            rect.anchorMin = new Vector2(l, b);
            rect.anchorMax = new Vector2(r, t);
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            return rect;
        }

        internal static AlphaPlayGuideView Create(Transform parent, System.Func<bool> isCurrent, System.Action onClose)
        {
            RectTransform rootRect = Box(parent, "Alpha Play Guide", 0f, 0f, 1f, 1f);
            // Starting inactive keeps the overlay hidden and Update from running until ShowPage
            // activates it.
            rootRect.gameObject.SetActive(false);
            AlphaPlayGuideView view = rootRect.gameObject.AddComponent<AlphaPlayGuideView>();
            view.current = isCurrent;
            view.closed = onClose;
            Canvas canvas = rootRect.gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.overrideSorting = true;
            // 32767 is the highest value a canvas sorting order can hold, so the guide draws above
            // any canvas with a lower order.
            canvas.sortingOrder = 32767;
            CanvasScaler scaler = rootRect.gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1280, 720);
            // Scales against a 1280×720 reference, weighting width and height equally.
            scaler.matchWidthOrHeight = 0.5f;
            rootRect.gameObject.AddComponent<GraphicRaycaster>();
            // An opaque, raycast-blocking backdrop hides the screen underneath and keeps clicks
            // from reaching it.
            FantasyUiTheme.AddPanel(rootRect, new Color32(8, 19, 28, 255)).raycastTarget = true;
            RectTransform card = Box(rootRect, "Guide card", 0.04f, 0.045f, 0.96f, 0.955f);
            FantasyUiTheme.AddPanel(card, new Color32(22, 47, 57, 255));
            TacticalUiDecoration.Add(card, "Guide frame", TacticalUiSymbol.Home, Color.white, false);
            view.title = FantasyUiTheme.CreateText(Box(card, "Guide title", 0.05f, 0.79f, 0.95f, 0.94f), "Title", "", 29f, FantasyUiTheme.Gold, TextAlignmentOptions.Left);
            view.title.fontStyle = FontStyles.Bold;
            view.title.enableAutoSizing = true;
            view.title.fontSizeMin = 18f;
            view.count = FantasyUiTheme.CreateText(Box(card, "Guide page", 0.05f, 0.71f, 0.95f, 0.79f), "Page", "", 15f, FantasyUiTheme.Ivory, TextAlignmentOptions.Left);
            RectTransform scroll = Box(card, "Guide scroll", 0.05f, 0.22f, 0.95f, 0.7f);
            FantasyUiTheme.AddPanel(scroll, Color.clear).raycastTarget = true;
            // Clips the body text to the scroll area.
            scroll.gameObject.AddComponent<RectMask2D>();
            view.body = FantasyUiTheme.CreateText(scroll, "Guide text", "", 20f, FantasyUiTheme.Ivory, TextAlignmentOptions.TopLeft);
            // Rich text is off so the guide strings display literally.
            view.body.richText = false;
            view.body.overflowMode = TextOverflowModes.Overflow;
            RectTransform content = view.body.rectTransform;
            // The body is pinned to the top edge with a top pivot; the ContentSizeFitter below
            // grows its height downward to the text's preferred size, which gives the ScrollRect
            // its scroll range.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = Vector2.one;
            content.pivot = new Vector2(0.5f, 1f);
            content.offsetMin = content.offsetMax = Vector2.zero;
            view.body.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            ScrollRect scrollRect = scroll.gameObject.AddComponent<ScrollRect>();
            scrollRect.content = content;
            scrollRect.viewport = scroll;
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            // Clamped movement stops scrolling at the content edges with no overscroll.
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.scrollSensitivity = 35f;
            // ShowPage clamps the index, so going back from page 0 stays on page 0 even though the
            // button is also disabled there.
            view.previous = view.MakeButton(card, "Guide previous", "ANTERIOR", 0.05f, 0.06f, 0.31f, 0.17f, () => view.ShowPage(view.page - 1));
            view.MakeButton(card, "Guide later", "VER DEPOIS", 0.36f, 0.06f, 0.64f, 0.17f, view.Close);
            view.next = view.MakeButton(card, "Guide next", "PRÓXIMO", 0.69f, 0.06f, 0.95f, 0.17f, () =>
            {
                // On the last page, index 5 with six titles, this button closes the guide instead
                // of advancing.
                if (view.page == Titles.Length - 1) view.Close();
                else view.ShowPage(view.page + 1);
            });
            return view;
        }

        private Button MakeButton(RectTransform parent, string name, string text, float l, float b, float r, float t, System.Action action)
        {
            // The button sits in a slot box and is then stretched to fill it; its action runs only
            // if the owner is still current at click time.
            FantasyNavigationButton button = FantasyNavigationButton.Create(Box(parent, name + " slot", l, b, r, t), name, text, string.Empty, () =>
            {
                if (current()) action();
            });
            button.SetCompact(true);
            RectTransform rect = button.transform as RectTransform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            // Returns the underlying Button so ShowPage can toggle interactable and relabel it.
            return button.Button;
        }

        internal void ShowPage(int index)
        {
            // When the owner is not current, the call changes nothing, including the page.
            if (!current()) return;
            // Out-of-range requests are clamped; ShowPage(9) shows page 5 and ShowPage(-1) shows
            // page 0.
            page = Mathf.Clamp(index, 0, Titles.Length - 1);
            gameObject.SetActive(true);
            transform.SetAsLastSibling();
            title.text = Titles[page];
            body.text = Bodies[page];
            // For page index 0 the counter reads "1 / 6".
            count.text = "COMO JOGAR · " + (page + 1) + " / " + Titles.Length + " · Role o texto se necessário";
            previous.interactable = page > 0;
            // Only non-empty texts under the next button are relabeled, which leaves the empty
            // text that Create passes as string.Empty untouched.
            foreach (TMP_Text label in next.GetComponentsInChildren<TMP_Text>(true))
                if (!string.IsNullOrEmpty(label.text)) label.text = page == Titles.Length - 1 ? "COMEÇAR" : "PRÓXIMO";
            // A normalized position of 1 scrolls the body back to its top for each page.
            GetComponentInChildren<ScrollRect>(true).verticalNormalizedPosition = 1f;
        }

        /// <summary>
        /// Unlike Hide, Close notifies the owner through the onClose callback.
        /// </summary>
        private void Close()
        {
            gameObject.SetActive(false);
            closed?.Invoke();
        }

        /// <summary>
        /// Deactivates without invoking the close callback; Update uses this path when the owner
        /// stops being current.
        /// </summary>
        internal void Hide()
        {
            gameObject.SetActive(false);
        }

        private void Update()
        {
            // Release the overlay as soon as its owning context is no longer current.
            if (gameObject.activeSelf && !current()) Hide();
        }
    }
}
