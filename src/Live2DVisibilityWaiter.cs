/*
 * Detects when a model's renderers first appear on a camera by polling once per frame in a
 * coroutine until one is visible or a timeout runs out. The first detection sets IsVisible and
 * fires OnVisibleOnce, and the event is never raised again because its flag is never reset. A
 * timeout ends the coroutine without setting either.
 */
using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// 指定したレンダラーがカメラに映ったことを検知する。
/// 表示完了を待つ処理はコルーチンで行う。
/// </summary>
public class Live2DVisibilityWaiter : MonoBehaviour
{
    [Header("監視するレンダラー（未指定なら子階層の Renderer 全て）")]
    public Renderer[] targetRenderers;

    [Header("タイムアウト(秒)")]
    public float timeoutSeconds = 2.0f;

    /// <summary>
    /// カメラに映ったことが一度でも検知されたか
    /// </summary>
    public bool IsVisible { get; private set; }

    /// <summary>
    /// 初めて映ったことを検知したときに一度だけ呼ばれるイベント
    /// </summary>
    public event Action OnVisibleOnce;

    private bool _raised;

    private void Awake()
    {
        ResolveRenderers();
    }

    /// <summary>
    /// 現時点でいずれかのレンダラーが映っていれば true を返す。
    /// </summary>
    public bool CheckVisibleNow()
    {
        if (targetRenderers == null || targetRenderers.Length == 0)
        {
            return false;
        }
        foreach (var r in targetRenderers)
        {
            // Renderer.isVisible is true when any camera renders the object, including the Scene
            // view camera in the editor.
            if (r != null && r.enabled && r.gameObject.activeInHierarchy && r.isVisible)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// モデルのレンダラーが映るまで、タイムアウトまで待機する。映ったらイベントを呼び出す。
    /// </summary>
    public IEnumerator WaitUntilVisible()
    {
        ResolveRenderers();
        // Unscaled time is used, so the timeout still counts down while Time.timeScale is 0.
        float start = Time.unscaledTime;
        while (Time.unscaledTime - start < timeoutSeconds)
        {
            if (CheckVisibleNow())
            {
                IsVisible = true;
                RaiseVisibleOnce();
                yield break;
            }
            yield return null;
        }
    }

    private void ResolveRenderers()
    {
        // Renderers are collected only while the array is empty, and inactive children are
        // included. Renderers added after that are not picked up.
        if (targetRenderers == null || targetRenderers.Length == 0)
        {
            targetRenderers = GetComponentsInChildren<Renderer>(true);
        }
    }

    private void RaiseVisibleOnce()
    {
        if (_raised)
        {
            return;
        }
        _raised = true;
        OnVisibleOnce?.Invoke();
    }
}
