/*
 * Each frame copies the pixel drag offsets from the IDragDeltaProvider on the look controller's
 * target into DragDeltaXPixels and DragDeltaYPixels for other scripts to read. The target is tried
 * first as a Component, then as a GameObject. Both values fall back to 0 when there is no
 * controller, target or provider.
 */
using Live2D.Cubism.Framework.LookAt;
using UnityEngine;

/// <summary>
/// ドラッグ累積量を読み取るだけのコンポーネント。
/// あくまで「いま何ピクセルドラッグされているか」を公開するだけ。
/// </summary>
public class MyCubismLookDragDeltaReader : MonoBehaviour
{
    [SerializeField]
    private CubismLookController lookController;

    [SerializeField]
    private bool logDragDelta = true;

    private float lastLoggedDragDelta = 0f;

    // 他スクリプトから参照できるドラッグ量（このコンポーネントが付いているGameObjectを対象とする）
    public float DragDeltaXPixels { get; private set; }
    public float DragDeltaYPixels { get; private set; }

    private void Awake()
    {
        // LookControllerが未設定ならこのGameObjectから自動取得
        if (lookController == null)
        {
            lookController = GetComponent<CubismLookController>();
        }
    }

    private void Update()
    {
        ReadDragDelta();

        // ログは出さず、値の更新だけ継続
        if (logDragDelta && !Mathf.Approximately(DragDeltaYPixels, lastLoggedDragDelta))
        {
            // Only tracks the last Y value seen; nothing is printed and nothing else in this class
            // reads it.
            lastLoggedDragDelta = DragDeltaYPixels;
        }
    }

    private void ReadDragDelta()
    {
        // Zeroing here makes a lost target read as no drag rather than as the last value.
        if (lookController == null || lookController.Target == null)
        {
            DragDeltaXPixels = 0f;
            DragDeltaYPixels = 0f;
            return;
        }

        Component targetComponent = lookController.Target as Component;
        if (targetComponent != null)
        {
            IDragDeltaProvider provider = targetComponent.GetComponent<IDragDeltaProvider>();
            if (provider != null)
            {
                DragDeltaXPixels = provider.DragDeltaXPixels;
                DragDeltaYPixels = provider.DragDeltaYPixels;
                return;
            }
        }

        // Reached when the target is not a Component or its object has no provider; a GameObject
        // target is searched directly.
        GameObject targetGameObject = lookController.Target as GameObject;
        if (targetGameObject != null)
        {
            IDragDeltaProvider provider = targetGameObject.GetComponent<IDragDeltaProvider>();
            if (provider != null)
            {
                DragDeltaXPixels = provider.DragDeltaXPixels;
                DragDeltaYPixels = provider.DragDeltaYPixels;
                return;
            }
        }

        DragDeltaXPixels = 0f;
        DragDeltaYPixels = 0f;
    }

}
