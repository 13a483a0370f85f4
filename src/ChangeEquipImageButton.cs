/*
 * When the attached Button is clicked, toggles an Animator layer on the model currently held by
 * the scene's S_Live2DController by flipping that layer's weight between 0 and 1. The click
 * listener is added in OnEnable and removed in OnDisable, so it is registered only while the
 * component is enabled.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 装備イメージボタン用スクリプト。
/// クリックすると現在のモデルの Animator で指定レイヤーのON/OFFを反転させる。
/// </summary>
public class ChangeEquipImageButton : MonoBehaviour
{
    [SerializeField, HideInInspector] private string modelId;
    [SerializeField, HideInInspector] private string layerName;

    private void OnEnable()
    {
        // ボタンコンポーネントにイベントを登録
        var button = GetComponent<Button>();
        if (button != null)
        {
            button.onClick.AddListener(OnButtonClicked);
        }
    }

    private void OnDisable()
    {
        var button = GetComponent<Button>();
        if (button != null)
        {
            button.onClick.RemoveListener(OnButtonClicked);
        }
    }

    private void OnButtonClicked()
    {
        // Both values are hidden in the Inspector and come from serialized data or
        // SetModelIdAndLayer, and if either is empty the click stops with a warning.
        if (string.IsNullOrEmpty(modelId) || string.IsNullOrEmpty(layerName))
        {
            Debug.LogWarning("ChangeEquipImageButton: modelId または layerName が未設定です。");
            return;
        }

        // S_Live2DController を探して現在の Animator を取得
        var live2DController = FindObjectOfType<S_Live2DController>();
        if (live2DController == null)
        {
            Debug.LogWarning("ChangeEquipImageButton: シーン上に S_Live2DController が見つかりません。");
            return;
        }

        // The Animator is fetched anew on every click, so the toggle targets whichever model is
        // loaded at that moment.
        Animator currentAnimator = live2DController.GetCurrentModelAnimator();
        if (currentAnimator == null)
        {
            Debug.LogWarning("ChangeEquipImageButton: 現在のモデルに Animator が見つかりません。");
            return;
        }

        // 現在の Animator の指定レイヤーのレイヤー番号を取得
        int layerIndex = currentAnimator.GetLayerIndex(layerName);
        if (layerIndex < 0)
        {
            Debug.LogWarning($"ChangeEquipImageButton: レイヤー '{layerName}' が見つかりません。");
            return;
        }

        // 現在の重みを取得し、レイヤーのON/OFFを反転（0 → 1, 1 → 0）
        float currentWeight = currentAnimator.GetLayerWeight(layerIndex);
        // A weight below 0.5 counts as off and any other as on, so 0.3 becomes 1 and 0.7 becomes
        // 0, and a partial weight snaps to a full state.
        float newWeight = currentWeight < 0.5f ? 1f : 0f;

        // レイヤーの重みを書き換える
        currentAnimator.SetLayerWeight(layerIndex, newWeight);
    }

    // 必要に応じて外部からID・レイヤー名を変更する場合に使用
    public void SetModelIdAndLayer(string id, string layer)
    {
        modelId = id;
        layerName = layer;
    }
}
