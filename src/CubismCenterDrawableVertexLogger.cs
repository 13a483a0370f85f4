/*
 * Locates the target drawables of the current Live2D model and reports where their centers lie in
 * world, screen or canvas space. Target names come from the Live2DModelRegistry entry for the
 * controller's modelId. RefreshTargets runs at Start and on every ModelLoaded event; it resolves
 * each name to its CubismDrawable and caches the vertex array and transform in parallel arrays. A
 * center is the mean of those vertices, taken through the drawable's transform to world space and
 * then through a camera to the screen. TryGetAllCentersScreenPoints hands these points to callers
 * such as the circle overlay, and OnGUI draws a cross at each one.
 */
using System.Collections.Generic;
using Live2D.Cubism.Core;
using UnityEngine;

public class CubismCenterDrawableVertexLogger : MonoBehaviour
{
    [Header("画面表示")]
    public bool drawScreenMarker = true;
    public float screenMarkerSize = 6f;
    public Color screenMarkerColor = Color.yellow;

    [Header("参照")]
    [Tooltip("モデルを生成したコントローラ。未設定ならシーンから検索します。")]
    public S_Live2DController controller;

    /// <summary>
    /// Parallel caches: index i of all three arrays refers to the same drawable, and a slot holds
    /// null when its name did not resolve.
    /// </summary>
    private string[] _targetNames;
    private Vector3[][] _allVertexPositions;
    private Transform[] _allDrawableTransforms;

    /// <summary>
    /// Mirror cache entry 0, the first registry name, for callers that only track a single target.
    /// </summary>
    public Vector3[] LastVertexPositions { get; private set; }
    public Transform LastDrawableTransform { get; private set; }

    private void Start()
    {
        RefreshTargets();
    }

    private void OnEnable()
    {
        EnsureController();
        if (controller != null)
        {
            // Unsubscribing first prevents a second registration when the component is re-enabled.
            controller.ModelLoaded -= OnModelLoaded;
            controller.ModelLoaded += OnModelLoaded;
        }
    }

    private void OnDisable()
    {
        if (controller != null)
        {
            controller.ModelLoaded -= OnModelLoaded;
        }
    }

    private void EnsureController()
    {
        if (controller == null)
        {
            controller = FindObjectOfType<S_Live2DController>();
        }
    }

    /// <summary>
    /// Drawables キャッシュを即時更新したい時に呼びます。
    /// </summary>
    public void RefreshTargetsNow()
    {
        RefreshTargets();
    }

    private void RefreshTargets()
    {
        EnsureController();
        // A controller whose model is not ready clears every cache, so drawables from a previous
        // model are not reused. With no controller at all, the registry lookup below returns null,
        // which clears them too.
        if (controller != null && !controller.IsModelReady)
        {
            _targetNames = null;
            _allVertexPositions = null;
            _allDrawableTransforms = null;
            LastVertexPositions = null;
            LastDrawableTransform = null;
            return;
        }

        string[] targetNames = GetTargetNamesFromRegistry();
        if (targetNames == null || targetNames.Length == 0)
        {
            _targetNames = null;
            _allVertexPositions = null;
            _allDrawableTransforms = null;
            LastVertexPositions = null;
            LastDrawableTransform = null;
            return;
        }

        _targetNames = targetNames;
        _allVertexPositions = new Vector3[targetNames.Length][];
        _allDrawableTransforms = new Transform[targetNames.Length];

        for (int i = 0; i < targetNames.Length; i++)
        {
            // A name that cannot be found leaves null in both slots; TryGetDrawableData tries to
            // resolve it again on demand.
            AssignTarget(targetNames[i], out Vector3[] verts, out Transform xform);
            _allVertexPositions[i] = verts;
            _allDrawableTransforms[i] = xform;

            // The Last* properties follow index 0 even when that name failed to resolve, in which
            // case both are null.
            if (i == 0)
            {
                LastVertexPositions = verts;
                LastDrawableTransform = xform;
            }
        }
    }

    /// <summary>
    /// 解決済みの全対象 Drawable について、中心のスクリーン座標を返します（キャッシュ順・欠損片は除外。全滅時は false）。
    /// </summary>
    public bool TryGetAllCentersScreenPoints(Camera cam, out Vector2[] screenPoints)
    {
        screenPoints = null;
        if (cam == null)
        {
            return false;
        }

        // Stays empty until a RefreshTargets succeeds.
        if (_targetNames == null || _targetNames.Length == 0)
        {
            return false;
        }

        var collected = new List<Vector2>(_targetNames.Length);
        for (int i = 0; i < _targetNames.Length; i++)
        {
            string name = _targetNames[i];
            if (string.IsNullOrEmpty(name))
            {
                continue;
            }

            // Failed targets are skipped, so index k of the result does not always correspond to
            // _targetNames[k].
            if (!TryGetDrawableCenterScreenPoint(name, cam, out Vector2 sp))
            {
                continue;
            }

            collected.Add(sp);
        }

        if (collected.Count == 0)
        {
            return false;
        }

        screenPoints = collected.ToArray();
        return true;
    }

    /// <summary>
    /// Fills all three outputs in one pass; the wrappers below discard the ones they do not need.
    /// </summary>
    public bool TryGetDrawableCenterPoints(
        string targetName,
        Camera worldCamera,
        RectTransform canvasRect,
        Camera uiCamera,
        out Vector3 worldPoint,
        out Vector2 screenPoint,
        out Vector2 canvasPoint)
    {
        worldPoint = Vector3.zero;
        screenPoint = Vector2.zero;
        canvasPoint = Vector2.zero;

        if (!TryGetDrawableCenterWorldPoint(targetName, out worldPoint))
        {
            return false;
        }

        if (worldCamera == null)
        {
            return false;
        }

        // WorldToScreenPoint's z is the depth in front of the camera. A negative z means the
        // center is behind the camera, where the x and y values are mirrored, so the point is
        // rejected.
        Vector3 sp = worldCamera.WorldToScreenPoint(worldPoint);
        if (sp.z < 0f)
        {
            return false;
        }

        screenPoint = new Vector2(sp.x, sp.y);

        // Without a canvas, the screen point alone counts as success and canvasPoint stays zero.
        if (canvasRect == null)
        {
            return true;
        }

        // Converts to the canvas's local coordinates; for a Screen Space - Overlay canvas, Unity
        // expects uiCamera to be null.
        return RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, screenPoint, uiCamera, out canvasPoint);
    }

    public bool TryGetDrawableCenterWorldPoint(string targetName, out Vector3 worldPoint)
    {
        worldPoint = Vector3.zero;

        if (!TryGetDrawableData(targetName, out Vector3[] positions, out Transform targetTransform))
        {
            return false;
        }

        Vector3 localCenter = CalculateCenter(positions);
        worldPoint = targetTransform.TransformPoint(localCenter);
        return true;
    }

    public bool TryGetDrawableCenterScreenPoint(string targetName, Camera worldCamera, out Vector2 screenPoint)
    {
        // Passes no canvas, so only the screen point is computed.
        return TryGetDrawableCenterPoints(
            targetName,
            worldCamera,
            null,
            null,
            out _,
            out screenPoint,
            out _);
    }

    public bool TryGetDrawableCenterCanvasPoint(
        string targetName,
        Camera worldCamera,
        RectTransform canvasRect,
        Camera uiCamera,
        out Vector2 canvasPoint)
    {
        return TryGetDrawableCenterPoints(
            targetName,
            worldCamera,
            canvasRect,
            uiCamera,
            out _,
            out _,
            out canvasPoint);
    }

    public bool TryGetDrawableByName(string targetName, out CubismDrawable drawable)
    {
        drawable = null;

        if (string.IsNullOrEmpty(targetName))
        {
            return false;
        }

        // Fails while the model is still loading, because ResolveModelRoot returns null for a
        // controller that is not ready.
        GameObject modelRoot = ResolveModelRoot();
        if (modelRoot == null)
        {
            Debug.LogWarning("モデルルートが見つかりません。controller またはアタッチ先を確認してください。");
            return false;
        }

        // "Drawables" may sit at any depth under the model root, but the target must be its direct
        // child.
        Transform drawablesRoot = FindDeepChildByName(modelRoot.transform, "Drawables");
        if (drawablesRoot == null)
        {
            Debug.LogWarning("Drawables が見つかりません。");
            return false;
        }

        // Transform.Find treats '/' in the name as a path separator.
        Transform child = drawablesRoot.Find(targetName);
        if (child == null)
        {
            Debug.LogWarning("Drawables 配下に '" + targetName + "' が見つかりません。");
            return false;
        }

        drawable = child.GetComponent<CubismDrawable>();
        if (drawable == null)
        {
            Debug.LogWarning("'" + targetName + "' に CubismDrawable がありません。");
            return false;
        }

        return true;
    }

    private void OnModelLoaded(S_Live2DController loadedController)
    {
        // 状態: 通知に渡ったコントローラを正として参照を更新し、登録済み Drawable 名から再キャッシュする（シーン上の別インスタンスとの不一致を避ける）。
        if (loadedController != null)
        {
            controller = loadedController;
        }

        RefreshTargets();
    }

    private GameObject ResolveModelRoot()
    {
        // 状態: 常にコントローラ参照と準備完了を優先する。
        EnsureController();
        if (controller != null)
        {
            if (controller.IsModelReady && controller.CurrentModel != null)
            {
                return controller.CurrentModel;
            }

            return null;
        }

        GameObject resolvedChild = ResolveChildRootFromController();
        if (resolvedChild != null)
        {
            return resolvedChild;
        }

        // With no controller in the scene, this component's own GameObject is used as the model
        // root.
        return gameObject;
    }

    /// <summary>
    /// Returns the controller's only child if there is exactly one; otherwise it returns the first
    /// child that has a CubismDrawable anywhere below it, inactive objects included.
    /// </summary>
    private GameObject ResolveChildRootFromController()
    {
        if (controller == null)
        {
            return null;
        }

        Transform controllerTransform = controller.transform;
        if (controllerTransform.childCount == 1)
        {
            return controllerTransform.GetChild(0).gameObject;
        }

        for (int i = 0; i < controllerTransform.childCount; i++)
        {
            Transform child = controllerTransform.GetChild(i);
            if (child.GetComponentInChildren<CubismDrawable>(true) != null)
            {
                return child.gameObject;
            }
        }

        return null;
    }

    /// <summary>
    /// Searches depth-first in pre-order: the root itself is checked first, and the first match in
    /// child order wins.
    /// </summary>
    private static Transform FindDeepChildByName(Transform root, string name)
    {
        if (root == null || string.IsNullOrEmpty(name))
        {
            return null;
        }

        if (root.name == name)
        {
            return root;
        }

        for (int i = 0; i < root.childCount; i++)
        {
            Transform child = FindDeepChildByName(root.GetChild(i), name);
            if (child != null)
            {
                return child;
            }
        }

        return null;
    }

    private static Transform FindChildByPath(Transform root, string path, char separator)
    {
        if (root == null || string.IsNullOrEmpty(path))
        {
            return null;
        }

        // Empty segments are dropped, so "A//B/" walks to A and then B, each step looking only at
        // direct children.
        string[] elements = path.Split(new[] { separator }, System.StringSplitOptions.RemoveEmptyEntries);
        Transform current = root;

        for (int i = 0; i < elements.Length; i++)
        {
            current = current.Find(elements[i]);
            if (current == null)
            {
                return null;
            }
        }

        return current;
    }

    private static Vector3 CalculateCenter(Vector3[] vertices)
    {
        Vector3 sum = Vector3.zero;
        for (int i = 0; i < vertices.Length; i++)
        {
            sum += vertices[i];
        }
        // This is the arithmetic mean, not the bounds center: (0,0,0), (2,0,0) and (4,6,0) give
        // (2,2,0), while their bounds center is (2,3,0). An empty array would divide by zero,
        // which is why TryGetDrawableData rejects empty arrays first.
        return sum / vertices.Length;
    }

    private void OnGUI()
    {
        if (!drawScreenMarker)
        {
            return;
        }

        // Markers always use Camera.main, which can differ from the camera a caller passes to the
        // query methods.
        Camera cam = Camera.main;
        if (cam == null)
        {
            return;
        }

        if (_targetNames == null || _targetNames.Length == 0)
        {
            return;
        }

        for (int i = 0; i < _targetNames.Length; i++)
        {
            DrawMarkerIfAvailable(cam, _targetNames[i]);
        }
    }

    private void DrawMarkerIfAvailable(Camera cam, string targetName)
    {
        if (string.IsNullOrEmpty(targetName))
        {
            return;
        }

        if (!TryGetDrawableCenterScreenPoint(targetName, cam, out Vector2 sp))
        {
            return;
        }

        float guiX = sp.x;
        // GUI y grows downward while screen y grows upward: on a 1080-pixel-high screen, screen y
        // 300 becomes GUI y 780.
        float guiY = Screen.height - sp.y;
        DrawScreenCross(new Vector2(guiX, guiY), screenMarkerSize, screenMarkerColor);
    }

    private bool TryGetDrawableData(string targetName, out Vector3[] positions, out Transform targetTransform)
    {
        positions = null;
        targetTransform = null;

        if (string.IsNullOrEmpty(targetName))
        {
            return false;
        }

        if (_targetNames != null && _allVertexPositions != null && _allDrawableTransforms != null)
        {
            for (int i = 0; i < _targetNames.Length; i++)
            {
                // Ordinal comparison, so names that differ only in case count as different
                // targets.
                if (!string.Equals(_targetNames[i], targetName, System.StringComparison.Ordinal))
                {
                    continue;
                }

                Vector3[] verts = i < _allVertexPositions.Length ? _allVertexPositions[i] : null;
                Transform xform = i < _allDrawableTransforms.Length ? _allDrawableTransforms[i] : null;
                // A null or empty cache slot is resolved again and written back, so a drawable
                // that was missing during RefreshTargets can be picked up later.
                if (verts == null || verts.Length == 0 || xform == null)
                {
                    AssignTarget(targetName, out verts, out xform);
                    if (i < _allVertexPositions.Length)
                    {
                        _allVertexPositions[i] = verts;
                    }

                    if (i < _allDrawableTransforms.Length)
                    {
                        _allDrawableTransforms[i] = xform;
                    }
                }

                positions = verts;
                targetTransform = xform;
                return positions != null && positions.Length > 0 && targetTransform != null;
            }
        }

        // Names not in the cache are resolved on every call and never stored.
        AssignTarget(targetName, out positions, out targetTransform);
        return positions != null && positions.Length > 0 && targetTransform != null;
    }

    private static void DrawScreenCross(Vector2 center, float size, Color color)
    {
        Color oldColor = GUI.color;
        GUI.color = color;

        float half = size * 0.5f;
        // Draws two one-pixel bars of length size: the horizontal one starts at center.x - half on
        // row center.y, and the vertical one is its transpose.
        GUI.DrawTexture(new Rect(center.x - half, center.y, size, 1f), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(center.x, center.y - half, 1f, size), Texture2D.whiteTexture);

        // Restoring GUI.color keeps the tint from affecting later OnGUI drawing.
        GUI.color = oldColor;
    }

    private string[] GetTargetNamesFromRegistry()
    {
        EnsureController();

        if (controller == null || string.IsNullOrEmpty(controller.modelId))
        {
            Debug.LogWarning("modelId が未設定です。S_Live2DController を確認してください。");
            return null;
        }

        if (!controller.IsModelReady)
        {
            return null;
        }

        Live2DModelRegistry registry = ResolveRegistry();
        if (registry == null)
        {
            Debug.LogWarning("Live2DModelRegistry が見つかりません。");
            return null;
        }

        // Names taken from the entry's TargetDrawables come first; TargetNames is used only when
        // those yield no usable name.
        if (registry.TryGetEntry(controller.modelId, out Live2DModelRegistry.Entry entry) && entry != null)
        {
            string[] resolvedNames = ExtractTargetNames(entry.TargetDrawables);
            if (resolvedNames != null && resolvedNames.Length > 0)
            {
                return resolvedNames;
            }

            return entry.TargetNames;
        }

        Debug.LogWarning("Live2DModelRegistry に modelId='" + controller.modelId + "' のEntryが見つかりません。");
        return null;
    }

    private Live2DModelRegistry ResolveRegistry()
    {
        // A registry assigned on the controller takes precedence over the default one.
        if (controller != null && controller.registryAsset != null)
        {
            return controller.registryAsset;
        }

        return Live2DModelRegistry.LoadDefault();
    }

    private void AssignTarget(string targetName, out Vector3[] positions, out Transform targetTransform)
    {
        positions = null;
        targetTransform = null;

        if (!TryGetDrawableByName(targetName, out CubismDrawable drawable))
        {
            return;
        }

        positions = drawable.VertexPositions;
        targetTransform = drawable.transform;
    }

    private static string[] ExtractTargetNames(CubismDrawable[] drawables)
    {
        if (drawables == null || drawables.Length == 0)
        {
            return null;
        }

        var names = new List<string>(drawables.Length);
        for (int i = 0; i < drawables.Length; i++)
        {
            CubismDrawable drawable = drawables[i];
            if (drawable == null || string.IsNullOrEmpty(drawable.name))
            {
                continue;
            }

            names.Add(drawable.name);
        }

        // Returns null rather than an empty array, so the caller falls back to TargetNames.
        return names.Count > 0 ? names.ToArray() : null;
    }
}
