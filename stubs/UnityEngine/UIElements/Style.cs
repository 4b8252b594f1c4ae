// Stand-in for UI Toolkit's inline styles (UnityEngine.UIElements): IStyle with the style value types and their
// conversions, stored as set; IResolvedStyle's display from the inline value or the USS rules (see StyleSheet).
using System;

namespace UnityEngine.UIElements
{
    public enum StyleKeyword
    {
        Undefined = 0,
        Null = 1,
        Auto = 2,
        None = 3,
        Initial = 4,
    }

    public enum DisplayStyle
    {
        Flex = 0,
        None = 1,
    }

    public enum Position
    {
        Relative = 0,
        Absolute = 1,
    }

    public enum WhiteSpace
    {
        Normal = 0,
        NoWrap = 1,
    }

    public enum ScaleMode
    {
        StretchToFill = 0,
        ScaleAndCrop = 1,
        ScaleToFit = 2,
    }

    public enum LengthUnit
    {
        Pixel = 0,
        Percent = 1,
    }

    public struct Length
    {
        public float value;
        public LengthUnit unit;

        public Length(float value, LengthUnit unit)
        {
            this.value = value;
            this.unit = unit;
        }

        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);

        public static implicit operator Length(float value) => new Length(value, LengthUnit.Pixel);

        // Pixels within a parent extent.
        internal float Resolve(float parentExtent) => unit == LengthUnit.Percent ? parentExtent * value / 100f : value;

        public override string ToString() => unit == LengthUnit.Percent ? value + "%" : value + "px";
    }

    public struct Angle
    {
        readonly float m_Degrees;

        Angle(float degrees) => m_Degrees = degrees;

        public static Angle Degrees(float value) => new Angle(value);

        internal float ToDegrees() => m_Degrees;
    }

    public struct Rotate
    {
        public Rotate(Angle angle) => this.angle = angle;

        internal Angle angle { get; }
    }

    public struct Scale
    {
        public Scale(Vector3 scale) => value = scale;

        internal Vector3 value { get; }
    }

    public struct Translate
    {
        public Translate(Length x, Length y)
        {
            this.x = x;
            this.y = y;
        }

        internal Length x { get; }
        internal Length y { get; }
    }

    public struct StyleEnum<T> where T : struct, IConvertible
    {
        public StyleEnum(T v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }

        internal StyleEnum(StyleKeyword k)
        {
            value = default;
            keyword = k;
        }

        public T value { get; }
        public StyleKeyword keyword { get; }

        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
    }

    public struct StyleFloat
    {
        public StyleFloat(float v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }

        internal float value { get; }
        internal StyleKeyword keyword { get; }

        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
    }

    public struct StyleLength
    {
        readonly bool m_Set;

        public StyleLength(Length v)
        {
            value = v;
            m_Set = true;
        }

        internal Length value { get; }
        internal bool isSet => m_Set;

        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(float v) => new StyleLength(v);
    }

    public struct StyleColor
    {
        public StyleColor(Color v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }

        public StyleColor(StyleKeyword k)
        {
            value = default;
            keyword = k;
        }

        internal Color value { get; }
        internal StyleKeyword keyword { get; }

        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor(k);
    }

    public struct StyleBackground
    {
        public StyleBackground(Sprite v)
        {
            sprite = v;
            keyword = StyleKeyword.Undefined;
        }

        public StyleBackground(StyleKeyword k)
        {
            sprite = null;
            keyword = k;
        }

        internal Sprite sprite { get; }
        internal StyleKeyword keyword { get; }

        public static implicit operator StyleBackground(StyleKeyword k) => new StyleBackground(k);
    }

    public struct StyleRotate
    {
        public StyleRotate(Rotate v) => value = v;

        internal Rotate value { get; }

        public static implicit operator StyleRotate(Rotate v) => new StyleRotate(v);
    }

    public struct StyleScale
    {
        public StyleScale(Scale v) => value = v;

        internal Scale value { get; }

        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
    }

    public struct StyleTranslate
    {
        readonly bool m_Set;

        public StyleTranslate(Translate v)
        {
            value = v;
            m_Set = true;
        }

        internal Translate value { get; }
        internal bool isSet => m_Set;

        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
    }

    public interface IStyle
    {
        StyleBackground backgroundImage { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleColor color { get; set; }
        StyleColor unityTextOutlineColor { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleFloat opacity { get; set; }
        StyleFloat unityTextOutlineWidth { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleLength bottom { get; set; }
        StyleLength fontSize { get; set; }
        StyleLength left { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingTop { get; set; }
        StyleLength right { get; set; }
        StyleLength top { get; set; }
        StyleLength width { get; set; }
        StyleRotate rotate { get; set; }
        StyleScale scale { get; set; }
        StyleTranslate translate { get; set; }
    }

    public interface IResolvedStyle
    {
        DisplayStyle display { get; }
    }

    // The values set in code; a change to what places an element (display, position, offsets, width) redoes the layout.
    sealed class InlineStyle : IStyle, IResolvedStyle
    {
        readonly VisualElement m_Owner;
        // Unset inline values read as the Null keyword.
        StyleEnum<DisplayStyle> m_Display = new StyleEnum<DisplayStyle>(StyleKeyword.Null);
        StyleEnum<Position> m_Position;
        StyleLength m_Left, m_Top, m_Width;

        internal InlineStyle(VisualElement owner) => m_Owner = owner;

        /// <summary>
        /// Every property here except display starts as its default struct: keyword Undefined with
        /// a zero value, or, for StyleLength and StyleTranslate, no value set at all. Unity instead
        /// reads an unset inline value with the Null keyword.
        /// </summary>
        public StyleBackground backgroundImage { get; set; }
        public StyleColor backgroundColor { get; set; }
        public StyleColor color { get; set; }
        public StyleColor unityTextOutlineColor { get; set; }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        public StyleEnum<TextAnchor> unityTextAlign { get; set; }
        public StyleEnum<WhiteSpace> whiteSpace { get; set; }
        public StyleFloat opacity { get; set; }
        public StyleFloat unityTextOutlineWidth { get; set; }
        public StyleLength borderBottomLeftRadius { get; set; }
        public StyleLength borderBottomRightRadius { get; set; }
        public StyleLength borderTopLeftRadius { get; set; }
        public StyleLength borderTopRightRadius { get; set; }
        public StyleLength bottom { get; set; }
        public StyleLength fontSize { get; set; }
        public StyleLength paddingBottom { get; set; }
        public StyleLength paddingLeft { get; set; }
        public StyleLength paddingRight { get; set; }
        public StyleLength paddingTop { get; set; }
        public StyleLength right { get; set; }
        public StyleRotate rotate { get; set; }
        public StyleScale scale { get; set; }
        public StyleTranslate translate { get; set; }

        public StyleEnum<DisplayStyle> display
        {
            get => m_Display;
            set { m_Display = value; m_Owner.LayoutChanged(); }
        }

        public StyleEnum<Position> position
        {
            get => m_Position;
            set { m_Position = value; m_Owner.LayoutChanged(); }
        }

        public StyleLength left
        {
            get => m_Left;
            set { m_Left = value; m_Owner.LayoutChanged(); }
        }

        public StyleLength top
        {
            get => m_Top;
            set { m_Top = value; m_Owner.LayoutChanged(); }
        }

        public StyleLength width
        {
            get => m_Width;
            set { m_Width = value; m_Owner.LayoutChanged(); }
        }

        // Resolved display: an inline value wins, else a USS rule of the element's sheets, else flex.
        DisplayStyle IResolvedStyle.display
        {
            get
            {
                if (m_Display.keyword == StyleKeyword.Undefined) return m_Display.value;
                return StyleSheet.DisplayFor(m_Owner) ?? DisplayStyle.Flex;
            }
        }
    }
}
