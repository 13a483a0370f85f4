// Stand-in for the Live2D Cubism SDK for Unity, written from what the scripts call. A model is a GameObject tree
// with CubismModel at its root, a child "Parameters" holding CubismParameter objects and a child "Drawables"
// holding CubismDrawable objects (quads in model space). No mesh is deformed or drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Live2D.Cubism.Core;
using Live2D.Cubism.Framework.LookAt;

namespace Live2D.Cubism.Core
{
    public class CubismModel : MonoBehaviour
    {
        public CubismParameter[] Parameters => Under<CubismParameter>("Parameters");
        public CubismDrawable[] Drawables => Under<CubismDrawable>("Drawables");
        T[] Under<T>(string child) where T : class
        {
            var root = transform.Find(child);
            return root != null ? root.GetComponentsInChildren<T>(true) : new T[0];
        }
    }

    public class CubismParameter : MonoBehaviour
    {
        public string Id;
        public float Value;
        public float MinimumValue;
        public float MaximumValue;
        public float DefaultValue;
    }

    public class CubismDrawable : MonoBehaviour
    {
        /// <summary>Vertex positions in the drawable's local space.</summary>
        public Vector3[] VertexPositions;
    }

    public static class ComponentExtensionMethods
    {
        public static CubismModel FindCubismModel(this Component self, bool includeParents = false) =>
            self.GetComponent<CubismModel>() ?? (includeParents ? self.GetComponentInParent<CubismModel>() : null);
    }
}

namespace Live2D.Cubism.Framework
{
    public enum CubismParameterBlendMode { Override, Additive, Multiply }

    public static class CubismParameterExtensionMethods
    {
        public static void OverrideValue(this CubismParameter p, float value, float weight = 1f) => p.Value = value * weight + p.Value * (1f - weight);
        public static void AddToValue(this CubismParameter p, float value, float weight = 1f) => p.Value += value * weight;
        public static void MultiplyValueBy(this CubismParameter p, float value, float weight = 1f) => p.Value *= 1f + (value - 1f) * weight;
        public static void BlendToValue(this CubismParameter p, CubismParameterBlendMode mode, float value, float weight = 1f)
        {
            if (mode == CubismParameterBlendMode.Additive) p.AddToValue(value, weight);
            else if (mode == CubismParameterBlendMode.Multiply) p.MultiplyValueBy(value, weight);
            else p.OverrideValue(value, weight);
        }
    }

    public interface ICubismUpdatable
    {
        int ExecutionOrder { get; }
        bool NeedsUpdateOnEditing { get; }
        bool HasUpdateController { get; set; }
        void OnLateUpdate();
    }

    public static class CubismUpdateExecutionOrder
    {
        public const int CubismExpressionController = 200;
        public const int CubismLookController = 500;
        public const int CubismPhysicsController = 600;
    }

    /// <summary>Calls OnLateUpdate of the model's updatables once a frame, in ExecutionOrder. Before them, each
    /// parameter that nothing outside changed since is restored to its value before last frame's updatables, so
    /// blends do not pile up from frame to frame.</summary>
    public class CubismUpdateController : MonoBehaviour
    {
        ICubismUpdatable[] updatables = new ICubismUpdatable[0];
        readonly Dictionary<CubismParameter, (float before, float after)> store = new Dictionary<CubismParameter, (float, float)>();

        public void Refresh()
        {
            updatables = GetComponentsInChildren<ICubismUpdatable>(true).OrderBy(u => u.ExecutionOrder).ToArray();
            foreach (var u in updatables) u.HasUpdateController = true;
        }

        void Start() => Refresh();

        void LateUpdate()
        {
            var parameters = this.FindCubismModel(true)?.Parameters ?? new CubismParameter[0];
            foreach (var p in parameters)
            {
                if (store.TryGetValue(p, out var saved) && p.Value == saved.after) p.Value = saved.before;
                store[p] = (p.Value, p.Value);
            }
            foreach (var u in updatables)
                if (u is Behaviour b && b && b.isActiveAndEnabled) u.OnLateUpdate();
            foreach (var p in parameters) store[p] = (store[p].before, p.Value);
        }
    }

    /// <summary>
    /// Holds only its three settings in this stub; the real component also drives the model's
    /// eye-blink value each frame, which nothing here does.
    /// </summary>
    public class CubismAutoEyeBlinkInput : MonoBehaviour
    {
        public float Mean = 2.5f;
        public float MaximumDeviation = 2f;
        public float Timescale = 10f;
    }
}

namespace Live2D.Cubism.Framework.LookAt
{
    public enum CubismLookAxis { X, Y }

    public interface ICubismLookTarget
    {
        Vector3 GetPosition();
        bool IsActive();
    }

    public class CubismLookParameter : MonoBehaviour
    {
        public CubismLookAxis Axis;
        public float Factor = 1f;
    }

    /// <summary>Each frame writes every look parameter as Factor times its axis of the target's position.</summary>
    public class CubismLookController : MonoBehaviour, ICubismUpdatable
    {
        public UnityEngine.Object Target;
        /// <summary>
        /// Center is never read in this stub and no damping is applied; the real controller
        /// measures the target relative to Center and smooths the movement before writing the
        /// parameters.
        /// </summary>
        public Transform Center;
        CubismLookParameter[] sources = new CubismLookParameter[0];

        public int ExecutionOrder => CubismUpdateExecutionOrder.CubismLookController;
        public bool NeedsUpdateOnEditing => false;
        public bool HasUpdateController { get; set; }

        public void Refresh()
        {
            var model = this.FindCubismModel(true);
            sources = (model != null ? (Component)model : this).GetComponentsInChildren<CubismLookParameter>(true);
        }

        void Start() => Refresh();

        void LateUpdate()
        {
            if (!HasUpdateController) OnLateUpdate();
        }

        public void OnLateUpdate()
        {
            if (!(Target is ICubismLookTarget target) || !Target || !target.IsActive()) return;
            Vector3 position = target.GetPosition();
            foreach (var source in sources)
            {
                var parameter = source ? source.GetComponent<CubismParameter>() : null;
                if (parameter == null) continue;
                float axis = source.Axis == CubismLookAxis.X ? position.x : position.y;
                parameter.OverrideValue(source.Factor * axis);
            }
        }
    }
}

namespace Live2D.Cubism.Framework.Raycasting
{
    public enum CubismRaycastablePrecision { Triangles }

    public class CubismRaycastable : MonoBehaviour
    {
        public CubismRaycastablePrecision Precision;
    }

    /// <summary>
    /// Carries only the drawable and the distance; the real hit also reports the local and world
    /// positions of the hit.
    /// </summary>
    public struct CubismRaycastHit
    {
        public CubismDrawable Drawable;
        public float Distance;
    }

    /// <summary>Hit-tests the drawables that carry a CubismRaycastable where the ray meets their plane.</summary>
    public class CubismRaycaster : MonoBehaviour
    {
        public int Raycast(Ray ray, CubismRaycastHit[] result, float maximumDistance = float.PositiveInfinity)
        {
            int count = 0;
            foreach (var raycastable in GetComponentsInChildren<CubismRaycastable>())
            {
                if (count >= result.Length) break;
                var drawable = raycastable.GetComponent<CubismDrawable>();
                if (drawable == null || drawable.VertexPositions == null || drawable.VertexPositions.Length < 3) continue;
                Transform t = drawable.transform;
                Vector3 normal = t.forward;
                float denom = Vector3.Dot(normal, ray.direction);
                if (Mathf.Abs(denom) < 1e-6f) continue;
                float distance = Vector3.Dot(normal, t.position - ray.origin) / denom;
                if (distance < 0f || distance > maximumDistance) continue;
                if (!Inside(t.InverseTransformPoint(ray.GetPoint(distance)), drawable.VertexPositions)) continue;
                result[count++] = new CubismRaycastHit { Drawable = drawable, Distance = distance };
            }
            return count;
        }

        /// <summary>
        /// Treats the vertex list as a fan of triangles from its first vertex; real triangle
        /// precision tests the drawable's own mesh triangles by their indices.
        /// </summary>
        static bool Inside(Vector2 p, Vector3[] v)
        {
            for (int i = 1; i + 1 < v.Length; i++)
                if (InTriangle(p, v[0], v[i], v[i + 1])) return true;
            return false;
        }

        static bool InTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            float Cross(Vector2 o, Vector2 x, Vector2 y) => (x.x - o.x) * (y.y - o.y) - (x.y - o.y) * (y.x - o.x);
            float d1 = Cross(a, b, p), d2 = Cross(b, c, p), d3 = Cross(c, a, p);
            return !((d1 < 0 || d2 < 0 || d3 < 0) && (d1 > 0 || d2 > 0 || d3 > 0));
        }
    }
}

namespace Live2D.Cubism.Framework.MouthMovement
{
    /// <summary>
    /// Empty in this stub; the real controller writes the mouth-opening parameters each frame.
    /// </summary>
    public class CubismMouthController : MonoBehaviour { }

    /// <summary>
    /// Fields only; the real input samples its AudioSource each frame to set the mouth opening,
    /// which this stub never does.
    /// </summary>
    public class CubismAudioMouthInput : MonoBehaviour
    {
        public AudioSource AudioInput;
        public float Gain = 1f;
        public float Smoothing;
    }
}

namespace Live2D.Cubism.Framework.Physics
{
    public class CubismPhysicsController : MonoBehaviour
    {
        /// <summary>Host side: how many times the physics was settled.</summary>
        public int StabilizationCount { get; private set; }
        /// <summary>
        /// Only counts the calls in this stub; the real method settles the physics rig to a rest
        /// state.
        /// </summary>
        public void Stabilization() => StabilizationCount++;
    }
}

namespace Live2D.Cubism.Framework.MotionFade
{
    public static class CubismFadeMath
    {
        public static float GetEasingSine(float value) =>
            value < 0f ? 0f : value > 1f ? 1f : 0.5f - 0.5f * Mathf.Cos(value * Mathf.PI);
    }
}

namespace Live2D.Cubism.Framework.Expression
{
    [Serializable]
    public struct SerializableExpressionParameter
    {
        public string Id;
        public float Value;
        public CubismParameterBlendMode Blend;
    }

    public class CubismExpressionData : ScriptableObject
    {
        public float FadeInTime = 1f;
        public float FadeOutTime = 1f;
        public SerializableExpressionParameter[] Parameters = new SerializableExpressionParameter[0];
    }

    public class CubismExpressionList : ScriptableObject
    {
        public CubismExpressionData[] CubismExpressionObjects;
    }

    public struct CubismExpressionParameterValue
    {
        public CubismParameter Parameter;
        public float AdditiveValue;
        public float MultiplyValue;
        public float OverwriteValue;
    }

    /// <summary>One playing expression: its destination parameters (found on the model by id), values, blends and fades.</summary>
    public class CubismPlayingExpression
    {
        public CubismParameter[] Destinations;
        public float[] Value;
        public CubismParameterBlendMode[] Blend;
        public float Weight = 1f;
        public float FadeInTime, FadeOutTime;
        public float FadeWeight, FadeInWeight, FadeOutWeight;
        public float ExpressionUserTime, ExpressionStartTime, ExpressionEndTime;

        public static CubismPlayingExpression Create(CubismModel model, CubismExpressionData data)
        {
            if (model == null || data == null) return null;
            var parameters = model.Parameters;
            var items = data.Parameters ?? new SerializableExpressionParameter[0];
            return new CubismPlayingExpression
            {
                Destinations = items.Select(i => parameters.FirstOrDefault(p => p.Id == i.Id)).ToArray(),
                Value = items.Select(i => i.Value).ToArray(),
                Blend = items.Select(i => i.Blend).ToArray(),
                FadeInTime = data.FadeInTime < 0f ? 1f : data.FadeInTime,
                FadeOutTime = data.FadeOutTime < 0f ? 1f : data.FadeOutTime,
            };
        }
    }
}
