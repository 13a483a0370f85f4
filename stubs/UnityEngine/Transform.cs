// Stand-in for Unity's Transform and RectTransform: the hierarchy, local and world position/rotation/scale, and
// the UI rectangle maths (anchors, pivot, sizeDelta, anchoredPosition, offsets, rect, world corners).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        internal Transform parentValue;
        internal Vector3 localPositionValue;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public virtual Vector3 localPosition { get => localPositionValue; set => localPositionValue = value; }

        public Transform parent { get => parentValue; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentValue != null) t = t.parentValue; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public int GetSiblingIndex() => parentValue != null ? parentValue.children.IndexOf(this) : EngineHost.roots.IndexOf(gameObject);
        /// <summary>
        /// Root objects are left where they are in this stub, while Unity moves a root object to
        /// the end of the scene's root list.
        /// </summary>
        public void SetAsLastSibling()
        {
            if (parentValue == null) return;
            parentValue.children.Remove(this);
            parentValue.children.Add(this);
        }

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var c in current.children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            if (newParent == parentValue) return;
            Vector3 world = position;
            bool wasActive = gameObject.activeInHierarchy && gameObject.InScene;
            if (parentValue != null) parentValue.children.Remove(this);
            else EngineHost.roots.Remove(gameObject);
            parentValue = newParent;
            if (newParent != null) newParent.children.Add(this);
            else EngineHost.roots.Add(gameObject);
            if (worldPositionStays) position = world;
            if (wasActive != (gameObject.activeInHierarchy && gameObject.InScene)) EngineHost.RefreshActivation(gameObject);
        }

        public Quaternion rotation => parentValue != null ? parentValue.rotation * localRotation : localRotation;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 position
        {
            get => parentValue != null ? parentValue.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentValue != null ? parentValue.InverseTransformPoint(value) : value;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 inParent = localRotation * Vector3.Scale(localScale, p) + localPosition;
            return parentValue != null ? parentValue.TransformPoint(inParent) : inParent;
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = parentValue != null ? parentValue.InverseTransformPoint(p) : p;
            return Divide(Quaternion.Inverse(localRotation) * (inParent - localPosition), localScale);
        }

        public Vector3 TransformVector(Vector3 v)
        {
            Vector3 inParent = localRotation * Vector3.Scale(localScale, v);
            return parentValue != null ? parentValue.TransformVector(inParent) : inParent;
        }

        public Vector3 InverseTransformVector(Vector3 v)
        {
            Vector3 inParent = parentValue != null ? parentValue.InverseTransformVector(v) : v;
            return Divide(Quaternion.Inverse(localRotation) * inParent, localScale);
        }

        static Vector3 Divide(Vector3 v, Vector3 s) => new Vector3(s.x != 0 ? v.x / s.x : 0, s.y != 0 ? v.y / s.y : 0, s.z != 0 ? v.z / s.z : 0);

        internal virtual void CopyFrom(Transform other)
        {
            localPositionValue = other.localPosition;
            localRotation = other.localRotation;
            localScale = other.localScale;
            parentValue = other.parentValue;
            children.AddRange(other.children);
            foreach (var c in children) c.parentValue = this;
            if (parentValue != null) parentValue.children[parentValue.children.IndexOf(other)] = this;
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        Rect ParentRect => parent is RectTransform p ? p.rect : default;

        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(ParentRect.size, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-Vector2.Scale(pivot, size), size);
            }
        }

        Vector2 AnchorReference
        {
            get
            {
                Rect p = ParentRect;
                Vector2 a = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
                return p.min + Vector2.Scale(p.size, a);
            }
        }

        public override Vector3 localPosition
        {
            get { Vector2 xy = AnchorReference + anchoredPosition; return new Vector3(xy.x, xy.y, localPositionValue.z); }
            set { anchoredPosition = (Vector2)value - AnchorReference; localPositionValue = new Vector3(0, 0, value.z); }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0));
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 parentSize = ParentRect.size;
            Vector2 s = sizeDelta;
            if (axis == Axis.Horizontal) s.x = size - parentSize.x * (anchorMax.x - anchorMin.x);
            else s.y = size - parentSize.y * (anchorMax.y - anchorMin.y);
            sizeDelta = s;
        }

        internal override void CopyFrom(Transform other)
        {
            base.CopyFrom(other);
            if (other is RectTransform r)
            {
                anchorMin = r.anchorMin; anchorMax = r.anchorMax; pivot = r.pivot; sizeDelta = r.sizeDelta; anchoredPosition = r.anchoredPosition;
            }
            else localPosition = other.localPosition;
        }
    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null) return false;
            Vector3 world = screenPoint;
            if (cam != null)
            {
                Ray ray = cam.ScreenPointToRay(screenPoint);
                Vector3 normal = rect.rotation * Vector3.forward;
                float denom = Vector3.Dot(normal, ray.direction);
                if (Mathf.Abs(denom) < 1e-6f) return false;
                world = ray.GetPoint(Vector3.Dot(normal, rect.position - ray.origin) / denom);
            }
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }
    }
}
