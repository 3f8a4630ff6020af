/*
 * Validates a Pix copy-and-paste code, draws it as a QR texture and shows it in a small frame and
 * an enlarged modal until its expiry passes. Initialize builds both views once and leaves them
 * hidden. SetPayment checks the code with FounderPixQrPayload.IsValid, rebuilds the texture only
 * when the code changes, and reveals the frame. Update, OpenLarge and the component's own disable
 * or destroy all end in Clear, which drops the code, destroys the texture and brings back the
 * placeholder text. Only expiry also runs the onExpired callback.
 */
using System;
using System.Text;
using IxlaLix.Tactics.UI.Presentation;
using Net.Codecrete.QrCodeGenerator;
using UnityEngine;
using UnityEngine.UI;

namespace IxlaLix.Tactics.Home.Presentation
{
    internal static class FounderPixQrPayload
    {
        /// <summary>
        /// Rejects a code that has no future expiry, is null, is outside 16 to 2048 characters,
        /// lacks the leading "000201", or lacks "6304" just before its last four characters. It
        /// then recomputes a checksum and compares it with those four characters. For a
        /// 20-character code, characters 12 to 15 must be "6304", characters 16 to 19 are the
        /// checksum, and characters 0 to 15 feed the sum.
        /// </summary>
        internal static bool IsValid(string code, DateTimeOffset? expires, DateTimeOffset now)
        {
            if (!expires.HasValue || expires.Value <= now || code == null || code.Length < 16 || code.Length > 2048 || !code.StartsWith("000201", StringComparison.Ordinal) || code.Substring(code.Length - 8, 4) != "6304")
                return false;
            // CRC-16 with polynomial 0x1021 and start value 0xFFFF, taken high bit first. The loop
            // stops four characters short, so the "6304" marker is summed and the checksum itself
            // is not.
            ushort crc = 0xffff;
            for (int i = 0; i < code.Length - 4; ++i)
            {
                char c = code[i];
                // Any control or non-ASCII character rejects the code, which also keeps Create's
                // ASCII encoding lossless.
                if (c < 32 || c > 126)
                    return false;
                crc ^= (ushort)(c << 8);
                for (int bit = 0; bit < 8; ++bit)
                    crc = (ushort)((crc << 1) ^ ((crc & 0x8000) != 0 ? 0x1021 : 0));
            }
            // The sum is formatted as four uppercase hex digits, and the comparison ignores case,
            // so a lowercase checksum still passes.
            return string.Equals(crc.ToString("X4"), code.Substring(code.Length - 4), StringComparison.OrdinalIgnoreCase);
        }

        internal static QrCode Create(string code)
        {
            // Encodes the ASCII bytes in binary mode with medium error correction. Callers
            // validate first, so every character is printable ASCII.
            return QrCode.EncodeBinary(Encoding.ASCII.GetBytes(code), QrCode.Ecc.Medium);
        }
    }

    /// <summary>
    /// Initialize must run before SetPayment, since every view field is created there. The texture
    /// belongs to this component and is destroyed in Clear.
    /// </summary>
    internal sealed class FounderPixQrView : MonoBehaviour
    {
        private RawImage small, large;
        private RectTransform frame, modal;
        private Texture2D texture;
        private TMPro.TMP_Text caption, largeCaption;
        private Button expand;
        /// <summary>
        /// The code currently drawn. Null means nothing is shown, which also stops Update from
        /// checking expiry.
        /// </summary>
        private string payload;
        private DateTimeOffset? deadline;
        private Action expired;

        internal void Initialize(RectTransform host, RectTransform checkout, Action onExpired)
        {
            expired = onExpired;
            frame = Rect(host, "QR Payment", 0, 0, 1, 1);
            RectTransform square = Rect(frame, "QR Square", 0.03f, 0.20f, 0.97f, 1f);
            small = Image(square, "QR Image");
            // Both buttons are stretched to fill their anchor rectangles after creation,
            // overriding whatever size Create gave them.
            FantasyNavigationButton opener = FantasyNavigationButton.Create(Rect(frame, "Expand QR", 0.02f, 0.01f, 0.98f, 0.19f), "Expand QR", "AMPLIAR QR", string.Empty, OpenLarge);
            opener.SetCompact(true);
            expand = opener.Button;
            var fill = (RectTransform)expand.transform;
            fill.anchorMin = Vector2.zero;
            fill.anchorMax = Vector2.one;
            fill.offsetMin = fill.offsetMax = Vector2.zero;
            caption = FantasyUiTheme.CreateText(Rect(host, "QR Placeholder", 0, 0.18f, 1, 0.90f), "QR Placeholder Text", "O QR Code aparece\nquando o Pix estiver pronto.",
                13, FantasyUiTheme.Ivory, TMPro.TextAlignmentOptions.Center);
            caption.enableAutoSizing = true;
            caption.fontSizeMin = 11;
            caption.fontSizeMax = 13;

            // The modal is parented to checkout rather than host so it covers the whole checkout
            // area. Its panel takes raycasts, so taps don't reach controls underneath.
            modal = Rect(checkout, "Pix QR Enlarged", 0, 0, 1, 1);
            FantasyUiTheme.AddPanel(modal, new Color32(8, 20, 30, 252)).raycastTarget = true;
            FantasyNavigationButton close = FantasyNavigationButton.Create(Rect(modal, "Close Enlarged QR", 0.04f, 0.89f, 0.24f, 0.97f), "Close QR", "VOLTAR", string.Empty,
                () => modal.gameObject.SetActive(false));
            close.SetCompact(true);
            var closeFill = (RectTransform)close.transform;
            closeFill.anchorMin = Vector2.zero;
            closeFill.anchorMax = Vector2.one;
            closeFill.offsetMin = closeFill.offsetMax = Vector2.zero;
            largeCaption = FantasyUiTheme.CreateText(Rect(modal, "QR Order Caption", 0.27f, 0.88f, 0.94f, 0.97f), "QR Order Caption", string.Empty, 21,
                FantasyUiTheme.Gold, TMPro.TextAlignmentOptions.Center);
            large = Image(Rect(modal, "Large QR Square", 0.08f, 0.16f, 0.92f, 0.85f), "Large QR Image");
            FantasyUiTheme.CreateText(Rect(modal, "QR Help", 0.08f, 0.035f, 0.92f, 0.13f), "QR Help",
                "Escaneie com o aplicativo do seu banco.\nEste é o mesmo pagamento do Pix Copia e Cola.", 16, FantasyUiTheme.Ivory, TMPro.TextAlignmentOptions.Center);
            modal.gameObject.SetActive(false);
            // Starts in the placeholder state: frame and modal hidden, caption shown.
            Clear();
        }

        internal bool SetPayment(string code, DateTimeOffset? expires, string orderCaption)
        {
            // An invalid or already-expired code clears any earlier QR and returns false, so a
            // stale code never stays on screen.
            if (!FounderPixQrPayload.IsValid(code, expires, DateTimeOffset.UtcNow))
            {
                Clear();
                return false;
            }
            // Repeated calls with the same code keep the existing texture and only refresh the
            // deadline and caption.
            if (payload != code || texture == null)
            {
                Clear();
                QrCode qr = FounderPixQrPayload.Create(code);
                // Four pixels per module plus a four-module border on each side. A 21-module code
                // gives (21 + 8) * 4 = 116 pixels square.
                var size = (qr.Size + 8) * 4;
                // Point filtering keeps module edges sharp when the image is scaled. The texture
                // has no mipmaps and uses linear colour space.
                texture = new Texture2D(size, size, TextureFormat.RGBA32, false, true)
                {
                    name = "Checkout Pix QR",
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp
                };
                var pixels = new Color32[size * size];
                for (var y = 0; y < size; ++y)
                    for (var x = 0; x < size; ++x)
                    {
                        // x / 4 - 4 maps pixels 0 to 15 to indices -4 to -1, the left border, and
                        // pixel 16 to module 0. Indices at or above qr.Size form the far border.
                        var module = x / 4 - 4;
                        // Unity texture rows start at the bottom, so y is flipped to put QR row 0
                        // at the top.
                        var row = (size - 1 - y) / 4 - 4;
                        pixels[y * size + x] = qr.GetModule(module, row) ? new Color32(0, 0, 0, 255) : new Color32(255, 255, 255, 255);
                    }
                texture.SetPixels32(pixels);
                // Uploads the pixels without generating mipmaps and keeps the pixel data readable.
                texture.Apply(false, false);
                small.texture = texture;
                large.texture = texture;
                payload = code;
            }
            deadline = expires;
            // expires is non-null here because IsValid rejects a missing value. It is shown in
            // local time as day/month hour:minute.
            largeCaption.text = orderCaption + "\nValidade: " + expires.Value.ToLocalTime().ToString("dd/MM HH:mm");
            frame.gameObject.SetActive(true);
            caption.gameObject.SetActive(false);
            expand.interactable = true;
            return true;
        }

        private void OpenLarge()
        {
            // Rechecked on tap because the deadline may have passed since the last frame. An
            // expired code clears the view and notifies instead of opening.
            if (!FounderPixQrPayload.IsValid(payload, deadline, DateTimeOffset.UtcNow))
            {
                Expire();
                return;
            }
            // Moved to the end of its siblings so it draws above the other checkout panels.
            modal.SetAsLastSibling();
            modal.gameObject.SetActive(true);
        }

        private void Update()
        {
            // A null deadline makes the lifted comparison false. After Expire runs, payload is
            // null, so expiry fires once per code.
            if (payload != null && deadline <= DateTimeOffset.UtcNow)
                Expire();
        }

        private void Expire()
        {
            // Clearing first lets the callback find an empty view and call SetPayment with a fresh
            // code.
            Clear();
            if (expired != null) expired();
        }

        internal void Clear()
        {
            payload = null;
            deadline = null;
            if (small != null) small.texture = null;
            if (large != null) large.texture = null;
            // Textures are not released together with the component, so this one is destroyed
            // explicitly. The null checks let Clear run before Initialize has built anything.
            if (texture != null) Destroy(texture);
            texture = null;
            if (frame != null) frame.gameObject.SetActive(false);
            if (modal != null) modal.gameObject.SetActive(false);
            if (caption != null) caption.gameObject.SetActive(true);
        }

        private void OnDisable()
        {
            // Disabling drops the code, so re-enabling shows the placeholder until SetPayment is
            // called again.
            Clear();
        }

        private void OnDestroy()
        {
            Clear();
        }

        /// <summary>
        /// Creates a child whose rectangle stretches between the given normalized anchors with zero
        /// offsets. SetParent with false keeps the local layout instead of the world position.
        /// </summary>
        private static RectTransform Rect(Transform parent, string name, float x0, float y0, float x1, float y1)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var r = (RectTransform)go.transform;
            r.SetParent(parent, false);
            r.anchorMin = new Vector2(x0, y0);
            r.anchorMax = new Vector2(x1, y1);
            r.offsetMin = r.offsetMax = Vector2.zero;
            return r;
        }

        private static RawImage Image(RectTransform parent, string name)
        {
            RectTransform rect = Rect(parent, name, 0, 0, 1, 1);
            var image = rect.gameObject.AddComponent<RawImage>();
            image.color = Color.white;
            image.raycastTarget = false;
            var ratio = rect.gameObject.AddComponent<AspectRatioFitter>();
            // FitInParent with ratio 1 keeps the QR square inside a non-square parent.
            ratio.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            ratio.aspectRatio = 1f;
            return image;
        }
    }
}
