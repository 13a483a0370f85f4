/*
 * Slides a drawer panel left from its scene position and fades a click-blocking overlay in or out
 * alongside it. The toggle button switches between OpenDrawer and CloseDrawer, and a click on the
 * overlay closes an open drawer. Each open or close sets isOpen first, then starts the overlay
 * fade and the slide. A new fade or slide kills the one still running, so the most recent request
 * decides where the panel and overlay end. OnDestroy removes the listeners added in Awake and
 * kills any running tweens.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

/// <summary>
/// トグルボタンで引き出すメニュー。
/// クリックでメニューを閉じる専用オーバーレイ（オーバーレイ A）を別に用意する。
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class MenuUI : MonoBehaviour
{
    [Header("引き出しパネル")]
    public RectTransform drawerPanel;

    [Header("メニュー表示中オーバーレイ（下層UIのクリック遮断＆クリックで閉じる）")]
    [FormerlySerializedAs("overlayButton")]
    public Button overlayBlocker;

    [Header("アニメーション設定")]
    public float slideDuration = 0.5f;

    /// <summary>
    /// Subtracted from the panel width to give the slide distance; e.g. a 400-wide panel with 50
    /// here slides 350 units left when opening.
    /// </summary>
    public float edgeVisibleWidth = 50f;

    [Header("オーバーレイ表示設定")]
    public float overlayFadeDuration = 0.2f;

    [Header("トグルボタン")]
    public Button toggleButton;

    /// <summary>
    /// Set at the start of each open or close, before the animation finishes, so a toggle pressed
    /// mid-slide reverses direction.
    /// </summary>
    private bool isOpen;
    /// <summary>
    /// Captured once in Awake from the panel's scene position; openPosition is this shifted by
    /// slideDistance toward negative x.
    /// </summary>
    private Vector2 closedPosition;
    private Vector2 openPosition;
    private Tweener slideTweener;
    private Tweener overlayTweener;
    private float slideDistance;
    private CanvasGroup overlayCanvasGroup;
    /// <summary>
    /// Completion callback of the slide now running; PlaySlide runs it when a newer slide replaces
    /// that slide.
    /// </summary>
    private System.Action pendingSlideCallback;

    private void Awake()
    {
        if (drawerPanel == null)
        {
            drawerPanel = GetComponent<RectTransform>();
        }

        // Width is measured only here, so a later resize of the panel does not change the slide
        // distance.
        float panelWidth = drawerPanel.rect.width;
        slideDistance = panelWidth - edgeVisibleWidth;

        closedPosition = drawerPanel.anchoredPosition;
        openPosition = closedPosition - new Vector2(slideDistance, 0f);

        if (toggleButton != null)
        {
            toggleButton.onClick.AddListener(ToggleDrawer);
        }

        if (overlayBlocker != null)
        {
            overlayBlocker.onClick.AddListener(OnOverlayClicked);
            EnsureOverlayCanvasGroup();
            // The overlay starts inactive, transparent and not blocking raycasts.
            SetOverlayVisibleImmediate(false);
        }
        else
        {
            Debug.LogWarning("MenuUI: overlayBlocker が未設定です。InspectorでオーバーレイオブジェクトAを割り当ててください。", this);
        }
    }

    /// <summary>
    /// Tweens are killed without completing, so their OnComplete handlers do not run, and the
    /// pending slide callback is dropped uncalled.
    /// </summary>
    private void OnDestroy()
    {
        if (toggleButton != null)
        {
            toggleButton.onClick.RemoveListener(ToggleDrawer);
        }

        if (overlayBlocker != null)
        {
            overlayBlocker.onClick.RemoveListener(OnOverlayClicked);
        }

        if (overlayTweener != null && overlayTweener.IsActive())
        {
            overlayTweener.Kill();
        }

        if (slideTweener != null && slideTweener.IsActive())
        {
            slideTweener.Kill();
        }

        pendingSlideCallback = null;
    }

    /// <summary>
    /// 引き出しボタン（トグル）でメニューを開閉する。
    /// </summary>
    private void ToggleDrawer()
    {
        // Decides from isOpen, which reflects the last request, not from the panel's current
        // position.
        if (isOpen)
        {
            CloseDrawer();
            return;
        }
        OpenDrawer();
    }

    /// <summary>
    /// メニューを開く。パネルを滑り出し、
    /// メニュー表示中オーバーレイをフェードインして下層UIの誤タップを防ぐ。
    /// </summary>
    public void OpenDrawer(System.Action onCompleted = null)
    {
        // Calling this while already open restarts the fade and the slide toward the open position
        // from wherever they are.
        isOpen = true;

        PlayOverlayFade(true);
        PlaySlide(openPosition, onCompleted);
    }

    /// <summary>
    /// メニューを閉じる。オーバーレイをフェードアウトし、パネルを滑り戻す。
    /// </summary>
    public void CloseDrawer(System.Action onCompleted = null)
    {
        isOpen = false;

        PlayOverlayFade(false);
        PlaySlide(closedPosition, onCompleted);
    }

    /// <summary>
    /// オーバーレイクリックでメニューを閉じる。
    /// </summary>
    private void OnOverlayClicked()
    {
        // isOpen is false from the moment CloseDrawer starts, so clicks during a close are
        // ignored.
        if (!isOpen)
        {
            return;
        }

        CloseDrawer();
    }

    /// <summary>
    /// Reuses a CanvasGroup already on the overlay or adds one, caching it so fades work without
    /// scene setup.
    /// </summary>
    private void EnsureOverlayCanvasGroup()
    {
        if (overlayBlocker == null)
        {
            return;
        }

        if (overlayCanvasGroup == null)
        {
            overlayCanvasGroup = overlayBlocker.GetComponent<CanvasGroup>();
            if (overlayCanvasGroup == null)
            {
                overlayCanvasGroup = overlayBlocker.gameObject.AddComponent<CanvasGroup>();
            }
        }
    }

    private void SetOverlayVisibleImmediate(bool visible)
    {
        if (overlayBlocker == null)
        {
            return;
        }

        EnsureOverlayCanvasGroup();

        // A running fade is killed first so it stops changing alpha after this sets it.
        if (overlayTweener != null && overlayTweener.IsActive())
        {
            overlayTweener.Kill();
        }

        overlayBlocker.gameObject.SetActive(visible);
        if (overlayCanvasGroup != null)
        {
            overlayCanvasGroup.alpha = visible ? 1f : 0f;
            overlayCanvasGroup.blocksRaycasts = visible;
            overlayCanvasGroup.interactable = visible;
        }
    }

    private void PlayOverlayFade(bool visible)
    {
        if (overlayBlocker == null)
        {
            return;
        }

        EnsureOverlayCanvasGroup();

        if (overlayTweener != null && overlayTweener.IsActive())
        {
            overlayTweener.Kill();
        }

        if (visible)
        {
            // Activation and raycast blocking happen before alpha rises, so clicks are caught from
            // the first frame of the fade-in.
            overlayBlocker.gameObject.SetActive(true);
            if (overlayCanvasGroup != null)
            {
                overlayCanvasGroup.blocksRaycasts = true;
                overlayCanvasGroup.interactable = true;
                // Fades from the current alpha, so reopening during a fade-out resumes from there;
                // a negative duration becomes 0.
                overlayTweener = overlayCanvasGroup.DOFade(1f, Mathf.Max(0f, overlayFadeDuration)).SetEase(Ease.OutQuad);
            }
            return;
        }

        if (overlayCanvasGroup != null)
        {
            // Hiding stops blocking at once, and the object is deactivated only when the fade-out
            // completes.
            overlayCanvasGroup.blocksRaycasts = false;
            overlayCanvasGroup.interactable = false;
            overlayTweener = overlayCanvasGroup.DOFade(0f, Mathf.Max(0f, overlayFadeDuration)).SetEase(Ease.OutQuad)
                .OnComplete(() =>
                {
                    if (overlayBlocker != null)
                    {
                        // If a fade-in kills this tween first, this deactivation never runs and
                        // the overlay stays active.
                        overlayBlocker.gameObject.SetActive(false);
                    }
                });
        }
        else
        {
            overlayBlocker.gameObject.SetActive(false);
        }
    }

    private void PlaySlide(Vector2 target, System.Action onCompleted)
    {
        if (slideTweener != null && slideTweener.IsActive())
        {
            slideTweener.Kill();
        }

        // The interrupted slide's callback is still run, once, after the new slide has replaced
        // it, so a slide it starts in turn interrupts this one; every caller's callback fires
        // exactly once.
        System.Action previous = pendingSlideCallback;
        pendingSlideCallback = onCompleted;

        // The new tween starts from wherever the killed one left the panel.
        slideTweener = drawerPanel.DOAnchorPos(target, slideDuration).SetEase(Ease.OutQuad)
            .OnComplete(() =>
            {
                // The field is read at completion time and cleared before invoking, so a callback
                // that starts another slide does not find itself still pending.
                System.Action callback = pendingSlideCallback;
                pendingSlideCallback = null;
                callback?.Invoke();
            });
        previous?.Invoke();
    }
}
