// Stand-in for UnityEngine.UI: graphics, selectables (Button, Toggle with groups, Slider), scroll
// view, layout components and the canvas scaler. Components hold their values and their events call
// their listeners; Slider clamps and notifies, Toggle notifies and switches its group. There is no
// layout engine or renderer: layout components only hold their settings. Not the real Unity UI.
using System;
using System.Collections.Generic;

namespace UnityEngine.UI;

/// <summary>A drawn UI element: colour and whether it takes pointer hits.</summary>
public abstract class Graphic : UIBehaviour
{
    public Color color { get; set; } = Color.white;
    public bool raycastTarget { get; set; } = true;
    public RectTransform rectTransform => transform as RectTransform;
}

/// <summary>A graphic that masks can clip.</summary>
public abstract class MaskableGraphic : Graphic
{
}

/// <summary>Shows a sprite.</summary>
public class Image : MaskableGraphic
{
    public Sprite sprite { get; set; }
    public Type type { get; set; }
    public bool preserveAspect { get; set; }
    public float pixelsPerUnitMultiplier { get; set; } = 1f;

    /// <summary>How the sprite fills the rectangle.</summary>
    public enum Type { Simple, Sliced, Tiled, Filled }
}

/// <summary>Shows a texture region.</summary>
public class RawImage : MaskableGraphic
{
    public Texture texture { get; set; }
    public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
}

/// <summary>The tints of a selectable in its states.</summary>
public struct ColorBlock
{
    public Color normalColor { get; set; }
    public Color selectedColor { get; set; }
    public Color disabledColor { get; set; }

    internal static ColorBlock Default => new ColorBlock
    {
        normalColor = Color.white,
        selectedColor = new Color(0.96f, 0.96f, 0.96f),
        disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f),
    };
}

/// <summary>Base of the controls a user can use.</summary>
public class Selectable : UIBehaviour
{
    public bool interactable { get; set; } = true;
    public ColorBlock colors { get; set; } = ColorBlock.Default;
}

/// <summary>A clickable button: click it with onClick.Invoke().</summary>
public class Button : Selectable
{
    public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

    /// <summary>Listeners of a click.</summary>
    [Serializable]
    public class ButtonClickedEvent : UnityEvent
    {
    }
}

/// <summary>An on/off switch, optionally one of a group where only one is on.</summary>
public class Toggle : Selectable
{
    bool _isOn;
    ToggleGroup _group;

    public ToggleEvent onValueChanged = new ToggleEvent();

    public bool isOn
    {
        get => _isOn;
        set => Set(value, true);
    }

    public ToggleGroup group
    {
        get => _group;
        set
        {
            _group = value;
            if (_isOn && value != null) value.TurnOthersOff(this, true);
        }
    }

    public void SetIsOnWithoutNotify(bool value) => Set(value, false);

    void Set(bool value, bool notify)
    {
        if (_isOn == value) return;
        _isOn = value;
        if (value && _group != null) _group.TurnOthersOff(this, notify);
        if (notify) onValueChanged.Invoke(value);
    }

    /// <summary>Listeners of an isOn change.</summary>
    [Serializable]
    public class ToggleEvent : UnityEvent<bool>
    {
    }
}

/// <summary>Keeps at most one of its toggles on.</summary>
public class ToggleGroup : UIBehaviour
{
    internal void TurnOthersOff(Toggle on, bool notify)
    {
        // The members are the live toggles pointing at this group; listeners may add objects, so work on a copy.
        foreach (var o in new List<Object>(Live.Values))
            if (o is Toggle t && !ReferenceEquals(t, on) && ReferenceEquals(t.group, this) && t.isOn)
            {
                if (notify) t.isOn = false;
                else t.SetIsOnWithoutNotify(false);
            }
    }
}

/// <summary>A value between minValue and maxValue.</summary>
public class Slider : Selectable
{
    float _minValue;
    float _maxValue = 1f;
    bool _wholeNumbers;
    float _value;

    public SliderEvent onValueChanged { get; set; } = new SliderEvent();

    public float minValue { get => _minValue; set { _minValue = value; Set(_value, true); } }
    public float maxValue { get => _maxValue; set { _maxValue = value; Set(_value, true); } }
    public bool wholeNumbers { get => _wholeNumbers; set { _wholeNumbers = value; Set(_value, true); } }

    /// <summary>Clamped to the range (and rounded for whole numbers); a change calls onValueChanged.</summary>
    public float value
    {
        get => _value;
        set => Set(value, true);
    }

    public void SetValueWithoutNotify(float input) => Set(input, false);

    void Set(float input, bool notify)
    {
        float v = Math.Max(_minValue, Math.Min(_maxValue, input));
        if (_wholeNumbers) v = (float)Math.Round(v);
        if (v == _value) return;
        _value = v;
        if (notify) onValueChanged.Invoke(v);
    }

    /// <summary>Listeners of a value change.</summary>
    [Serializable]
    public class SliderEvent : UnityEvent<float>
    {
    }
}

/// <summary>A scroll view: content moving inside a viewport.</summary>
public class ScrollRect : UIBehaviour
{
    float _vertical = 1f;

    public RectTransform content { get; set; }
    public RectTransform viewport { get; set; }

    /// <summary>0 = bottom, 1 = top.</summary>
    public float verticalNormalizedPosition
    {
        get => _vertical;
        set => _vertical = Math.Max(0f, Math.Min(1f, value));
    }
}

/// <summary>Base of the layout groups: padding and child alignment (settings only; nothing lays out).</summary>
public abstract class LayoutGroup : UIBehaviour
{
    public RectOffset padding { get; set; } = new RectOffset();
    public TextAnchor childAlignment { get; set; }
}

/// <summary>Settings shared by vertical and horizontal layout groups.</summary>
public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
{
    public float spacing { get; set; }
    public bool childControlWidth { get; set; } = true;
    public bool childControlHeight { get; set; } = true;
    public bool childForceExpandWidth { get; set; } = true;
    public bool childForceExpandHeight { get; set; } = true;
}

/// <summary>Stacks children top to bottom.</summary>
public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
{
}

/// <summary>Places children in a grid of equal cells.</summary>
public class GridLayoutGroup : LayoutGroup
{
    public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
    public Vector2 spacing { get; set; }
    public Corner startCorner { get; set; }
    public Axis startAxis { get; set; }
    public Constraint constraint { get; set; }
    public int constraintCount { get; set; } = 2;

    /// <summary>Corner the first cell is in.</summary>
    public enum Corner { UpperLeft, UpperRight, LowerLeft, LowerRight }
    /// <summary>Direction cells are filled in first.</summary>
    public enum Axis { Horizontal, Vertical }
    /// <summary>What fixes the grid's column or row count.</summary>
    public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
}

/// <summary>Per-child layout settings.</summary>
public class LayoutElement : UIBehaviour
{
    public bool ignoreLayout { get; set; }
}

/// <summary>Sizes its object to its content.</summary>
public class ContentSizeFitter : UIBehaviour
{
    public FitMode verticalFit { get; set; }

    /// <summary>How a size follows the content.</summary>
    public enum FitMode { Unconstrained, MinSize, PreferredSize }
}

/// <summary>Scales a canvas with the screen.</summary>
public class CanvasScaler : UIBehaviour
{
    public ScaleMode uiScaleMode { get; set; }
    public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
    public float matchWidthOrHeight { get; set; }

    /// <summary>How the canvas scales.</summary>
    public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
}

/// <summary>Clips children to the rectangle.</summary>
public class RectMask2D : UIBehaviour
{
}

/// <summary>Layout rebuild requests.</summary>
public static class LayoutRebuilder
{
    // No layout engine exists in the stand-in: positions and sizes stay exactly as code set them,
    // so a rebuild has nothing to compute.
    public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }

    public static void MarkLayoutForRebuild(RectTransform rect) { }
}
