// Stand-in for UI Toolkit's controls (UnityEngine.UIElements): text elements, buttons (clicked on ClickEvent or
// NavigationSubmitEvent), value fields sending ChangeEvent<T> while in a panel (text field, toggle, sliders,
// dropdown), scroll view, image and template container.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is CallbackEventHandler handler)) return false;
            handler.RegisterCallback(callback);
            return true;
        }

        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is CallbackEventHandler handler)) return false;
            handler.UnregisterCallback(callback);
            return true;
        }
    }

    public class BindableElement : VisualElement
    {
    }

    public class TemplateContainer : BindableElement
    {
    }

    public class TextElement : BindableElement, INotifyValueChanged<string>
    {
        string m_Text = string.Empty;

        public bool enableRichText { get; set; } = true;

        public virtual string text
        {
            get => m_Text;
            set => ((INotifyValueChanged<string>)this).value = value;
        }

        string INotifyValueChanged<string>.value
        {
            get => m_Text;
            set
            {
                string previous = m_Text;
                if (previous == (value ?? string.Empty)) return;
                m_Text = value ?? string.Empty;
                if (panel != null) EventBase.Dispatch(new ChangeEvent<string> { previousValue = previous, newValue = m_Text }, this);
            }
        }

        void INotifyValueChanged<string>.SetValueWithoutNotify(string newValue) => m_Text = newValue ?? string.Empty;
    }

    public class Label : TextElement
    {
        public Label()
        {
        }

        public Label(string text) => ((INotifyValueChanged<string>)this).SetValueWithoutNotify(text);
    }

    public class Button : TextElement
    {
        public Button()
        {
            RegisterCallback<ClickEvent>(OnClick);
            RegisterCallback<NavigationSubmitEvent>(OnSubmit);
        }

        public Button(Action clickEvent) : this() => clicked += clickEvent;

        public event Action clicked;

        internal override bool canGrabFocus => true;

        void OnClick(ClickEvent evt) => Press();

        void OnSubmit(NavigationSubmitEvent evt) => Press();

        void Press()
        {
            if (enabledInHierarchy) clicked?.Invoke();
        }
    }

    public abstract class BaseField<TValueType> : BindableElement, INotifyValueChanged<TValueType>
    {
        TValueType m_Value;

        // The UXML label attribute; shown by the player's tree printout.
        internal string label { get; set; }

        internal override bool canGrabFocus => true;

        public virtual TValueType value
        {
            get => m_Value;
            set
            {
                TValueType previous = m_Value;
                SetValueWithoutNotify(value);
                if (EqualityComparer<TValueType>.Default.Equals(previous, m_Value) || panel == null) return;
                EventBase.Dispatch(new ChangeEvent<TValueType> { previousValue = previous, newValue = m_Value }, this);
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) => m_Value = Coerce(newValue);

        internal virtual TValueType Coerce(TValueType newValue) => newValue;
    }

    public abstract class TextInputBaseField<TValueType> : BaseField<TValueType>
    {
        public bool isPasswordField { get; set; }
        public int maxLength { get; set; } = -1;
    }

    public class TextField : TextInputBaseField<string>
    {
        public TextField() => SetValueWithoutNotify(string.Empty);

        public bool multiline { get; set; }

        internal override string Coerce(string newValue)
        {
            newValue ??= string.Empty;
            return maxLength >= 0 && newValue.Length > maxLength ? newValue.Substring(0, maxLength) : newValue;
        }
    }

    public class Toggle : BaseField<bool>
    {
        public Toggle()
        {
            RegisterCallback<ClickEvent>(OnClick);
            RegisterCallback<NavigationSubmitEvent>(OnSubmit);
        }

        void OnClick(ClickEvent evt) => Flip();

        void OnSubmit(NavigationSubmitEvent evt) => Flip();

        void Flip()
        {
            if (enabledInHierarchy) value = !value;
        }
    }

    public abstract class BaseSlider<TValueType> : BaseField<TValueType> where TValueType : IComparable<TValueType>
    {
        /// <summary>
        /// The bounds are internal in this stub, whereas Unity's sliders expose lowValue and
        /// highValue publicly.
        /// </summary>
        internal TValueType lowValue { get; set; }
        internal TValueType highValue { get; set; }

        internal override TValueType Coerce(TValueType newValue)
        {
            TValueType low = lowValue.CompareTo(highValue) <= 0 ? lowValue : highValue;
            TValueType high = lowValue.CompareTo(highValue) <= 0 ? highValue : lowValue;
            if (newValue.CompareTo(low) < 0) return low;
            return newValue.CompareTo(high) > 0 ? high : newValue;
        }
    }

    public class Slider : BaseSlider<float>
    {
        public Slider() => highValue = 10f;
    }

    public class SliderInt : BaseSlider<int>
    {
        public SliderInt() => highValue = 10;
    }

    public abstract class PopupField<T> : BaseField<T>
    {
        List<T> m_Choices = new List<T>();

        public List<T> choices
        {
            get => m_Choices;
            set => m_Choices = value ?? new List<T>();
        }

        public int index
        {
            get => m_Choices.IndexOf(value);
            set => this.value = value >= 0 && value < m_Choices.Count ? m_Choices[value] : default;
        }
    }

    public class DropdownField : PopupField<string>
    {
    }

    public static class GenericDropdownMenu
    {
        public static readonly string ussClassName = "unity-base-dropdown";
    }

    public class ScrollView : VisualElement
    {
        readonly VisualElement m_Content;

        public ScrollView()
        {
            m_Content = new VisualElement { name = "unity-content-container" };
            HierarchyInsert(0, m_Content);
        }

        public override VisualElement contentContainer => m_Content;

        /// <summary>
        /// The offset is only stored here, while Unity clamps it to the scrollable range and moves
        /// the content.
        /// </summary>
        public Vector2 scrollOffset { get; set; }
    }

    public class Image : VisualElement
    {
        public Texture image { get; set; }
        public ScaleMode scaleMode { get; set; } = ScaleMode.ScaleToFit;
    }
}
