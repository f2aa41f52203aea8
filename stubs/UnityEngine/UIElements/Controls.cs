// Stand-in for UnityEngine.UIElements' controls: Label, Button, TextField, Toggle, DropdownField, ScrollView, TemplateContainer.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = string.Empty;
        public bool enableRichText { get; set; } = true;
        internal override void SetAttribute(string key, string value)
        {
            if (key == "text") text = value;
            else if (key == "enable-rich-text") enableRichText = bool.Parse(value);
            else base.SetAttribute(key, value);
        }
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    // Like the engine's Clickable, a left press released on the button invokes clicked.
    public class Button : TextElement
    {
        public event Action clicked;
        public Button() : this(null) { }
        public Button(Action clickEvent)
        {
            focusable = true;
            if (clickEvent != null) clicked += clickEvent;
            // Any left pointer-up on the button clicks it here, even one whose pointer-down began
            // elsewhere. Unity's Clickable also needs the press to have started on the button.
            RegisterCallback<PointerUpEvent>(e => { if (e.button == 0 && enabledInHierarchy) clicked?.Invoke(); });
        }
    }

    public class TemplateContainer : VisualElement { }

    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        TValueType _value;
        protected BaseField(string label) { this.label = label; focusable = true; }
        public string label { get; set; }
        // As in the engine, a change event is sent only while the field is on a panel.
        public virtual TValueType value
        {
            get => _value;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(_value, value)) return;
                TValueType previous = _value;
                SetValueWithoutNotify(value);
                if (panel != null) SendEvent(new ChangeEvent<TValueType> { previousValue = previous, newValue = _value });
            }
        }
        public virtual void SetValueWithoutNotify(TValueType newValue) => _value = newValue;
        internal override void SetAttribute(string key, string value)
        {
            if (key == "label") label = value;
            else base.SetAttribute(key, value);
        }
    }

    public class TextField : BaseField<string>
    {
        public TextField() : this(null) { }
        public TextField(string label) : base(label)
        {
            SetValueWithoutNotify(string.Empty);
            // A focused field takes the typed characters, as the engine's text fields do.
            RegisterCallback<KeyDownEvent>(e => { if (e.character != '\0' && !char.IsControl(e.character)) value += e.character; });
        }
        public int maxLength { get; set; } = -1;
        public bool isPasswordField { get; set; }
        public override void SetValueWithoutNotify(string newValue)
        {
            newValue ??= string.Empty;
            if (maxLength >= 0 && newValue.Length > maxLength) newValue = newValue.Substring(0, maxLength);
            base.SetValueWithoutNotify(newValue);
        }
        /// <summary>
        /// The body is empty, so no text is selected. Unity's SelectRange sets the cursor and the
        /// selection.
        /// </summary>
        public void SelectRange(int cursorIndex, int selectionIndex) { }
        internal override void SetAttribute(string key, string value)
        {
            switch (key)
            {
                case "value": SetValueWithoutNotify(value); break;
                case "max-length": maxLength = int.Parse(value); break;
                case "password": isPasswordField = bool.Parse(value); break;
                default: base.SetAttribute(key, value); break;
            }
        }
    }

    public class Toggle : BaseField<bool>
    {
        public Toggle() : this(null) { }
        public Toggle(string label) : base(label)
        {
            // Any left pointer-up flips the value here, even one whose press began elsewhere.
            // Unity's Toggle flips only on a click that starts and ends on it.
            RegisterCallback<PointerUpEvent>(e => { if (e.button == 0 && enabledInHierarchy) value = !value; });
        }
        internal override void SetAttribute(string key, string value)
        {
            if (key == "value") SetValueWithoutNotify(bool.Parse(value));
            else base.SetAttribute(key, value);
        }
    }

    public class DropdownField : BaseField<string>
    {
        public DropdownField() : this(null) { }
        public DropdownField(string label) : base(label) { }
        public List<string> choices { get; set; } = new List<string>();
        public int index
        {
            get => choices.IndexOf(value);
            set => this.value = value >= 0 && value < choices.Count ? choices[value] : null;
        }
        internal override void SetAttribute(string key, string value)
        {
            switch (key)
            {
                case "choices": choices = new List<string>(Array.ConvertAll(value.Split(','), c => c.Trim())); break;
                case "index": index = int.Parse(value); break;
                case "value": SetValueWithoutNotify(value); break;
                default: base.SetAttribute(key, value); break;
            }
        }
    }

    // The children it is given go into contentContainer; nothing scrolls.
    public class ScrollView : VisualElement
    {
        readonly VisualElement _content = new VisualElement { name = "unity-content-container" };
        public ScrollView() { AddHierarchy(_content); }
        public override VisualElement contentContainer => _content;
        public Vector2 scrollOffset { get; set; }
    }
}
