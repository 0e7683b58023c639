// Stand-in for TextMeshPro (TMPro), written for this project: text labels that keep their
// text, colour, font and style, and an input field with the events the plug-in listens to.
// Nothing is rendered. TypeText is a stand-in extra that types into a field and presses Enter.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        LowerCase = 8,
        UpperCase = 16
    }

    public enum TextAlignmentOptions
    {
        TopLeft,
        Top,
        TopRight,
        Left,
        Center,
        Right,
        BottomLeft,
        Bottom,
        BottomRight
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis,
        Masking,
        Truncate
    }

    public partial class TMP_FontAsset : ScriptableObject
    {
    }

    public partial class TMP_Text : MaskableGraphic
    {
        [SerializeField]
        private string _text = string.Empty;
        public float fontSize = 36f;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping = true;
        public TextOverflowModes overflowMode;
        public TMP_FontAsset font;

        public string text
        {
            get { return _text; }
            set { _text = value ?? string.Empty; }
        }
    }

    public partial class TextMeshProUGUI : TMP_Text
    {
    }

    public partial class TMP_InputField : Selectable, IPointerClickHandler
    {
        public enum ContentType
        {
            Standard,
            Autocorrected,
            IntegerNumber,
            DecimalNumber,
            Alphanumeric,
            Name,
            EmailAddress,
            Password,
            Pin,
            Custom
        }

        public class OnChangeEvent : UnityEvent<string>
        {
        }

        public class SubmitEvent : UnityEvent<string>
        {
        }

        [SerializeField]
        private string _text = string.Empty;
        [NonSerialized]
        private bool _focused;
        public ContentType contentType;
        public int characterLimit;
        public bool onFocusSelectAll = true;
        public RectTransform textViewport;
        public TMP_Text textComponent;
        public Graphic placeholder;
        public Color caretColor = Color.white;
        public bool customCaretColor;
        public Color selectionColor;
        public bool restoreOriginalTextOnEscape = true;
        public TMP_FontAsset fontAsset;
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public SubmitEvent onEndEdit = new SubmitEvent();
        public SubmitEvent onSubmit = new SubmitEvent();

        public string text
        {
            get { return _text; }
            set
            {
                string v = value ?? string.Empty;
                // Unlike TMP's own text setter, which cuts the text to characterLimit, this one
                // applies no character limit and no content-type check.
                if (v == _text)
                    return;
                SetTextWithoutNotify(v);
                onValueChanged.Invoke(_text);
            }
        }

        public bool isFocused
        {
            get { return _focused; }
        }

        public void SetTextWithoutNotify(string input)
        {
            _text = input ?? string.Empty;
            if (textComponent != null)
                textComponent.text = _text;
        }

        public void ActivateInputField()
        {
            // isFocused turns true at once here, whereas TMP's field only starts editing on its
            // next update.
            _focused = true;
            Select();
        }

        /// <summary>Ends editing: a focused field raises onEndEdit and gives up the selection.</summary>
        public void DeactivateInputField()
        {
            if (!_focused)
                return;
            _focused = false;
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                EventSystem.current.SetSelectedGameObject(null);
            onEndEdit.Invoke(_text);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            // This stub ignores the pointer button, so any click focuses the field; TMP's field
            // reacts only to the left button.
            if (IsActive() && IsInteractable())
                ActivateInputField();
        }

        /// <summary>
        /// Stand-in extra: focuses the field, replaces its text by typing each character (the
        /// content type and character limit apply), then presses Enter: onSubmit, then onEndEdit.
        /// </summary>
        public bool TypeText(string typed)
        {
            if (!IsActive() || !IsInteractable())
                return false;
            ActivateInputField();
            text = string.Empty;
            foreach (char c in typed ?? string.Empty)
            {
                if (characterLimit > 0 && _text.Length >= characterLimit)
                    break;
                // Only IntegerNumber filters characters here: digits are kept, and so is a minus
                // as the first character, so "-1a2" gives "-12". Every other content type lets
                // each character through, and each kept character goes through the text setter, so
                // onValueChanged fires once per character.
                if (contentType == ContentType.IntegerNumber && !char.IsDigit(c) && !(c == '-' && _text.Length == 0))
                    continue;
                text = _text + c;
            }
            _focused = false;
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                EventSystem.current.SetSelectedGameObject(null);
            onSubmit.Invoke(_text);
            onEndEdit.Invoke(_text);
            return true;
        }
    }
}
