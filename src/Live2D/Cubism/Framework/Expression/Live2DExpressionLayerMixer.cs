/*
 * Plays several expression layers on a Cubism model at once and blends them into its parameters
 * after each frame. PlayExpression and PlayExpressionFromList create a CubismPlayingExpression,
 * give it an increasing layer id, and record it in the playing list and three dictionaries. These
 * four collections must stay in step, and every removal path updates all of them. OnLateUpdate
 * first advances a global value-update blend. It then either writes each layer straight onto its
 * parameters (legacy path) or gathers additive, multiply and overwrite values per parameter across
 * layers and writes them once with a combined weight. Finally it drops layers whose fade-out has
 * finished.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Live2D.Cubism.Core;
using Live2D.Cubism.Framework.MotionFade;

namespace Live2D.Cubism.Framework.Expression
{
    public class Live2DExpressionLayerMixer : MonoBehaviour, ICubismUpdatable
    {
        #region Exp3 Setting Serialization Class
        /// <summary>
        /// Per-entry settings, matched by index to ExpressionsList.CubismExpressionObjects. When
        /// Enabled is false, that layer's enable blend eases to 0. FadeWeight divides delta time,
        /// so a value of 2 makes that layer's fades take twice as long.
        /// </summary>
        [Serializable]
        public class Exp3Setting
        {
            public bool Enabled = true;
            [Range(0.01f, 2f)] public float FadeWeight = 1f;
        }
        #endregion

        [SerializeField] public CubismExpressionList ExpressionsList;
        /// <summary>
        /// Fallback fade weight for layers with no matching Exp3Settings entry, such as those
        /// started with PlayExpression directly. It also paces the global value-update blend. It is
        /// clamped to [0.01, 2] wherever it is read.
        /// </summary>
        [SerializeField] [Range(0.01f, 2f)] public float Exp3FadeWeight = 1f;
        [SerializeField] public bool UseLegacyBlendCalculation;
        /// <summary>
        /// When false, _valueUpdateBlend eases to 0, which scales down every write until nothing is
        /// applied.
        /// </summary>
        [SerializeField] public bool IsExpressionValueUpdateEnabled = true;
        [SerializeField] public List<Exp3Setting> Exp3Settings = new List<Exp3Setting>();

        /// <summary>
        /// Order matters: in the default path the layer at index 0 seeds the gathered values and
        /// later layers blend over it.
        /// </summary>
        private readonly List<CubismPlayingExpression> _playingExpressions =
            new List<CubismPlayingExpression>();

        private readonly Dictionary<int, CubismPlayingExpression> _layerExpressions =
            new Dictionary<int, CubismPlayingExpression>();

        /// <summary>
        /// Maps each layer to its index in ExpressionsList; -1 means it did not come from the list.
        /// </summary>
        private readonly Dictionary<CubismPlayingExpression, int> _expressionSourceIndices =
            new Dictionary<CubismPlayingExpression, int>();

        /// <summary>
        /// Current enable blend per layer, in [0, 1], eased toward 1 or 0 by
        /// UpdateExpressionEnableBlend.
        /// </summary>
        private readonly Dictionary<CubismPlayingExpression, float> _expressionEnableBlends =
            new Dictionary<CubismPlayingExpression, float>();

        /// <summary>
        /// One entry per distinct destination parameter seen so far. Entries last across frames and
        /// are cleared only in OnDisable. Each entry is read, changed and stored back into the
        /// list.
        /// </summary>
        private readonly List<CubismExpressionParameterValue> _expressionParameterValues =
            new List<CubismExpressionParameterValue>();

        private CubismModel _model;
        private const float DefaultAdditiveValue = 0.0f;
        private const float DefaultMultiplyValue = 1.0f;

        /// <summary>
        /// Starts at 1, so valid ids are positive and -1 can signal failure.
        /// </summary>
        private int _nextLayerId = 1;
        private float _valueUpdateBlend = 1f;

        /// <summary>
        /// Set in OnEnable; when true, LateUpdate does not call OnLateUpdate.
        /// </summary>
        [HideInInspector]
        public bool HasUpdateController { get; set; }

        public int ExecutionOrder { get { return CubismUpdateExecutionOrder.CubismExpressionController; } }
        public bool NeedsUpdateOnEditing { get { return false; } }

        /// <summary>
        /// Returns -1 if the data is null, no model is found, or Create returns null. Otherwise the
        /// layer starts with its weight clamped to [0, 1], source index -1 and a full enable blend.
        /// </summary>
        public int PlayExpression(CubismExpressionData expressionData, float weight = 1f)
        {
            if (expressionData == null) return -1;
            // Finds the model lazily in case this runs before OnEnable.
            if (_model == null) _model = this.FindCubismModel();
            if (_model == null) return -1;

            var expression = CubismPlayingExpression.Create(_model, expressionData);
            if (expression == null) return -1;

            expression.Weight = Mathf.Clamp01(weight);

            var layerId = _nextLayerId++;
            _layerExpressions[layerId] = expression;
            _playingExpressions.Add(expression);
            _expressionSourceIndices[expression] = -1;
            _expressionEnableBlends[expression] = 1f;
            return layerId;
        }

        public int PlayExpressionFromList(int expressionIndex, float weight = 1f)
        {
            if (ExpressionsList == null || ExpressionsList.CubismExpressionObjects == null) return -1;
            if (expressionIndex < 0 || expressionIndex >= ExpressionsList.CubismExpressionObjects.Length)
                return -1;

            var expressionData = ExpressionsList.CubismExpressionObjects[expressionIndex];
            // PlayExpression marks the layer as not from the list. The fields are then overwritten
            // so a disabled entry starts at blend 0 instead of fading out from 1.
            var layerId = PlayExpression(expressionData, weight);
            if (layerId >= 0 && _layerExpressions.TryGetValue(layerId, out var expression) && expression != null)
            {
                _expressionSourceIndices[expression] = expressionIndex;
                _expressionEnableBlends[expression] = GetIsExp3Enabled(expressionIndex) ? 1f : 0f;
            }

            return layerId;
        }

        public bool SetLayerWeight(int layerId, float weight)
        {
            if (!_layerExpressions.TryGetValue(layerId, out var expression) || expression == null)
                return false;

            expression.Weight = Mathf.Clamp01(weight);
            return true;
        }

        /// <summary>
        /// A negative fadeOutTime uses the layer's own FadeOutTime. A fade of about zero removes
        /// the layer from all four collections at once. Otherwise only an end time is set, and
        /// CleanupStoppedExpressions removes the layer once its FadeWeight reaches 0.
        /// </summary>
        public bool StopExpression(int layerId, float fadeOutTime = -1f)
        {
            if (!_layerExpressions.TryGetValue(layerId, out var expression) || expression == null)
                return false;

            var resolvedFadeOut = fadeOutTime >= 0f ? fadeOutTime : expression.FadeOutTime;
            if (resolvedFadeOut <= Mathf.Epsilon)
            {
                _playingExpressions.Remove(expression);
                _layerExpressions.Remove(layerId);
                _expressionSourceIndices.Remove(expression);
                _expressionEnableBlends.Remove(expression);
                return true;
            }

            expression.FadeOutTime = resolvedFadeOut;
            // The end time can only move earlier. Example: a stop at user time 3 with fade 0.5
            // gives end 3.5. A second stop at 3.2 with fade 1 gives 4.2, which is not below 3.5,
            // so 3.5 is kept.
            var endTime = expression.ExpressionUserTime + resolvedFadeOut;
            // An end time of 0 means no stop has been requested yet.
            if (expression.ExpressionEndTime == 0f || endTime < expression.ExpressionEndTime)
                expression.ExpressionEndTime = endTime;

            return true;
        }

        public void StopAllExpressions(float fadeOutTime = -1f)
        {
            // Only an explicit value in [0, Epsilon] clears everything at once. The default of -1
            // defers to each layer's own FadeOutTime, which may itself be zero and remove that
            // layer.
            if (fadeOutTime >= 0f && fadeOutTime <= Mathf.Epsilon)
            {
                _playingExpressions.Clear();
                _layerExpressions.Clear();
                _expressionSourceIndices.Clear();
                _expressionEnableBlends.Clear();
                return;
            }

            // Keys are copied because StopExpression can remove entries from _layerExpressions
            // during the loop.
            var keys = new List<int>(_layerExpressions.Keys);
            for (var i = 0; i < keys.Count; i++)
                StopExpression(keys[i], fadeOutTime);
        }

        /// <summary>
        /// Drops every layer with no fade. _expressionParameterValues is kept, so the tracked
        /// parameters stay registered.
        /// </summary>
        public void ClearAllExpressions()
        {
            _playingExpressions.Clear();
            _layerExpressions.Clear();
            _expressionSourceIndices.Clear();
            _expressionEnableBlends.Clear();
        }

        /// <summary>
        /// Pads Exp3Settings with default entries or trims from the end until its count matches the
        /// expression list; a null or missing list counts as 0 entries. Existing entries keep their
        /// values. Returns true if the count changed.
        /// </summary>
        public bool SyncExp3SettingsWithExpressionList()
        {
            var expectedCount = ExpressionsList != null && ExpressionsList.CubismExpressionObjects != null
                ? ExpressionsList.CubismExpressionObjects.Length
                : 0;
            if (expectedCount < 0) expectedCount = 0;

            if (Exp3Settings == null)
                Exp3Settings = new List<Exp3Setting>(expectedCount);

            var changed = false;
            while (Exp3Settings.Count < expectedCount)
            {
                Exp3Settings.Add(new Exp3Setting());
                changed = true;
            }

            while (Exp3Settings.Count > expectedCount)
            {
                Exp3Settings.RemoveAt(Exp3Settings.Count - 1);
                changed = true;
            }

            return changed;
        }

        public void OnLateUpdate()
        {
            // _model is set in OnEnable or by PlayExpression; until then nothing runs.
            if (!enabled || _model == null) return;

            // The global blend is advanced even when no layers play, so it keeps moving toward its
            // target.
            UpdateGlobalValueUpdateBlend();
            if (_playingExpressions.Count == 0) return;

            if (UseLegacyBlendCalculation)
                UpdateExpressionLegacy();
            else
                UpdateExpression();

            // Cleanup runs after the write, so a layer's last frame is applied before it is
            // removed.
            CleanupStoppedExpressions();
        }

        private void UpdateGlobalValueUpdateBlend()
        {
            var targetBlend = IsExpressionValueUpdateEnabled ? 1f : 0f;
            // The step is deltaTime / Exp3FadeWeight. With a weight of 1, a change from 0 to 1
            // takes one second; with 2, it takes two seconds.
            _valueUpdateBlend = Mathf.MoveTowards(_valueUpdateBlend, targetBlend, GetScaledDeltaTime());
        }

        private float GetScaledDeltaTime()
        {
            var clampedFadeWeight = Mathf.Clamp(Exp3FadeWeight, 0.01f, 2f);
            return Time.deltaTime / clampedFadeWeight;
        }

        /// <summary>
        /// Uses the layer's Exp3Settings entry when it has one, otherwise the global
        /// Exp3FadeWeight.
        /// </summary>
        private float GetExpressionScaledDeltaTime(CubismPlayingExpression playingExpression)
        {
            var sourceIndex = GetExpressionSourceIndex(playingExpression);
            var exp3FadeWeight = GetExp3FadeWeight(sourceIndex);
            return Time.deltaTime / exp3FadeWeight;
        }

        private int GetExpressionSourceIndex(CubismPlayingExpression playingExpression)
        {
            if (!_expressionSourceIndices.TryGetValue(playingExpression, out var sourceIndex))
                return -1;

            return sourceIndex;
        }

        private float GetExp3FadeWeight(int sourceIndex)
        {
            if (sourceIndex < 0 || Exp3Settings == null || sourceIndex >= Exp3Settings.Count ||
                Exp3Settings[sourceIndex] == null)
                return Mathf.Clamp(Exp3FadeWeight, 0.01f, 2f);

            return Mathf.Clamp(Exp3Settings[sourceIndex].FadeWeight, 0.01f, 2f);
        }

        private bool GetIsExp3Enabled(int sourceIndex)
        {
            if (sourceIndex < 0 || Exp3Settings == null || sourceIndex >= Exp3Settings.Count ||
                Exp3Settings[sourceIndex] == null)
                return true;

            return Exp3Settings[sourceIndex].Enabled;
        }

        /// <summary>
        /// A layer with no stored blend starts at its target, so it does not fade. Example: with
        /// FadeWeight 0.5 and a frame of 0.1 s, a newly disabled layer's blend drops by 0.2 per
        /// frame, from 1 to 0 in five frames.
        /// </summary>
        private float UpdateExpressionEnableBlend(CubismPlayingExpression playingExpression)
        {
            var sourceIndex = GetExpressionSourceIndex(playingExpression);
            var targetBlend = GetIsExp3Enabled(sourceIndex) ? 1f : 0f;
            if (!_expressionEnableBlends.TryGetValue(playingExpression, out var currentBlend))
                currentBlend = targetBlend;

            var scaledDeltaTime = GetExpressionScaledDeltaTime(playingExpression);

            var nextBlend = Mathf.MoveTowards(currentBlend, targetBlend, scaledDeltaTime);
            _expressionEnableBlends[playingExpression] = nextBlend;
            return nextBlend;
        }

        /// <summary>
        /// Each layer applies its values directly to the parameters, in list order, scaled by its
        /// own FadeWeight. Override blends from the parameter's current value, so later layers
        /// build on earlier ones.
        /// </summary>
        private void UpdateExpressionLegacy()
        {
            for (var i = 0; i < _playingExpressions.Count; i++)
            {
                var playingExpression = _playingExpressions[i];
                var localEnableBlend = UpdateExpressionEnableBlend(playingExpression);
                UpdateFadeWeight(playingExpression, localEnableBlend);

                for (var j = 0; j < playingExpression.Destinations.Length; j++)
                {
                    if (playingExpression.Destinations[j] == null) continue;

                    switch (playingExpression.Blend[j])
                    {
                        case CubismParameterBlendMode.Additive:
                            playingExpression.Destinations[j].AddToValue(
                                playingExpression.Value[j],
                                playingExpression.FadeWeight
                            );
                            break;

                        case CubismParameterBlendMode.Multiply:
                            playingExpression.Destinations[j].MultiplyValueBy(
                                playingExpression.Value[j],
                                playingExpression.FadeWeight
                            );
                            break;

                        case CubismParameterBlendMode.Override:
                            playingExpression.Destinations[j].OverrideValue(
                                playingExpression.Destinations[j].Value * (1f - playingExpression.FadeWeight) +
                                playingExpression.Value[j] * playingExpression.FadeWeight
                            );
                            break;
                    }
                }
            }
        }

        private void UpdateExpression()
        {
            var updateWeight = 0.0f;

            for (var i = 0; i < _playingExpressions.Count; i++)
            {
                var playingExpression = _playingExpressions[i];
                // Also computed once per layer here, and reused both in the fade weight and in
                // updateWeight.
                var localEnableBlend = UpdateExpressionEnableBlend(playingExpression);

                for (var j = 0; j < playingExpression.Destinations.Length; j++)
                {
                    var index = -1;

                    // Linear search; the cost grows with layers × destinations × tracked
                    // parameters.
                    for (var k = 0; k < _expressionParameterValues.Count; k++)
                    {
                        if (_expressionParameterValues[k].Parameter != playingExpression.Destinations[j])
                            continue;

                        index = k;
                        break;
                    }

                    if (index < 0)
                    {
                        var item = new CubismExpressionParameterValue();
                        item.Parameter = playingExpression.Destinations[j];

                        // Null destinations are never tracked. The overwrite value starts from the
                        // parameter's current value.
                        if (item.Parameter != null)
                        {
                            item.AdditiveValue = DefaultAdditiveValue;
                            item.MultiplyValue = DefaultMultiplyValue;
                            item.OverwriteValue = item.Parameter.Value;
                            _expressionParameterValues.Add(item);
                        }
                    }
                }

                // This also advances the layer's time through UpdateFadeWeight, so time moves once
                // per layer per frame.
                CalculateExpressionParameters(i, playingExpression, localEnableBlend);

                // The sum of each layer's fade-in progress times its enable blend, weight and
                // fade-out becomes the write weight. A layer with no fade-in counts as fully faded in.
                updateWeight += (playingExpression.FadeInTime == 0.0f
                    ? 1.0f
                    : CubismFadeMath.GetEasingSine(
                        (playingExpression.ExpressionUserTime - playingExpression.ExpressionStartTime) /
                        playingExpression.FadeInTime
                    )) * localEnableBlend * playingExpression.Weight * playingExpression.FadeOutWeight;
            }

            // Example: two fully faded-in layers with weight 0.7 sum to 1.4, which is capped at 1
            // before the global blend scales it.
            if (updateWeight > 1.0f)
                updateWeight = 1.0f;

            updateWeight *= _valueUpdateBlend;

            for (var i = 0; i < _expressionParameterValues.Count; i++)
            {
                var currentParameterValue = _expressionParameterValues[i];
                if (currentParameterValue.Parameter == null) continue;

                // The final value is (overwrite + additive) × multiply. Example: overwrite 0.2,
                // additive 0.3 and multiply 2 give 1.0, applied at updateWeight.
                currentParameterValue.Parameter.OverrideValue(
                    (currentParameterValue.OverwriteValue + currentParameterValue.AdditiveValue) *
                    currentParameterValue.MultiplyValue,
                    updateWeight
                );

                // Reset to neutral so next frame's layers start clean; OverwriteValue is reseeded
                // by the first layer in CalculateExpressionParameters.
                currentParameterValue.AdditiveValue = DefaultAdditiveValue;
                currentParameterValue.MultiplyValue = DefaultMultiplyValue;
                _expressionParameterValues[i] = currentParameterValue;
            }
        }

        /// <summary>
        /// Advances the layer's user time by the scaled delta. Fade-in eases over FadeInTime and
        /// counts as 1 when FadeInTime is zero. Fade-out stays at 1 until a positive end time is
        /// set, then eases on the remaining time divided by FadeOutTime. The result also includes
        /// the enable blend and the global blend.
        /// </summary>
        private void UpdateFadeWeight(CubismPlayingExpression playingExpression, float localEnableBlend)
        {
            playingExpression.ExpressionUserTime += GetExpressionScaledDeltaTime(playingExpression);

            playingExpression.FadeInWeight = Mathf.Abs(playingExpression.FadeInTime) < float.Epsilon
                ? 1.0f
                : CubismFadeMath.GetEasingSine(playingExpression.ExpressionUserTime /
                                               playingExpression.FadeInTime);

            playingExpression.FadeOutWeight = Mathf.Abs(playingExpression.ExpressionEndTime) < float.Epsilon ||
                                              playingExpression.ExpressionEndTime < 0f
                ? 1.0f
                : CubismFadeMath.GetEasingSine(
                    (playingExpression.ExpressionEndTime - playingExpression.ExpressionUserTime) /
                    playingExpression.FadeOutTime);

            playingExpression.FadeWeight = playingExpression.Weight * playingExpression.FadeInWeight *
                                           playingExpression.FadeOutWeight * localEnableBlend *
                                           _valueUpdateBlend;
        }

        /// <summary>
        /// The layer at list index 0 sets each tracked parameter's additive, multiply and overwrite
        /// values outright. Later layers interpolate the gathered values toward their own by
        /// FadeWeight. Parameters this layer does not drive are pulled toward neutral: additive 0,
        /// multiply 1, and the parameter's current value.
        /// </summary>
        private void CalculateExpressionParameters(int expressionIndex, CubismPlayingExpression playingExpression,
            float localEnableBlend)
        {
            UpdateFadeWeight(playingExpression, localEnableBlend);

            for (var i = 0; i < _expressionParameterValues.Count; i++)
            {
                var currentParameterValue = _expressionParameterValues[i];
                if (currentParameterValue.Parameter == null) continue;

                // The parameter's current value serves as the neutral overwrite for Additive and
                // Multiply entries and for parameters this layer does not drive.
                var overwriteValue = currentParameterValue.Parameter.Value;

                var expressionSources = playingExpression.Destinations;
                var expressionParameterIndex = -1;

                for (var j = 0; j < expressionSources.Length; j++)
                {
                    if (currentParameterValue.Parameter != expressionSources[j])
                        continue;

                    expressionParameterIndex = j;
                    break;
                }

                if (expressionParameterIndex < 0)
                {
                    if (expressionIndex == 0)
                    {
                        currentParameterValue.AdditiveValue = DefaultAdditiveValue;
                        currentParameterValue.MultiplyValue = DefaultMultiplyValue;
                        currentParameterValue.OverwriteValue = overwriteValue;
                    }
                    else
                    {
                        currentParameterValue.AdditiveValue = CalculateValue(
                            currentParameterValue.AdditiveValue,
                            DefaultAdditiveValue,
                            playingExpression.FadeWeight
                        );
                        currentParameterValue.MultiplyValue = CalculateValue(
                            currentParameterValue.MultiplyValue,
                            DefaultMultiplyValue,
                            playingExpression.FadeWeight
                        );
                        currentParameterValue.OverwriteValue = CalculateValue(
                            currentParameterValue.OverwriteValue,
                            overwriteValue,
                            playingExpression.FadeWeight
                        );
                    }

                    _expressionParameterValues[i] = currentParameterValue;
                    continue;
                }

                var targetValue = playingExpression.Value[expressionParameterIndex];
                var sourceAdditiveValue = 0.0f;
                var sourceMultiplyValue = 0.0f;
                var sourceOverwriteValue = 0.0f;

                switch (playingExpression.Blend[expressionParameterIndex])
                {
                    case CubismParameterBlendMode.Additive:
                        sourceAdditiveValue = targetValue;
                        sourceMultiplyValue = DefaultMultiplyValue;
                        sourceOverwriteValue = overwriteValue;
                        break;
                    case CubismParameterBlendMode.Multiply:
                        sourceAdditiveValue = DefaultAdditiveValue;
                        sourceMultiplyValue = targetValue;
                        sourceOverwriteValue = overwriteValue;
                        break;
                    case CubismParameterBlendMode.Override:
                        sourceAdditiveValue = DefaultAdditiveValue;
                        sourceMultiplyValue = DefaultMultiplyValue;
                        sourceOverwriteValue = targetValue;
                        break;
                    // An unknown blend mode returns from the whole method, leaving the remaining
                    // parameters unchanged for this layer.
                    default:
                        return;
                }

                if (expressionIndex == 0)
                {
                    currentParameterValue.AdditiveValue = sourceAdditiveValue;
                    currentParameterValue.MultiplyValue = sourceMultiplyValue;
                    currentParameterValue.OverwriteValue = sourceOverwriteValue;
                }
                else
                {
                    currentParameterValue.AdditiveValue = CalculateValue(
                        currentParameterValue.AdditiveValue,
                        sourceAdditiveValue,
                        playingExpression.FadeWeight
                    );
                    currentParameterValue.MultiplyValue = CalculateValue(
                        currentParameterValue.MultiplyValue,
                        sourceMultiplyValue,
                        playingExpression.FadeWeight
                    );
                    currentParameterValue.OverwriteValue = CalculateValue(
                        currentParameterValue.OverwriteValue,
                        sourceOverwriteValue,
                        playingExpression.FadeWeight
                    );
                }

                _expressionParameterValues[i] = currentParameterValue;
            }
        }

        /// <summary>
        /// Linear interpolation. Example: source 0.4, destination 1 and weight 0.25 give 0.3 + 0.25
        /// = 0.55.
        /// </summary>
        private float CalculateValue(float source, float destination, float fadeWeight)
        {
            return source * (1f - fadeWeight) + destination * fadeWeight;
        }

        private void CleanupStoppedExpressions()
        {
            // Runs backwards so RemoveAt does not skip the next entry.
            for (var i = _playingExpressions.Count - 1; i >= 0; i--)
            {
                var playingExpression = _playingExpressions[i];
                if (playingExpression == null)
                {
                    _playingExpressions.RemoveAt(i);
                    continue;
                }

                // A layer is removed only once a stop has set a positive end time and its
                // FadeWeight has fallen to 0 or below. In the default path FadeWeight is
                // recomputed every frame, so a stopped layer eventually meets this.
                if (playingExpression.ExpressionEndTime <= 0f || playingExpression.FadeWeight > 0f)
                    continue;

                RemoveLayerReference(playingExpression);
                _playingExpressions.RemoveAt(i);
            }
        }

        /// <summary>
        /// Finds the layer id by a linear search over values. Because ids start at 1, -1 means no
        /// entry was found.
        /// </summary>
        private void RemoveLayerReference(CubismPlayingExpression expression)
        {
            var idToRemove = -1;
            foreach (var pair in _layerExpressions)
            {
                if (pair.Value != expression) continue;
                idToRemove = pair.Key;
                break;
            }

            if (idToRemove >= 0)
                _layerExpressions.Remove(idToRemove);

            _expressionSourceIndices.Remove(expression);
            _expressionEnableBlends.Remove(expression);
        }

        private void OnEnable()
        {
            _model = this.FindCubismModel();
            HasUpdateController = GetComponent<CubismUpdateController>() != null;
            // Jumps straight to the target so enabling does not start with a fade.
            _valueUpdateBlend = IsExpressionValueUpdateEnabled ? 1f : 0f;
            SyncExp3SettingsWithExpressionList();
        }

        private void OnDisable()
        {
            // Drops the tracked parameters; playing layers are kept and are registered again on
            // the next update.
            _expressionParameterValues.Clear();
        }

        private void OnValidate()
        {
            // Keeps Exp3Settings the same length as the list when the component is edited in the
            // inspector.
            SyncExp3SettingsWithExpressionList();
        }

        private void LateUpdate()
        {
            if (HasUpdateController)
                return;

            OnLateUpdate();
        }
    }
}
