/*
 * Makes this object's transform beat like a heart: a looping DOTween sequence scales it up and
 * back twice per cycle, then rests. StartPulse caches the base scale, waits startDelaySeconds on a
 * coroutine when active, then builds the sequence. StopPulse cancels the wait, kills the sequence
 * and restores the base scale. A gauge's MAX-image click starts the pulse and a controller's
 * model-loaded event stops it, with either source found in the scene when unassigned.
 */
using System.Collections;
using DG.Tweening;
using UnityEngine;

/// <summary>
/// 画像をズクズクと振動させるだけの単体コンポーネント。
/// ゲージのMAX画像クリック、またはInspectorの開始/停止メニューで開始し、
/// モデル切替時に初期状態へ戻す。
/// </summary>
public class PulseUI : MonoBehaviour
{
    [Header("振動設定")]
    [Tooltip("振動の大きさ。0 でほぼ無振動、1 で最大")]
    [Range(0f, 1f)]
    [SerializeField] private float strength = 0.5f;

    [Tooltip("1秒あたりの振動回数。増やすと速く、減らすとゆっくりになる")]
    [Range(0.2f, 5f)]
    [SerializeField] private float frequency = 1.5f;

    [Tooltip("MAX画像クリックから振動を開始するまでの待ち時間（秒）。0なら即座に開始する")]
    [Min(0f)]
    [SerializeField] private float startDelaySeconds = 3f;

    /// <summary>
    /// Beat scale factors at strength 0 and 1; the second beat is always the larger.
    /// </summary>
    private const float FirstScaleMin = 1.01f;
    private const float FirstScaleMax = 1.10f;
    private const float SecondScaleMin = 1.02f;
    private const float SecondScaleMax = 1.16f;

    /// <summary>
    /// Captured once and never refreshed, so StopPulse overwrites any scale set by other code since
    /// then.
    /// </summary>
    private Vector3 _baseScale = Vector3.one;
    private bool _hasBaseScale;
    private Sequence _pulseSequence;
    private Coroutine _startDelayRoutine;

    /// <summary>リズミカルな振動中か。</summary>
    public bool IsPulsing { get; private set; }
    /// <summary>MAX画像クリック後、開始ディレイの待機中か。</summary>
    public bool IsWaitingToStart => _startDelayRoutine != null;

    [Header("自動連携")]
    [Tooltip("ゲージMAX時のMAX画像クリックで振動を開始する")]
    [SerializeField] private bool startOnMaxSpriteClick = true;
    [Tooltip("モデル切替時に振動を止めて初期状態へ戻す")]
    [SerializeField] private bool stopOnModelLoaded = true;
    [Tooltip("MAX画像クリックの通知元。未設定ならシーンから自動検索")]
    [SerializeField] private HealthGaugeHeartbeat maxClickSource;
    [Tooltip("モデル切替の通知元。未設定ならシーンから自動検索")]
    [SerializeField] private S_Live2DController controller;

    private void Awake()
    {
        CacheBaseScale();
    }

    private void OnEnable()
    {
        ResolveAndSubscribe();
    }

    private void Start()
    {
        // 通知元がOnEnable時点で未初期化の場合の保険。
        ResolveAndSubscribe();
    }

    private void OnDisable()
    {
        // Stops any pulse or pending delay and restores base scale; re-enabling does not restart
        // it.
        Unsubscribe();
        StopPulse();
    }

    private void OnDestroy()
    {
        KillSequence();
    }

    private void OnValidate()
    {
        // Inspector での強度・周期調整を再生中に反映する。
        if (!Application.isPlaying || !IsPulsing)
        {
            return;
        }

        // Rebuilding restarts the loop from its first beat with the new strength and frequency.
        BuildSequence();
    }

    // ---------- 公開API ----------

    /// <summary>振動を開始する（既に振動中なら何もしない）。</summary>
    public void StartPulse()
    {
        if (IsPulsing || IsWaitingToStart)
        {
            return;
        }

        // Normally a no-op, since Awake has already cached the scale.
        CacheBaseScale();

        // A negative delay is treated as none.
        float delay = Mathf.Max(0f, startDelaySeconds);
        if (delay <= 0f || !isActiveAndEnabled)
        {
            // 非アクティブなら遅延コルーチンを起動できないため即時開始する。
            BeginPulseNow();
            return;
        }

        // IsWaitingToStart stays true until the coroutine resumes, so repeated clicks during the
        // wait are ignored.
        _startDelayRoutine = StartCoroutine(StartPulseAfterDelay(delay));
    }

    /// <summary>振動を止めて初期状態へ戻す。</summary>
    public void StopPulse()
    {
        CancelStartDelay();

        IsPulsing = false;

        KillSequence();

        if (_hasBaseScale)
        {
            // Set directly, not tweened, so the image snaps back to its base size.
            transform.localScale = _baseScale;
        }
    }

    /// <summary>振動中なら停止、停止中なら開始する。</summary>
    public void Toggle()
    {
        if (IsPulsing || IsWaitingToStart)
        {
            StopPulse();
            return;
        }

        StartPulse();
    }

    private IEnumerator StartPulseAfterDelay(float delay)
    {
        yield return new WaitForSeconds(delay);
        // Cleared before BeginPulseNow so IsWaitingToStart turns false as IsPulsing turns true.
        _startDelayRoutine = null;
        BeginPulseNow();
    }

    private void BeginPulseNow()
    {
        IsPulsing = true;
        BuildSequence();
    }

    private void CancelStartDelay()
    {
        if (_startDelayRoutine == null)
        {
            return;
        }

        StopCoroutine(_startDelayRoutine);
        _startDelayRoutine = null;
    }

    // ---------- 連携 ----------

    private void OnMaxSpriteClicked()
    {
        if (!startOnMaxSpriteClick)
        {
            return;
        }

        StartPulse();
    }

    private void OnModelLoaded(S_Live2DController loadedController)
    {
        if (!stopOnModelLoaded)
        {
            return;
        }

        StopPulse();
    }

    // ---------- 内部 ----------

    private void BuildSequence()
    {
        KillSequence();

        if (!_hasBaseScale)
        {
            return;
        }

        float normalizedStrength = Mathf.Clamp01(strength);
        // At strength 0.5 the beats reach 1.055 and 1.09 times the base scale.
        float firstScale = Mathf.Lerp(FirstScaleMin, FirstScaleMax, normalizedStrength);
        float secondScale = Mathf.Lerp(SecondScaleMin, SecondScaleMax, normalizedStrength);

        // Frequency is floored at 0.01 so the division never uses zero.
        float cycleDuration = 1f / Mathf.Max(0.01f, frequency);
        float expandDuration = cycleDuration * 0.09f;
        float releaseDuration = cycleDuration * 0.12f;
        float beatGapDuration = cycleDuration * 0.05f;
        // At frequency 1.5 the cycle is 0.667 s: beats of 0.06 s up and 0.08 s down, a 0.033 s
        // gap, and 0.353 s of rest. The fixed fractions total 47%, so rest is always 53% of the
        // cycle.
        float restDuration = Mathf.Max(
            0f,
            cycleDuration - ((expandDuration + releaseDuration) * 2f + beatGapDuration));

        // Targets are absolute multiples of _baseScale, so each beat returns exactly to base.
        _pulseSequence = DOTween.Sequence();
        _pulseSequence.Append(
            transform.DOScale(_baseScale * firstScale, expandDuration)
                .SetEase(Ease.OutQuad));
        _pulseSequence.Append(
            transform.DOScale(_baseScale, releaseDuration)
                .SetEase(Ease.InQuad));
        if (beatGapDuration > 0f)
        {
            _pulseSequence.AppendInterval(beatGapDuration);
        }
        _pulseSequence.Append(
            transform.DOScale(_baseScale * secondScale, expandDuration)
                .SetEase(Ease.OutQuad));
        _pulseSequence.Append(
            transform.DOScale(_baseScale, releaseDuration)
                .SetEase(Ease.InQuad));
        if (restDuration > 0f)
        {
            _pulseSequence.AppendInterval(restDuration);
        }
        // -1 loops forever; the sequence ends only through KillSequence.
        _pulseSequence.SetLoops(-1, LoopType.Restart);
    }

    private void ResolveAndSubscribe()
    {
        if (maxClickSource == null)
        {
            // Includes inactive objects and takes the first one returned when several exist.
            HealthGaugeHeartbeat[] gauges = FindObjectsOfType<HealthGaugeHeartbeat>(true);
            if (gauges != null && gauges.Length > 0)
            {
                maxClickSource = gauges[0];
            }
        }

        if (maxClickSource != null)
        {
            // Removing before adding keeps a single subscription even though OnEnable and Start
            // both call this.
            maxClickSource.MaxSpriteClicked -= OnMaxSpriteClicked;
            maxClickSource.MaxSpriteClicked += OnMaxSpriteClicked;
        }

        if (controller == null)
        {
            // Unlike the gauge search, this one skips inactive objects.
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

    private void CacheBaseScale()
    {
        if (_hasBaseScale)
        {
            return;
        }

        _baseScale = transform.localScale;
        _hasBaseScale = true;
    }

    private void KillSequence()
    {
        if (_pulseSequence != null)
        {
            // Killed without completing, so the transform keeps its current scale until StopPulse
            // resets it.
            _pulseSequence.Kill();
            _pulseSequence = null;
        }
    }

    // Inspector の「...」メニューから振動の開始/停止をテストできる。
    [ContextMenu("振動テスト (開始)")]
    private void DebugStartPulse()
    {
        StartPulse();
    }

    [ContextMenu("振動テスト (停止)")]
    private void DebugStopPulse()
    {
        StopPulse();
    }
}
