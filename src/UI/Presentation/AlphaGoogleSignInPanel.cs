/*
 * Builds a full-screen sign-in overlay under the given canvas, with a backdrop, a card holding a
 * masked invite field, a status label, a sign-in image button and a cancel button, plus an
 * optional display toggle. Pressing the button or Enter in the field checks the invite's shape,
 * clears the field, moves to WaitingForGoogle and hands the code, or null when empty, to
 * requestSignIn. Show turns each phase into status text and controls: while busy the field and
 * button are locked and cancel is shown. Cancel moves to Canceling and calls requestCancel,
 * restoring the prior phase if that throws. Dispose nulls requestSignIn, which Show, Submit and
 * Cancel treat as "disposed", then detaches listeners and destroys the overlay.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxlaLix.Tactics.UI.Presentation
{
    public sealed class AlphaGoogleSignInPanel : IDisposable
    {
        /// <summary>
        /// A well-formed invite has exactly this many characters.
        /// </summary>
        const int InviteLength = 43;
        /// <summary>
        /// The invite's last character must be one of these.
        /// </summary>
        const string InviteTailCharacters = "AEIMQUYcgkosw048";
        readonly RectTransform root;
        readonly TMP_InputField invite;
        readonly TextMeshProUGUI feedback;
        readonly UnityEngine.UI.Button submit;
        readonly FantasyNavigationButton cancel;
        /// <summary>
        /// Set to null by Dispose; every entry point checks it to tell whether the panel is still
        /// live.
        /// </summary>
        Action<string> requestSignIn;
        Action requestCancel;
        /// <summary>
        /// Last phase accepted by Show; IsBusy and Cancel read it.
        /// </summary>
        AlphaGoogleSignInPhase phase;

        /// <summary>
        /// The display toggle button is only built when toggleDisplay is not null.
        /// </summary>
        public AlphaGoogleSignInPanel(RectTransform safeCanvas, Action<string> requestSignIn, Action requestCancel, Action toggleDisplay = null)
        {
            if (safeCanvas == null)
                throw new ArgumentNullException(nameof(safeCanvas));
            this.requestSignIn = requestSignIn ?? throw new ArgumentNullException(nameof(requestSignIn));
            this.requestCancel = requestCancel ?? throw new ArgumentNullException(nameof(requestCancel));
            if (TMP_Settings.defaultFontAsset == null)
                throw new InvalidOperationException("Alpha sign-in requires the project TMP font.");
            root = FantasyUiTheme.CreateRect(safeCanvas, "Alpha Sign-in", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            // The root stays inactive until the whole layout is built, so a failure partway never
            // shows a half-built panel.
            root.gameObject.SetActive(false);
            try
            {
                // A raycast target covering the whole root keeps pointer clicks on the overlay
                // instead of the UI behind it.
                FantasyUiTheme.AddPanel(root, new Color32(16, 25, 41, 255)).raycastTarget = true;
                var backdrop = Resources.Load<Sprite>("AlphaLoginLandscape-r1");
                if (backdrop == null)
                    throw new InvalidOperationException("Login landscape is missing.");
                var landscape = Place(root, "Alpha Login Landscape", 0f, 0f, 1f, 1f).gameObject.AddComponent<Image>();
                landscape.sprite = backdrop;
                landscape.raycastTarget = false;
                var fit = landscape.gameObject.AddComponent<AspectRatioFitter>();
                fit.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
                // A 1920×1080 sprite gives 1.78, and FitInParent keeps that ratio inside the root.
                fit.aspectRatio = backdrop.rect.width / backdrop.rect.height;

                // The card spans 4.5%–47% of the width and 14%–86% of the height; a zero sizeDelta
                // makes it fill that anchor box exactly.
                var card = Place(root, "Alpha Sign-in Card", 0.045f, 0.14f, 0.47f, 0.86f);
                card.sizeDelta = Vector2.zero;
                FantasyUiTheme.AddOutline(FantasyUiTheme.AddPanel(card, new Color32(29, 57, 72, 239)), FantasyUiTheme.Gold, 2f);
                Label(card, "Alpha Title", "IxlaLix: Tactics", 28f, FantasyUiTheme.Gold, 0.81f, 0.94f);
                Label(card, "Alpha Invite Instructions", "Bem-vindo à Alpha\nNo primeiro acesso, informe seu convite. Depois, basta entrar com Google.", 17f, FantasyUiTheme.Ivory, 0.65f, 0.8f);
                invite = CreateInviteField(Place(card, "Código do convite", 0.07f, 0.50f, 0.93f, 0.62f));
                feedback = Label(card, "Alpha Sign-in Status", "", 16f, FantasyUiTheme.Ivory, 0.355f, 0.48f);
                var googleButton = Resources.Load<Sprite>("GoogleSignInLight");
                if (googleButton == null)
                    throw new InvalidOperationException("The official Google sign-in artwork is missing.");
                // Min and max anchors are the same point, so sizeDelta sets a fixed 216×48 size
                // centred there.
                var google = Place(card, "Alpha Google Sign-in", 0.5f, 0.235f, 0.5f, 0.235f);
                google.sizeDelta = new Vector2(216f, 48f);
                var image = google.gameObject.AddComponent<Image>();
                image.sprite = googleButton;
                image.preserveAspect = true;
                submit = google.gameObject.AddComponent<UnityEngine.UI.Button>();
                submit.targetGraphic = image;
                submit.transition = Selectable.Transition.ColorTint;
                submit.navigation = new Navigation { mode = Navigation.Mode.Automatic };
                submit.onClick.AddListener(Submit);
                // Created with no action; its click goes to Cancel below.
                cancel = FantasyNavigationButton.Create(card, "Alpha Sign-in Cancel", "Cancelar", string.Empty, null);
                cancel.SetCompact(true);
                var cancelFrame = (RectTransform)cancel.transform;
                // SetAnchors zeroes the offsets, so the fixed size must be applied after it.
                SetAnchors(cancelFrame, 0.5f, 0.105f, 0.5f, 0.105f);
                cancelFrame.sizeDelta = new Vector2(132f, 34f);
                cancel.Button.navigation = new Navigation { mode = Navigation.Mode.Automatic };
                cancel.Button.onClick.AddListener(Cancel);
                Label(root, "Alpha Display Shortcut", "Tela cheia: Alt+Enter ou F11", 14f, FantasyUiTheme.Ivory, 0.025f, 0.075f);
                if (toggleDisplay != null)
                {
                    var display = FantasyNavigationButton.Create(root, "Alpha Login Display", "Tela cheia / Janela", "", toggleDisplay);
                    display.SetCompact(true);
                    SetAnchors((RectTransform)display.transform, 0.075f, 0.075f, 0.435f, 0.125f);
                }
                // Enter in the field follows the same path as a click.
                invite.onSubmit.AddListener(SubmitInvite);
                // Ready clears the status, unlocks the controls and hides cancel before the panel
                // becomes visible.
                Show(AlphaGoogleSignInPhase.Ready);
                root.gameObject.SetActive(true);
            }
            catch
            {
                // requestSignIn is already set, so Dispose runs fully and destroys whatever part
                // of the overlay exists before the exception propagates.
                Dispose();
                throw;
            }
        }

        /// <param name="next">The observed authentication phase.</param>
        public void Show(AlphaGoogleSignInPhase next)
        {
            // After Dispose, phase changes are ignored.
            if (requestSignIn == null || root == null)
                return;
            switch (next)
            {
                case AlphaGoogleSignInPhase.Ready:
                    feedback.text = "";
                    break;
                case AlphaGoogleSignInPhase.WaitingForGoogle:
                    feedback.text = "Conclua a entrada no navegador. Depois, volte ao jogo.";
                    break;
                case AlphaGoogleSignInPhase.ReadingProfile:
                    feedback.text = "Carregando o perfil da Alpha…";
                    break;
                case AlphaGoogleSignInPhase.Canceling:
                    feedback.text = "Cancelando a entrada…";
                    break;
                case AlphaGoogleSignInPhase.AccessDenied:
                    feedback.text = "Acesso recusado. Confira a conta Google e o convite.";
                    break;
                case AlphaGoogleSignInPhase.Unavailable:
                    feedback.text = "Não foi possível entrar agora. Tente novamente.";
                    break;
                default:
                    // An unknown phase throws before any state changes.
                    throw new ArgumentOutOfRangeException(nameof(next));
            }
            // Stored before IsBusy is read, so the controls reflect the new phase.
            phase = next;
            bool busy = IsBusy;
            invite.interactable = !busy;
            submit.interactable = !busy;
            // Cancel is visible only while busy; during Canceling it stays visible but
            // unavailable, blocking a second cancel request.
            cancel.gameObject.SetActive(busy);
            cancel.SetAvailable(next != AlphaGoogleSignInPhase.Canceling);
        }

        bool IsBusy => phase == AlphaGoogleSignInPhase.WaitingForGoogle ||
                       phase == AlphaGoogleSignInPhase.ReadingProfile ||
                       phase == AlphaGoogleSignInPhase.Canceling;
        /// <summary>
        /// The submitted text is ignored because Submit reads the field itself.
        /// </summary>
        void SubmitInvite(string _) => Submit();

        void Submit()
        {
            // Ignored when disposed, hidden or already waiting on an attempt.
            if (requestSignIn == null || root == null || !root.gameObject.activeInHierarchy || IsBusy)
                return;
            var code = invite.text.Trim();
            // An empty field is allowed; only non-empty text must match the invite format, and a
            // mismatch changes neither phase nor field.
            if (code.Length != 0 && !HasInviteFormat(code))
            {
                feedback.text = "Confira o código completo do convite.";
                return;
            }
            FantasyUiTheme.TryPlayScopedClick(submit.transform);
            // The field is cleared before the callback, without raising change events.
            invite.SetTextWithoutNotify("");
            // The phase is set before calling out, so a phase the callback reports through Show
            // during the call is not overwritten.
            Show(AlphaGoogleSignInPhase.WaitingForGoogle);
            try
            {
                requestSignIn(code.Length == 0 ? null : code);
            }
            catch (Exception)
            {
                // Any exception becomes Unavailable, which unlocks the field and button for
                // another try.
                Show(AlphaGoogleSignInPhase.Unavailable);
            }
        }

        void Cancel()
        {
            if (requestCancel == null || root == null || !root.gameObject.activeInHierarchy ||
                !IsBusy || phase == AlphaGoogleSignInPhase.Canceling)
                return;
            // Kept so the earlier busy phase can be restored if the cancel request throws.
            var wasBusy = phase;
            Show(AlphaGoogleSignInPhase.Canceling);
            try
            {
                requestCancel();
            }
            catch (Exception)
            {
                // The callback may have disposed the panel, leaving nothing to restore.
                if (requestSignIn == null || root == null)
                    return;
                // Show resets the status text, so the error message is written after it.
                Show(wasBusy);
                feedback.text = "Não foi possível cancelar. Tente cancelar novamente.";
            }
        }

        static bool HasInviteFormat(string value)
        {
            // A 43-character value ending in 'A' passes this check; one ending in 'B', or 42
            // characters long, fails.
            if (value.Length != InviteLength || InviteTailCharacters.IndexOf(value[^1]) < 0)
                return false;
            foreach (var character in value)
            {
                // Only ASCII letters, digits, '-' and '_' count; accented letters are rejected.
                var acceptedCharacter = character is >= 'A' and <= 'Z' ||
                                       character is >= 'a' and <= 'z' ||
                                       character is >= '0' and <= '9' ||
                                       character is '-' or '_';
                if (!acceptedCharacter)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Input is masked and single-line; up to 128 characters can be typed, though only exactly
        /// 43 pass validation.
        /// </summary>
        static TMP_InputField CreateInviteField(RectTransform field)
        {
            var background = FantasyUiTheme.AddPanel(field, FantasyUiTheme.Slate);
            var viewport = FantasyUiTheme.CreateRect(field, "Invite Viewport", Vector2.zero, Vector2.one, new Vector2(12f, 4f), new Vector2(-12f, -4f));
            viewport.gameObject.AddComponent<RectMask2D>();
            var text = FantasyUiTheme.CreateText(viewport, "Invite Value", "", 20f, FantasyUiTheme.Ivory, TextAlignmentOptions.MidlineLeft);
            var placeholder = FantasyUiTheme.CreateText(viewport, "Invite Placeholder", "Código do convite", 20f, FantasyUiTheme.Ivory, TextAlignmentOptions.MidlineLeft);
            // Rich text is off on both the label and the field, so typed tags appear literally.
            text.richText = false;
            var input = field.gameObject.AddComponent<TMP_InputField>();
            input.targetGraphic = background;
            input.textViewport = viewport;
            input.textComponent = text;
            input.placeholder = placeholder;
            input.contentType = TMP_InputField.ContentType.Password;
            input.lineType = TMP_InputField.LineType.SingleLine;
            input.characterLimit = 128;
            input.richText = false;
            return input;
        }

        /// <summary>
        /// Spans 8%–92% of the parent's width between the given vertical anchors, with auto-sizing
        /// shrinking the text from size down to 14.
        /// </summary>
        static TextMeshProUGUI Label(RectTransform parent, string name, string copy, float size, Color color, float bottom, float top)
        {
            var label = FantasyUiTheme.CreateText(parent, name, copy, size, color, TextAlignmentOptions.Center);
            SetAnchors((RectTransform)label.transform, 0.08f, bottom, 0.92f, top);
            label.enableAutoSizing = true;
            label.fontSizeMin = 14f;
            label.fontSizeMax = size;
            return label;
        }
        /// <summary>
        /// Stretches a new rect over the given anchor box with no offsets.
        /// </summary>
        static RectTransform Place(RectTransform parent, string name, float left, float bottom, float right, float top) =>
            FantasyUiTheme.CreateRect(parent, name, new Vector2(left, bottom), new Vector2(right, top), Vector2.zero, Vector2.zero);

        static void SetAnchors(RectTransform rect, float left, float bottom, float right, float top)
        {
            rect.anchorMin = new Vector2(left, bottom);
            rect.anchorMax = new Vector2(right, top);
            // Zero offsets make the rect match its anchor box exactly.
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        /// <summary>Releases the Alpha login surface.</summary>
        public void Dispose()
        {
            // A second call does nothing, since requestSignIn doubles as the disposed flag.
            if (requestSignIn == null)
                return;
            requestSignIn = null;
            requestCancel = null;
            if (submit != null)
                submit.onClick.RemoveListener(Submit);
            if (cancel != null)
                cancel.Button.onClick.RemoveListener(Cancel);
            if (invite != null)
            {
                invite.onSubmit.RemoveListener(SubmitInvite);
                // Clears any typed invite.
                invite.SetTextWithoutNotify("");
            }
            if (root != null)
            {
                // Deactivated at once because Unity's Destroy only takes effect at the end of the
                // frame.
                root.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(root.gameObject);
            }
        }
    }
}
