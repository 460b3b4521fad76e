// Stand-in for the Unity engine's UI (not a rebuild): events, Button, Text, Image, RawImage,
// InputField, Toggle, ToggleGroup and the pointer handler interfaces. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        public int ListenerCount { get; protected set; }
    }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { listeners.Add(call); ListenerCount = listeners.Count; }
        public void RemoveListener(UnityAction call) { listeners.Remove(call); ListenerCount = listeners.Count; }
        public void RemoveAllListeners() { listeners.Clear(); ListenerCount = 0; }
        public void Invoke() { foreach (UnityAction a in listeners.ToArray()) EngineHost.Guard(() => a()); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { listeners.Add(call); ListenerCount = listeners.Count; }
        public void RemoveListener(UnityAction<T0> call) { listeners.Remove(call); ListenerCount = listeners.Count; }
        public void RemoveAllListeners() { listeners.Clear(); ListenerCount = 0; }
        public void Invoke(T0 arg) { foreach (UnityAction<T0> a in listeners.ToArray()) EngineHost.Guard(() => a(arg)); }
    }
}

namespace UnityEngine.EventSystems
{
    public class BaseEventData { }
    public class PointerEventData : BaseEventData
    {
        public Vector2 position { get; set; }
        public GameObject pointerPress { get; set; }
    }
    public interface IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public class UIBehaviour : MonoBehaviour { }
    public class EventSystem : UIBehaviour { }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;
    using UnityEngine.EventSystems;

    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform { get { return (RectTransform)transform; } }
        /// <summary>
        /// Does nothing for every graphic in this stub, Image included; in Unity, Image overrides
        /// it to size the rect to its sprite.
        /// </summary>
        public virtual void SetNativeSize() { }
    }
    public class MaskableGraphic : Graphic { }

    public class Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public int fontSize { get; set; } = 14;
    }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
        /// <summary>
        /// In this stub it reads and writes sprite itself, unlike Unity, where overrideSprite is a
        /// separate field that leaves sprite unchanged.
        /// </summary>
        public Sprite overrideSprite { get { return sprite; } set { sprite = value; } }
        public float fillAmount { get; set; } = 1f;
        public bool preserveAspect { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Image image { get { return GetComponent<Image>(); } }
    }

    /// A click is the host's call: Click() invokes onClick as a tap on an interactable button would.
    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        public void OnPointerClick(PointerEventData eventData) { Click(); }
        public void Click() { if (interactable && isActiveAndEnabled) onClick.Invoke(); }
    }

    public class InputField : Selectable
    {
        public class SubmitEvent : UnityEvent<string> { }
        public class OnChangeEvent : UnityEvent<string> { }
        string value = "";
        public Text textComponent;
        public Graphic placeholder;
        public int characterLimit;
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        /// Setting the text also sets the shown text component.
        public string text
        {
            get { return value; }
            set
            {
                // Unlike Unity, this stub ignores characterLimit and fires onValueChanged even
                // when the new text equals the old one.
                this.value = value ?? "";
                if (textComponent != null) textComponent.text = this.value;
                onValueChanged.Invoke(this.value);
            }
        }
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        bool on;
        ToggleGroup toggleGroup;
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        public Graphic graphic;
        public ToggleGroup group
        {
            get { return toggleGroup; }
            set { toggleGroup?.toggles.Remove(this); toggleGroup = value; value?.toggles.Add(this); if (on) value?.NotifyOn(this); }
        }
        /// A change fires onValueChanged; turning on turns the group's others off.
        public bool isOn
        {
            get { return on; }
            set
            {
                if (on == value) return;
                if (!value && toggleGroup != null && !toggleGroup.allowSwitchOff && toggleGroup.OnlyOn(this)) return;
                on = value;
                if (on) toggleGroup?.NotifyOn(this);
                onValueChanged.Invoke(on);
            }
        }
        public void SetIsOnWithoutNotify(bool value) { on = value; }
        internal void ForceOff() { on = false; onValueChanged.Invoke(false); }
    }

    public class ToggleGroup : UIBehaviour
    {
        internal readonly List<Toggle> toggles = new List<Toggle>();
        public bool allowSwitchOff { get; set; }
        internal void NotifyOn(Toggle t) { foreach (Toggle o in toggles.ToArray()) if (o != t && o.isOn) o.ForceOff(); }
        internal bool OnlyOn(Toggle t) { return toggles.All(o => o == t || !o.isOn); }
        public bool AnyTogglesOn() { return toggles.Any(t => t.isOn); }
        public IEnumerable<Toggle> ActiveToggles() { return toggles.Where(t => t.isOn); }
        /// <summary>
        /// Calls ForceOff on every toggle, so onValueChanged(false) fires even for toggles already
        /// off; Unity sets isOn, which raises no event when the value is unchanged.
        /// </summary>
        public void SetAllTogglesOff() { foreach (Toggle t in toggles.ToArray()) t.ForceOff(); }
    }

    public class ScrollRect : UIBehaviour { public RectTransform content; public Vector2 normalizedPosition { get; set; } }
    public class LayoutGroup : UIBehaviour { }
    public class HorizontalLayoutGroup : LayoutGroup { }
    public class VerticalLayoutGroup : LayoutGroup { }
    public class GridLayoutGroup : LayoutGroup { }
    public class ContentSizeFitter : UIBehaviour { }
    public class LayoutElement : UIBehaviour { }
    public class Mask : UIBehaviour { }
}
