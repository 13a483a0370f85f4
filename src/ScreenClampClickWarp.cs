/*
 * On each left mouse press, moves this object to the pointer and keeps it inside its area. A UI
 * element gets an anchoredPosition in its parent rectangle's local space, clamped so the whole
 * element fits. A world object is placed at the pointer, clamped to the screen, at a cached
 * distance from the camera. LateUpdate repeats the clamp every frame, so any position set during
 * the frame is pulled back inside.
 */
using Lean.Touch;
using UnityEngine;

/// <summary>
/// マウスクリック時の位置にワープさせ、画面(親の矩形)に収まる位置へ強制移動する。
/// Lean の LeanDragTranslate と同じオブジェクトに付けて使用（LateUpdate で LeanDragTranslate の後に実行）。
/// </summary>
[RequireComponent(typeof(LeanDragTranslate))]
public class ScreenClampClickWarp : MonoBehaviour
{
    [Header("クリック位置→ワールド変換に使うカメラ（未設定なら Camera.main）")]
    public Camera targetCamera;

    private RectTransform _rt;
    private Canvas _canvas;
    /// <summary>
    /// -1 marks the depth as not yet measured.
    /// </summary>
    private float _cachedDepth = -1f;

    private void Awake()
    {
        _rt = GetComponent<RectTransform>();
        if (_rt != null)
        {
            _canvas = GetComponentInParent<Canvas>();
        }
    }

    private void Update()
    {
        if (!Input.GetMouseButtonDown(0))
        {
            return;
        }

        Camera cam = ResolveCamera();
        if (cam == null)
        {
            return;
        }

        // UI の場合：親の矩形内のローカル座標へワープして収める
        if (_rt != null && _canvas != null)
        {
            // Falls back to the canvas rectangle when the parent is not a RectTransform.
            RectTransform parentRect = _rt.parent as RectTransform ?? _canvas.transform as RectTransform;
            // Screen Space Overlay canvases convert without a camera, so null is passed for them.
            Camera eventCamera = _canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : cam;
            Vector2 localPoint;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRect, Input.mousePosition, eventCamera, out localPoint))
            {
                Rect bounds = parentRect.rect;
                // Half the element's size is kept off each edge; e.g. a 100-wide element in a
                // parent rect from -400 to 400 gets x clamped to -350..350.
                Vector2 halfSize = _rt.rect.size * 0.5f;
                localPoint.x = Mathf.Clamp(localPoint.x, bounds.xMin + halfSize.x, bounds.xMax - halfSize.x);
                localPoint.y = Mathf.Clamp(localPoint.y, bounds.yMin + halfSize.y, bounds.yMax - halfSize.y);
                _rt.anchoredPosition = localPoint;
            }
            // Returns even when conversion fails, leaving the element where it was.
            return;
        }

        // ワールドオブジェクトの場合：画面内に収めたクリック位置へワープ
        Vector3 screenPoint = Input.mousePosition;
        screenPoint.x = Mathf.Clamp(screenPoint.x, 0f, Screen.width);
        screenPoint.y = Mathf.Clamp(screenPoint.y, 0f, Screen.height);
        // z is the distance from the camera, which ScreenToWorldPoint needs to place the point in
        // depth.
        screenPoint.z = GetDepth(cam);
        Vector3 worldPoint = cam.ScreenToWorldPoint(screenPoint);
        transform.position = worldPoint;
    }

    private void LateUpdate()
    {
        if (_rt != null && _canvas != null)
        {
            RectTransform parentRect = _rt.parent as RectTransform ?? _canvas.transform as RectTransform;
            if (parentRect != null)
            {
                Vector2 position = _rt.anchoredPosition;
                Rect bounds = parentRect.rect;
                Vector2 halfSize = _rt.rect.size * 0.5f;
                position.x = Mathf.Clamp(position.x, bounds.xMin + halfSize.x, bounds.xMax - halfSize.x);
                position.y = Mathf.Clamp(position.y, bounds.yMin + halfSize.y, bounds.yMax - halfSize.y);
                _rt.anchoredPosition = position;
                return;
            }
        }

        // Reads Camera.main without storing it, unlike ResolveCamera.
        Camera cam = targetCamera != null ? targetCamera : Camera.main;
        if (cam == null)
        {
            return;
        }

        // Projects to the screen, clamps to its edges and projects back at the same depth, so an
        // off-screen object is pulled to the nearest edge.
        Vector3 screenPoint = cam.WorldToScreenPoint(transform.position);
        screenPoint.x = Mathf.Clamp(screenPoint.x, 0f, Screen.width);
        screenPoint.y = Mathf.Clamp(screenPoint.y, 0f, Screen.height);
        transform.position = cam.ScreenToWorldPoint(screenPoint);
    }

    private Camera ResolveCamera()
    {
        if (targetCamera != null)
        {
            return targetCamera;
        }

        targetCamera = Camera.main;
        return targetCamera;
    }

    // カメラからオブジェクトまでの奥行き。一度求めたらキャッシュし、0以下なら既定値を使う。
    private float GetDepth(Camera cam)
    {
        // Measured only once, on the first world-space click, so later z movement of the camera or
        // object is not picked up.
        if (_cachedDepth > 0f)
        {
            return _cachedDepth;
        }

        _cachedDepth = Mathf.Abs(cam.transform.position.z - transform.position.z);
        if (_cachedDepth <= 0f)
        {
            // A zero distance falls back to 5 units.
            _cachedDepth = 5f;
        }
        return _cachedDepth;
    }
}
