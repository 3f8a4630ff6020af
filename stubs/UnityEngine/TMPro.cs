// Stand-in for TextMeshPro: text components keep their text and settings (text measuring is a rough
// estimate), TMP_Settings has a blank default font, and TMP_InputField keeps its text with its events.
// Written for this project from TextMeshPro's documented behaviour; it is not TextMeshPro's code.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CenterGeoAligned = 34818,
    }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3 }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    public static class ShaderUtilities
    {
        public static int ID_MainTex = Shader.PropertyToID("_MainTex");
    }

    public abstract class TMP_Asset : ScriptableObject
    {
        public Material material;
    }

    public class TMP_FontAsset : TMP_Asset
    {
        public Texture2D[] atlasTextures { get; set; } = Array.Empty<Texture2D>();
    }

    public sealed class TMP_Settings : ScriptableObject
    {
        private static TMP_FontAsset s_DefaultFont;

        /// <summary>A blank placeholder font (one blank atlas page and its material).</summary>
        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                if (s_DefaultFont != null) return s_DefaultFont;
                var atlas = new Texture2D(1, 1) { name = "LiberationSans SDF Atlas" };
                s_DefaultFont = new TMP_FontAsset { name = "LiberationSans SDF", atlasTextures = new[] { atlas } };
                s_DefaultFont.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "LiberationSans SDF Material" };
                s_DefaultFont.material.mainTexture = atlas;
                return s_DefaultFont;
            }
        }
    }

    public struct TMP_CharacterInfo
    {
        public int index;
        public int lineNumber;
    }

    public struct TMP_LineInfo
    {
        public float ascender;
        public float descender;
    }

    /// <summary>Characters and lines of the last layout (lines break at newlines only; no font metrics).</summary>
    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = Array.Empty<TMP_CharacterInfo>();
        public TMP_LineInfo[] lineInfo = Array.Empty<TMP_LineInfo>();
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private string m_Text = string.Empty;

        public virtual string text
        {
            get => m_Text;
            set { m_Text = value ?? string.Empty; m_TextInfo = null; }
        }

        private Material m_FontSharedMaterial;
        private TMP_TextInfo m_TextInfo;

        public TMP_FontAsset font { get; set; } = TMP_Settings.defaultFontAsset;

        public Material fontSharedMaterial
        {
            get => m_FontSharedMaterial != null ? m_FontSharedMaterial : font?.material;
            set => m_FontSharedMaterial = value;
        }

        public float alpha
        {
            get => color.a;
            set { Color c = color; c.a = value; color = c; }
        }

        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool richText { get; set; } = true;
        public Vector4 margin { get; set; }
        public float characterSpacing { get; set; }

        /// <summary>A rough estimate (no font metrics): 0.55 em per character, lines of 1.2 em.</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            string[] lines = (text ?? string.Empty).Split('\n');
            int longest = 0;
            foreach (string line in lines) longest = Math.Max(longest, line.Length);
            float w = longest * fontSize * 0.55f;
            int rows = lines.Length;
            if (textWrappingMode != TextWrappingModes.NoWrap && width > 0f && w > width)
            {
                rows = 0;
                // Rows are estimated by width alone, with no word breaks as TextMeshPro makes:
                // each line takes ceil(chars x 0.55 em / width) rows, at least one. Example: 20
                // characters at size 36 are 396 wide, so a width of 200 gives 2 rows.
                foreach (string line in lines) rows += Math.Max(1, Mathf.CeilToInt(line.Length * fontSize * 0.55f / width));
                w = width;
            }
            return new Vector2(w, rows * fontSize * 1.2f);
        }

        private Rect OwnRect => transform is RectTransform rt ? rt.rect : Rect.zero;

        /// <summary>The estimated text block, placed in the rect by the alignment.</summary>
        public Bounds textBounds
        {
            get
            {
                Rect r = OwnRect;
                Vector2 size = GetPreferredValues(m_Text, r.width, 0f);
                int a = (int)alignment;
                float x = (a & 1) != 0 ? r.xMin + size.x / 2f : (a & 4) != 0 ? r.xMax - size.x / 2f : r.center.x;
                float y = (a & 256) != 0 ? r.yMax - size.y / 2f : (a & 1024) != 0 ? r.yMin + size.y / 2f : r.center.y;
                return new Bounds(new Vector3(x, y, 0f), new Vector3(size.x, size.y, 0f));
            }
        }

        public TMP_TextInfo textInfo => m_TextInfo ?? BuildTextInfo();

        /// <summary>
        /// Rebuilds only the per-character and per-line info, and both flags are ignored; no mesh
        /// is made, while TextMeshPro regenerates the text geometry here.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) => BuildTextInfo();

        private TMP_TextInfo BuildTextInfo()
        {
            string value = m_Text;
            float top = OwnRect.yMax, lineHeight = fontSize * 1.2f;
            var lines = new System.Collections.Generic.List<TMP_LineInfo>();
            var characters = new TMP_CharacterInfo[value.Length];
            int line = 0;
            for (int i = 0; i <= value.Length; i++)
            {
                if (i < value.Length) characters[i] = new TMP_CharacterInfo { index = i, lineNumber = line };
                if (i == value.Length || value[i] == '\n')
                {
                    lines.Add(new TMP_LineInfo { ascender = top - line * lineHeight, descender = top - line * lineHeight - fontSize });
                    line++;
                }
            }
            return m_TextInfo = new TMP_TextInfo { characterInfo = characters, characterCount = characters.Length, lineInfo = lines.ToArray() };
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }

    /// <summary>Keeps its text (limited, filtered for whole numbers, masked for passwords in its text component) and
    /// raises onValueChanged on changes and onSubmit when the player presses Enter in it (EngineHost.Type).</summary>
    public class TMP_InputField : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public enum ContentType { Standard = 0, Autocorrected = 1, IntegerNumber = 2, DecimalNumber = 3, Alphanumeric = 4, Name = 5, EmailAddress = 6, Password = 7, Pin = 8, Custom = 9 }
        public enum LineType { SingleLine = 0, MultiLineSubmit = 1, MultiLineNewline = 2 }

        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }

        private string m_Text = string.Empty;

        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public RectTransform textViewport { get; set; }
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        public bool readOnly { get; set; }
        public bool richText { get; set; } = true;
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public bool isFocused { get; private set; }

        public string text
        {
            get => m_Text;
            set => SetText(value, true);
        }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        private void SetText(string value, bool sendCallback)
        {
            value ??= string.Empty;
            if (lineType == LineType.SingleLine) value = value.Replace("\0", string.Empty).Replace("\n", string.Empty).Replace("\r", string.Empty);
            if (contentType == ContentType.IntegerNumber)
            {
                var filtered = new System.Text.StringBuilder();
                foreach (char c in value)
                    if (char.IsDigit(c) || c == '-' && filtered.Length == 0) filtered.Append(c);
                value = filtered.ToString();
            }
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (value == m_Text) return;
            m_Text = value;
            if (textComponent != null) textComponent.text = contentType == ContentType.Password || contentType == ContentType.Pin ? new string('*', value.Length) : value;
            if (sendCallback) onValueChanged.Invoke(m_Text);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable()) isFocused = true;
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (IsActive() && IsInteractable()) isFocused = true;
        }

        public override void OnSelect(BaseEventData eventData)
        {
            if (IsActive() && IsInteractable()) isFocused = true;
        }

        public override void OnDeselect(BaseEventData eventData) => isFocused = false;

        /// <summary>Enter pressed while editing: onSubmit (single-line and multi-line-submit fields), then focus ends.</summary>
        internal void SubmitFromHost()
        {
            if (lineType == LineType.MultiLineNewline) return;
            if (!readOnly) onSubmit.Invoke(m_Text);
            isFocused = false;
        }
    }
}
