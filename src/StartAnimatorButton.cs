/*
 * Plays the state named by maxStateName on the Animator that the S_Live2DController gives for its
 * current model, and shows the switch button only while the flag passed in is true; the two public
 * methods share nothing but the serialized fields.
 */
using UnityEngine;

/// <summary>
/// ゲージMAX時の最大モーションを現在のモデルの Animator で再生し、
/// ゲージが満タンの間だけ切り替えボタンを表示する。
/// </summary>
public class StartAnimatorButton : MonoBehaviour
{
    [Header("モデルコントローラ（未設定なら自動検索）")]
    [SerializeField] private S_Live2DController controller;

    [Header("最大モーションのステート名")]
    [SerializeField] private string maxStateName = "Max";

    [Header("満タン時だけ表示する切り替えボタン")]
    [SerializeField] private GameObject switchButton;

    /// <summary>
    /// 現在のモデルの Animator で最大モーションを再生する。
    /// </summary>
    public void PlayMaxSequence()
    {
        if (controller == null)
        {
            // The found controller is kept in the field, so later calls skip the scene search;
            // while none exists, every call searches again.
            controller = FindObjectOfType<S_Live2DController>();
        }

        Animator animator = controller != null ? controller.GetCurrentModelAnimator() : null;
        if (animator == null)
        {
            Debug.LogWarning("StartAnimatorButton: 現在のモデルに Animator が見つかりません。", this);
            return;
        }

        animator.Play(maxStateName);
        Debug.Log($"StartAnimatorButton: 最大モーション '{maxStateName}' を再生しました。", this);
    }

    /// <summary>
    /// ゲージが満タンの間だけ切り替えボタンを表示する。
    /// </summary>
    public void OnGaugeMaxVisibilityChanged(bool isMax)
    {
        if (switchButton != null)
        {
            switchButton.SetActive(isMax);
        }
    }
}
