// Stand-in for TextMeshPro (TMPro): text components holding their text and style, a font asset type
// (new texts get a shared default font, as TMP's settings give them), a plain text measurer for
// GetPreferredValues (fixed glyph width, no renderer), and TMP_InputField whose text setter notifies.
// Not the real TextMeshPro.
using System;
using System.Text.RegularExpressions;

#if IL2CPP
namespace Il2CppTMPro;
#else
namespace TMPro;
#endif

/// <summary>A font for TMP texts.</summary>
public class TMP_FontAsset : UnityEngine.Object
{
    static TMP_FontAsset _default;

    /// <summary>The font new texts start with (TMP's default font asset).</summary>
    internal static TMP_FontAsset Default
    {
        get
        {
            if (_default == null) _default = new TMP_FontAsset { name = "LiberationSans SDF" };
            return _default;
        }
    }
}

/// <summary>Text styles (flags).</summary>
[Flags]
public enum FontStyles
{
    Normal = 0,
    Bold = 1,
    Italic = 2,
}

/// <summary>Horizontal and vertical text alignment (TMP's combined values).</summary>
public enum TextAlignmentOptions
{
    TopLeft = 257, Top = 258, TopRight = 260,
    Left = 513, Center = 514, Right = 516,
    BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
    MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
}

/// <summary>What happens to text that doesn't fit.</summary>
public enum TextOverflowModes
{
    Overflow = 0,
    Ellipsis = 1,
    Masking = 2,
    Truncate = 3,
}

/// <summary>Base of the TMP text components.</summary>
public abstract class TMP_Text : MaskableGraphic
{
    protected TMP_Text() { font = TMP_FontAsset.Default; }

    public string text { get; set; } = "";
    public float fontSize { get; set; } = 36f;
    public FontStyles fontStyle { get; set; }
    public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
    public TextOverflowModes overflowMode { get; set; }
    public bool enableWordWrapping { get; set; } = true;
    public bool richText { get; set; } = true;
    public TMP_FontAsset font { get; set; }

    /// <summary>
    /// The size <paramref name="text"/> takes at this font size: every glyph half the font size wide,
    /// lines 1.2 × font size high, words wrapped at <paramref name="width"/> when wrapping is on (a
    /// width of 0 or less means no limit). Rich text tags take no room.
    /// </summary>
    public Vector2 GetPreferredValues(string text, float width, float height)
    {
        var s = text ?? "";
        if (richText) s = Regex.Replace(s, "<[^>]*>", "");
        float glyph = fontSize * 0.5f;
        int perLine = enableWordWrapping && width > 0f ? Math.Max(1, (int)(width / glyph)) : int.MaxValue;
        int lines = 0, widest = 0;
        foreach (var paragraph in s.Split('\n'))
        {
            int len = 0;
            lines++;
            foreach (var word in paragraph.Split(' '))
            {
                int need = len == 0 ? word.Length : len + 1 + word.Length;
                if (need <= perLine) { len = need; continue; }
                if (len > 0) { widest = Math.Max(widest, len); lines++; }
                // A word longer than a line is broken over as many lines as it needs.
                len = word.Length;
                while (len > perLine) { widest = perLine; lines++; len -= perLine; }
            }
            widest = Math.Max(widest, len);
        }
        return new Vector2(widest * glyph, lines * fontSize * 1.2f);
    }
}

/// <summary>TMP text on a UI canvas.</summary>
public class TextMeshProUGUI : TMP_Text
{
}

/// <summary>A one-line text field. There is no keyboard typing: set text to enter text.</summary>
public class TMP_InputField : Selectable
{
    string _text = "";
    TMP_FontAsset _fontAsset;
    float _pointSize;

    public RectTransform textViewport { get; set; }
    public TMP_Text textComponent { get; set; }
    public Graphic placeholder { get; set; }
    public Color caretColor { get; set; } = Color.white;
    public bool customCaretColor { get; set; }
    public Color selectionColor { get; set; } = new Color(0.66f, 0.81f, 1f, 0.75f);
    public int characterLimit { get; set; }
    public bool richText { get; set; } = true;
    public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

    /// <summary>Whether the field has the focus (ActivateInputField gives it).</summary>
    internal bool _focused;

    /// <summary>Font of the text and the placeholder.</summary>
    public TMP_FontAsset fontAsset
    {
        get => _fontAsset;
        set
        {
            _fontAsset = value;
            if (textComponent != null) textComponent.font = value;
            if (placeholder is TMP_Text p) p.font = value;
        }
    }

    /// <summary>Font size of the text and the placeholder.</summary>
    public float pointSize
    {
        get => _pointSize;
        set
        {
            _pointSize = value;
            if (textComponent != null) textComponent.fontSize = value;
            if (placeholder is TMP_Text p) p.fontSize = value;
        }
    }

    /// <summary>The entered text, cut to characterLimit; a change shows it, hides the placeholder and calls onValueChanged.</summary>
    public string text
    {
        get => _text;
        set
        {
            var v = value ?? "";
            if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
            if (v == _text) return;
            _text = v;
            if (textComponent != null) textComponent.text = v;
            if (placeholder != null) placeholder.enabled = v.Length == 0;
            onValueChanged.Invoke(v);
        }
    }

    public void ActivateInputField() => _focused = true;

    /// <summary>Listeners of a text change.</summary>
    [Serializable]
    public class OnChangeEvent : UnityEvent<string>
    {
    }
}
