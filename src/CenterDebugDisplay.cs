/*
 * Shows a debug readout of a target Transform's world position and draws a crosshair where that
 * point lands on screen. RefreshCenter runs in Awake and on every OnGUI call. It reads the
 * position, asks ResolveCamera for the camera that actually renders it, and stores the screen
 * point. OnGUI draws only when that point is in front of the camera. EnsurePixel keeps a 1×1
 * texture in guideColor, which DrawLine stretches into each arm of the cross.
 */
using UnityEngine;

public class CenterDebugDisplay : MonoBehaviour
{
    [SerializeField] private Transform targetTransform; // 中心を持つTransform

    [Header("画面ガイド設定")]
    [SerializeField] private Color guideColor = Color.cyan;   // ガイド線色
    [SerializeField] private int guideSize = 24;              // 十字線のサイズ(px)
    [SerializeField] private int guideThickness = 2;          // 十字線の太さ(px)
    [SerializeField] private Vector2 labelOffset = new Vector2(12f, 12f); // ラベル表示オフセット

    [Header("表示")]
    [SerializeField] private bool showText = true;            // テキスト表示ON/OFF
    [SerializeField] private bool showGuide = true;            // ガイドON/OFF
    [SerializeField] private bool showLabel = true;            // ラベル表示ON/OFF

    private Vector3 _centerWorld;
    private Vector3 _centerLocal;
    private Vector3 _centerScreen;
    private bool _hasCenter;
    private Texture2D _pixel;
    private Color _lastGuideColor;
    private Rect _cameraPixelRect;
    private string _cameraName;
    private Vector2 _guideScreenGui;

    /// <summary>
    /// Returns the position from the most recent refresh, and returns false when no camera had the
    /// point in front of it, though worldPos is still filled.
    /// </summary>
    public bool TryGetCenterWorld(out Vector3 worldPos)
    {
        worldPos = _centerWorld;
        return _hasCenter;
    }

    private void Awake()
    {
        ResolveTarget();
        EnsurePixel();
        RefreshCenter();
    }

    private void OnDestroy()
    {
        // The runtime texture is released with this component.
        if (_pixel != null)
        {
            Destroy(_pixel);
        }
    }

    private void OnGUI()
    {
        RefreshCenter();
        EnsurePixel();

        // Nothing is drawn, not even the text, when the point is behind the camera or no camera
        // was found.
        if (!_hasCenter) return;

        if (showText)
        {
            GUI.Label(new Rect(10f, 10f, 420f, 20f), string.Format("World: {0:F3}", _centerWorld));
        }

        if (showGuide && _pixel != null)
        {
            float guiX = _centerScreen.x;
            // Screen space counts y upward from the bottom and GUI space counts it downward from
            // the top, so on a 1080 px tall screen a screen y of 300 becomes GUI y 780.
            float guiY = Screen.height - _centerScreen.y;
            _guideScreenGui = new Vector2(guiX, guiY);

            // Each arm spans twice guideSize, so the default 24 gives a 48 px line starting 24 px
            // left of or above the center.
            DrawLine(guiX - guideSize, guiY, guideSize * 2, guideThickness);
            DrawLine(guiX, guiY - guideSize, guideThickness, guideSize * 2); // 縦線は高さを再指定

            if (showLabel)
            {
                GUI.Label(new Rect(guiX + labelOffset.x, guiY + labelOffset.y, 200f, 20f), "Center");
            }
        }
    }

    private void ResolveTarget()
    {
        if (targetTransform != null) return;
        targetTransform = transform;
    }

    private void RefreshCenter()
    {
        ResolveTarget();

        _hasCenter = false;
        if (targetTransform == null) return;

        _centerWorld = targetTransform.position;
        _centerLocal = targetTransform.localPosition;

        var cam = ResolveCamera(targetTransform, _centerWorld);
        if (cam != null)
        {
            _centerScreen = cam.WorldToScreenPoint(_centerWorld);
            _cameraPixelRect = cam.pixelRect;
            _cameraName = cam.name;
            // A z of zero or less means the point is behind the camera, so the center counts as
            // found only when it lies in front.
            _hasCenter = _centerScreen.z > 0f;
        }
    }

    private Camera ResolveCamera(Transform centerTransform, Vector3 worldPos)
    {
        if (centerTransform == null) return Camera.main;

        // This bit stands for the target's layer, so layer 8 gives 256, and cameras whose culling
        // mask lacks that bit cannot render the target.
        int layerMask = 1 << centerTransform.gameObject.layer;
        Camera best = null;
        float bestDepth = float.MinValue;
        foreach (var cam in Camera.allCameras)
        {
            if (cam == null || !cam.enabled) continue;
            if ((cam.cullingMask & layerMask) == 0) continue; // キャラレイヤーを映していないカメラは除外
            Vector3 sp = cam.WorldToScreenPoint(worldPos);
            if (sp.z <= 0f) continue; // カメラ背面
            Rect pr = cam.pixelRect;
            // Screen coordinates are compared against the camera's own pixel rect, so a camera
            // that sees the point only outside its viewport is skipped.
            if (sp.x < pr.xMin || sp.y < pr.yMin || sp.x > pr.xMax || sp.y > pr.yMax) continue; // 可視領域外
            // Among the cameras that pass every check, the one with the highest depth wins, since
            // it renders last and its image is on top.
            if (cam.depth > bestDepth)
            {
                bestDepth = cam.depth;
                best = cam;
            }
        }
        if (best != null) return best;

        // フォールバック（全カメラが背面でも Main を返す）
        return Camera.main;
    }

    private void EnsurePixel()
    {
        if (_pixel == null)
        {
            _pixel = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            _pixel.SetPixel(0, 0, guideColor);
            _pixel.Apply();
            _lastGuideColor = guideColor;
            return;
        }
        // The texture is re-uploaded only when guideColor has changed since the last call. A color
        // edited in the Inspector therefore appears on the next GUI pass without rewriting the
        // pixel every frame.
        if (_lastGuideColor != guideColor)
        {
            _pixel.SetPixel(0, 0, guideColor);
            _pixel.Apply();
            _lastGuideColor = guideColor;
        }
    }

    private void DrawLine(float x, float y, float width, float height)
    {
        // GUI.color tints the drawn texture, so it is set for this draw only and then restored,
        // leaving other GUI calls with their own color.
        var prev = GUI.color;
        GUI.color = guideColor;
        GUI.DrawTexture(new Rect(x, y, width, height), _pixel);
        GUI.color = prev;
    }
}
