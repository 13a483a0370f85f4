/*
 * Moves the whole RectTransform it sits on, with its children, off the nearest or the chosen
 * screen edge, and later brings it back. SlideOut measures the object's bounds in root-Canvas
 * local space, picks a direction, and adds the gap to the edge plus a margin to the current
 * anchoredPosition. It then tweens there with DOTween. SlideIn and SnapIn return to the
 * anchoredPosition cached on first initialization. Two scene events drive it: a MAX-sprite click
 * slides the object out, and a model load snaps it back while it is out.
 */
using DG.Tweening;
using UnityEngine;

/// <summary>
/// ゲージを含む親GameObjectへ付け、スライド方向の空きスペースへ丸ごと退避/復帰させる。
/// 個々のGaugeには付けず、ゲージの「親」に付ける。
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class GaugeUI : MonoBehaviour
{
    /// <summary>退避画像が現れた側（退避方向はこの逆）。</summary>
    public enum SlideDirection
    {
        /// <summary>
        /// Auto is resolved per call in ResolveDirection; every other value is used exactly as set.
        /// </summary>
        [InspectorName("自動（最寄りの画面端）")] Auto,
        [InspectorName("左")] Left,
        [InspectorName("右")] Right,
        [InspectorName("上")] Up,
        [InspectorName("下")] Down,
    }

    /// <summary>方向判定と退避距離の計算に使う範囲。</summary>
    public enum BoundsSource
    {
        /// <summary>
        /// Covers this object and every descendant RectTransform, inactive ones included, because
        /// GetComponentsInChildren is called with true.
        /// </summary>
        [InspectorName("子を含めた範囲")] IncludeChildren,
        [InspectorName("自身の矩形のみ")] SelfRectOnly,
    }

    [Header("退避方向")]
    [Tooltip("Auto は最寄りの画面端を自動判定する。画面左端のUIなら左へ退避する")]
    [InspectorName("退避方向")]
    [SerializeField] private SlideDirection direction = SlideDirection.Auto;

    [Header("範囲計算")]
    [Tooltip("移動量の基準にする範囲。空の親に付ける場合は自身のサイズが0のため子を含める必要がある")]
    [InspectorName("範囲の取り方")]
    [SerializeField] private BoundsSource boundsSource = BoundsSource.IncludeChildren;
    /// <summary>
    /// A negative value is clamped to 0 in TryCalculateOffscreenPosition, so the object stops just
    /// past the edge.
    /// </summary>
    [Tooltip("画面端からさらに押し出す余白。Canvas基準の単位（参照解像度450x900ならほぼピクセル相当）")]
    [InspectorName("追加余白")]
    [SerializeField] private float extraMargin = 16f;

    [Header("アニメーション")]
    [InspectorName("退避時間")]
    [SerializeField] private float slideOutDuration = 0.35f;
    [InspectorName("退避イージング")]
    [SerializeField] private Ease slideOutEase = Ease.InQuad;
    [InspectorName("復帰時間")]
    [SerializeField] private float slideInDuration = 0.35f;
    [InspectorName("復帰イージング")]
    [SerializeField] private Ease slideInEase = Ease.OutQuad;

    [Header("自動連携")]
    [Tooltip("MAX画像がクリックされたら退避する")]
    [InspectorName("MAX画像クリックで退避")]
    [SerializeField] private bool slideOutOnMaxSpriteClick = true;
    [Tooltip("MAX画像クリックの通知元。未設定ならシーンから自動検索")]
    [InspectorName("MAXクリック通知元")]
    [SerializeField] private HealthGaugeHeartbeat maxClickSource;
    [Tooltip("モデル切替時に元位置へ即時復帰する（ワイプで覆われている最中に実行される）")]
    [InspectorName("モデル切替で復帰")]
    [SerializeField] private bool restoreOnModelLoaded = true;
    [Tooltip("モデル切替の通知元。未設定ならシーンから自動検索")]
    [InspectorName("Live2Dコントローラ")]
    [SerializeField] private S_Live2DController controller;

    private RectTransform _rect;
    private RectTransform _canvasRect;
    /// <summary>
    /// Recorded only once, with _hasOriginalPosition as the guard, so later slides never overwrite
    /// the home position.
    /// </summary>
    private Vector2 _originalAnchoredPosition;
    private bool _hasOriginalPosition;
    private Tweener _slideTweener;
    /// <summary>
    /// Reused on every Accumulate call, so measuring many children allocates no corner arrays.
    /// </summary>
    private readonly Vector3[] _cornerBuffer = new Vector3[4];

    /// <summary>退避中（画面外に退避している状態）かどうか。</summary>
    public bool IsSlidOut { get; private set; }

    private void Awake()
    {
        _rect = GetComponent<RectTransform>();
        // The home position is captured here, before any tween has moved the object.
        CacheOriginalPosition();
    }

    private void OnEnable()
    {
        // OnEnable and Start both subscribe. Because ResolveAndSubscribe removes each handler
        // before adding it, calling it twice leaves exactly one subscription.
        ResolveAndSubscribe();
    }

    private void Start()
    {
        ResolveAndSubscribe();
    }

    private void OnDisable()
    {
        Unsubscribe();
        // Killing the tween leaves the object wherever the animation stopped, and IsSlidOut keeps
        // its value.
        KillTween();
    }

    private void OnDestroy()
    {
        KillTween();
    }

    /// <summary>画面外の空きスペースへ退避する。</summary>
    public void SlideOut()
    {
        // A repeated SlideOut does nothing while the object is already out. A failed position
        // calculation leaves the state unchanged.
        if (IsSlidOut) return;
        if (!TryCalculateOffscreenPosition(out Vector2 target)) return;

        // The flag is set before the tween runs, so a Toggle during the slide-out animation
        // already reverses it.
        IsSlidOut = true;
        KillTween();
        _slideTweener = _rect.DOAnchorPos(target, Mathf.Max(0f, slideOutDuration)).SetEase(slideOutEase);
    }

    /// <summary>元の位置へ復帰する。</summary>
    public void SlideIn()
    {
        // There is no IsSlidOut check here, so calling SlideIn while already home just re-tweens
        // toward the original position.
        if (!EnsureInitialized()) return;

        IsSlidOut = false;
        KillTween();
        _slideTweener = _rect.DOAnchorPos(_originalAnchoredPosition, Mathf.Max(0f, slideInDuration)).SetEase(slideInEase);
    }

    /// <summary>即座に元の位置へ復帰する（アニメーションなし）。</summary>
    public void SnapIn()
    {
        if (!EnsureInitialized()) return;

        IsSlidOut = false;
        KillTween();
        _rect.anchoredPosition = _originalAnchoredPosition;
    }

    /// <summary>退避中なら復帰、復帰中なら退避する。</summary>
    public void Toggle()
    {
        if (IsSlidOut)
        {
            SlideIn();
        }
        else
        {
            SlideOut();
        }
    }

    #region Callbacks

    private void OnMaxSpriteClicked()
    {
        if (!slideOutOnMaxSpriteClick) return;
        SlideOut();
    }

    private void OnModelLoaded(S_Live2DController loadedController)
    {
        if (!restoreOnModelLoaded) return;
        // Only a slid-out gauge is snapped back; a gauge that is home is left untouched.
        if (!IsSlidOut) return;

        // ワイプで覆われている最中に呼ばれるため、即時に戻す。
        SnapIn();
    }

    #endregion

    #region Wiring

    private void ResolveAndSubscribe()
    {
        if (maxClickSource == null)
        {
            // Passing true includes inactive objects, and the first result is taken.
            HealthGaugeHeartbeat[] all = FindObjectsOfType<HealthGaugeHeartbeat>(true);
            if (all != null && all.Length > 0)
            {
                maxClickSource = all[0];
            }
        }
        if (maxClickSource != null)
        {
            // Removing before adding keeps the handler from being attached twice across the
            // OnEnable and Start calls.
            maxClickSource.MaxSpriteClicked -= OnMaxSpriteClicked;
            maxClickSource.MaxSpriteClicked += OnMaxSpriteClicked;
        }

        if (controller == null)
        {
            controller = FindObjectOfType<S_Live2DController>();
        }
        if (controller != null)
        {
            controller.ModelLoaded -= OnModelLoaded;
            controller.ModelLoaded += OnModelLoaded;
        }
    }

    private void Unsubscribe()
    {
        if (maxClickSource != null)
        {
            maxClickSource.MaxSpriteClicked -= OnMaxSpriteClicked;
        }
        if (controller != null)
        {
            controller.ModelLoaded -= OnModelLoaded;
        }
    }

    #endregion

    #region Position Calculation

    /// <summary>Awake前にSlideをテストから呼ばれても動くようにする。</summary>
    private bool EnsureInitialized()
    {
        if (_rect == null)
        {
            _rect = GetComponent<RectTransform>();
        }
        CacheOriginalPosition();
        // Also reports failure if the position could not be cached because no RectTransform
        // exists.
        return _rect != null && _hasOriginalPosition;
    }

    private void CacheOriginalPosition()
    {
        if (_hasOriginalPosition || _rect == null) return;
        _originalAnchoredPosition = _rect.anchoredPosition;
        _hasOriginalPosition = true;
    }

    /// <summary>退避先の anchoredPosition を算出する。</summary>
    private bool TryCalculateOffscreenPosition(out Vector2 target)
    {
        target = Vector2.zero;
        if (!EnsureInitialized()) return false;

        RectTransform canvasRect = ResolveCanvasRect();
        if (canvasRect == null)
        {
            Debug.LogWarning($"GaugeUI: 親に Canvas が見つからないため退避できません。object='{name}'", this);
            return false;
        }

        if (!TryGetBoundsInCanvasSpace(canvasRect, out Vector2 min, out Vector2 max))
        {
            Debug.LogWarning($"GaugeUI: 範囲を算出できませんでした。object='{name}'", this);
            return false;
        }

        // min and max are in root-Canvas local units, so they can be compared directly with
        // canvasRect.rect.
        SlideDirection dir = ResolveDirection(canvasRect, min, max);
        Rect canvasBounds = canvasRect.rect;
        float margin = Mathf.Max(0f, extraMargin);
        Vector2 delta = Vector2.zero;

        switch (dir)
        {
            case SlideDirection.Left:
                // 自身の右端を左の画面外へ。
                delta.x = canvasBounds.xMin - max.x - margin;
                break;
            case SlideDirection.Right:
                delta.x = canvasBounds.xMax - min.x + margin;
                break;
            case SlideDirection.Down:
                delta.y = canvasBounds.yMin - max.y - margin;
                break;
            case SlideDirection.Up:
                delta.y = canvasBounds.yMax - min.y + margin;
                break;
            // Auto never reaches this point, because ResolveDirection always returns a concrete
            // edge.
            default:
                return false;
        }

        // The delta is computed in canvas space, but anchoredPosition lives in the parent's space.
        // It is therefore taken to world space and then into the parent's local space, which
        // accounts for scale differences between the two.
        Vector3 worldDelta = canvasRect.TransformVector(delta);
        RectTransform parent = _rect.parent as RectTransform;
        Vector2 localDelta = parent != null ? parent.InverseTransformVector(worldDelta) : worldDelta;
        target = _rect.anchoredPosition + localDelta;
        return true;
    }

    private RectTransform ResolveCanvasRect()
    {
        // The root canvas rect is cached after the first lookup. A later reparent under another
        // Canvas keeps using the first one.
        if (_canvasRect != null) return _canvasRect;

        Canvas canvas = GetComponentInParent<Canvas>();
        if (canvas == null) return null;

        // The root canvas is used so that the canvas edges are the screen edges even when the
        // object sits under a nested Canvas.
        Canvas rootCanvas = canvas.rootCanvas != null ? canvas.rootCanvas : canvas;
        _canvasRect = rootCanvas.transform as RectTransform;
        return _canvasRect;
    }

    /// <summary>Canvas の localSpace で範囲を算出する（スケールを一定に扱える）。</summary>
    private bool TryGetBoundsInCanvasSpace(RectTransform canvasRect, out Vector2 min, out Vector2 max)
    {
        min = Vector2.zero;
        max = Vector2.zero;
        bool hasAny = false;

        if (boundsSource == BoundsSource.IncludeChildren)
        {
            // With IncludeChildren, an empty zero-size parent still gets the extent of its visible
            // children.
            RectTransform[] rects = GetComponentsInChildren<RectTransform>(true);
            for (int i = 0; i < rects.Length; i++)
            {
                Accumulate(rects[i], canvasRect, ref min, ref max, ref hasAny);
            }
        }
        else
        {
            Accumulate(_rect, canvasRect, ref min, ref max, ref hasAny);
        }

        return hasAny;
    }

    private void Accumulate(RectTransform target, RectTransform canvasRect, ref Vector2 min, ref Vector2 max, ref bool hasAny)
    {
        if (target == null) return;

        // Each rect contributes its four world corners, and the corners are converted into canvas
        // local space before extending min and max.
        target.GetWorldCorners(_cornerBuffer);
        for (int i = 0; i < _cornerBuffer.Length; i++)
        {
            Vector2 point = canvasRect.InverseTransformPoint(_cornerBuffer[i]);
            // The first corner seeds both min and max, so the result does not depend on the
            // initial zero values.
            if (!hasAny)
            {
                min = point;
                max = point;
                hasAny = true;
            }
            else
            {
                min = Vector2.Min(min, point);
                max = Vector2.Max(max, point);
            }
        }
    }

    /// <summary>Autoの場合は範囲中心から最も近い画面端を選ぶ。</summary>
    private SlideDirection ResolveDirection(RectTransform canvasRect, Vector2 min, Vector2 max)
    {
        if (direction != SlideDirection.Auto) return direction;

        // On a 450x900 canvas centered at the origin (x from -225 to 225, y from -450 to 450), a
        // center of (-150, 300) gives distances left 75, right 375, down 750 and up 150, so Left
        // is chosen.
        Vector2 center = (min + max) * 0.5f;
        Rect canvasBounds = canvasRect.rect;

        SlideDirection nearest = SlideDirection.Left;
        float nearestDistance = center.x - canvasBounds.xMin;

        float toRight = canvasBounds.xMax - center.x;
        // The comparisons are strict, so a tie keeps the earlier candidate in the order left,
        // right, down, up.
        if (toRight < nearestDistance)
        {
            nearest = SlideDirection.Right;
            nearestDistance = toRight;
        }

        float toDown = center.y - canvasBounds.yMin;
        if (toDown < nearestDistance)
        {
            nearest = SlideDirection.Down;
            nearestDistance = toDown;
        }

        float toUp = canvasBounds.yMax - center.y;
        if (toUp < nearestDistance)
        {
            nearest = SlideDirection.Up;
        }

        return nearest;
    }

    #endregion

    private void KillTween()
    {
        // Only a live tween is killed. The reference is cleared either way, so a finished tween is
        // never touched again.
        if (_slideTweener != null && _slideTweener.IsActive())
        {
            _slideTweener.Kill();
        }
        _slideTweener = null;
    }

    #region Context Menu

    [ContextMenu("退避テスト (SlideOut)")]
    private void DebugSlideOut() => SlideOut();

    [ContextMenu("復帰テスト (SlideIn)")]
    private void DebugSlideIn() => SlideIn();

    #endregion
}
