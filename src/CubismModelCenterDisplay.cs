/*
 * Finds a CubismModel on this object or its children and, at Start, computes the center of the
 * axis-aligned box around all drawable vertices. That center is shown as a screen label and as a
 * red gizmo sphere.
 */
using UnityEngine;
using Live2D.Cubism.Core;

public class CubismModelCenterDisplay : MonoBehaviour
{
    [SerializeField]
    private CubismModel model;

    private Vector3 centerPosition;

    public CubismModel Model => model;
    public Vector3 Center => centerPosition;

    private void Start()
    {
        ResolveModel();
        CalculateCenter();
    }

    public void ResolveModel()
    {
        if (model == null)
        {
            model = GetComponent<CubismModel>();
        }

        if (model == null)
        {
            model = GetComponentInChildren<CubismModel>();
        }

        if (model == null)
        {
            Debug.LogError("CubismModelCenterDisplay: CubismModel が見つかりません。インスペクターで設定してください。");
        }
    }

    public void CalculateCenter()
    {
        if (model == null || model.Drawables == null || model.Drawables.Length == 0)
        {
            Debug.LogWarning("CubismModelCenterDisplay: Drawables がありません。");
            return;
        }

        var allVertices = new System.Collections.Generic.List<Vector3>();

        foreach (var drawable in model.Drawables)
        {
            if (drawable.VertexPositions != null)
            {
                allVertices.AddRange(drawable.VertexPositions);
            }
        }

        if (allVertices.Count == 0)
        {
            Debug.LogWarning("CubismModelCenterDisplay: 頂点データがありません。");
            return;
        }

        // Starting the bounds at the first vertex with zero size keeps the origin out of the box
        // unless a vertex lies there. Vertices spanning x from -1 to 3 give a center x of 1.
        var bounds = new Bounds(allVertices[0], Vector3.zero);
        foreach (var v in allVertices)
        {
            bounds.Encapsulate(v);
        }

        // Keeps this value, or zero if it was never computed, until CalculateCenter runs again.
        centerPosition = bounds.center;
    }

    private void OnGUI()
    {
        if (model == null)
        {
            return;
        }

        GUI.Label(new Rect(10, 10, 240, 20), string.Format("Model Center: {0}", centerPosition));
    }

    private void OnDrawGizmos()
    {
        if (model == null) return;

        Gizmos.color = Color.red;
        // The center is treated as local to the model and converted to world space for the gizmo.
        Gizmos.DrawSphere(model.transform.TransformPoint(centerPosition), 0.05f);
    }
}
