// Stand-in for Unity's UI package (UnityEngine.UI, UnityEngine.Events, UnityEngine.EventSystems):
// events with runtime listeners, sliders that notify on value and not on SetValueWithoutNotify,
// toggles with their group, buttons with onClick, images, scroll views and masks. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        /// <summary>
        /// Always 0 here, since this stub has no Inspector-wired listeners; Unity returns the
        /// number of persistent listeners set up in the editor.
        /// </summary>
        public int GetPersistentEventCount() => 0;
        public abstract int ListenerCount { get; }
    }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void RemoveListener(UnityAction call) => _listeners.Remove(call);
        public void RemoveAllListeners() => _listeners.Clear();
        public override int ListenerCount => _listeners.Count;
        public void Invoke()
        {
            foreach (UnityAction l in _listeners.ToArray())
            {
                try { l(); } catch (Exception ex) { Debug.LogException(ex); }
            }
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => _listeners.Remove(call);
        public void RemoveAllListeners() => _listeners.Clear();
        public override int ListenerCount => _listeners.Count;
        public void Invoke(T0 arg)
        {
            foreach (UnityAction<T0> l in _listeners.ToArray())
            {
                try { l(arg); } catch (Exception ex) { Debug.LogException(ex); }
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
        protected virtual void Start() { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        protected override void OnEnable() { if (current == null) current = this; }
        protected override void OnDisable() { if (current == this) current = null; }
    }
}

namespace UnityEngine.UI
{
    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public bool wrapAround { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public class Graphic : UIBehaviour
    {
        [SerializeField] private Color m_Color = Color.white;
        public virtual Color color { get { return m_Color; } set { m_Color = value; } }
        [field: SerializeField] public bool raycastTarget { get; set; } = true;
        [field: SerializeField] public Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        /// <summary>
        /// Empty in this stub, so nothing is queued for redraw; Unity marks the graphic for a
        /// layout or mesh rebuild.
        /// </summary>
        public void SetAllDirty() { }
        public void SetVerticesDirty() { }
    }

    public class MaskableGraphic : Graphic
    {
        [field: SerializeField] public bool maskable { get; set; } = true;
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        [field: SerializeField] public Sprite sprite { get; set; }
        [field: SerializeField] public Type type { get; set; }
        [field: SerializeField] public bool preserveAspect { get; set; }
        [field: SerializeField] public bool fillCenter { get; set; } = true;
        [field: SerializeField] public float fillAmount { get; set; } = 1f;
    }

    public class RawImage : MaskableGraphic
    {
        [field: SerializeField] public Texture texture { get; set; }
    }

    public class Text : MaskableGraphic
    {
        [field: SerializeField] public string text { get; set; } = string.Empty;
        [field: SerializeField] public int fontSize { get; set; } = 14;
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        [field: SerializeField] public bool interactable { get; set; } = true;
        [field: SerializeField] public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        [field: SerializeField] public Transition transition { get; set; } = Transition.ColorTint;
        [field: SerializeField] public Graphic targetGraphic { get; set; }
        public Image image { get { return targetGraphic as Image; } set { targetGraphic = value; } }
        public virtual bool IsInteractable() => interactable;
        public virtual void Select() { if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject); }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        /// <summary>A click: does nothing unless the button is active and interactable.</summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            // The stub ignores eventData, so any pointer button clicks; Unity's Button returns
            // early unless the left button was pressed.
            if (!IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }
        public virtual void OnSubmit(BaseEventData eventData) => OnPointerClick(null);
    }

    public class Slider : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class SliderEvent : UnityEvent<float> { }
        [SerializeField] private float m_MinValue;
        [SerializeField] private float m_MaxValue = 1f;
        [SerializeField] private bool m_WholeNumbers;
        [SerializeField] private float m_Value;
        [field: SerializeField] public RectTransform fillRect { get; set; }
        [field: SerializeField] public RectTransform handleRect { get; set; }
        [field: SerializeField] public Direction direction { get; set; }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        /// <summary>
        /// Here a range or wholeNumbers change that clamps the value never notifies; Unity's
        /// setters call Set with its default sendCallback of true. Unity also refreshes fill and
        /// handle, which this stub never moves.
        /// </summary>
        public float minValue { get { return m_MinValue; } set { m_MinValue = value; Set(m_Value, false); } }
        public float maxValue { get { return m_MaxValue; } set { m_MaxValue = value; Set(m_Value, false); } }
        public bool wholeNumbers { get { return m_WholeNumbers; } set { m_WholeNumbers = value; Set(m_Value, false); } }
        public virtual float value { get { return m_Value; } set { Set(value, true); } }
        public float normalizedValue
        {
            get { return Mathf.Approximately(m_MinValue, m_MaxValue) ? 0f : Mathf.InverseLerp(m_MinValue, m_MaxValue, m_Value); }
            set { this.value = Mathf.Lerp(m_MinValue, m_MaxValue, value); }
        }
        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        private float ClampValue(float input)
        {
            float v = Mathf.Clamp(input, Math.Min(m_MinValue, m_MaxValue), Math.Max(m_MinValue, m_MaxValue));
            return m_WholeNumbers ? Mathf.Round(v) : v;
        }
        protected virtual void Set(float input, bool sendCallback)
        {
            float newValue = ClampValue(input);
            if (m_Value == newValue) return;
            m_Value = newValue;
            if (sendCallback) onValueChanged.Invoke(newValue);
        }
    }

    public class Toggle : Selectable
    {
        public enum ToggleTransition { None, Fade }
        public class ToggleEvent : UnityEvent<bool> { }
        [SerializeField] private ToggleGroup m_Group;
        [SerializeField] private bool m_IsOn;
        [field: SerializeField] public Graphic graphic { get; set; }
        [field: SerializeField] public ToggleTransition toggleTransition { get; set; } = ToggleTransition.Fade;
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();

        public ToggleGroup group
        {
            get { return m_Group; }
            set
            {
                if (m_Group != null) m_Group.UnregisterToggle(this);
                m_Group = value;
                if (m_Group != null && IsActive())
                {
                    m_Group.RegisterToggle(this);
                    if (m_IsOn) m_Group.NotifyToggleOn(this);
                }
            }
        }
        public bool isOn { get { return m_IsOn; } set { Set(value, true); } }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        protected override void OnEnable()
        {
            if (m_Group != null)
            {
                m_Group.RegisterToggle(this);
                if (m_IsOn) m_Group.EnsureValidState(this);
            }
        }
        protected override void OnDisable() { if (m_Group != null) m_Group.UnregisterToggle(this); }

        private void Set(bool value, bool sendCallback)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            if (m_Group != null && m_Group.isActiveAndEnabled && IsActive())
            {
                if (m_IsOn || (!m_Group.AnyTogglesOn() && !m_Group.allowSwitchOff))
                {
                    m_IsOn = true;
                    m_Group.NotifyToggleOn(this, sendCallback);
                }
            }
            if (sendCallback) onValueChanged.Invoke(m_IsOn);
        }

        /// <summary>A click flips the toggle (a group that doesn't allow switching off keeps it on).</summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            isOn = !isOn;
        }
    }

    public class ToggleGroup : UIBehaviour
    {
        [field: SerializeField] public bool allowSwitchOff { get; set; }
        private readonly List<Toggle> _toggles = new List<Toggle>();

        public void RegisterToggle(Toggle toggle) { if (!_toggles.Contains(toggle)) _toggles.Add(toggle); }
        public void UnregisterToggle(Toggle toggle) => _toggles.Remove(toggle);
        internal void EnsureValidState(Toggle on) { foreach (Toggle t in _toggles) if (t != on && t.isOn) t.SetIsOnWithoutNotify(false); }
        public void NotifyToggleOn(Toggle toggle, bool sendCallback = true)
        {
            foreach (Toggle t in _toggles.ToArray())
            {
                if (t == toggle) continue;
                if (sendCallback) t.isOn = false; else t.SetIsOnWithoutNotify(false);
            }
        }
        public bool AnyTogglesOn() => _toggles.Any(t => t.isOn);
        public IEnumerable<Toggle> ActiveToggles() => _toggles.Where(t => t.isOn);
        public Toggle GetFirstActiveToggle() => ActiveToggles().FirstOrDefault();
        public void SetAllTogglesOff(bool sendCallback = true)
        {
            bool old = allowSwitchOff;
            allowSwitchOff = true;
            foreach (Toggle t in _toggles.ToArray()) { if (sendCallback) t.isOn = false; else t.SetIsOnWithoutNotify(false); }
            allowSwitchOff = old;
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class ScrollEvent : UnityEvent<float> { }
        [field: SerializeField] public RectTransform handleRect { get; set; }
        [field: SerializeField] public Direction direction { get; set; }
        [field: SerializeField] public float size { get; set; } = 0.2f;
        [field: SerializeField] public int numberOfSteps { get; set; }
        [SerializeField] private float m_Value;
        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();
        /// <summary>
        /// numberOfSteps is ignored here; Unity's Scrollbar rounds the value to the nearest step
        /// when numberOfSteps is above 1.
        /// </summary>
        public float value { get { return m_Value; } set { float v = Mathf.Clamp01(value); if (v == m_Value) return; m_Value = v; onValueChanged.Invoke(v); } }
        public void SetValueWithoutNotify(float v) => m_Value = Mathf.Clamp01(v);
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public class ScrollRectEvent : UnityEvent<Vector2> { }
        [field: SerializeField] public RectTransform content { get; set; }
        [field: SerializeField] public RectTransform viewport { get; set; }
        [field: SerializeField] public bool horizontal { get; set; } = true;
        [field: SerializeField] public bool vertical { get; set; } = true;
        [field: SerializeField] public MovementType movementType { get; set; } = MovementType.Elastic;
        [field: SerializeField] public bool inertia { get; set; } = true;
        [field: SerializeField] public float scrollSensitivity { get; set; } = 1f;
        [field: SerializeField] public Scrollbar verticalScrollbar { get; set; }
        [field: SerializeField] public Scrollbar horizontalScrollbar { get; set; }
        [field: SerializeField] public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        [field: SerializeField] public ScrollbarVisibility horizontalScrollbarVisibility { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
        public Vector2 velocity { get; set; }

        private RectTransform ViewRect => viewport != null ? viewport : transform as RectTransform;
        /// <summary>
        /// Only heights count here, and content.anchoredPosition.y is read as the scrolled
        /// distance. Unity instead derives the position from content and viewport bounds, including
        /// pivots.
        /// </summary>
        private float Overflow => content == null || ViewRect == null ? 0f : Math.Max(0f, content.rect.height - ViewRect.rect.height);

        /// <summary>1 at the top of the content, 0 at its bottom.</summary>
        public float verticalNormalizedPosition
        {
            get { float o = Overflow; return o <= 0f ? 1f : 1f - Mathf.Clamp01(content.anchoredPosition.y / o); }
            set
            {
                if (content == null) return;
                float y = (1f - Mathf.Clamp01(value)) * Overflow;
                content.anchoredPosition = new Vector2(content.anchoredPosition.x, y);
                if (verticalScrollbar != null) verticalScrollbar.SetValueWithoutNotify(Mathf.Clamp01(value));
                onValueChanged.Invoke(normalizedPosition);
            }
        }
        /// <summary>
        /// A plain stored value in this stub: setting it moves no content and fires no event,
        /// unlike Unity's ScrollRect.
        /// </summary>
        public float horizontalNormalizedPosition { get; set; }
        public Vector2 normalizedPosition
        {
            get { return new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition); }
            set { horizontalNormalizedPosition = value.x; verticalNormalizedPosition = value.y; }
        }
        public void StopMovement() => velocity = Vector2.zero;
    }

    public class RectMask2D : UIBehaviour
    {
        [field: SerializeField] public Vector4 padding { get; set; }
        [field: SerializeField] public Vector2Int softness { get; set; }
    }

    public class Mask : UIBehaviour
    {
        [field: SerializeField] public bool showMaskGraphic { get; set; } = true;
    }

    public class LayoutElement : UIBehaviour
    {
        [field: SerializeField] public bool ignoreLayout { get; set; }
        [field: SerializeField] public float preferredHeight { get; set; } = -1f;
        [field: SerializeField] public float preferredWidth { get; set; } = -1f;
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Empty in this stub; Unity recalculates the layout under layoutRoot at once.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}

namespace UnityEngine
{
    [Serializable]
    public struct Vector2Int
    {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
    }
}
