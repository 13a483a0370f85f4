/*
 * Runs the Cubism physics controller's Stabilization once, on the first update, ordered just
 * before physics. When a CubismUpdateController is on the same object, the LateUpdate here does
 * nothing and the call is left to that controller through ICubismUpdatable.
 */
using UnityEngine;
using Live2D.Cubism.Framework;
using Live2D.Cubism.Framework.Physics; // Stabilizationメソッド用

// PhysicsStabilizerの実行順序を物理演算の直前に設定
public class PhysicsStabilizer : MonoBehaviour, ICubismUpdatable
{
    // このクラスは初動の1回だけStabilizationを実行するフラグ
    private bool _isFirstUpdate = true;

    public bool HasUpdateController { get; set; }

    // 実行順序：物理演算(CubismPhysicsController)の実行直前に設定
    public int ExecutionOrder
    {
        get
        {
            // One below the physics controller's order, so it sorts just before it.
            return CubismUpdateExecutionOrder.CubismPhysicsController - 1;
        }
    }

    /// <summary>
    /// エディタ中に更新できるか（Physicsの安定化は再生時のみ）。
    /// </summary>
    public bool NeedsUpdateOnEditing
    {
        get
        {
            return false;
        }
    }

    /// <summary>
    /// 実行順序(ExecutionOrder)に従って呼ばれるメソッド
    /// </summary>
    public void OnLateUpdate()
    {
        if (!_isFirstUpdate)
        {
            return;
        }

        // Cleared before the lookup, so a missing physics controller still ends the one-time
        // attempt.
        _isFirstUpdate = false;

        var physicsController = GetComponent<CubismPhysicsController>();
        if (physicsController != null)
        {
            physicsController.Stabilization();
        }
    }

    public void Start()
    {
        HasUpdateController = GetComponent<CubismUpdateController>() != null;
    }

    void LateUpdate()
    {
        if (!HasUpdateController)
        {
            OnLateUpdate();
        }
    }
}
