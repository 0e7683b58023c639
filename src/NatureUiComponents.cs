/*
 * Supplies the behaviours for a custom settings UI: plain holder components for pool and loot
 * rows, a popup choice list, click-to-focus for input fields and a drag handle. ChoiceDropdown
 * maps parallel label and value arrays to a shown label. Opening it moves its list and a
 * near-invisible full-screen blocker under the root canvas, rebuilds one button per option and
 * places the list under the field. Picking an option or clicking the blocker closes the list. A
 * shared static reference keeps at most one list open at a time.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PEAKNatureItems
{
    /// <summary>
    /// Holds references for one pool row; it has no behaviour of its own.
    /// </summary>
    internal sealed class PoolRow : MonoBehaviour
    {
        internal SpawnPool Pool;
        internal TMPro.TextMeshProUGUI NameLabel;
        internal TMPro.TextMeshProUGUI MetaLabel;
    }

    /// <summary>
    /// Per-item row state: the item id, its enabled flag and the controls that edit it.
    /// </summary>
    internal sealed class LootItemRow : MonoBehaviour
    {
        internal ushort ItemId;
        internal bool Enabled;
        internal Toggle EnabledToggle;
        internal TMPro.TMP_InputField WeightField;
        internal TMPro.TextMeshProUGUI NameLabel;
        internal TMPro.TextMeshProUGUI OddsLabel;
    }

    internal sealed class ChoiceDropdown : MonoBehaviour
    {
        /// <summary>
        /// Shared by all dropdowns, so opening one list first closes whichever other list is
        /// showing.
        /// </summary>
        internal static ChoiceDropdown OpenInstance;
        internal TMPro.TextMeshProUGUI Label;
        internal GameObject ListRoot;
        internal Action<int> OnChanged;
        /// <summary>
        /// Labels and Values are read as pairs by index; entries past the shorter array are
        /// ignored.
        /// </summary>
        internal string[] Labels = Array.Empty<string>();
        internal int[] Values = Array.Empty<int>();
        internal int Value;

        private GameObject _blocker;

        /// <summary>
        /// Uses the first matching pair. With Values {0,5} and Labels {"Off","High"}, SetValue(5)
        /// shows "High", while SetValue(7) shows "7". Value is stored even when there is no Label.
        /// </summary>
        public void SetValue(int value)
        {
            Value = value;
            if (Label == null) return;
            for (int i = 0; i < Values.Length && i < Labels.Length; i++)
            {
                if (Values[i] == value) { Label.text = Labels[i]; return; }
            }
            Label.text = value.ToString();
        }

        public void ToggleOpen()
        {
            if (ListRoot == null) return;
            if (ListRoot.activeSelf) { Close(); return; }

            if (OpenInstance != null && OpenInstance != this) OpenInstance.Close();

            // The list is moved, filled and placed before it is activated, so it first appears
            // already in position.
            AttachToOverlay();
            RebuildOptions();
            PositionList();
            if (_blocker != null) _blocker.SetActive(true);
            ListRoot.SetActive(true);
            ListRoot.transform.SetAsLastSibling();
            OpenInstance = this;
        }

        /// <summary>
        /// The static reference is cleared before Close runs, so it is released even if Close
        /// throws; any exception is swallowed.
        /// </summary>
        internal static void CloseOpen()
        {
            ChoiceDropdown open = OpenInstance;
            OpenInstance = null;
            if (open == null) return;
            try { open.Close(); } catch { }
        }

        public void Close()
        {
            if (ListRoot != null) ListRoot.SetActive(false);
            if (_blocker != null) _blocker.SetActive(false);
            if (OpenInstance == this) OpenInstance = null;
        }

        /// <summary>
        /// The list and blocker live under the canvas rather than under this field, so they would
        /// not hide with it unless closed here.
        /// </summary>
        private void OnDisable()
        {
            Close();
        }

        private void AttachToOverlay()
        {
            Canvas canvas = GetComponentInParent<Canvas>();
            if (canvas != null) canvas = canvas.rootCanvas;
            Transform host = canvas != null ? canvas.transform : transform.root;

            // Built once and reused. Its alpha of 0.01 is nearly invisible but still takes
            // raycasts, so a click anywhere outside the list closes it.
            if (_blocker == null)
            {
                _blocker = new GameObject("PLI_ChoiceBlocker",
                    typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
                Image img = _blocker.GetComponent<Image>();
                img.sprite = NatureUi.WhiteSprite();
                img.color = new Color(0f, 0f, 0f, 0.01f);
                img.raycastTarget = true;
                Button b = _blocker.GetComponent<Button>();
                b.transition = Selectable.Transition.None;
                b.onClick.AddListener(Close);
            }
            _blocker.transform.SetParent(host, false);
            NatureUi.Stretch(_blocker.GetComponent<RectTransform>(), 0f, 0f);
            // The blocker goes last, then the list after it, so the list draws on top and gets
            // clicks before the blocker.
            _blocker.transform.SetAsLastSibling();

            ListRoot.transform.SetParent(host, false);
            ListRoot.transform.SetAsLastSibling();
        }

        private void PositionList()
        {
            RectTransform field = transform as RectTransform;
            RectTransform list = ListRoot.GetComponent<RectTransform>();
            if (field == null || list == null) return;

            Vector3[] c = new Vector3[4];
            field.GetWorldCorners(c); // 0=BL,1=TL,2=TR,3=BR in world space
            // Corners 1 and 2 are top-left and top-right, so this is the field's top centre.
            Vector3 topCenter = (c[1] + c[2]) * 0.5f;

            // The pivot is set to top centre, so the position set below puts the list's top edge
            // at the field's top. The width is at least 120: an 80-wide field gets a 120-wide
            // list.
            list.anchorMin = list.anchorMax = new Vector2(0.5f, 0.5f);
            list.pivot = new Vector2(0.5f, 1f); // grows downward from field
            list.position = topCenter;
            list.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,
                Mathf.Max(120f, field.rect.width));
        }

        private void RebuildOptions()
        {
            if (ListRoot == null) return;
            for (int i = ListRoot.transform.childCount - 1; i >= 0; i--)
                Destroy(ListRoot.transform.GetChild(i).gameObject);

            int count = Mathf.Min(Labels.Length, Values.Length);
            for (int i = 0; i < count; i++)
            {
                // Per-iteration copies give each button's callback its own value and not the
                // shared loop variable.
                int pick = Values[i];
                string text = Labels[i];
                NatureUi.CreatePlainButton(ListRoot.transform, text, () => Pick(pick), new Vector2(140f, 30f));
            }
        }

        private void Pick(int value)
        {
            SetValue(value);
            Close();
            // Listeners receive the stored value after the list has already closed.
            if (OnChanged != null) OnChanged(Value);
        }
    }

    // Clicking anywhere on an input field focuses it.
    internal sealed class FieldFocusOnClick : MonoBehaviour, IPointerClickHandler
    {
        internal TMPro.TMP_InputField Field;

        public void OnPointerClick(UnityEngine.EventSystems.PointerEventData eventData)
        {
            // Clicks on inactive or non-interactable fields are ignored.
            if (Field == null || !Field.IsActive() || !Field.interactable) return;
            Field.ActivateInputField();
            Field.Select();
        }
    }

    // Drag handle that moves a RectTransform.
    internal sealed class NatureUiDragHandle : MonoBehaviour, IBeginDragHandler, IDragHandler, IPointerDownHandler
    {
        internal RectTransform Target;

        public void OnPointerDown(PointerEventData eventData) { }
        public void OnBeginDrag(PointerEventData eventData) { }

        public void OnDrag(PointerEventData eventData)
        {
            if (Target == null || eventData == null) return;
            // The pointer's screen-space delta is added to anchoredPosition unchanged, with no
            // conversion for canvas scale.
            Target.anchoredPosition += eventData.delta;
        }
    }
}
