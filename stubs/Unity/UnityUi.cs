// Stand-in for UnityEngine.UI and UnityEngine.EventSystems, written for this project. Nothing
// is drawn or laid out: graphics and layout components keep the values set on them. Buttons
// and toggles react to pointer clicks, and EventSystem.Click delivers a click to every
// IPointerClickHandler on the clicked object, as Unity's event system does.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler
    {
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IPointerDownHandler : IEventSystemHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IBeginDragHandler : IEventSystemHandler
    {
        void OnBeginDrag(PointerEventData eventData);
    }

    public interface IDragHandler : IEventSystemHandler
    {
        void OnDrag(PointerEventData eventData);
    }

    public class BaseEventData
    {
        /// <summary>
        /// Unlike Unity, which keeps the given event system on the event data, this stub ignores
        /// the argument.
        /// </summary>
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }

    public class PointerEventData : BaseEventData
    {
        public Vector2 position;
        public Vector2 delta;
        public int clickCount = 1;
        public GameObject pointerPress;

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }
    }

    public partial class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake()
        {
        }

        protected virtual void OnEnable()
        {
        }

        protected virtual void OnDisable()
        {
        }

        public virtual bool IsActive()
        {
            return isActiveAndEnabled;
        }
    }

    public partial class EventSystem : UIBehaviour
    {
        private GameObject _selected;

        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject
        {
            get { return _selected; }
        }

        /// <summary>
        /// Only the reference is stored here. Unity also sends deselect and select events to the
        /// old and new objects, which this stub never does.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            _selected = selected;
        }

        protected override void OnEnable()
        {
            current = this;
        }

        protected override void OnDisable()
        {
            if (current == this)
                current = null;
        }

        /// <summary>
        /// Stand-in extra: a pointer click on an object. The press goes to the nearest object, it
        /// or a parent, that handles clicks, and the click to every IPointerClickHandler on it.
        /// Returns false when the object is inactive or nothing handles the click.
        /// </summary>
        public static bool Click(GameObject target)
        {
            if (target == null || !target.activeInHierarchy)
                return false;
            PointerEventData data = new PointerEventData(current);
            for (Transform t = target.transform; t != null; t = t.parent)
            {
                IPointerClickHandler[] handlers = t.gameObject.GetComponents<IPointerClickHandler>();
                if (handlers.Length == 0)
                    continue;
                data.pointerPress = t.gameObject;
                foreach (IPointerDownHandler down in t.gameObject.GetComponents<IPointerDownHandler>())
                {
                    if (!(down is Behaviour b) || b.isActiveAndEnabled)
                        down.OnPointerDown(data);
                }
                bool delivered = false;
                foreach (IPointerClickHandler handler in handlers)
                {
                    if (handler is Behaviour b && !b.isActiveAndEnabled)
                        continue;
                    handler.OnPointerClick(data);
                    delivered = true;
                }
                return delivered;
            }
            return false;
        }
    }
}

namespace UnityEngine.UI
{
    public partial class CanvasRenderer : Component
    {
        private float _alpha = 1f;

        public void SetAlpha(float alpha)
        {
            _alpha = alpha;
        }

        public float GetAlpha()
        {
            return _alpha;
        }
    }

    public partial class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;

        public RectTransform rectTransform
        {
            get { return transform as RectTransform; }
        }

        public CanvasRenderer canvasRenderer
        {
            get { return GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>(); }
        }
    }

    public partial class MaskableGraphic : Graphic
    {
        public bool maskable = true;
    }

    public partial class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple,
            Sliced,
            Tiled,
            Filled
        }

        public Sprite sprite;
        public Type type;
    }

    public struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;
        public Color pressedColor;
        public Color selectedColor;
        public Color disabledColor;
        public float colorMultiplier;
        public float fadeDuration;

        public static ColorBlock defaultColorBlock
        {
            get
            {
                return new ColorBlock
                {
                    normalColor = Color.white,
                    highlightedColor = Color.white,
                    pressedColor = Color.white,
                    selectedColor = Color.white,
                    disabledColor = Color.white,
                    colorMultiplier = 1f,
                    fadeDuration = 0.1f
                };
            }
        }
    }

    public partial class Selectable : UIBehaviour, IPointerDownHandler
    {
        public enum Transition
        {
            None,
            ColorTint,
            SpriteSwap,
            Animation
        }

        public bool interactable = true;
        public Transition transition = Transition.ColorTint;
        public ColorBlock colors = ColorBlock.defaultColorBlock;
        public Graphic targetGraphic;

        /// <summary>
        /// Unity's version also returns false when a parent CanvasGroup blocks interaction. This
        /// stub returns only the interactable flag.
        /// </summary>
        public virtual bool IsInteractable()
        {
            return interactable;
        }

        public virtual void Select()
        {
            if (EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject);
        }

        /// <summary>
        /// Unity also skips pointers other than the left button, plays the pressed transition and
        /// respects the navigation mode. This stub only selects the object.
        /// </summary>
        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (IsActive() && IsInteractable())
                Select();
        }
    }

    public partial class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        /// <summary>
        /// The pointer button is ignored here, so any press invokes onClick. Unity reacts only to
        /// the left button.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (IsActive() && IsInteractable())
                onClick.Invoke();
        }
    }

    public partial class Toggle : Selectable, IPointerClickHandler
    {
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        [SerializeField]
        private bool _isOn;
        public Graphic graphic;
        public ToggleEvent onValueChanged = new ToggleEvent();

        public bool isOn
        {
            get { return _isOn; }
            // The value is stored and the event fires, but this stub has no toggle group. Unity's
            // setter also updates the group and shows or hides the checkmark graphic.
            set
            {
                if (_isOn == value)
                    return;
                _isOn = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value)
        {
            _isOn = value;
        }

        /// <summary>
        /// Unity also reacts only to the left mouse button. This stub flips on every click.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (IsActive() && IsInteractable())
                isOn = !isOn;
        }
    }

    public partial class LayoutElement : UIBehaviour
    {
        public float minWidth = -1f;
        public float minHeight = -1f;
        public float preferredWidth = -1f;
        public float preferredHeight = -1f;
        public float flexibleWidth = -1f;
        public float flexibleHeight = -1f;
        public bool ignoreLayout;
    }

    public class RectOffset
    {
        public int left;
        public int right;
        public int top;
        public int bottom;

        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }

    public partial class LayoutGroup : UIBehaviour
    {
        public RectOffset padding = new RectOffset();
        public TextAnchor childAlignment;
    }

    public partial class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childForceExpandWidth = true;
        public bool childForceExpandHeight = true;
        public bool childControlWidth = true;
        public bool childControlHeight = true;
    }

    public partial class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public partial class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public partial class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode
        {
            Unconstrained,
            MinSize,
            PreferredSize
        }

        public FitMode horizontalFit;
        public FitMode verticalFit;
    }

    public partial class ScrollRect : UIBehaviour
    {
        public enum MovementType
        {
            Unrestricted,
            Elastic,
            Clamped
        }

        public bool horizontal = true;
        public bool vertical = true;
        public MovementType movementType = MovementType.Elastic;
        public float scrollSensitivity = 1f;
        public RectTransform viewport;
        public RectTransform content;
    }

    public partial class Mask : UIBehaviour
    {
        public bool showMaskGraphic = true;
    }

    public partial class RectMask2D : UIBehaviour
    {
    }

    public partial class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize,
            ConstantPhysicalSize
        }

        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new Vector2(800f, 600f);
        public float matchWidthOrHeight;
    }

    public partial class GraphicRaycaster : UIBehaviour
    {
    }
}
