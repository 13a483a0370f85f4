using DG.Tweening;
using Raldator.HealthSystem;
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using UnityEngine.UI;

/// <summary>
/// 体力割合に応じて対象オブジェクトを鼓動の形で伸縮させ、画像の色を変化させる。
/// 中心点が指定されていれば、その点を基準に伸縮する。
/// 体力最大時はMAX画像に切り替え、クリックで最大モーションを要求する。
/// </summary>

public class HealthGaugeHeartbeat : MonoBehaviour, IPointerClickHandler
{
    /// <summary>
    /// Child name looked up under the target when no center point is assigned; Transform.Find with
    /// a plain name searches only direct children.
    /// </summary>
    private const string DefaultCenterName = "CenterPoint";

    // Inspector表示順をここに集約する。
    // Reset() の直後に Inspector を開いても同じ順番に並ぶように明示する。
    #region Inspector Item: Sort
    [Header("体力参照")]
    [SerializeField, InspectorName("体力元")]
    private HealthComponent health;
    /// <summary>
    /// First source for the health reference in ResolveHealth: searched in parents including
    /// inactive ones, then scene-wide among active objects.
    /// </summary>
    [SerializeField, InspectorName("ゲージ制御")]
    private HealthGaugeController gaugeController;
    /// <summary>
    /// Receives gauge-full state changes and the max-motion request; when unassigned, the first
    /// element of a scene-wide search that includes inactive objects is used.
    /// </summary>
    [SerializeField, InspectorName("モーション起動")]
    private StartAnimatorButton startAnimatorButton;
    [Header("対象設定")]
    [InspectorName("対象変形")]
    public Transform targetTransform;
    [InspectorName("中心点")]
    public Transform centerPoint;
    [InspectorName("対象画像")]
    public Image targetImage;
    [InspectorName("通常画像")]
    public Sprite normalSprite;
    [InspectorName("MAX画像")]
    public Sprite maxSprite;
    [Header("色設定")]
    [InspectorName("色変化")]
    public bool enableColorFade = true;
    [InspectorName("最小色")]
    public Color minColor = Color.white;
    [InspectorName("最大色")]
    public Color maxColor = new Color(0.937f, 0.286f, 0.6f, 1f);
    [InspectorName("色補間秒"), Min(0.01f)]
    public float colorTweenDuration = 0.2f;
    [Header("拍動閾値")]
    [Tooltip("この割合以下は微拍動になる。体力0でも拍動は停止しない")]
    [InspectorName("微拍動上限"), FormerlySerializedAs("noAnimMax"), Range(0f, 100f)]
    public float microAnimMax = 20f;
    [InspectorName("低拍動上限"), Range(0f, 100f)]
    public float lowAnimMax = 50f;
    [InspectorName("中拍動上限"), Range(0f, 100f)]
    public float midAnimMax = 70f;
    [Header("拍動設定")]
    [Tooltip("微拍動時の強さ。増やすと大きく速く、減らすと小さく穏やか")]
    [InspectorName("微拍動強"), Range(0f, 1f)]
    public float microPulseStrength = 0.5f;
    [Tooltip("低拍動時の強さ。増やすと大きく速く、減らすと小さく穏やか")]
    [InspectorName("低拍動強"), Range(0f, 1f)]
    public float lowPulseStrength = 0.5f;
    [Tooltip("中拍動時の強さ。増やすと大きく速く、減らすと小さく穏やか")]
    [InspectorName("中拍動強"), Range(0f, 1f)]
    public float midPulseStrength = 0.5f;
    [Tooltip("高拍動時の強さ。増やすと大きく速く、減らすと小さく穏やか")]
    [InspectorName("高拍動強"), Range(0f, 1f)]
    public float highPulseStrength = 0.5f;
    #endregion

    /// <summary>
    /// Rest pose captured by CacheBaseScale; pulses scale relative to it, and StopPulse with reset
    /// restores it.
    /// </summary>
    private Vector3 _baseScale = Vector3.one;
    private Vector3 _baseLocalPosition = Vector3.zero;
    /// <summary>
    /// Band of the running sequence; None means no pulse. UpdatePulse compares against it every
    /// frame so the sequence is rebuilt only when the band changes.
    /// </summary>
    private PulseRange _activeRange = PulseRange.None;
    /// <summary>
    /// Last clamped percent a color tween was started for; -1 cannot be within 0.1 of any clamped
    /// value, so it makes the next check pass.
    /// </summary>
    private float _lastPercent = -1f;
    /// <summary>
    /// Image color at the moment the MAX sprite was applied, restored when health leaves max;
    /// _hasColorBeforeMax says whether it is valid.
    /// </summary>
    private Color _colorBeforeMax = Color.white;
    private Sequence _pulseSequence;
    /// <summary>
    /// While set, UpdateColor leaves the image color alone.
    /// </summary>
    private bool _toggleColorOverride;
    private Coroutine _resumeGaugeColorCoroutine;
    private Sprite _resolvedNormalSprite;
    private bool _isMaxSpriteApplied;
    private bool _hasColorBeforeMax;
    /// <summary>
    /// Set by an accepted click; keeps the pulse stopped while health stays full, cleared when
    /// health drops below full or on model switch.
    /// </summary>
    private bool _pausePulseUntilLeaveMax;
    /// <summary>
    /// Remembers the last full state sent to the button so it is notified only on changes; clearing
    /// this flag forces a resend on the next UpdatePulse.
    /// </summary>
    private bool _hasLastGaugeMaxState;
    private bool _lastGaugeMaxState;

    [SerializeField] private bool enableVisibilityDebugLog = true;

    [SerializeField]
    private S_Live2DController _controller;
    public bool IsMaxSpriteApplied => _isMaxSpriteApplied;
    /// <summary>
    /// Raised after an accepted MAX click has requested the max sequence.
    /// </summary>
    public event System.Action MaxSpriteClicked;

    private enum PulseRange
    {
        None,
        Micro,
        Low,
        Mid,
        High
    }

    /// <summary>
    /// Inspectorの初期値。
    /// </summary>
    private void Reset()
    {
        // Fills references when the component is added or reset in the editor; the start button
        // and base pose are resolved only at runtime in Awake.
        ResolveTarget();
        ResolveCenterPoint();
        ResolveImage();
        ResolveHealth();
    }
	
	/// <summary>
	/// ゲームオブジェクトの生成時に一度
	/// </summary>	
    private void Awake()
    {
        // Target must be resolved before the center point, because the center lookup searches
        // under the target.
        ResolveTarget();
        ResolveCenterPoint();
        ResolveImage();
        ResolveHealth();
        ResolveStartAnimatorButton();
        // Captured last, once the target transform is known.
        CacheBaseScale();
    }

	
	/// <summary>
	/// 有効化されるたびに呼ばれる
	/// </summary>
    private void OnEnable()
    {
        ResolveController();
        SubscribeControllerEvent();
        // OnDisable has already restored the base scale, so the pose captured here is normally the
        // rest pose rather than a mid-beat one.
        CacheBaseScale();
        CacheNormalSprite();
        // OnDisable leaves _activeRange unchanged, so without force an unchanged band would skip
        // StartPulse and the object would stay still.
        UpdatePulse(true);
    }

    private void Update()
    {
        // Health is polled every frame; the shown code subscribes to no health change event.
        UpdatePulse(false);
    }

    private void OnDisable()
    {
        UnsubscribeControllerEvent();

        if (_resumeGaugeColorCoroutine != null)
        {
            StopCoroutine(_resumeGaugeColorCoroutine);
            _resumeGaugeColorCoroutine = null;
        }

        // Forgetting the last sent state makes the button receive the current full state again
        // after re-enable.
        _hasLastGaugeMaxState = false;

        // Kills the sequence and restores scale so a disabled object is not left mid-beat.
        StopPulse(true);
    }

    /// <summary>
    /// トグルON時、ゲージの色を体力割合による色変化から切り離す。
    /// 待機中の色復帰処理と色のTweenを止める。
    /// </summary>
    public void OnToggleOn()
    {
        _toggleColorOverride = true;

        if (_resumeGaugeColorCoroutine != null)
        {
            StopCoroutine(_resumeGaugeColorCoroutine);
            _resumeGaugeColorCoroutine = null;
        }

        if (targetImage != null)
        {
            // DOKill(false) stops the color tween without completing it, so the color stays where
            // the tween left it.
            targetImage.DOKill(false);
        }
    }

    /// <summary>
    /// トグルOFF時、次フレームで現在の体力割合からの色へ戻す。
    /// 非アクティブ時は即座に戻す。
    /// </summary>
    public void OnToggleOff()
    {
        if (_resumeGaugeColorCoroutine != null)
        {
            StopCoroutine(_resumeGaugeColorCoroutine);
            _resumeGaugeColorCoroutine = null;
        }

        // StartCoroutine cannot run on an inactive or disabled behaviour, so the override is
        // cleared and the color refreshed at once.
        if (!isActiveAndEnabled)
        {
            _toggleColorOverride = false;
            ForceRefreshGaugeColor();
            return;
        }

        // The override stays on until the next frame, so health-driven color changes are still
        // ignored for the rest of this one.
        _resumeGaugeColorCoroutine = StartCoroutine(ResumeGaugeColorAfterToggleOffCoroutine());
    }

    /// <summary>
    /// 対象の動かすオブジェクトを探す。
    /// </summary>
    private void ResolveTarget()
    {
        if (targetTransform == null)
        {
            targetTransform = transform;
        }
    }

    /// <summary>
    /// 色変化する色の参照画像を探す。
    /// </summary>
    private void ResolveImage()
    {
        if (targetImage == null)
        {
            // Only the same GameObject is checked for an Image.
            targetImage = GetComponent<Image>();
        }

        // Cached before any MAX swap so the original sprite can be put back later.
        CacheNormalSprite();
    }

    /// <summary>
    /// MAX時に再表示へ戻すため、切り替え前の通常スプライトを先にキャッシュする。
    /// </summary>
    private void CacheNormalSprite()
    {
        if (targetImage == null)
        {
            return;
        }

        // An assigned normalSprite always wins; otherwise the image's sprite is captured once and
        // kept, so calling this while maxSprite is shown does not record maxSprite as the normal
        // sprite.
        if (normalSprite != null)
        {
            _resolvedNormalSprite = normalSprite;
            return;
        }

        if (_resolvedNormalSprite == null)
        {
            _resolvedNormalSprite = targetImage.sprite;
        }
    }

    /// <summary>
    /// 重心点を探す。見つからなくても重心補正をしない
    /// </summary>
    private void ResolveCenterPoint()
    {
        // An assigned center point is kept; with no target there is nothing to search under.
        if (centerPoint != null || targetTransform == null)
        {
            return;
        }

        Transform found = targetTransform.Find(DefaultCenterName);
        if (found != null)
        {
            centerPoint = found;
        }
    }

    /// <summary>
    /// 体力の参照を探す。
    /// </summary>
    private void ResolveHealth()
    {
        // Order: parent controller including inactive, then any active controller in the scene,
        // then its health, then a HealthComponent in the parents. An assigned health is kept even
        // if the controller refers to another.
        if (gaugeController == null)
        {
            gaugeController = GetComponentInParent<HealthGaugeController>(true);
        }

        if (gaugeController == null)
        {
            gaugeController = FindObjectOfType<HealthGaugeController>();
        }

        if (health == null && gaugeController != null)
        {
            health = gaugeController.health;
        }

        if (health == null)
        {
            health = GetComponentInParent<HealthComponent>(true);
        }
    }

    private void ResolveController()
    {
        if (_controller == null)
        {
            // FindObjectOfType returns only an active instance; if none exists, nothing subscribes
            // and model-load restoration never runs.
            _controller = FindObjectOfType<S_Live2DController>();
        }
    }

    private void SubscribeControllerEvent()
    {
        if (_controller == null)
        {
            return;
        }

        // Removing before adding keeps a single subscription when OnEnable runs repeatedly;
        // removing an absent handler has no effect.
        _controller.ModelLoaded -= OnModelLoadedFromController;
        _controller.ModelLoaded += OnModelLoadedFromController;
    }

    private void UnsubscribeControllerEvent()
    {
        if (_controller == null)
        {
            return;
        }

        _controller.ModelLoaded -= OnModelLoadedFromController;
    }

    private void OnModelLoadedFromController(S_Live2DController controller)
    {
        // If the event reports a different controller, the subscription moves to it before
        // restoring.
        if (_controller != controller)
        {
            UnsubscribeControllerEvent();
            _controller = controller;
            SubscribeControllerEvent();
        }

        LogVisibilityDebug($"ModelLoaded received controller='{(controller != null ? controller.name : "null")}'");
        OnModelSwitchedRestoreVisibility();
    }

    /// <summary>
    /// モデル切替時に呼ばれる。
    /// モデル切替直後に古い最大表示状態や拍動状態が残らないように戻す。
    /// </summary>
    public void OnModelSwitchedRestoreVisibility()
    {
        LogVisibilityDebug("Restore start");
        // Clears the click pause, forgets the last sent full state so the next UpdatePulse resends
        // it, and drops the toggle override.
        _pausePulseUntilLeaveMax = false;
        _hasLastGaugeMaxState = false;
        _toggleColorOverride = false;
        if (_resumeGaugeColorCoroutine != null)
        {
            StopCoroutine(_resumeGaugeColorCoroutine);
            _resumeGaugeColorCoroutine = null;
        }

        if (startAnimatorButton != null)
        {
            // The button is told the gauge is not full; the real state follows on the next Update
            // because _hasLastGaugeMaxState was cleared.
            startAnimatorButton.OnGaugeMaxVisibilityChanged(false);
        }

        StopPulse(true);
        // With None stored, the next UpdatePulse sees a band change and restarts the pulse.
        _activeRange = PulseRange.None;
        // Restores the normal sprite and pre-max color before recomputing color from health; if
        // health is still full, the next Update swaps back to MAX.
        ApplyMaxSprite(false);
        ForceRefreshGaugeColor();
        LogVisibilityDebug("Restore end");
    }

    /// <summary>
    /// StartAnimatorButtonを探す。最大モーション再生要求はボタン側へ委譲する。
    /// </summary>
    private void ResolveStartAnimatorButton()
    {
        if (startAnimatorButton != null)
        {
            return;
        }

        // Includes inactive objects; when several exist, the first element of the returned array
        // is used.
        StartAnimatorButton[] buttons = FindObjectsOfType<StartAnimatorButton>(true);
        if (buttons == null || buttons.Length == 0)
        {
            return;
        }

        startAnimatorButton = buttons[0];
    }

    /// <summary>
    /// 最大モーション再生の前提条件を確認する。
    /// MAXスプライト表示中で、体力が上限に達している場合のみtrue。
    /// </summary>
    private bool ValidateMaxPlayRequirements()
    {
        if (!_isMaxSpriteApplied)
        {
            return false;
        }

        if (health == null)
        {
            ResolveHealth();
        }

        // A non-positive maximum is treated as never full.
        if (health == null || health.MaxHealth <= 0f)
        {
            return false;
        }

        // The 0.0001 tolerance matches UpdatePulse: with max 100, 99.99995 counts as full and 99.9
        // does not.
        if (health.CurrentHealth < (health.MaxHealth - 0.0001f))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// 最大体力でMAX表示中のみ、左クリックで最大モーションを再生し、
    /// 体力が最大を離れるまで拍動を止める。
    /// </summary>
    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData == null)
        {
            return;
        }

        if (eventData.button != PointerEventData.InputButton.Left)
        {
            return;
        }

        // Also resolves health lazily if it was missing.
        if (!ValidateMaxPlayRequirements())
        {
            return;
        }

        ResolveStartAnimatorButton();
        if (startAnimatorButton == null)
        {
            LogVisibilityDebug("MAX click ignored: startAnimatorButton unresolved");
            return;
        }

        LogVisibilityDebug("MAX click accepted: PlayMaxSequence");
        // The pause keeps UpdatePulse from restarting the pulse while health stays full; storing
        // None makes the band count as changed once health drops.
        _pausePulseUntilLeaveMax = true;
        _activeRange = PulseRange.None;
        StopPulse(true);

        // The request goes to the button first, then listeners are notified.
        startAnimatorButton.PlayMaxSequence();
        MaxSpriteClicked?.Invoke();
    }

    /// <summary>
    /// 変化前の形状を記録する。
    /// </summary>
    private void CacheBaseScale()
    {
        if (targetTransform != null)
        {
            // Scale and position are read together because ApplyCustomCenter uses both as the rest
            // pose.
            _baseScale = targetTransform.localScale;
            _baseLocalPosition = targetTransform.localPosition;
        }
    }

    /// <summary>
    /// 体力の割合から鼓動の形状と色を更新する。
    /// </summary>
    /// <param name="force">同じ区切りでもアニメーションを作り直す時はtrue。</param>
    private void UpdatePulse(bool force)
    {
        if (health == null || targetTransform == null)
        {
            return;
        }

        // Not clamped here: health above max gives more than 100, which GetRange maps to High, and
        // a non-positive max gives 0, which maps to Micro. With defaults, 35 of 70 is 50%, which
        // is Mid.
        float percent = health.MaxHealth > 0f ? (health.CurrentHealth / health.MaxHealth) * 100f : 0f;
        bool isMaxHealth = health.MaxHealth > 0f && health.CurrentHealth >= (health.MaxHealth - 0.0001f);

        // The sprite swap and button sync run before the pause check, so they still happen while
        // the pulse is paused at max.
        ApplyMaxSprite(isMaxHealth);
        SyncGaugeMaxVisibility(isMaxHealth);

        // 体力が最大を離れたら拍動の一時停止を解除する。
        // 最大体力時は色変化を行わない。
        if (!isMaxHealth && _pausePulseUntilLeaveMax)
        {
            _pausePulseUntilLeaveMax = false;
        }

        // Returning here skips color and band updates for as long as the pause holds.
        if (_pausePulseUntilLeaveMax && isMaxHealth)
        {
            StopPulse(true);
            _activeRange = PulseRange.None;
            return;
        }

        if (enableColorFade && !isMaxHealth)
        {
            UpdateColor(percent, force);
        }

        PulseRange nextRange = GetRange(percent);
        // An unchanged band without force leaves the running sequence alone, so the loop is not
        // restarted every frame.
        if (!force && nextRange == _activeRange)
        {
            return;
        }

        _activeRange = nextRange;
        if (_activeRange == PulseRange.None)
        {
            StopPulse(true);
            return;
        }

        StartPulse(_activeRange);
    }

    /// <summary>
    /// StartAnimatorButton側の切り替えボタン表示制御へ満タン状態を同期する。
    /// </summary>
    private void SyncGaugeMaxVisibility(bool isMaxHealth)
    {
        // Only changes of the full state are forwarded.
        if (_hasLastGaugeMaxState && _lastGaugeMaxState == isMaxHealth)
        {
            return;
        }

        _hasLastGaugeMaxState = true;
        _lastGaugeMaxState = isMaxHealth;
        LogVisibilityDebug($"GaugeMax state changed isMax={isMaxHealth}");

        // Resolved lazily because the button may not have been found in Awake.
        ResolveStartAnimatorButton();
        if (startAnimatorButton != null)
        {
            startAnimatorButton.OnGaugeMaxVisibilityChanged(isMaxHealth);
        }
    }

    private void LogVisibilityDebug(string message)
    {
        if (!enableVisibilityDebugLog)
        {
            return;
        }

        // Passing this as the context lets the console entry select the object.
        Debug.Log($"{nameof(HealthGaugeHeartbeat)}[VisibilityDebug]: object='{name}' {message}", this);
    }

    /// <summary>
    /// 体力割合に応じて画像色を設定する。
    /// </summary>
    private void UpdateColor(float percent, bool force)
    {
        if (targetImage == null)
        {
            return;
        }

        // While the MAX sprite is shown, any tween is killed first so it cannot overwrite the
        // white.
        if (_isMaxSpriteApplied)
        {
            targetImage.DOKill(false);
            targetImage.color = Color.white;
            return;
        }

        // トグルON中は体力割合による色変化を行わない。
        if (_toggleColorOverride)
        {
            return;
        }

        // Changes under 0.1 points are ignored unless forced: after 50.0, a value of 50.05 starts
        // no tween but 50.2 does.
        float clampedPercent = Mathf.Clamp(percent, 0f, 100f);
        if (!force && Mathf.Abs(clampedPercent - _lastPercent) < 0.1f)
        {
            return;
        }

        _lastPercent = clampedPercent;
        float rate = clampedPercent / 100f;
        Color color = Color.Lerp(minColor, maxColor, rate);
        // Killing first keeps only one color tween alive; the new one starts from the current
        // color.
        targetImage.DOKill(false);
        targetImage.DOColor(color, colorTweenDuration).SetEase(Ease.OutQuad);
    }

    /// <summary>
    /// 1フレーム待ってから色変化の抑止を解除し、現在の体力割合から色を再計算する。
    /// </summary>
    private IEnumerator ResumeGaugeColorAfterToggleOffCoroutine()
    {
        // Waits exactly one frame before lifting the override.
        yield return null;
        _toggleColorOverride = false;
        // The handle is cleared before refreshing so later toggle calls do not stop a finished
        // coroutine.
        _resumeGaugeColorCoroutine = null;
        ForceRefreshGaugeColor();
    }

    /// <summary>
    /// 現在の体力数値から通常色を再計算して、最大体力なら白固定を残したまま再適用する。
    /// </summary>
    private void ForceRefreshGaugeColor()
    {
        // With color fade off, the color left while the toggle was on stays.
        if (!enableColorFade || targetImage == null || health == null)
        {
            return;
        }

        if (_isMaxSpriteApplied)
        {
            targetImage.DOKill(false);
            targetImage.color = Color.white;
            return;
        }

        float percent = health.MaxHealth > 0f ? (health.CurrentHealth / health.MaxHealth) * 100f : 0f;
        // If UpdateColor returns early, -1 stays, and the next per-frame update applies the color
        // however little health has moved.
        _lastPercent = -1f;
        UpdateColor(percent, true);
    }

    /// <summary>
    /// 体力割合から拍動強さの区切りを決める。
    /// </summary>
    private PulseRange GetRange(float percent)
    {
        // The micro bound is inclusive while the other two are exclusive.
        if (percent <= microAnimMax)
        {
            return PulseRange.Micro;
        }

        if (percent < lowAnimMax)
        {
            return PulseRange.Low;
        }

        if (percent < midAnimMax)
        {
            return PulseRange.Mid;
        }

        return PulseRange.High;
    }

    /// <summary>
    /// 指定された区切りの拍動を開始する。
    /// </summary>
    private void StartPulse(PulseRange range)
    {
        // The previous sequence is killed and the scale reset, because each looping beat rewinds
        // to the scale it first started from; a beat started mid-expansion would jump back there.
        StopPulse(true);

        // 区切りなしの場合は拍動しない。
        if (range == PulseRange.None)
        {
            return;
        }

        GetPulseParameters(range, out float firstScale, out float secondScale, out float upDuration, out float downDuration, out float betweenDelay, out float restDelay);

        // One cycle: swell to firstScale, back to base, optional gap, swell to secondScale, back,
        // optional rest. For Micro at strength 0.5 that is 0.15+0.18+0.075+0.15+0.18+1.0 = 1.735
        // s, peaking at 1.0175 and 1.03.
        _pulseSequence = DOTween.Sequence();
        _pulseSequence.Append(targetTransform.DOScale(_baseScale * firstScale, upDuration).SetEase(Ease.OutQuad));
        _pulseSequence.Append(targetTransform.DOScale(_baseScale, downDuration).SetEase(Ease.InQuad));
        if (betweenDelay > 0f)
        {
            _pulseSequence.AppendInterval(betweenDelay);
        }
        _pulseSequence.Append(targetTransform.DOScale(_baseScale * secondScale, upDuration).SetEase(Ease.OutQuad));
        _pulseSequence.Append(targetTransform.DOScale(_baseScale, downDuration).SetEase(Ease.InQuad));
        if (restDelay > 0f)
        {
            _pulseSequence.AppendInterval(restDelay);
        }
        // -1 loops forever, each loop restarting from the first step.
        _pulseSequence.SetLoops(-1, LoopType.Restart);
        // Runs on every tween update so the position follows the scale around the center point.
        _pulseSequence.OnUpdate(ApplyCustomCenter);
    }

    /// <summary>
    /// 区切りごとの拍動量と時間を計算する。
    /// </summary>
    private void GetPulseParameters(PulseRange range, out float firstScale, out float secondScale, out float upDuration, out float downDuration, out float betweenDelay, out float restDelay)
    {
        // Strength 0 picks the first, smaller and slower value of each Lerp and 1 the second; High
        // at 0.5 peaks at 1.07 and 1.11 with a 0.735 s cycle.
        float strength = GetStrengthByRange(range);
        switch (range)
        {
            case PulseRange.Micro:
                firstScale = Mathf.Lerp(1.005f, 1.03f, strength);
                secondScale = Mathf.Lerp(1.010f, 1.05f, strength);
                upDuration = Mathf.Lerp(0.20f, 0.10f, strength);
                downDuration = Mathf.Lerp(0.24f, 0.12f, strength);
                betweenDelay = Mathf.Lerp(0.12f, 0.03f, strength);
                restDelay = Mathf.Lerp(1.40f, 0.60f, strength);
                return;
            case PulseRange.Low:
                firstScale = Mathf.Lerp(1.010f, 1.05f, strength);
                secondScale = Mathf.Lerp(1.020f, 1.08f, strength);
                upDuration = Mathf.Lerp(0.16f, 0.08f, strength);
                downDuration = Mathf.Lerp(0.20f, 0.10f, strength);
                betweenDelay = Mathf.Lerp(0.10f, 0.02f, strength);
                restDelay = Mathf.Lerp(1.00f, 0.45f, strength);
                return;
            case PulseRange.Mid:
                firstScale = Mathf.Lerp(1.020f, 1.07f, strength);
                secondScale = Mathf.Lerp(1.040f, 1.10f, strength);
                upDuration = Mathf.Lerp(0.14f, 0.07f, strength);
                downDuration = Mathf.Lerp(0.18f, 0.09f, strength);
                betweenDelay = Mathf.Lerp(0.08f, 0.02f, strength);
                restDelay = Mathf.Lerp(0.75f, 0.30f, strength);
                return;
            case PulseRange.High:
                firstScale = Mathf.Lerp(1.040f, 1.10f, strength);
                secondScale = Mathf.Lerp(1.070f, 1.15f, strength);
                upDuration = Mathf.Lerp(0.12f, 0.05f, strength);
                downDuration = Mathf.Lerp(0.16f, 0.07f, strength);
                betweenDelay = Mathf.Lerp(0.06f, 0.01f, strength);
                restDelay = Mathf.Lerp(0.45f, 0.15f, strength);
                return;
            // Fixed values for any other range; StartPulse returns before asking for None.
            default:
                firstScale = 1.02f;
                secondScale = 1.04f;
                upDuration = 0.12f;
                downDuration = 0.16f;
                betweenDelay = 0.06f;
                restDelay = 0.8f;
                return;
        }
    }

    private float GetStrengthByRange(PulseRange range)
    {
        switch (range)
        {
            case PulseRange.Micro:
                return Mathf.Clamp01(microPulseStrength);
            case PulseRange.Low:
                return Mathf.Clamp01(lowPulseStrength);
            case PulseRange.Mid:
                return Mathf.Clamp01(midPulseStrength);
            case PulseRange.High:
                return Mathf.Clamp01(highPulseStrength);
            default:
                return Mathf.Clamp01(midPulseStrength);
        }
    }

    /// <summary>
    /// 拍動を停止する。
    /// </summary>
    private void StopPulse(bool resetScale)
    {
        if (_pulseSequence != null)
        {
            // Kill(false) does not complete the sequence, so scale stays mid-beat unless
            // resetScale is set.
            _pulseSequence.Kill(false);
            _pulseSequence = null;
        }

        if (resetScale && targetTransform != null)
        {
            targetTransform.localScale = _baseScale;
            // With resetToBase the formula returns exactly _baseLocalPosition.
            ApplyCustomCenter(true);
        }
    }

    /// <summary>
    /// 体力最大時は表示画像をMAX画像に切り替える。
    /// </summary>
    private void ApplyMaxSprite(bool isMaxHealth)
    {
        if (targetImage == null)
        {
            return;
        }

        if (isMaxHealth)
        {
            // Runs only on the first full frame and only with a maxSprite, capturing the color
            // before it is forced to white.
            if (!_isMaxSpriteApplied && maxSprite != null)
            {
                targetImage.DOKill(false);
                _colorBeforeMax = targetImage.color;
                _hasColorBeforeMax = true;

                targetImage.sprite = maxSprite;
                _isMaxSpriteApplied = true;
            }

            // Repeated every frame at max so any tween started elsewhere cannot tint the MAX
            // sprite.
            if (_isMaxSpriteApplied)
            {
                targetImage.DOKill(false);
                targetImage.color = Color.white;
            }

            return;
        }

        if (!_isMaxSpriteApplied)
        {
            return;
        }

        // Refreshes the cache so an assigned normalSprite is used; otherwise the sprite captured
        // earlier is restored.
        CacheNormalSprite();
        if (_resolvedNormalSprite != null)
        {
            targetImage.sprite = _resolvedNormalSprite;
        }

        if (_hasColorBeforeMax)
        {
            targetImage.color = _colorBeforeMax;
            _hasColorBeforeMax = false;
        }

        _isMaxSpriteApplied = false;
    }

    /// <summary>
    /// 現在のスケールに合わせ、中心点を基準に位置を補正する。
    /// </summary>
    private void ApplyCustomCenter()
    {
        // Parameterless overload so it can serve as the sequence's OnUpdate callback.
        ApplyCustomCenter(false);
    }

    /// <summary>
    /// 親transform基準の中心点座標を軸に、スケール比に応じて位置を再配置する。
    /// </summary>
    private void ApplyCustomCenter(bool resetToBase)
    {
        if (centerPoint == null || targetTransform == null)
        {
            return;
        }

        // Without a parent there is no parent space to compute the center in, so no correction is
        // made.
        if (targetTransform.parent == null)
        {
            return;
        }

        Vector3 parentLocalCenterPoint = targetTransform.parent.InverseTransformPoint(centerPoint.position);
        // Only the x scale sets the factor; a zero base x falls back to 1 to avoid dividing by
        // zero.
        float baseScale = _baseScale.x != 0f ? _baseScale.x : 1f;
        float scaleFactor = resetToBase ? 1f : targetTransform.localScale.x / baseScale;
        // Keeps the center fixed as position = center + (base - center) * factor: with base
        // (10,0,0), center (0,0,0) and factor 1.1, the target moves to (11,0,0).
        targetTransform.localPosition = parentLocalCenterPoint + (_baseLocalPosition - parentLocalCenterPoint) * scaleFactor;
    }
}
