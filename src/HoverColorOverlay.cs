/*
 * Tints a UI Image while the pointer is over this object by fading a separate child Image drawn on
 * top of it, so the original Image's color and enabled state are never changed. Pointer enter and
 * exit only flip a flag. Each Update then picks which Image to follow, creates the overlay or
 * moves it under that Image, copies its sprite settings, steps a 0-to-1 fade value and writes the
 * result into the overlay's alpha. The overlay reference and the fade value persist across frames,
 * and OnDisable zeroes both the flag and the fade so that a re-enabled object starts untinted.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;


/// <summary>
/// マウスが乗っている間だけイラストに指定色を重ねるコンポーネント
///
/// 使い方: このスクリプトを「乗っているとき光らせたいオブジェクト本体」に追加する。
/// このスクリプトのGameObjectにイベントが届き、本体の Image が光る。
/// 元の見た目は変えず、その子に作る専用レイヤーでフェードするため、静止画・差分切替どちらにも追従し、色が無段階で変化する。
/// </summary>
[DisallowMultipleComponent]
public class HoverColorOverlay : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>
    /// The serialized value is only a starting point, because SyncTargetAndOverlay overwrites this
    /// field at runtime whenever a different Image is resolved.
    /// </summary>
    [Header("対象")]
    [Tooltip("色を重ねる対象。未設定なら表示中の Image を自動で探し、切り替わっても追従する")]
    [SerializeField] private Image targetGraphic;
    [Tooltip("ONのとき、対象を固定せず「そのとき表示されている Image」へ常に追従する")]
    [SerializeField] private bool followActiveGraphic = true;

    [Header("ホバー表示")]
    [Tooltip("重ねる色。アルファが最大の濃さになる")]
    [SerializeField] private Color hoverColor = new Color(1f, 1f, 1f, 0.35f);
    [Tooltip("フェードにかける時間(秒)。0で即座に切り替わる")]
    [SerializeField] private float fadeDuration = 0.1f;

    private const string OverlayName = "HoverColorOverlay";

    /// <summary>
    /// The overlay is created or found once and then reused; when the followed Image changes, it is
    /// moved under the new Image rather than created again.
    /// </summary>
    private Image _overlay;
    private bool _isHovering;
    /// <summary>
    /// This holds fade progress from 0 to 1, not the final alpha. ApplyAlpha multiplies
    /// hoverColor's alpha by it.
    /// </summary>
    private float _currentAlpha;

    /// <summary>
    /// The overlay is hidden at once instead of fading out, because Update does not run while the
    /// component is disabled and a fade would freeze partway.
    /// </summary>
    private void OnDisable()
    {
        _isHovering = false;
        _currentAlpha = 0f;
        if (_overlay != null)
        {
            Color color = _overlay.color;
            color.a = 0f;
            _overlay.color = color;
            _overlay.enabled = false;
        }
    }

    public void OnPointerEnter(PointerEventData eventData) => _isHovering = true;

    public void OnPointerExit(PointerEventData eventData) => _isHovering = false;

    private void Update()
    {
        SyncTargetAndOverlay();

        float targetAlpha = _isHovering ? 1f : 0f;
        // A zero or negative duration snaps straight to the target, which avoids dividing by zero
        // or stepping backwards.
        if (fadeDuration <= 0f)
        {
            _currentAlpha = targetAlpha;
        }
        else
        {
            // The step is unscaledDeltaTime divided by fadeDuration, so a full fade takes
            // fadeDuration seconds even when Time.timeScale is 0. For example, with 0.1 s at 60
            // fps each frame moves about 0.167, reaching 1 after six frames.
            _currentAlpha = Mathf.MoveTowards(_currentAlpha, targetAlpha, Time.unscaledDeltaTime / fadeDuration);
        }

        ApplyAlpha();
    }

    /// <summary>
    /// 追従先の Image を決め、対象が変わっていたら専用レイヤーの付け替えと着せ替えを行う。
    /// 元の Image の color・enabled には一切触れないので、画像切替スクリプトの管理と干渉しない
    /// </summary>
    private void SyncTargetAndOverlay()
    {
        Image resolved = ResolveTargetGraphic();
        // When no Image can be found, the overlay is left where it is, but ApplyAlpha still runs
        // on it this frame.
        if (resolved == null)
        {
            return;
        }

        // When another Image becomes the one to follow, such as a different variant being shown,
        // the existing overlay is reparented and stretched to the new Image instead of a second
        // overlay being made.
        if (resolved != targetGraphic)
        {
            targetGraphic = resolved;
            if (_overlay != null)
            {
                _overlay.rectTransform.SetParent(resolved.rectTransform, false);
                StretchToParent(_overlay.rectTransform);
            }
        }

        if (!EnsureOverlay())
        {
            return;
        }

        // 別の差分に切り替わったらスプライトも合わせる。型・アスペクト設定も同じように合わせる
        if (_overlay.sprite != targetGraphic.sprite)
        {
            _overlay.sprite = targetGraphic.sprite;
        }
        if (_overlay.type != targetGraphic.type)
        {
            _overlay.type = targetGraphic.type;
        }
        if (_overlay.preserveAspect != targetGraphic.preserveAspect)
        {
            _overlay.preserveAspect = targetGraphic.preserveAspect;
        }

        // 兄弟の中で末尾に置き、手前に描画されるようにする
        if (_overlay.transform.GetSiblingIndex() != _overlay.transform.parent.childCount - 1)
        {
            _overlay.transform.SetAsLastSibling();
        }
    }

    private void ApplyAlpha()
    {
        if (_overlay == null)
        {
            return;
        }

        Color color = hoverColor;
        // For example, a hoverColor alpha of 0.35 with a fade of 0.5 gives an overlay alpha of
        // 0.175.
        color.a = hoverColor.a * Mathf.Clamp01(_currentAlpha);
        _overlay.color = color;
        // Turning the overlay off at zero alpha keeps a fully transparent layer from being drawn
        // at all.
        _overlay.enabled = color.a > 0f;
    }

    /// <summary>
    /// 追従先の Image を決める。固定指定が nullのときは表示中の Image を優先し、足りなければ非表示のものも探す
    /// </summary>
    private Image ResolveTargetGraphic()
    {
        // With following turned off, an assigned target is kept even while it is hidden; the
        // search below then runs only when nothing is assigned.
        if (!followActiveGraphic && targetGraphic != null)
        {
            return targetGraphic;
        }

        // A target that is still enabled and active is kept, so the search runs only after it has
        // been hidden or disabled.
        if (targetGraphic != null && targetGraphic.enabled && targetGraphic.gameObject.activeInHierarchy)
        {
            return targetGraphic;
        }

        Image fallback = null;
        // The search includes inactive objects and this GameObject itself. The first enabled and
        // active Image in hierarchy order wins, and the first hidden one is remembered as a
        // fallback.
        Image[] found = GetComponentsInChildren<Image>(true);
        foreach (Image image in found)
        {
            // The overlay is skipped both by reference and by name, so an overlay left under an
            // earlier target is never chosen as the thing to tint.
            if (image == null || image == _overlay || image.gameObject.name == OverlayName)
            {
                continue;
            }
            if (image.enabled && image.gameObject.activeInHierarchy)
            {
                return image;
            }
            if (fallback == null)
            {
                fallback = image;
            }
        }

        // When no other Image exists, the unchanged targetGraphic is returned, and it may be null.
        return fallback != null ? fallback : targetGraphic;
    }

    /// <summary>
    /// 対象の Image と同じ面積に、専用レイヤーを一度だけ作る。以後は対象の子として残り再利用する
    /// </summary>
    private bool EnsureOverlay()
    {
        if (_overlay != null)
        {
            return true;
        }
        if (targetGraphic == null)
        {
            return false;
        }

        // An overlay child already present under the target under this name is reused, which
        // avoids stacking duplicates across enables.
        Transform existing = targetGraphic.transform.Find(OverlayName);
        if (existing != null)
        {
            _overlay = existing.GetComponent<Image>();
            if (_overlay != null)
            {
                return true;
            }
        }

        GameObject go = new GameObject(OverlayName, typeof(RectTransform), typeof(Image));
        RectTransform rect = (RectTransform)go.transform;
        rect.SetParent(targetGraphic.rectTransform, false);
        StretchToParent(rect);

        _overlay = go.GetComponent<Image>();
        _overlay.sprite = targetGraphic.sprite;
        _overlay.type = targetGraphic.type;
        _overlay.preserveAspect = targetGraphic.preserveAspect;
        // Copying maskable lets the overlay be clipped by the same masks as the target.
        _overlay.maskable = targetGraphic.maskable;
        // Raycasts are turned off so the overlay does not take pointer hits meant for the Images
        // beneath it.
        _overlay.raycastTarget = false;
        // The overlay starts transparent and disabled; ApplyAlpha turns it on once the fade rises
        // above zero.
        _overlay.color = new Color(hoverColor.r, hoverColor.g, hoverColor.b, 0f);
        _overlay.enabled = false;

        return true;
    }

    /// <summary>
    /// The rect is made to fill its parent exactly, with zero offsets, unit scale and no rotation.
    /// It is then placed last among its siblings so it draws over them.
    /// </summary>
    private static void StretchToParent(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        rect.localScale = Vector3.one;
        rect.localRotation = Quaternion.identity;
        rect.SetAsLastSibling();
    }
}
