// Stand-in for Unity UI (UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events): a screen-space overlay
// Canvas whose RectTransform is the screen (one unit a pixel), Graphic/Image/RawImage, Button, CanvasGroup, the
// vertical layout, UnityEvent, and an EventSystem that sends pointer enter, exit and click from the mouse to the
// topmost raycast-target Graphic. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0 }

    [RequireComponent(typeof(RectTransform))]
    [DefaultExecutionOrder(-1000)]
    public class Canvas : MonoBehaviour
    {
        /// <summary>
        /// The mode is fixed to overlay and cannot be set, unlike Unity's Canvas, where it can be
        /// changed.
        /// </summary>
        public RenderMode renderMode => RenderMode.ScreenSpaceOverlay;
        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (var t = transform.parent; t != null; t = t.parent) { var c = t.GetComponent<Canvas>(); if (c != null) top = c; }
                return top;
            }
        }

        public static void ForceUpdateCanvases()
        {
            foreach (var c in FindObjectsOfType<Canvas>()) c.FitScreen();
        }

        void Awake() => FitScreen();
        void Update() => FitScreen();

        /// <summary>
        /// The root canvas is sized to the screen here on every Awake and Update, standing in for
        /// the sizing Unity does internally for overlay canvases.
        /// </summary>
        void FitScreen()
        {
            if (transform.parent != null || !(transform is RectTransform rt)) return;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.sizeDelta = new Vector2(Screen.width, Screen.height);
            rt.anchoredPosition = rt.sizeDelta * 0.5f;
            rt.localScale = Vector3.one;
        }
    }

    public class CanvasGroup : Component
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
        public bool interactable { get; set; } = true;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public class UnityEvent
    {
        [NonSerialized] readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveListener(UnityAction call) => listeners.Remove(call);
        public void Invoke() { foreach (var l in listeners.ToArray()) l(); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        static Material defaultGraphic;
        Material assigned;
        public static Material defaultGraphicMaterial => defaultGraphic ?? (defaultGraphic = new Material(Shader.Find("UI/Default")));
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public bool maskable { get; set; } = true;
        public virtual Material material { get => assigned != null ? assigned : defaultGraphicMaterial; set => assigned = value; }
        public virtual Material materialForRendering => material;
        public RectTransform rectTransform => transform as RectTransform;
        protected virtual void OnDestroy() { }

        internal bool Contains(Vector2 screenPoint)
        {
            var rt = rectTransform;
            if (rt == null) return false;
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            Vector3 min = Vector3.Min(corners[0], corners[2]), max = Vector3.Max(corners[0], corners[2]);
            return screenPoint.x >= min.x && screenPoint.x < max.x && screenPoint.y >= min.y && screenPoint.y < max.y;
        }
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public class Button : MonoBehaviour, IPointerClickHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        [SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        [SerializeField] bool m_Interactable = true;
        public ButtonClickedEvent onClick => m_OnClick;
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (!isActiveAndEnabled || !interactable || GetComponentsInParentGroups().Any(g => !g.interactable)) return;
            onClick.Invoke();
        }

        IEnumerable<CanvasGroup> GetComponentsInParentGroups()
        {
            for (var t = transform; t != null; t = t.parent) { var g = t.GetComponent<CanvasGroup>(); if (g != null) yield return g; }
        }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
    }

    public class VerticalLayoutGroup : MonoBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public float spacing { get; set; }
    }

    public class LayoutElement : MonoBehaviour
    {
        public float preferredHeight { get; set; } = -1f;
    }

    public static class LayoutUtility
    {
        public static float GetPreferredHeight(RectTransform rect)
        {
            var element = rect.GetComponent<LayoutElement>();
            if (element != null && element.enabled && element.preferredHeight >= 0f) return element.preferredHeight;
            var group = rect.GetComponent<VerticalLayoutGroup>();
            if (group == null || !group.enabled) return 0f;
            var heights = ActiveChildren(rect).Select(ChildHeight).ToList();
            return group.padding.top + group.padding.bottom + heights.Sum() + group.spacing * Math.Max(0, heights.Count - 1);
        }

        internal static IEnumerable<RectTransform> ActiveChildren(RectTransform rect) =>
            rect.children.OfType<RectTransform>().Where(c => c.gameObject.activeSelf);

        internal static float ChildHeight(RectTransform child)
        {
            float preferred = GetPreferredHeight(child);
            return preferred > 0f ? preferred : Mathf.Abs(child.rect.height);
        }
    }

    public static class LayoutRebuilder
    {
        /// <summary>Stacks a vertical layout group's active children from its top edge, each at its preferred height.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform rect)
        {
            var group = rect.GetComponent<VerticalLayoutGroup>();
            if (group == null || !group.enabled) return;
            float y = group.padding.top;
            foreach (var child in LayoutUtility.ActiveChildren(rect))
            {
                float h = LayoutUtility.ChildHeight(child), w = Mathf.Abs(child.rect.width);
                child.anchorMin = child.anchorMax = new Vector2(0f, 1f);
                child.sizeDelta = new Vector2(w, h);
                child.anchoredPosition = new Vector2(group.padding.left + w * child.pivot.x, -(y + h * (1f - child.pivot.y)));
                y += h + group.spacing;
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }

    public class PointerEventData
    {
        public enum InputButton { Left = 0 }
        public InputButton button { get; set; }
        /// <summary>
        /// The event system argument is ignored here.
        /// </summary>
        public PointerEventData(EventSystem eventSystem) { }
    }

    [DefaultExecutionOrder(-900)]
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }
        readonly List<GameObject> hovered = new List<GameObject>();
        GameObject pressed;

        void OnEnable() => current = this;
        void OnDisable() { if (current == this) current = null; }

        void Update()
        {
            var data = new PointerEventData(this) { button = PointerEventData.InputButton.Left };
            GameObject hit = RaycastTop(Input.mousePosition);
            var chain = new List<GameObject>();
            for (var t = hit != null ? hit.transform : null; t != null; t = t.parent) chain.Add(t.gameObject);
            foreach (var go in hovered.Except(chain).ToList()) Send<IPointerExitHandler>(go, h => h.OnPointerExit(data));
            foreach (var go in chain.Except(hovered).ToList()) Send<IPointerEnterHandler>(go, h => h.OnPointerEnter(data));
            hovered.Clear();
            hovered.AddRange(chain);

            if (Input.GetMouseButtonDown(0)) pressed = ClickHandlerOf(chain);
            if (Input.GetMouseButtonUp(0))
            {
                var target = ClickHandlerOf(chain);
                if (target != null && target == pressed) Send<IPointerClickHandler>(target, h => h.OnPointerClick(data));
                pressed = null;
            }
        }

        static GameObject ClickHandlerOf(List<GameObject> chain) => chain.FirstOrDefault(go => go.GetComponents<IPointerClickHandler>().Length > 0);

        static void Send<T>(GameObject go, Action<T> call) where T : class
        {
            if (!go) return;
            foreach (var h in go.GetComponents<T>())
                try { call(h); } catch (Exception ex) { Debug.LogException(ex); }
        }

        /// <summary>
        /// The hit comes from the last passing Graphic in FindObjectsOfType order, not from canvas
        /// draw order as in Unity's graphic raycasting. For this reason, overlapping targets can
        /// resolve differently.
        /// </summary>
        static GameObject RaycastTop(Vector2 screenPoint)
        {
            GameObject top = null;
            foreach (var g in FindObjectsOfType<Graphic>())
            {
                if (!g.isActiveAndEnabled || !g.raycastTarget || g.GetComponentInParent<Canvas>() == null || !g.Contains(screenPoint)) continue;
                bool blocked = false;
                for (var t = g.transform; t != null && !blocked; t = t.parent) { var cg = t.GetComponent<CanvasGroup>(); blocked = cg != null && !cg.blocksRaycasts; }
                if (!blocked) top = g.gameObject;
            }
            return top;
        }
    }
}
