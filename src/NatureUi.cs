/*
 * Builds uGUI controls in code for the mod's menus: an overlay canvas, panels, labels, buttons,
 * check boxes, a value dropdown, number, text and search fields, and a scroll view, all styled
 * with the shared palette below. The public factories share a small set of private helpers:
 * CreateLabel for every text, WhiteSprite for every Image, CreatePlainButtonObject for buttons and
 * the dropdown, CreateCheckVisual for both toggle kinds, and CreateField for number and text
 * fields. The game's font is looked up from the running scene and cached per active scene, and a
 * donor button from the pause or main menu is cached separately. InvalidateButtonDonor clears both
 * caches so the next lookup starts again.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

namespace PEAKNatureItems
{
    internal static class NatureUi
    {
        /// <summary>
        /// Shared palette as RGBA in the 0..1 range. Callers outside this class can reuse the
        /// internal colors so their widgets match the generated ones.
        /// </summary>
        internal static readonly Color PanelColor = new Color(0.08f, 0.06f, 0.05f, 0.94f);
        internal static readonly Color ButtonColor = new Color(0.1792453f, 0.1253449f, 0.09046815f, 0.7294118f);
        internal static readonly Color ButtonHover = new Color(0.26f, 0.18f, 0.13f, 0.92f);
        internal static readonly Color Cream = new Color(0.95f, 0.93f, 0.88f, 1f);
        internal static readonly Color CreamDim = new Color(0.82f, 0.78f, 0.72f, 0.92f);
        internal static readonly Color AccentOn = new Color(0.55f, 0.42f, 0.22f, 0.95f);
        internal static readonly Color EditedColor = new Color(0.85f, 0.72f, 0.38f, 1f);
        internal static readonly Color FieldWellColor = new Color(0.22f, 0.16f, 0.11f, 1f);
        /// <summary>
        /// Check box colors stay private. ApplyCheckMark repaints the well and the check mark with
        /// these on every state change.
        /// </summary>
        private static readonly Color CheckboxWellColor = new Color(0.12f, 0.09f, 0.07f, 1f);
        private static readonly Color CheckboxOnColor = new Color(0.92f, 0.78f, 0.38f, 1f);

        /// <summary>
        /// Built once by WhiteSprite and reused for every Image created here.
        /// </summary>
        private static Sprite _whiteSprite;
        /// <summary>
        /// Cached result of ResolveButtonDonor. It is cleared by InvalidateButtonDonor, and also by
        /// TryClonePauseButton when cloning throws.
        /// </summary>
        private static GameObject _buttonDonor;
        /// <summary>
        /// The font and the active-scene handle it was found under are cached together. A value of
        /// -1 with a null font means nothing is cached yet.
        /// </summary>
        private static TMP_FontAsset _cachedFont;
        private static int _cachedSceneHandle = -1;

        /// <summary>
        /// Turns root into a screen-space overlay canvas. It reuses a Canvas, CanvasScaler or
        /// GraphicRaycaster already on the object instead of adding a second one, so calling it
        /// twice on the same root is harmless. The extra shader channels are the ones TextMeshPro
        /// shaders read on an overlay canvas.
        /// </summary>
        internal static Canvas CreateOverlayCanvas(GameObject root, int sortingOrder)
        {
            var canvas = root.GetComponent<Canvas>() ?? root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.overrideSorting = true;
            canvas.sortingOrder = sortingOrder;
            canvas.additionalShaderChannels = AdditionalCanvasShaderChannels.TexCoord1 | AdditionalCanvasShaderChannels.Normal | AdditionalCanvasShaderChannels.Tangent;

            // The scaler matches height only, with matchWidthOrHeight set to 1. On a 2560x1440
            // screen the scale is 1440/1080 = 1.33, whatever the width. Layout sizes in this class
            // are therefore in 1080-high reference units.
            var scaler = root.GetComponent<CanvasScaler>() ?? root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 1f;

            // Without a GraphicRaycaster the canvas gets no pointer events, so no button, toggle
            // or field on it could be clicked.
            if (root.GetComponent<GraphicRaycaster>() == null) root.AddComponent<GraphicRaycaster>();
            return canvas;
        }

        /// <summary>
        /// Creates a centred, fixed-size rectangle filled with a solid color. Its raycastTarget is
        /// left on, so clicks on empty parts of the panel stop here instead of reaching whatever
        /// lies behind it.
        /// </summary>
        internal static RectTransform CreatePanel(Transform parent, string name, Vector2 size, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            var img = go.GetComponent<Image>();
            img.sprite = WhiteSprite();
            img.type = Image.Type.Sliced;
            img.color = color;
            img.raycastTarget = true;
            return rt;
        }

        /// <summary>
        /// Creates the single-line TextMeshPro label that every text here is built from. Raycasts
        /// are off so the label never steals clicks from the button or row beneath it. Word
        /// wrapping is off and overflow is allowed, so long text spills past the rect rather than
        /// wrapping or being cut.
        /// </summary>
        internal static TextMeshProUGUI CreateLabel(Transform parent, string name, string text, float fontSize,
            FontStyles style = FontStyles.Normal, TextAlignmentOptions align = TextAlignmentOptions.Left)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer));
            go.transform.SetParent(parent, false);
            var tmp = go.AddComponent<TextMeshProUGUI>();
            tmp.text = text ?? string.Empty;
            tmp.fontSize = fontSize;
            tmp.alignment = align;
            tmp.color = Cream;
            tmp.raycastTarget = false;
            tmp.enableWordWrapping = false;
            tmp.overflowMode = TextOverflowModes.Overflow;
            tmp.maskable = true;
            ApplyFont(tmp);
            // Set after ApplyFont, which resets the style to Normal.
            tmp.fontStyle = style;
            return tmp;
        }

        /// <summary>
        /// The flexible argument applies to height only. A minWidth of 0 or less leaves the width
        /// settings untouched. Otherwise preferredWidth is raised to at least minWidth, so with
        /// minWidth 100 and the LayoutElement default preferredWidth of -1, both end up as 100.
        /// </summary>
        internal static LayoutElement MakeNonCollapsing(GameObject go, float height, float minWidth = 0f, float flexible = 0f)
        {
            // Min and preferred height are equal and flexible height defaults to 0, so a layout
            // group can neither squash this row nor stretch it.
            var le = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            le.minHeight = height;
            le.preferredHeight = height;
            le.flexibleHeight = flexible;
            if (minWidth > 0f)
            {
                le.minWidth = minWidth;
                if (le.preferredWidth < minWidth) le.preferredWidth = minWidth;
            }
            return le;
        }

        /// <summary>
        /// Forwards to CreatePlainButton with the same arguments.
        /// </summary>
        internal static Button CreateButton(Transform parent, string label, UnityEngine.Events.UnityAction onClick, Vector2 preferredSize)
        {
            return CreatePlainButton(parent, label, onClick, preferredSize);
        }

        /// <summary>
        /// Builds a styled button, sizes it through ApplyButtonSize, and re-applies font and
        /// overflow settings to its first TextMeshPro child. Any existing click listeners are
        /// cleared before onClick is attached, so the button fires only the given action, or
        /// nothing when onClick is null.
        /// </summary>
        internal static Button CreatePlainButton(Transform parent, string label, UnityEngine.Events.UnityAction onClick, Vector2 preferredSize)
        {
            var go = CreatePlainButtonObject(parent, label);
            ApplyButtonSize(go, preferredSize);
            var text = go.GetComponentInChildren<TextMeshProUGUI>(true);
            if (text != null)
            {
                text.text = label ?? string.Empty;
                text.overflowMode = TextOverflowModes.Overflow;
                text.maskable = true;
                ApplyFont(text);
            }
            var btn = go.GetComponent<Button>();
            btn.onClick.RemoveAllListeners();
            if (onClick != null) btn.onClick.AddListener(onClick);
            return btn;
        }

        /// <summary>
        /// Builds a full-width row holding a check box and a label, pinned to the top of its parent
        /// and height units tall. The row's Toggle receives clicks anywhere on the row, including
        /// on the label.
        /// </summary>
        internal static Toggle CreateToggle(Transform parent, string label, bool isOn, UnityEngine.Events.UnityAction<bool> onChanged, float height = 28f)
        {
            var go = new GameObject("Toggle_" + Sanitize(label), typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(parent, false);
            PinTopStretch(go.GetComponent<RectTransform>(), height);

            // This near-transparent image covers the whole row. It is the Toggle's target graphic,
            // and because it is still a raycast target, clicks on the label area, whose own
            // raycasts are off, land here.
            var hit = go.GetComponent<Image>();
            hit.sprite = WhiteSprite();
            hit.color = new Color(1f, 1f, 1f, 0.001f);
            hit.raycastTarget = true;

            var rowLayout = go.AddComponent<LayoutElement>();
            rowLayout.minHeight = height;
            rowLayout.preferredHeight = height;
            rowLayout.flexibleHeight = 0f;
            rowLayout.flexibleWidth = 1f;
            rowLayout.minWidth = 160f;

            // The children keep the sizes they set themselves, because childControl is off. The
            // check box is a fixed 22 square, and the label has its own LayoutElement.
            var row = go.AddComponent<HorizontalLayoutGroup>();
            row.spacing = 8f;
            row.childAlignment = TextAnchor.MiddleLeft;
            row.childControlHeight = false;
            row.childControlWidth = false;
            row.childForceExpandHeight = false;
            row.childForceExpandWidth = false;
            row.padding = new RectOffset(2, 4, 2, 2);

            Image wellImg;
            Image borderImg;
            Image checkImg = CreateCheckVisual(go.transform, 22f, out wellImg, out borderImg);

            var labelText = CreateLabel(go.transform, "Label", label, 16f, FontStyles.Normal, TextAlignmentOptions.Left);
            var labelLayout = labelText.gameObject.AddComponent<LayoutElement>();
            labelLayout.minWidth = 120f;
            labelLayout.preferredWidth = 220f;
            labelLayout.flexibleWidth = 1f;
            // Label height is the row height minus 4, which matches the 2-unit top and bottom
            // padding of the row. For example, the default height of 28 gives a 24-unit label.
            labelLayout.minHeight = height - 4f;
            labelLayout.preferredHeight = height - 4f;

            var toggle = go.AddComponent<Toggle>();
            toggle.targetGraphic = hit;
            toggle.graphic = checkImg;
            ApplyToggleColors(toggle);
            // SetIsOnWithoutNotify sets the starting state without calling onChanged. The check
            // mark is then painted directly, because no value-changed event fires for the initial
            // state.
            toggle.SetIsOnWithoutNotify(isOn);
            ApplyCheckMark(wellImg, checkImg, isOn);

            // Each change first repaints the check mark, then forwards to the caller's callback
            // when one was given.
            toggle.onValueChanged.AddListener(v =>
            {
                ApplyCheckMark(wellImg, checkImg, v);
                onChanged?.Invoke(v);
            });
            return toggle;
        }

        /// <summary>
        /// A bare square check box with no label, sized size by size. Unlike CreateToggle, its
        /// Toggle's target graphic is the cream border image, so clicks land on the box itself.
        /// </summary>
        internal static Toggle CreateCheckBox(Transform parent, bool isOn, UnityEngine.Events.UnityAction<bool> onChanged, float size = 22f)
        {
            var go = new GameObject("CheckBox", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            PinBox(go.GetComponent<RectTransform>(), size, size);

            var le = go.AddComponent<LayoutElement>();
            le.preferredWidth = size; le.preferredHeight = size;
            le.minWidth = size; le.minHeight = size;
            le.flexibleWidth = 0f; le.flexibleHeight = 0f;

            Image wellImg, borderImg;
            Image checkImg = CreateCheckVisual(go.transform, size, out wellImg, out borderImg);

            var toggle = go.AddComponent<Toggle>();
            toggle.targetGraphic = borderImg;
            toggle.graphic = checkImg;
            ApplyToggleColors(toggle);
            toggle.SetIsOnWithoutNotify(isOn);
            ApplyCheckMark(wellImg, checkImg, isOn);
            toggle.onValueChanged.AddListener(v =>
            {
                ApplyCheckMark(wellImg, checkImg, v);
                onChanged?.Invoke(v);
            });
            return toggle;
        }

        /// <summary>
        /// Changes a toggle's state without firing its listeners, then repaints it. The well is
        /// found in one of two ways: through the target graphic if that object is named Well, or by
        /// the child paths Border/Well and Well. Both CreateToggle and CreateCheckBox place it at
        /// Border/Well. A null toggle is ignored.
        /// </summary>
        internal static void SetToggleVisual(Toggle toggle, bool isOn)
        {
            if (toggle == null) return;
            toggle.SetIsOnWithoutNotify(isOn);
            Image well = null;
            var bg = toggle.targetGraphic as Image;
            if (bg != null && bg.gameObject.name == "Well") well = bg;
            else
            {
                var wellT = toggle.transform.Find("Border/Well") ?? toggle.transform.Find("Well");
                if (wellT != null) well = wellT.GetComponent<Image>();
            }
            ApplyCheckMark(well, toggle.graphic as Image, isOn);
        }

        /// <summary>
        /// Greys out the label of a CreateToggle row together with the toggle. Check boxes from
        /// CreateCheckBox have no child named Label, so for them only interactable changes.
        /// </summary>
        internal static void SetToggleInteractable(Toggle toggle, bool interactable)
        {
            if (toggle == null) return;
            toggle.interactable = interactable;
            var labelT = toggle.transform.Find("Label");
            if (labelT == null) return;
            var tmp = labelT.GetComponent<TextMeshProUGUI>();
            if (tmp != null) tmp.color = interactable ? Cream : CreamDim;
        }

        /// <summary>
        /// Builds a button that shows the label of the selected value, with a hidden option list
        /// attached to it, and returns the ChoiceDropdown component that owns both. labels and
        /// values are parallel arrays matched by index.
        /// </summary>
        internal static ChoiceDropdown CreateChoiceDropdown(Transform parent, string[] labels, int[] values, int selectedValue,
            Action<int> onChanged, float width = 140f, float height = 34f)
        {
            // Finds the index of selectedValue. When the value is missing the index stays 0. With
            // values {10,20,30}, a selectedValue of 20 gives index 1, and 25 gives index 0, so
            // labels[0] is shown.
            int selectedIndex = 0;
            if (values != null)
                for (int i = 0; i < values.Length; i++)
                    if (values[i] == selectedValue) { selectedIndex = i; break; }
            // When labels is null or too short for the index, the number itself is shown as text.
            string currentLabel = (labels != null && selectedIndex < labels.Length) ? labels[selectedIndex] : selectedValue.ToString();

            var buttonGo = CreatePlainButtonObject(parent, currentLabel);
            ApplyButtonSize(buttonGo, new Vector2(width, height));
            var labelTmp = buttonGo.GetComponentInChildren<TextMeshProUGUI>(true);
            var button = buttonGo.GetComponent<Button>();

            var optionsGo = new GameObject("Options", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            optionsGo.transform.SetParent(buttonGo.transform, false);
            var optionsRt = optionsGo.GetComponent<RectTransform>();
            // The list is pinned by its top-centre to the top edge of the button, and the
            // ContentSizeFitter sets its height to its preferred size, so the list grows downward
            // from the button's top edge as options are added. It starts inactive.
            optionsRt.anchorMin = optionsRt.anchorMax = new Vector2(0.5f, 1f);
            optionsRt.pivot = new Vector2(0.5f, 1f);
            optionsRt.anchoredPosition = Vector2.zero;
            optionsRt.sizeDelta = new Vector2(width, 0f);
            var optionsImg = optionsGo.GetComponent<Image>();
            optionsImg.sprite = WhiteSprite();
            optionsImg.color = FieldWellColor;
            optionsImg.raycastTarget = true;
            var vlg = optionsGo.GetComponent<VerticalLayoutGroup>();
            vlg.spacing = 2f;
            vlg.padding = new RectOffset(4, 4, 4, 4);
            vlg.childAlignment = TextAnchor.UpperCenter;
            vlg.childControlHeight = true;
            vlg.childControlWidth = true;
            vlg.childForceExpandHeight = false;
            vlg.childForceExpandWidth = true;
            var fitter = optionsGo.GetComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            optionsGo.SetActive(false);

            var dd = buttonGo.AddComponent<ChoiceDropdown>();
            dd.Label = labelTmp;
            dd.ListRoot = optionsGo;
            dd.OnChanged = onChanged;
            // Null arrays are replaced by empty ones, so the component always receives non-null
            // Labels and Values.
            dd.Labels = labels ?? new string[0];
            dd.Values = values ?? new int[0];
            dd.SetValue(selectedValue);

            // Clicking the button only calls the dropdown's ToggleOpen. Any earlier listeners are
            // removed first.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(dd.ToggleOpen);
            return dd;
        }

        // ---- check box internals ----

        private static Image CreateCheckVisual(Transform parent, float size, out Image wellImg, out Image borderImg)
        {
            // A cream square forms the outer frame. The Well is inset 2 units inside it and the
            // Check a further 3. For size 22 that gives an 18x18 well and a 12x12 check, which
            // leaves a 2-unit cream border around the well.
            var border = new GameObject("Border", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            border.transform.SetParent(parent, false);
            PinBox(border.GetComponent<RectTransform>(), size, size);
            borderImg = border.GetComponent<Image>();
            borderImg.sprite = WhiteSprite();
            borderImg.color = Cream;
            borderImg.raycastTarget = true;
            var borderLayout = border.AddComponent<LayoutElement>();
            borderLayout.preferredWidth = size; borderLayout.preferredHeight = size;
            borderLayout.minWidth = size; borderLayout.minHeight = size;
            borderLayout.flexibleWidth = 0f; borderLayout.flexibleHeight = 0f;
            borderLayout.ignoreLayout = false;

            var well = new GameObject("Well", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            well.transform.SetParent(border.transform, false);
            Stretch(well.GetComponent<RectTransform>(), 2f, 2f);
            wellImg = well.GetComponent<Image>();
            wellImg.sprite = WhiteSprite();
            wellImg.color = CheckboxWellColor;
            wellImg.raycastTarget = true;

            var check = new GameObject("Check", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            check.transform.SetParent(well.transform, false);
            Stretch(check.GetComponent<RectTransform>(), 3f, 3f);
            var checkImg = check.GetComponent<Image>();
            checkImg.sprite = WhiteSprite();
            checkImg.color = CheckboxOnColor;
            // The check mark does not take raycasts, so clicks pass through it to the well, border
            // or row behind it.
            checkImg.raycastTarget = false;
            return checkImg;
        }

        /// <summary>
        /// Shows the off state by making the check mark fully transparent instead of disabling it,
        /// so the Toggle's own graphic fades keep a live Image to act on. The canvasRenderer alpha
        /// is also set directly so the change shows at once. A null well or a null check is
        /// skipped.
        /// </summary>
        private static void ApplyCheckMark(Image well, Image check, bool isOn)
        {
            if (well != null) well.color = CheckboxWellColor;
            if (check == null) return;
            check.enabled = true;
            check.color = isOn
                ? CheckboxOnColor
                : new Color(CheckboxOnColor.r, CheckboxOnColor.g, CheckboxOnColor.b, 0f);
            check.canvasRenderer.SetAlpha(isOn ? 1f : 0f);
        }

        /// <summary>
        /// Selectable tints multiply the graphic's own color, so white leaves the check box colors
        /// as drawn. Highlighted at 1.06 brightens it slightly on hover, and the disabled alpha of
        /// 0.45 fades the whole box when the toggle is not interactable.
        /// </summary>
        private static void ApplyToggleColors(Toggle toggle)
        {
            var colors = toggle.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1.06f, 1.06f, 1.06f, 1f);
            colors.pressedColor = Color.white;
            colors.selectedColor = Color.white;
            colors.disabledColor = new Color(1f, 1f, 1f, 0.45f);
            toggle.colors = colors;
        }

        /// <summary>
        /// Builds a 36-unit row with a dim label on the left and a number field on the right, and
        /// returns the field. The label takes the spare width through flexibleWidth, while the
        /// field keeps its fixed fieldWidth.
        /// </summary>
        internal static TMP_InputField CreateLabeledNumber(Transform parent, string label, string value, UnityEngine.Events.UnityAction<string> onEndEdit, float fieldWidth = 72f)
        {
            var go = new GameObject("Num_" + Sanitize(label), typeof(RectTransform));
            go.transform.SetParent(parent, false);
            MakeNonCollapsing(go, 36f, 0f);
            var row = AddHorizontalLayout(go, 8f);
            row.childAlignment = TextAnchor.MiddleLeft;
            row.childForceExpandWidth = true;
            var tmp = CreateLabel(go.transform, "Label", label, 16f, FontStyles.Normal, TextAlignmentOptions.Left);
            tmp.color = CreamDim;
            var lbLayout = tmp.gameObject.AddComponent<LayoutElement>();
            lbLayout.flexibleWidth = 1f;
            lbLayout.minWidth = 80f;
            return CreateNumberField(go.transform, value, onEndEdit, fieldWidth, 34f);
        }

        /// <summary>
        /// Accepts whole numbers up to 5 characters, counting a minus sign, such as -9999 or 99999.
        /// The same callback is attached to both onEndEdit and onSubmit. Focusing the field selects
        /// its text, so typing replaces the old number.
        /// </summary>
        internal static TMP_InputField CreateNumberField(Transform parent, string value, UnityEngine.Events.UnityAction<string> onEndEdit, float width, float height = 34f)
        {
            var input = CreateField(parent, "Number", value, string.Empty, width, height, false, TextAlignmentOptions.Center);
            input.contentType = TMP_InputField.ContentType.IntegerNumber;
            input.characterLimit = 5;
            input.onFocusSelectAll = true;
            if (onEndEdit != null)
            {
                input.onEndEdit.AddListener(onEndEdit);
                input.onSubmit.AddListener(onEndEdit);
            }
            return input;
        }

        /// <summary>
        /// A free-text field up to 40 characters that stretches with its layout. No listener is
        /// attached here, so the caller reads or subscribes to the returned field.
        /// </summary>
        internal static TMP_InputField CreateTextField(Transform parent, string placeholder, float minWidth, float height = 36f)
        {
            var input = CreateField(parent, "TextField", string.Empty, placeholder, minWidth, height, true, TextAlignmentOptions.Left);
            input.contentType = TMP_InputField.ContentType.Standard;
            input.characterLimit = 40;
            input.onFocusSelectAll = false;
            return input;
        }

        /// <summary>
        /// Shared builder for number and text fields. It makes a colored well with a LayoutElement,
        /// a clipped text area, a text label and an optional placeholder, and wires them into a
        /// TMP_InputField. The field's width is fixed unless flexWidth is set.
        /// </summary>
        private static TMP_InputField CreateField(Transform parent, string name, string value, string placeholder,
            float width, float height, bool flexWidth, TextAlignmentOptions align)
        {
            var fieldGo = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            fieldGo.transform.SetParent(parent, false);
            PinTopStretch(fieldGo.GetComponent<RectTransform>(), height);
            var fieldImg = fieldGo.GetComponent<Image>();
            fieldImg.sprite = WhiteSprite();
            fieldImg.color = FieldWellColor;
            fieldImg.raycastTarget = true;
            var le = fieldGo.AddComponent<LayoutElement>();
            le.minHeight = height; le.preferredHeight = height;
            le.minWidth = width; le.preferredWidth = width;
            le.flexibleWidth = flexWidth ? 1f : 0f;
            le.flexibleHeight = 0f;

            // RectMask2D on the text area clips text that scrolls past the 8-unit horizontal and
            // 4-unit vertical inset, so long input does not draw outside the field.
            var textArea = new GameObject("Text Area", typeof(RectTransform), typeof(RectMask2D));
            textArea.transform.SetParent(fieldGo.transform, false);
            Stretch(textArea.GetComponent<RectTransform>(), 8f, 4f);

            var textTmp = CreateLabel(textArea.transform, "Text", value ?? string.Empty, 18f, FontStyles.Normal, align);
            Stretch(textTmp.rectTransform, 0f, 0f);
            textTmp.raycastTarget = true;

            TextMeshProUGUI phTmp = null;
            // An empty or null placeholder creates no placeholder object, and input.placeholder is
            // then left null.
            if (!string.IsNullOrEmpty(placeholder))
            {
                phTmp = CreateLabel(textArea.transform, "Placeholder", placeholder, 18f, FontStyles.Italic, align);
                Stretch(phTmp.rectTransform, 0f, 0f);
                phTmp.color = CreamDim;
            }

            var input = fieldGo.AddComponent<TMP_InputField>();
            input.targetGraphic = fieldImg;
            input.textViewport = textArea.GetComponent<RectTransform>();
            input.textComponent = textTmp;
            input.placeholder = phTmp;
            input.text = value ?? string.Empty;
            input.caretColor = Cream;
            input.customCaretColor = true;
            input.selectionColor = new Color(0.45f, 0.35f, 0.2f, 0.45f);
            input.restoreOriginalTextOnEscape = false;
            input.interactable = true;
            // The input field's font asset is copied from its text component, so characters typed
            // later use the same font that CreateLabel applied.
            if (textTmp.font != null) input.fontAsset = textTmp.font;

            var focus = fieldGo.AddComponent<FieldFocusOnClick>();
            focus.Field = input;

            return input;
        }

        /// <summary>
        /// Builds a vertical-only scroll view and returns its content rect through the out
        /// parameter. Content is anchored across the top with a top pivot and starts at zero
        /// height. Its height must therefore come from the caller or from a layout fitter before
        /// anything can scroll.
        /// </summary>
        internal static ScrollRect CreateScrollView(Transform parent, out RectTransform content)
        {
            var go = new GameObject("Scroll", typeof(RectTransform), typeof(Image), typeof(ScrollRect));
            go.transform.SetParent(parent, false);
            var img = go.GetComponent<Image>();
            img.sprite = WhiteSprite();
            img.color = new Color(0.05f, 0.04f, 0.03f, 0.55f);
            var scroll = go.GetComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 40f;

            // The Mask uses the viewport image as its stencil. That image must stay present and
            // opaque for clipping to work, and showMaskGraphic false keeps it from being drawn.
            var vp = new GameObject("Viewport", typeof(RectTransform), typeof(Image), typeof(Mask));
            vp.transform.SetParent(go.transform, false);
            Stretch(vp.GetComponent<RectTransform>(), 0f, 0f);
            var vpImg = vp.GetComponent<Image>();
            vpImg.sprite = WhiteSprite();
            vpImg.color = Color.white;
            vpImg.raycastTarget = true;
            vp.GetComponent<Mask>().showMaskGraphic = false;

            var cont = new GameObject("Content", typeof(RectTransform));
            cont.transform.SetParent(vp.transform, false);
            content = cont.GetComponent<RectTransform>();
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = Vector2.zero;

            scroll.viewport = vp.GetComponent<RectTransform>();
            scroll.content = content;
            return scroll;
        }

        /// <summary>
        /// Like CreateField but with its own darker well. Its callback is attached to
        /// onValueChanged, so it fires on every keystroke rather than when editing ends. The
        /// LayoutElement gives it a fixed 36-unit height and lets it take the spare width.
        /// </summary>
        internal static TMP_InputField CreateSearchField(Transform parent, string placeholder, UnityEngine.Events.UnityAction<string> onChanged)
        {
            var go = new GameObject("Search", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(parent, false);
            var img = go.GetComponent<Image>();
            img.sprite = WhiteSprite();
            img.color = new Color(0.06f, 0.05f, 0.04f, 0.95f);
            var le = go.AddComponent<LayoutElement>();
            le.minHeight = 36f; le.preferredHeight = 36f; le.flexibleWidth = 1f;

            var textArea = new GameObject("Text Area", typeof(RectTransform), typeof(RectMask2D));
            textArea.transform.SetParent(go.transform, false);
            Stretch(textArea.GetComponent<RectTransform>(), 10f, 6f);

            var t = CreateLabel(textArea.transform, "Text", string.Empty, 18f, FontStyles.Normal, TextAlignmentOptions.Left);
            Stretch(t.rectTransform, 0f, 0f);
            t.raycastTarget = true;
            var p = CreateLabel(textArea.transform, "Placeholder", placeholder, 18f, FontStyles.Italic, TextAlignmentOptions.Left);
            Stretch(p.rectTransform, 0f, 0f);
            p.color = CreamDim;

            var input = go.AddComponent<TMP_InputField>();
            input.targetGraphic = img;
            img.raycastTarget = true;
            input.textViewport = textArea.GetComponent<RectTransform>();
            input.textComponent = t;
            input.placeholder = p;
            input.caretColor = Cream;
            input.customCaretColor = true;
            input.selectionColor = new Color(0.45f, 0.35f, 0.2f, 0.45f);
            input.onFocusSelectAll = false;
            input.restoreOriginalTextOnEscape = false;
            input.onValueChanged.AddListener(s => { onChanged?.Invoke(s); });
            if (t.font != null) input.fontAsset = t.font;
            return input;
        }

        /// <summary>
        /// Reuses an existing VerticalLayoutGroup if present. A null padding becomes 12 on every
        /// side. Children are stretched to the full width and sized to their preferred heights.
        /// </summary>
        internal static VerticalLayoutGroup AddVerticalLayout(GameObject go, float spacing, RectOffset padding)
        {
            var vlg = go.GetComponent<VerticalLayoutGroup>() ?? go.AddComponent<VerticalLayoutGroup>();
            vlg.spacing = spacing;
            vlg.padding = padding ?? new RectOffset(12, 12, 12, 12);
            vlg.childAlignment = TextAnchor.UpperCenter;
            vlg.childControlHeight = true;
            vlg.childControlWidth = true;
            vlg.childForceExpandHeight = false;
            vlg.childForceExpandWidth = true;
            return vlg;
        }

        /// <summary>
        /// Reuses an existing HorizontalLayoutGroup if present. Children are sized from their
        /// layout elements but never force-expanded, so only elements with a flexibleWidth take
        /// spare room.
        /// </summary>
        internal static HorizontalLayoutGroup AddHorizontalLayout(GameObject go, float spacing)
        {
            var hlg = go.GetComponent<HorizontalLayoutGroup>() ?? go.AddComponent<HorizontalLayoutGroup>();
            hlg.spacing = spacing;
            hlg.childAlignment = TextAnchor.MiddleLeft;
            hlg.childControlHeight = true;
            hlg.childControlWidth = true;
            hlg.childForceExpandHeight = false;
            hlg.childForceExpandWidth = false;
            return hlg;
        }

        /// <summary>
        /// Fills the parent minus a margin on each side. For example, padX 8 and padY 4 leave an
        /// 8-unit gap left and right and a 4-unit gap top and bottom.
        /// </summary>
        internal static void Stretch(RectTransform rt, float padX = 0f, float padY = 0f)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(padX, padY);
            rt.offsetMax = new Vector2(-padX, -padY);
        }

        /// <summary>
        /// Pins the rect by its left-middle point to the parent's left-middle, at a fixed size.
        /// </summary>
        internal static void PinBox(RectTransform rt, float width, float height)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.sizeDelta = new Vector2(width, height);
            rt.anchoredPosition = Vector2.zero;
        }

        /// <summary>
        /// Spans the full width of the parent, hangs from its top edge, and is height units tall.
        /// </summary>
        internal static void PinTopStretch(RectTransform rt, float height)
        {
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(0f, height);
        }

        /// <summary>
        /// Clears the EventSystem selection, but only when the selected object lies inside a
        /// NatureMenu, so selections elsewhere in the game's UI are left alone. Any exception is
        /// swallowed.
        /// </summary>
        internal static void ReleaseUiFocus()
        {
            try
            {
                var es = EventSystem.current;
                if (es == null) return;
                var current = es.currentSelectedGameObject;
                if (current == null) return;
                if (current.GetComponentInParent<NatureMenu>() == null) return;
                es.SetSelectedGameObject(null);
            }
            catch { }
        }

        /// <summary>
        /// Gives the handle an almost transparent image so it can receive pointer events, and
        /// points a NatureUiDragHandle at target. An existing Image or drag handle on the handle is
        /// reused.
        /// </summary>
        internal static void MakeDraggable(GameObject handle, RectTransform target)
        {
            var img = handle.GetComponent<Image>() ?? handle.AddComponent<Image>();
            img.sprite = WhiteSprite();
            img.color = new Color(1f, 1f, 1f, 0.02f);
            img.raycastTarget = true;
            var drag = handle.GetComponent<NatureUiDragHandle>() ?? handle.AddComponent<NatureUiDragHandle>();
            drag.Target = target;
        }

        /// <summary>
        /// Re-applies the game font under root, including inactive objects. Text that belongs to an
        /// input field is skipped in the first pass and handled by ApplyInputFieldFont instead,
        /// which changes only the font. Those texts, such as an italic placeholder, therefore keep
        /// their style, which ApplyFont would reset to Normal.
        /// </summary>
        internal static void ApplyAllFonts(Transform root)
        {
            if (root == null) return;
            var texts = root.GetComponentsInChildren<TextMeshProUGUI>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                var t = texts[i];
                if (t == null) continue;
                if (t.GetComponentInParent<TMP_InputField>(true) != null) continue;
                ApplyFont(t);
            }
            var inputs = root.GetComponentsInChildren<TMP_InputField>(true);
            for (int i = 0; i < inputs.Length; i++) ApplyInputFieldFont(inputs[i]);
        }

        /// <summary>
        /// Sets the same font on the field's text, its placeholder and its font asset. Nothing
        /// changes when no game font can be found.
        /// </summary>
        internal static void ApplyInputFieldFont(TMP_InputField input)
        {
            if (input == null) return;
            var font = GetGameFont();
            if (font == null) return;
            if (input.textComponent != null) input.textComponent.font = font;
            var ph = input.placeholder as TextMeshProUGUI;
            if (ph != null) ph.font = font;
            input.fontAsset = font;
        }

        /// <summary>
        /// Runs the full donor lookup on a cache miss, so the first call may search the scene.
        /// </summary>
        internal static bool HasPeakButtonDonor() => ResolveButtonDonor() != null;

        /// <summary>
        /// Call this when the scene or menus change, so a destroyed donor button or a font from an
        /// old scene is not reused.
        /// </summary>
        internal static void InvalidateButtonDonor()
        {
            _buttonDonor = null;
            _cachedFont = null;
            _cachedSceneHandle = -1;
        }

        /// <summary>
        /// Leaves the current font in place when no game font is found, but always resets the
        /// style. CreateLabel relies on this and sets the requested style afterwards.
        /// </summary>
        internal static void ApplyFont(TextMeshProUGUI text)
        {
            if (text == null) return;
            var font = GetGameFont();
            if (font != null) text.font = font;
            text.fontStyle = FontStyles.Normal;
        }

        /// <summary>
        /// Created lazily from Unity's built-in white texture and reused for every Image built
        /// here. Images tint it with their own color.
        /// </summary>
        internal static Sprite WhiteSprite()
        {
            if (_whiteSprite != null) return _whiteSprite;
            var tex = Texture2D.whiteTexture;
            _whiteSprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
            _whiteSprite.name = "PLI_WhiteSprite";
            return _whiteSprite;
        }

        // ---- internals ----

        private static GameObject CreatePlainButtonObject(Transform parent, string label)
        {
            // Base object for buttons and the dropdown. It holds an Image and a Button whose color
            // states use the palette, plus a centred label inset 8 by 4 units. The label has
            // raycasts off, so the Image receives the clicks.
            var go = new GameObject("Btn_" + Sanitize(label), typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            var img = go.GetComponent<Image>();
            img.sprite = WhiteSprite();
            img.color = ButtonColor;
            var btn = go.GetComponent<Button>();
            btn.targetGraphic = img;
            var colors = btn.colors;
            colors.normalColor = ButtonColor;
            colors.highlightedColor = ButtonHover;
            colors.pressedColor = AccentOn;
            colors.selectedColor = ButtonHover;
            colors.disabledColor = new Color(0.2f, 0.16f, 0.12f, 0.5f);
            btn.colors = colors;

            var text = CreateLabel(go.transform, "Text", label, 18f, FontStyles.Normal, TextAlignmentOptions.Center);
            Stretch(text.rectTransform, 8f, 4f);
            text.raycastTarget = false;
            return go;
        }

        /// <summary>
        /// Clamps the size to at least 80 by 32 and writes it both to the rect and to the
        /// LayoutElement. Only requested widths of 200 or more become flexible. For example,
        /// (60,20) becomes a fixed 80x32, and (240,40) becomes 240x40 that can grow wider.
        /// </summary>
        private static void ApplyButtonSize(GameObject go, Vector2 preferredSize)
        {
            var rt = go.GetComponent<RectTransform>();
            float width = Mathf.Max(80f, preferredSize.x);
            float height = Mathf.Max(32f, preferredSize.y);
            rt.sizeDelta = new Vector2(width, height);
            var le = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            le.preferredWidth = width;
            le.preferredHeight = height;
            le.minHeight = height;
            le.flexibleWidth = preferredSize.x >= 200f ? 1f : 0f;
        }

        /// <summary>
        /// Instantiates the cached donor button under parent as an active copy. All LocalizedText
        /// components in the copy are destroyed, and child LayoutElements are put back into layout
        /// while the root's own LayoutElement is left as it is. On any exception the donor cache is
        /// cleared and null is returned, so the next call searches again.
        /// </summary>
        private static GameObject TryClonePauseButton(Transform parent, string label)
        {
            try
            {
                var donor = ResolveButtonDonor();
                if (donor == null) return null;
                var go = Object.Instantiate(donor, parent, false);
                go.name = "PLI_Btn_" + Sanitize(label);
                go.SetActive(true);
                // Object.Destroy takes effect at the end of the frame, so these components still
                // exist on the clone until then.
                foreach (var localized in go.GetComponentsInChildren<LocalizedText>(true)) Object.Destroy(localized);
                foreach (var le in go.GetComponentsInChildren<LayoutElement>(true))
                {
                    if (le.gameObject == go) continue;
                    le.ignoreLayout = false;
                }
                return go;
            }
            catch
            {
                _buttonDonor = null;
                return null;
            }
        }

        /// <summary>
        /// Looks for a donor in order, and caches the first hit. First it takes the pause menu's
        /// main page from GUIManager, or finds one in the scene including inactive objects, and
        /// uses its resume button, then its settings button, then its quit button. Failing that, it
        /// uses the first loaded GameObject whose name contains UI_MainMenuButton and that has a
        /// Button. Exceptions in either search are swallowed, and null is returned if both fail.
        /// </summary>
        private static GameObject ResolveButtonDonor()
        {
            if (_buttonDonor != null) return _buttonDonor;
            try
            {
                PauseMenuMainPage pauseMain = null;
                if (GUIManager.instance != null) pauseMain = GUIManager.instance.pauseMenuMainPage;
                if (pauseMain == null) pauseMain = Object.FindFirstObjectByType<PauseMenuMainPage>(FindObjectsInactive.Include);
                if (pauseMain != null)
                {
                    var donorBtn = pauseMain.m_resumeButton ?? pauseMain.m_settingsButton ?? pauseMain.m_quitButton;
                    if (donorBtn != null)
                    {
                        _buttonDonor = donorBtn.gameObject;
                        return _buttonDonor;
                    }
                }
            }
            catch { }
            try
            {
                // Resources.FindObjectsOfTypeAll also returns inactive and non-scene objects, so a
                // match here may be something that is not in the open scene.
                var all = Resources.FindObjectsOfTypeAll<GameObject>();
                for (int i = 0; i < all.Length; i++)
                {
                    var go = all[i];
                    if (go == null || go.name == null) continue;
                    if (go.name.IndexOf("UI_MainMenuButton", StringComparison.Ordinal) < 0) continue;
                    if (go.GetComponent<Button>() == null) continue;
                    _buttonDonor = go;
                    return _buttonDonor;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// The cached font is valid only while the active scene handle matches, so a scene change
        /// triggers a new lookup. That lookup prefers the first TextMeshPro text under GUIManager,
        /// then any TextMeshPro text in the scene including inactive ones.
        /// </summary>
        private static TMP_FontAsset GetGameFont()
        {
            int sceneHandle = SceneManager.GetActiveScene().handle;
            if (_cachedFont != null && _cachedSceneHandle == sceneHandle) return _cachedFont;

            try
            {
                if (GUIManager.instance != null)
                {
                    var src = GUIManager.instance.GetComponentInChildren<TextMeshProUGUI>(true);
                    if (src != null && src.font != null)
                    {
                        _cachedFont = src.font;
                        _cachedSceneHandle = sceneHandle;
                        return _cachedFont;
                    }
                }
            }
            catch { }
            try
            {
                var any = Object.FindFirstObjectByType<TextMeshProUGUI>(FindObjectsInactive.Include);
                if (any != null && any.font != null)
                {
                    _cachedFont = any.font;
                    _cachedSceneHandle = sceneHandle;
                    return _cachedFont;
                }
            }
            catch { }
            // If both lookups fail, the last cached font is returned, even if it came from an
            // earlier scene, or null. The stored scene handle is not updated, so the next call
            // tries again.
            return _cachedFont;
        }

        /// <summary>
        /// Used only to build GameObject names. Every character that is not a letter or digit
        /// becomes an underscore, so "Max Items:" becomes "Max_Items_". Null or empty input gives
        /// "Btn".
        /// </summary>
        private static string Sanitize(string s)
        {
            if (string.IsNullOrEmpty(s)) return "Btn";
            var chars = s.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (!char.IsLetterOrDigit(chars[i])) chars[i] = '_';
            }
            return new string(chars);
        }
    }
}
