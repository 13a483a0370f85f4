/*
 * Shows a full-screen UI overlay with circular holes cut at the screen centers of target
 * drawables, fading it in, holding it, then fading it out. Awake clones the Image's material so
 * shader properties can be set on this component alone. PlayOnce starts a coroutine that first
 * asks the center logger for screen points and sends them, normalized, to the material. It then
 * applies radius, softness and color and drives alpha over unscaled time. The stored coroutine
 * handle is the shared state that lets a new call cancel a running one.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Image))]
public class CircleMaskOverlayController : MonoBehaviour
{
    [Header("見た目")]
    [Tooltip("円の半径（ピクセル）")]
    public float radiusPixels = 50f;

    [Tooltip("円の縁ぼかし（ピクセル）")]
    public float softnessPixels = 0f;

    [Tooltip("オーバーレイの色（アルファ含む）")]
    public Color overlayColor = new Color(0f, 0f, 0f, 1f);

    [Header("参照")]
    [Tooltip("頂点中心を計算してスクリーン座標を返すコンポーネント")]
    public CubismCenterDrawableVertexLogger centerLogger;

    [Tooltip("スクリーン座標変換に使うカメラ。未設定ならMainCamera")]
    public Camera targetCamera;

    [Header("演出")]
    [Tooltip("表示時間（秒）。0以下なら即フェードアウトのみ")]
    public float showDuration = 1f;
    [Tooltip("フェードイン時間（秒）")]
    public float fadeInDuration = 0.5f;
    [Tooltip("フェードアウト時間（秒）")]
    public float fadeOutDuration = 0.5f;

    [Header("複数穴")]
    [Tooltip("同時に開ける穴の最大数（シェーダー上限8）")]
    [Range(1, 8)]
    public int maxHoles = 8;

    private Image _image;
    private Material _materialInstance;
    private Coroutine _playRoutine;

    private static readonly int HoleCentersId = Shader.PropertyToID("_HoleCenters");
    private static readonly int HoleCountId = Shader.PropertyToID("_HoleCount");
    private static readonly int HoleRadiusId = Shader.PropertyToID("_HoleRadius");
    private static readonly int HoleSoftnessId = Shader.PropertyToID("_HoleSoftness");
    private static readonly int OverlayColorId = Shader.PropertyToID("_OverlayColor");

    private void Awake()
    {
        _image = GetComponent<Image>();
        if (_image.material != null)
        {
            // Cloning keeps SetFloat and SetColor from changing a material shared with other
            // Images. With no material assigned, the clone stays null, every shader step below
            // returns early, and the overlay is never shown.
            _materialInstance = Instantiate(_image.material);
            _image.material = _materialInstance;
        }

        if (targetCamera == null)
        {
            targetCamera = Camera.main;
        }

        // Stays hidden until PlayRoutine has pushed centers and visuals, so the unconfigured
        // material is not rendered.
        _image.enabled = false; // 初期は非表示
    }

    private void OnDestroy()
    {
        // The cloned material belongs to this component and is released with it.
        if (_materialInstance != null)
        {
            Destroy(_materialInstance);
        }
    }

    /// <summary>
    /// 指定時間だけ一度開いて閉じる演出。重複呼び出しは後勝ちで再スタート。
    /// </summary>
    public void PlayOnce()
    {
        if (_playRoutine != null)
        {
            StopCoroutine(_playRoutine);
        }

        _playRoutine = StartCoroutine(PlayRoutine(showDuration));
    }

    // ボタン用のパラメーター無しエントリポイント
    public void PlayOnceFromButton()
    {
        PlayOnce();
    }

    private System.Collections.IEnumerator PlayRoutine(float duration)
    {
        // Centers are resolved before anything is shown. If the material, logger or camera is
        // missing, or no center can be projected, the routine ends without enabling the overlay.
        if (!TryUpdateCenters())
        {
            _playRoutine = null;
            yield break;
        }

        // Applied before enabling the image. The fade-in then lowers alpha in this same frame,
        // before its first yield, so the full-opacity color is not rendered first.
        ApplyVisuals(); // 半径・ソフトネス・色を反映
        _image.enabled = true;

        // フェードイン
        yield return FadeOverlay(0f, 1f, fadeInDuration);

        // With a duration of 0 or less, the overlay goes straight from fade-in to fade-out.
        if (duration > 0f)
        {
            // Unscaled like the fades, so the overlay still closes while the game is paused.
            yield return new WaitForSecondsRealtime(duration);
        }

        // フェードアウト
        yield return FadeOverlay(1f, 0f, fadeOutDuration);
        _image.enabled = false;
        // Clearing the handle means a later PlayOnce does not try to stop a finished coroutine.
        _playRoutine = null;
    }

    private void ApplyVisuals()
    {
        if (_materialInstance == null)
        {
            return;
        }

        int screenH = Screen.height;
        // Sizes reach the shader as fractions of screen height: radiusPixels 50 on a
        // 1000-pixel-high screen gives 0.05. A zero height yields 0 instead of dividing by zero.
        float radiusNormalized = screenH > 0 ? radiusPixels / screenH : 0f;
        float softnessNormalized = screenH > 0 ? softnessPixels / screenH : 0f;

        _materialInstance.SetFloat(HoleRadiusId, radiusNormalized);
        _materialInstance.SetFloat(HoleSoftnessId, softnessNormalized);
        _materialInstance.SetColor(OverlayColorId, overlayColor);
    }

    private System.Collections.IEnumerator FadeOverlay(float from, float to, float duration)
    {
        if (_materialInstance == null)
        {
            yield break;
        }

        // Zero or negative durations jump straight to the target alpha.
        if (duration <= 0f)
        {
            SetOverlayAlpha(to);
            yield break;
        }

        float time = 0f;
        while (time < duration)
        {
            // Unscaled time keeps the fade running while Time.timeScale is 0.
            time += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(time / duration);
            // SmoothStep eases both ends. With duration 0.5, after 0.25 s t is 0.5 and eased stays
            // 0.5, so a fade from 0 to 1 sends alpha 0.5.
            float eased = Mathf.SmoothStep(0f, 1f, t);
            float alpha = Mathf.Lerp(from, to, eased);
            SetOverlayAlpha(alpha);
            yield return null;
        }

        SetOverlayAlpha(to);
    }

    private void SetOverlayAlpha(float alpha01)
    {
        if (_materialInstance == null)
        {
            return;
        }

        Color c = overlayColor;
        // The fade scales the configured alpha rather than replacing it: an overlayColor alpha of
        // 0.8 at fade value 0.5 sends 0.4.
        c.a *= Mathf.Clamp01(alpha01);
        _materialInstance.SetColor(OverlayColorId, c);
    }

    private bool TryUpdateCenters()
    {
        if (_materialInstance == null)
        {
            return false;
        }

        if (centerLogger == null)
        {
            return false;
        }

        if (targetCamera == null)
        {
            // Camera.main is looked up again in case it was absent when Awake ran.
            targetCamera = Camera.main;
        }

        // Logger から「画面上の中心」リストを取得
        if (!centerLogger.TryGetAllCentersScreenPoints(targetCamera, out Vector2[] screenCenters))
        {
            return false;
        }

        // Centers beyond maxHoles are dropped in the logger's order: 10 centers with maxHoles 8
        // cut 8 holes.
        int count = Mathf.Min(maxHoles, screenCenters.Length);
        if (count <= 0)
        {
            return false;
        }

        Debug.Log($"円形くり抜き数: {count}（取得中心数: {screenCenters.Length} / 上限: {maxHoles}）");

        // シェーダー用配列を構築（0-max をクリア）
        Vector4[] holeCenters = new Vector4[maxHoles];
        for (int i = 0; i < count; i++)
        {
            Vector2 p = screenCenters[i];
            holeCenters[i] = new Vector4(
                p.x / Screen.width,
                p.y / Screen.height,
                0f,
                0f
            );
        }

        // シェーダーへ送信
        _materialInstance.SetInt(HoleCountId, count);
        _materialInstance.SetVectorArray(HoleCentersId, holeCenters);
        return true;
    }
}
