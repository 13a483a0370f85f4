// Stand-in for Lean Touch (Lean.Touch) and Lean GUI (Lean.Gui), written from what the scripts call. A LeanTouch
// component in the scene turns the mouse into the finger of Index -1 before the scripts' Update runs, and raises
// OnFingerUpdate for each finger each frame. LeanDragTranslate moves its object with the dragging finger.
using System;
using System.Collections.Generic;
using UnityEngine;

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
        public Camera Camera;

        void Update()
        {
            var finger = LeanTouch.Fingers.Find(f => f.Set && !f.Down);
            if (finger == null || finger.ScreenDelta == Vector2.zero) return;
            if (transform is RectTransform && GetComponentInParent<Canvas>() != null)
            {
                transform.position += (Vector3)finger.ScreenDelta;
                return;
            }
            var cam = Camera != null ? Camera : Camera.main;
            if (cam == null) return;
            Vector3 screen = cam.WorldToScreenPoint(transform.position);
            transform.position = cam.ScreenToWorldPoint(screen + (Vector3)finger.ScreenDelta);
        }
    }
}

namespace Lean.Gui
{
    public class LeanButton : MonoBehaviour
    {
        public bool interactable = true;
    }

    public class LeanToggle : MonoBehaviour
    {
        [SerializeField] bool on;
        public bool On { get => on; set => on = value; }
        public void TurnOff() => On = false;
    }
}
