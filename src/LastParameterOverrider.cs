/*
 * Writes Live2D Cubism parameter values after the model's physics step, in two forms. One is a
 * one-shot set of entries applied on the next update only. The other is a continuous set blended
 * in with a weight that eases toward 1 when it is set and toward 0 when it is cleared. Updates
 * come from the CubismUpdateController through OnLateUpdate when one is on the same object, and
 * otherwise from Unity's LateUpdate. Each update applies the continuous set first and the pending
 * one-shot set last at full weight, and parameters are found by id through a dictionary built on
 * first use and dropped whenever the model changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Live2D.Cubism.Core;
using Live2D.Cubism.Framework;

public class LastParameterOverrider : MonoBehaviour, ICubismUpdatable
{
    /// <summary>
    /// BlendMode decides how Value combines with the parameter's current value, and the
    /// two-argument constructor defaults it to Override.
    /// </summary>
    [Serializable]
    public struct ParameterOverrideEntry
    {
        public string ParameterId;
        public float Value;
        public CubismParameterBlendMode BlendMode;

        public ParameterOverrideEntry(string parameterId, float value)
            : this(parameterId, value, CubismParameterBlendMode.Override)
        {
        }

        public ParameterOverrideEntry(string parameterId, float value, CubismParameterBlendMode blendMode)
        {
            this.ParameterId = parameterId;
            this.Value = value;
            this.BlendMode = blendMode;
        }
    }

    [SerializeField, InspectorName("対象モデル")] private CubismModel model;
    /// <summary>
    /// This is a private copy of the latest one-shot request; a new request replaces any request
    /// that has not yet been applied instead of adding to it.
    /// </summary>
    private ParameterOverrideEntry[] pendingOverrides;
    private bool hasPendingOverrides;
    /// <summary>
    /// This keeps the caller's array itself, so edits to its elements affect the frames that
    /// follow.
    /// </summary>
    private ParameterOverrideEntry[] continuousOverrides;
    /// <summary>
    /// The current blend weight moves toward continuousTargetWeight, which is only ever 0 or 1;
    /// continuousWeightVelocity is SmoothDamp state carried from frame to frame.
    /// </summary>
    private float continuousWeight;
    private float continuousTargetWeight;
    private float continuousWeightVelocity;
    private float continuousSmoothTime = 0.1f;
    private Dictionary<string, CubismParameter> parameterCache;

    /// <summary>現在の持続上書きのブレンド重み（0〜1）。ドラッグの効き始めと戻りに反映される</summary>
    public float ContinuousWeight
    {
        get
        {
            return continuousWeight;
        }
    }

    /// <summary>エディタ編集中でも更新を実行したいか</summary>
    public bool NeedsUpdateOnEditing { get { return false; } }

    public bool HasUpdateController { get; set; }

    /// <summary>
    /// Running one step after the physics controller means these values are written after physics
    /// has set its parameters, so physics does not overwrite them.
    /// </summary>
    public int ExecutionOrder { get { return CubismUpdateExecutionOrder.CubismPhysicsController + 1; } }

    /// <summary>
    /// The array is copied so later edits by the caller do not change the queued values. Null or
    /// empty input cancels any queued request.
    /// </summary>
    public void ApplyParameterOverridesById(ParameterOverrideEntry[] overrides)
    {
        if (overrides == null || overrides.Length == 0)
        {
            pendingOverrides = null;
            hasPendingOverrides = false;
            return;
        }

        pendingOverrides = new ParameterOverrideEntry[overrides.Length];
        for (int i = 0; i < overrides.Length; ++i)
        {
            pendingOverrides[i] = overrides[i];
        }
        hasPendingOverrides = true;
    }

    /// <summary>
    /// A null or empty id is ignored. Otherwise a single Override entry is queued, replacing any
    /// earlier queued request.
    /// </summary>
    public void ApplyOverride(string parameterId, float value)
    {
        if (string.IsNullOrEmpty(parameterId))
        {
            return;
        }

        ApplyParameterOverridesById(new[] { new ParameterOverrideEntry(parameterId, value) });
    }

    /// <summary>
    /// 指定値への上書きを持続させる。smoothTime秒かけてブレンド重みを1に持ち上げ、
    /// ドラッグ終了時に smoothTime 秒かけて基本値へ滑らかに戻す。
    /// 効き始めと戻りをこれでなだらかにするため、パラメータ値の生の補間は使わない
    /// </summary>
    public void SetContinuousOverrides(ParameterOverrideEntry[] overrides, float smoothTime)
    {
        // A negative smoothTime is clamped to 0, which makes the weight jump at the next update.
        // Null or empty overrides only lower the target weight, so the previous overrides fade out
        // instead of stopping at once.
        continuousSmoothTime = Mathf.Max(0f, smoothTime);
        if (overrides == null || overrides.Length == 0)
        {
            continuousTargetWeight = 0f;
            return;
        }

        continuousOverrides = overrides;
        continuousTargetWeight = 1f;
    }

    /// <summary>持続上書きを解除する。smoothTime秒かけて基本値へ戻りきったら内部を空にする</summary>
    public void ClearContinuousOverrides(float smoothTime)
    {
        continuousSmoothTime = Mathf.Max(0f, smoothTime);
        continuousTargetWeight = 0f;
    }

    /// <summary>
    /// This returns null for an empty id, a missing model or an unknown id, and it may find the
    /// model by searching as a side effect.
    /// </summary>
    public CubismParameter ResolveParameterById(string parameterId)
    {
        ResolveModelIfNeeded();
        if (string.IsNullOrEmpty(parameterId) || model == null || model.Parameters == null)
        {
            return null;
        }

        EnsureParameterCache();
        CubismParameter parameter;
        if (!parameterCache.TryGetValue(parameterId, out parameter))
        {
            return null;
        }

        return parameter;
    }

    private void Start()
    {
        // Refresh lets the controller rebuild its list of updatable components, including this
        // one. Setting HasUpdateController then stops LateUpdate from doing the same work a second
        // time.
        var updateController = GetComponent<CubismUpdateController>();
        HasUpdateController = updateController != null;
        if (updateController != null)
        {
            updateController.Refresh();
        }
    }

    private void LateUpdate()
    {
        if (!HasUpdateController)
        {
            OnLateUpdate();
        }
    }

    public void OnLateUpdate()
    {
        UpdateContinuousOverrides();
        ApplyPendingOverrides();
    }

    public void SetModel(CubismModel targetModel)
    {
        if (model == targetModel)
        {
            return;
        }

        model = targetModel;
        // Dropping the cache forces ids to be looked up again on the new model's parameters.
        parameterCache = null;
    }

    private void UpdateContinuousOverrides()
    {
        if (continuousSmoothTime <= 0f)
        {
            continuousWeight = continuousTargetWeight;
            continuousWeightVelocity = 0f;
        }
        else
        {
            // Scaled Time.deltaTime is used here, so the easing pauses while Time.timeScale is 0.
            continuousWeight = Mathf.SmoothDamp(
                continuousWeight,
                continuousTargetWeight,
                ref continuousWeightVelocity,
                continuousSmoothTime,
                Mathf.Infinity,
                Time.deltaTime);

            // 目標へ十分近づいたら端数を捨てて補間を終わらせる
            if (Mathf.Abs(continuousWeight - continuousTargetWeight) < 0.001f)
            {
                continuousWeight = continuousTargetWeight;
                continuousWeightVelocity = 0f;
            }
        }

        // At weight 0 nothing is blended. The stored overrides are released only when the target
        // is also 0, meaning a fade-out has finished.
        if (continuousWeight <= 0f)
        {
            if (continuousTargetWeight <= 0f)
            {
                continuousOverrides = null;
            }
            return;
        }

        if (continuousOverrides == null || continuousOverrides.Length == 0)
        {
            return;
        }

        ResolveModelIfNeeded();
        if (model == null || model.Parameters == null)
        {
            return;
        }

        for (int i = 0; i < continuousOverrides.Length; ++i)
        {
            ParameterOverrideEntry entry = continuousOverrides[i];
            CubismParameter parameter = ResolveParameterById(entry.ParameterId);
            if (parameter == null)
            {
                continue;
            }

            // For example, in Override mode with weight 0.5, a parameter at 10 and an entry value
            // of 30 end at 20. Additive mode adds the value times the weight.
            parameter.BlendToValue(entry.BlendMode, entry.Value, continuousWeight);
        }
    }

    private void ApplyPendingOverrides()
    {
        if (!hasPendingOverrides || pendingOverrides == null || pendingOverrides.Length == 0)
        {
            return;
        }

        // If no model is found, the method returns before the pending flag is cleared, so the
        // request stays queued and is tried again on the next update.
        ResolveModelIfNeeded();
        if (model == null || model.Parameters == null)
        {
            return;
        }

        for (int i = 0; i < pendingOverrides.Length; ++i)
        {
            ParameterOverrideEntry entry = pendingOverrides[i];
            // IDで直接引いて上書きを適用
            CubismParameter parameter = ResolveParameterById(entry.ParameterId);
            if (parameter != null)
            {
                parameter.BlendToValue(entry.BlendMode, entry.Value, 1f);
            }
        }

        hasPendingOverrides = false;
    }

    private void EnsureParameterCache()
    {
        if (parameterCache != null)
        {
            return;
        }

        // Ordinal comparison makes ids case-sensitive. Null or empty ids are skipped, and for a
        // duplicate id the first parameter in model order is kept.
        parameterCache = new Dictionary<string, CubismParameter>(StringComparer.Ordinal);
        for (int i = 0; i < model.Parameters.Length; ++i)
        {
            CubismParameter parameter = model.Parameters[i];
            if (parameter == null || string.IsNullOrEmpty(parameter.Id) || parameterCache.ContainsKey(parameter.Id))
            {
                continue;
            }
            parameterCache.Add(parameter.Id, parameter);
        }
    }

    private void ResolveModelIfNeeded()
    {
        if (model != null)
        {
            return;
        }

        // The model is searched for first on this object, then on its parents, then anywhere in
        // the scene. The cache is then dropped so that it is rebuilt for whichever model was
        // found.
        model = GetComponent<CubismModel>();
        if (model == null)
        {
            model = GetComponentInParent<CubismModel>();
        }
        if (model == null)
        {
            model = FindObjectOfType<CubismModel>();
        }
        parameterCache = null;
    }
}
