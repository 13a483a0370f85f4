// Stand-in for Lean Touch (Lean.Touch) and Lean GUI (Lean.Gui), written from what the scripts call. A LeanTouch
// component in the scene turns the mouse into the finger of Index -1 before the scripts' Update runs, and raises
// OnFingerUpdate for each finger each frame. LeanDragTranslate moves its object with the dragging finger.
// LeanButton takes a click through the EventSystem; LeanToggle raises its on and off events.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace Lean.Touch
{
    public class LeanFinger
    {
        public int Index;
        public bool Down, Set, Up;
        public Vector2 ScreenPosition, LastScreenPosition;
        public Vector2 ScreenDelta => ScreenPosition - LastScreenPosition;
    }

    [DefaultExecutionOrder(-100)]
    public class LeanTouch : MonoBehaviour
    {
        public static readonly List<LeanTouch> Instances = new List<LeanTouch>();
        public static readonly List<LeanFinger> Fingers = new List<LeanFinger>();
        public static readonly List<LeanFinger> InactiveFingers = new List<LeanFinger>();
        public static event Action<LeanFinger> OnFingerUpdate;

        void OnEnable() { Instances.Add(this); }
        void OnDisable() { Instances.Remove(this); if (Instances.Count == 0) { Fingers.Clear(); InactiveFingers.Clear(); } }

        void Update()
        {
            if (Instances.Count == 0 || Instances[0] != this) return;
            foreach (var f in Fingers.FindAll(f => f.Up)) { Fingers.Remove(f); InactiveFingers.Add(f); }
            var mouse = Fingers.Find(f => f.Index == -1);
            Vector2 position = Input.mousePosition;
            if (mouse == null && Input.GetMouseButton(0))
            {
                mouse = InactiveFingers.Find(f => f.Index == -1) ?? new LeanFinger { Index = -1 };
                InactiveFingers.Remove(mouse);
                Fingers.Add(mouse);
                mouse.Down = true; mouse.Set = true; mouse.Up = false;
                mouse.ScreenPosition = mouse.LastScreenPosition = position;
            }
            else if (mouse != null)
            {
                mouse.Down = false;
                mouse.Set = Input.GetMouseButton(0);
                mouse.Up = !mouse.Set;
                mouse.LastScreenPosition = mouse.ScreenPosition;
                mouse.ScreenPosition = position;
            }
            foreach (var f in Fingers.ToArray()) OnFingerUpdate?.Invoke(f);
        }
    }

    public class LeanDragTranslate : MonoBehaviour
    {
        void Update()
        {
            var finger = LeanTouch.Fingers.Find(f => f.Set && !f.Down);
            if (finger == null || finger.ScreenDelta == Vector2.zero) return;
            if (transform is RectTransform && GetComponentInParent<Canvas>() != null)
            {
                transform.position += (Vector3)finger.ScreenDelta;
                return;
            }
            var cam = Camera.main;
            if (cam == null) return;
            Vector3 screen = cam.WorldToScreenPoint(transform.position);
            transform.position = cam.ScreenToWorldPoint(screen + (Vector3)finger.ScreenDelta);
        }
    }
}

namespace Lean.Gui
{
    /// <summary>Takes a click through the EventSystem and raises OnClick only while interactable.</summary>
    public class LeanButton : MonoBehaviour, IPointerClickHandler
    {
        public bool interactable = true;
        /// <summary>Host side: the scene's wiring listens here.</summary>
        public UnityEvent OnClick = new UnityEvent();

        public void OnPointerClick(PointerEventData eventData)
        {
            if (interactable) OnClick.Invoke();
        }
    }

    /// <summary>Raises OnOn or OnOff when its state changes.</summary>
    public class LeanToggle : MonoBehaviour
    {
        [SerializeField] bool on;
        /// <summary>Host side: the scene's wiring listens here.</summary>
        public UnityEvent OnOn = new UnityEvent(), OnOff = new UnityEvent();
        public bool On
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                (on ? OnOn : OnOff).Invoke();
            }
        }
        public void TurnOff() => On = false;
        /// <summary>Host side: what the scene's button click calls.</summary>
        public void Toggle() => On = !On;
    }
}
