/*
 * Switches the scene's Live2D model to this button's modelId, wrapped in a wipe, a menu close and
 * a circle mask effect, and keeps the button's look in step with the current model. A click runs
 * OnButtonClick, which plays the wipe expand, and when it completes SwitchModel clears the gauge
 * and loads the model. On success HandleModelSwitchLoaded closes the menu, shrinks the wipe, calls
 * EndSwitch and starts the circle mask two frames later. A failed load only shrinks the wipe and
 * calls EndSwitch. The ModelLoaded event and the model registry decide the current-model and
 * locked visuals.
 */
using System.Collections;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class ChangeModelButton : MonoBehaviour
{
    [Header("切り替え先のモデルID")]
    public string modelId;

    [Header("対象のコントローラ（未設定なら自動検索）")]
    public S_Live2DController controller;

    [Header("ワイプ演出（未設定なら自動検索）")]
    public WipeController wipeController;

    [Header("ワイプ終了後の円形マスク演出（未設定なら自動検索）")]
    public CircleMaskOverlayController circleOverlay;

    [Header("メニューUI（モデルロード後に閉じる）")]
    public MenuUI menuUI;

    [Header("現在再生中表示（任意）")]
    public GameObject playingOverlay;

    [Header("ロック表示（体験版で未収録のモデル）")]
    [Tooltip("鍵アイコン。未設定なら Resources から下の名前で読み込む")]
    [SerializeField] private Sprite lockSprite;
    [Tooltip("鍵アイコンを Resources から読む場合の名前（拡張子なし）")]
    [SerializeField] private string lockSpriteResourceName = "padlock";
    [Tooltip("暗転オーバーレイの濃さ（0=透明, 1=真っ黒）")]
    [Range(0f, 1f)]
    [SerializeField] private float lockOverlayAlpha = 0.6f;
    [Tooltip("鍵アイコンの大きさ。アイコン短辺に対する比率")]
    [Range(0.1f, 1f)]
    [SerializeField] private float lockIconSizeRatio = 0.5f;

    // ロック状態の読み取り用
    public bool IsLocked => _isLocked;

    private Button _button;
    private GameObject _lockOverlay;
    private bool _isLocked;
    /// <summary>
    /// The flag is static and shared by every ChangeModelButton, so while any button's switch runs,
    /// clicks on all of them are ignored until EndSwitch clears it.
    /// </summary>
    private static bool _isModelSwitchInProgress;

    private void Start()
    {
        _button = GetComponent<Button>();
        if (_button != null)
        {
            _button.onClick.AddListener(OnButtonClick);
        }

        ResolveOverlayReference();

        // 未設定なら自動検索
        if (controller == null)
        {
            controller = FindObjectOfType<S_Live2DController>();
        }
        if (wipeController == null)
        {
            wipeController = FindObjectOfType<WipeController>();
        }
        if (circleOverlay == null)
        {
            circleOverlay = FindObjectOfType<CircleMaskOverlayController>();
        }
        if (menuUI == null)
        {
            menuUI = FindObjectOfType<MenuUI>();
        }

        // This runs after the reference lookups because it reads controller.registryAsset, and
        // before the visual sync because SetCurrentModelVisual depends on _isLocked.
        ApplyLockState();
        SubscribeModelStateEvents();
        SyncVisualStateIfModelReady();
    }

    /// <summary>
    /// On the first enable OnEnable runs before Start, when the controller may still be unassigned
    /// and subscribing returns early; Start then subscribes, and later re-enables resubscribe here.
    /// </summary>
    private void OnEnable()
    {
        // 再有効化時に購読と表示を戻す（初回は Start で行う）
        SubscribeModelStateEvents();
        SyncVisualStateIfModelReady();
    }

    private void OnDisable()
    {
        if (controller != null)
        {
            controller.ModelLoaded -= OnControllerModelLoaded;
        }
    }

    private void OnButtonClick()
    {
        // 未収録モデルはロック中なので、切替処理をスキップする
        if (_isLocked) return;

        if (controller == null)
        {
            Debug.LogError("S_Live2DController が設定されていません。");
            return;
        }

        if (string.IsNullOrEmpty(modelId))
        {
            Debug.LogError("modelId が空です。");
            return;
        }

        // A click on the model already shown starts no switch and only reapplies the current-model
        // visual, which disables the button.
        if (IsCurrentModel())
        {
            SetCurrentModelVisual(true);
            return;
        }

        if (_isModelSwitchInProgress)
        {
            Debug.Log("モデル切替中のため入力を無視します。");
            return;
        }

        Debug.Log($"ボタンクリック: モデルID '{modelId}' をロード開始");

        // The flag is set before any tween starts, so a second click during the expand cannot
        // begin an overlapping switch.
        _isModelSwitchInProgress = true;

        // ワイプ演出がセットされていればScaleX:0→1で閉じてからモデルロード→ScaleX:1→0で開く
        if (wipeController != null)
        {
            // このボタン固有のロゴ（無ければロゴなし）に振り分けてから暗転する
            ApplyWipeLogoSprite();

            // ワイプが黒い面を広げている間は演出中なので、ドラッグ音を止める
            AudioDragPlayer.SetSuspended(true);

            // WipeController の PlayExpand に委譲
            var expandTween = wipeController.PlayExpand();
            if (expandTween != null)
            {
                expandTween.OnComplete(() => SwitchModel());
            }
            else
            {
                // When no tween comes back, the suspension set above is lifted again and the model
                // loads directly, while the switch flag stays set until EndSwitch.
                AudioDragPlayer.SetSuspended(false);
                SwitchModel(); // 失敗時も直接ロード
            }
        }
        else
        {
            // 演出なしの場合は従来通り即時ロード
            SwitchModel();
        }
    }

    private void SwitchModel()
    {
        // モデル切替開始時にゲージを 0 にしてから、ゲージ値に紐づく切替演出を再生する。
        ResetGaugeForModelSwitchStart();
        controller.LoadModelById(modelId);
        // IsModelReady is read right after LoadModelById, so only a load that is ready once that
        // call returns counts as success here.
        if (controller.IsModelReady)
        {
            HandleModelSwitchLoaded();
            return;
        }

        // ロード失敗時は切替演出が進行したままだと入力不能になるため復帰する。
        Debug.LogError($"モデルID '{modelId}' のロードに失敗したため、切替演出を巻き戻します。");
        RecoverFromFailedSwitch();
    }

    private void RecoverFromFailedSwitch()
    {
        if (wipeController != null)
        {
            // On failure the wipe is still shrunk back, and EndSwitch waits for that tween if one
            // was returned.
            var restoreTween = wipeController.PlayShrink(0f);
            if (restoreTween != null)
            {
                restoreTween.OnComplete(() => EndSwitch());
                return;
            }
        }

        EndSwitch();
    }

    private void EndSwitch()
    {
        AudioDragPlayer.SetSuspended(false);
        _isModelSwitchInProgress = false;
    }

    /// <summary>
    /// Every subscribed button handles each load the controller reports, whichever button started
    /// it, so all buttons update their current-model look together.
    /// </summary>
    private void OnControllerModelLoaded(S_Live2DController loadedController)
    {
        if (loadedController == null) return;
        RefreshVisualStateByModelId(loadedController.modelId);
    }

    private void SubscribeModelStateEvents()
    {
        if (controller == null) return;
        // Removing the handler before adding it keeps exactly one subscription even though both
        // Start and OnEnable call this.
        controller.ModelLoaded -= OnControllerModelLoaded;
        controller.ModelLoaded += OnControllerModelLoaded;
    }

    private void SyncVisualStateIfModelReady()
    {
        if (controller == null)
        {
            SetCurrentModelVisual(false);
            return;
        }

        if (!controller.IsModelReady)
        {
            SetCurrentModelVisual(false);
            return;
        }

        RefreshVisualStateByModelId(controller.modelId);
    }

    private void RefreshVisualStateByModelId(string currentModelId)
    {
        bool isCurrent = IsSameTargetModelId(currentModelId);
        SetCurrentModelVisual(isCurrent);
    }

    private bool IsCurrentModel()
    {
        if (controller == null || !controller.IsModelReady)
        {
            return false;
        }

        return IsSameTargetModelId(controller.modelId);
    }

    /// <summary>
    /// The comparison is ordinal, so ids that differ only in case do not match, and an empty id on
    /// either side never matches.
    /// </summary>
    private bool IsSameTargetModelId(string currentModelId)
    {
        if (string.IsNullOrEmpty(modelId) || string.IsNullOrEmpty(currentModelId))
        {
            return false;
        }

        return string.Equals(modelId, currentModelId, System.StringComparison.Ordinal);
    }

    private void SetCurrentModelVisual(bool isCurrent)
    {
        // ロック中は再生中扱いにならないよう常にオーバーレイを隠す
        if (playingOverlay != null)
        {
            // The outcomes are: current and unlocked shows the overlay and disables the button;
            // not current and unlocked hides the overlay and enables the button; locked hides the
            // overlay and disables the button either way.
            playingOverlay.SetActive(isCurrent && !_isLocked);
        }

        if (_button != null)
        {
            _button.interactable = !isCurrent && !_isLocked;
        }
    }

    /// <summary>
    /// registry に存在しない（体験版で未収録）モデルをロック扱いにし、鍵と暗転を重ねる
    /// </summary>
    private void ApplyLockState()
    {
        // A button is locked only when a registry is found and has no entry for modelId, so an
        // empty modelId or a missing registry leaves it usable.
        _isLocked = !IsModelAvailableInRegistry();

        if (_isLocked)
        {
            EnsureLockOverlay();
        }

        if (_lockOverlay != null)
        {
            _lockOverlay.SetActive(_isLocked);
        }

        // This only disables the button; SetCurrentModelVisual recomputes interactable from
        // _isLocked whenever it runs.
        if (_isLocked && _button != null)
        {
            _button.interactable = false;
        }
    }

    private bool IsModelAvailableInRegistry()
    {
        if (string.IsNullOrEmpty(modelId))
        {
            return true; // 判定不能なら従来通り操作可能にしておく
        }

        var registry = ResolveRegistry();
        if (registry == null)
        {
            return true; // registry が無いプロジェクトでは全モデルをロックしない
        }

        return registry.TryGetEntry(modelId, out _);
    }

    /// <summary>
    /// The controller's assigned registry takes precedence over the default one.
    /// </summary>
    private Live2DModelRegistry ResolveRegistry()
    {
        if (controller != null && controller.registryAsset != null)
        {
            return controller.registryAsset;
        }

        return Live2DModelRegistry.LoadDefault();
    }

    /// <summary>
    /// このボタンに紐づく背景ロゴを、ワイプ演出の中央表示へ渡す
    /// </summary>
    private void ApplyWipeLogoSprite()
    {
        if (wipeController == null)
        {
            return;
        }

        Sprite logoSprite = null;
        var registry = ResolveRegistry();
        if (registry != null && registry.TryGetEntry(modelId, out var entry) && entry != null)
        {
            logoSprite = entry.WipeLogoSprite;
        }

        // Null is passed rather than skipped when no registry or no entry is found.
        wipeController.SetLogoSprite(logoSprite);
    }

    /// <summary>
    /// 暗転オーバーレイと鍵アイコンを、このボタンの子として生成する（生成済みなら何もしない）
    /// </summary>
    private void EnsureLockOverlay()
    {
        if (_lockOverlay != null)
        {
            return;
        }

        var selfRect = transform as RectTransform;
        if (selfRect == null)
        {
            Debug.LogWarning($"ChangeModelButton: RectTransform が無いためロック表示を生成できません。object='{name}'", this);
            return;
        }

        var overlayObj = new GameObject("LockOverlay", typeof(RectTransform), typeof(Image));
        var overlayRect = overlayObj.GetComponent<RectTransform>();
        // With worldPositionStays false the overlay keeps its local values, and the zero anchors
        // and offsets below stretch it to cover the button exactly.
        overlayRect.SetParent(selfRect, false);
        overlayRect.anchorMin = Vector2.zero;
        overlayRect.anchorMax = Vector2.one;
        overlayRect.offsetMin = Vector2.zero;
        overlayRect.offsetMax = Vector2.zero;
        // As the last sibling, the overlay draws over the button's other children.
        overlayRect.SetAsLastSibling();

        var overlayImage = overlayObj.GetComponent<Image>();
        overlayImage.color = new Color(0f, 0f, 0f, Mathf.Clamp01(lockOverlayAlpha));
        overlayImage.raycastTarget = true; // 下のボタンへのタップを遮る

        // 鍵アイコンは中央に置く（アイコン未設定の場合は単色オーバーレイのみ）
        Sprite icon = ResolveLockSprite();
        if (icon != null)
        {
            var iconObj = new GameObject("LockIcon", typeof(RectTransform), typeof(Image));
            var iconRect = iconObj.GetComponent<RectTransform>();
            iconRect.SetParent(overlayRect, false);
            iconRect.anchorMin = new Vector2(0.5f, 0.5f);
            iconRect.anchorMax = new Vector2(0.5f, 0.5f);
            iconRect.pivot = new Vector2(0.5f, 0.5f);
            iconRect.anchoredPosition = Vector2.zero;
            // The icon's edge is the button's shorter side times the ratio, so a 200 by 120 button
            // with ratio 0.5 gets a 60 px icon. The size is fixed here and does not follow later
            // resizes of the button.
            float iconSize = Mathf.Min(Mathf.Abs(selfRect.rect.width), Mathf.Abs(selfRect.rect.height)) * Mathf.Clamp01(lockIconSizeRatio);
            iconRect.sizeDelta = new Vector2(iconSize, iconSize);

            var iconImage = iconObj.GetComponent<Image>();
            iconImage.sprite = icon;
            iconImage.preserveAspect = true;
            iconImage.raycastTarget = false;
        }
        else
        {
            Debug.LogWarning($"ChangeModelButton: 鍵アイコンが見つかりません。Inspectorで割り当てるか Resources/{lockSpriteResourceName} を用意してください。object='{name}'", this);
        }

        // The overlay is cached here, so later calls return early and reuse the same one.
        _lockOverlay = overlayObj;
    }

    private Sprite ResolveLockSprite()
    {
        if (lockSprite != null)
        {
            return lockSprite;
        }
        if (string.IsNullOrEmpty(lockSpriteResourceName))
        {
            return null;
        }
        return Resources.Load<Sprite>(lockSpriteResourceName);
    }

    private void ResolveOverlayReference()
    {
        if (playingOverlay != null) return;

        var overlayObj = transform.Find("PlayingOverlay");
        if (overlayObj != null)
        {
            playingOverlay = overlayObj.gameObject;
        }
    }

    private void ResetGaugeForModelSwitchStart()
    {
        // The gauge controller is preferred, and HealthComponent is reset only when no
        // HealthGaugeController exists in the scene.
        var gauge = FindObjectOfType<HealthGaugeController>();
        if (gauge != null)
        {
            gauge.autoIncreaseEnabled = false;
            gauge.SetHealth(0f);
            gauge.OnModelSwitchedResetLeanButtons();
            gauge.OnModelSwitchedResetLeanToggles();
        }
        else
        {
            var healthComponent = FindObjectOfType<Raldator.HealthSystem.HealthComponent>();
            if (healthComponent != null)
            {
                healthComponent.SetHealth(0f);
            }
        }
    }

    /// <summary>
    /// モデルロード成功後、メニューを閉じてからワイプを戻し、円形マスク演出へつなぐ。
    /// </summary>
    private void HandleModelSwitchLoaded()
    {
        // EndSwitch runs once the wipe has shrunk, before the circle mask starts, so input and
        // drag sounds come back as the view reopens.
        System.Action proceedToShrink = () =>
        {
            if (wipeController != null)
            {
                // WipeController の PlayShrink に委譲
                var shrinkTween = wipeController.PlayShrink(0f);
                if (shrinkTween != null)
                {
                    shrinkTween.OnComplete(() =>
                    {
                        EndSwitch();
                        HandleWipeFinished(); // ワイプ縮小の終了後に円形マスクを再生
                    });
                }
                else
                {
                    EndSwitch();
                    HandleWipeFinished(); // ワイプ縮小の終了後に円形マスクを再生
                }
            }
            else
            {
                EndSwitch();
            }
        };

        if (menuUI != null)
        {
            // proceedToShrink is handed to CloseDrawer as a callback, and without a menu it runs
            // at once.
            menuUI.CloseDrawer(proceedToShrink);
        }
        else
        {
            proceedToShrink();
        }
    }

    private void HandleWipeFinished()
    {
        // 円形マスク演出はワイプ縮小の後に必ず実行する。
        if (circleOverlay == null) return;
        // This is reached only when a wipe controller exists, so without one no circle mask plays.
        StartCoroutine(PlayOverlayAfterFrames(2));
    }

    /// <summary>
    /// Waits the given number of frames, with a negative count treated as zero, then refreshes the
    /// logger's targets before playing the mask once.
    /// </summary>
    private IEnumerator PlayOverlayAfterFrames(int frames)
    {
        // 顔が切り替わるまで待つ
        // 古くなったキャッシュを使って円形抜き座標を計算すると
        // 目と合わないことがあるため、直前に必ず再取得する。
        for (int i = 0; i < Mathf.Max(0, frames); i++)
        {
            yield return null;
        }

        var logger = circleOverlay.centerLogger;
        if (logger != null)
        {
            logger.RefreshTargetsNow();
        }

        circleOverlay.PlayOnce();
    }
}
