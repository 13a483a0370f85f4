/*
 * Turns a screen drag that starts on one of a Live2D model's drawables into look-target movement
 * and per-drawable parameter changes. Each LateUpdate, UpdateDragDelta follows one Lean Touch
 * finger. On press it raycasts the model for the nearest drawable and enables that drawable's
 * configured look parameters. While the finger moves past a start threshold, it adds up scaled
 * pixel deltas. Update initializes lazily once the controller's model is ready, eases every look
 * parameter's Factor toward its target, and SmoothDamps a normalized position from the summed
 * delta; GetPosition hands that position to the CubismLookController. When the controller reports
 * a new model, ResetState drops every cached table so the next Update rebuilds them.
 */
using System.Collections.Generic;
using Lean.Touch;
using Live2D.Cubism.Core;
using Live2D.Cubism.Framework.LookAt;
using Live2D.Cubism.Framework.Raycasting;
using UnityEngine;

/// <summary>
/// 画面ドラッグ開始位置に基づいて LookAt パラメータのドラッグ量を動かす。
/// </summary>
public class DragScreenToParam : MonoBehaviour, ICubismLookTarget, IDragDeltaProvider
{
    /// <summary>
    /// Size of the hit buffer handed to CubismRaycaster.Raycast; TryGetHitDrawableName compares
    /// only the hits written into it.
    /// </summary>
    private const int RaycastResultCapacity = 8;
    /// <summary>
    /// Sentinel for "no finger tracked"; it is kept apart from the -1 and -42 indices that the
    /// finger scans test for.
    /// </summary>
    private const int NoActiveFingerIndex = int.MinValue;

    [SerializeField, InspectorName("対象モデル")]
    private CubismModel model;
    [SerializeField, InspectorName("中心デバッグ表示")]
    private CenterDebugDisplay centerDebug;
    [SerializeField, InspectorName("ドラッグ差分リーダー")]
    private MyCubismLookDragDeltaReader dragDeltaReader;
    [SerializeField, InspectorName("Live2Dコントローラ")]
    private S_Live2DController controller;

    /// <summary>
    /// SmoothDamp time used in Update to move currentNormalized toward the drag-derived target.
    /// </summary>
    [SerializeField, InspectorName("追従スムーズ時間"), Tooltip("追従のスムーズ時間(秒)")]
    private float smoothTime = 0.15f;
    /// <summary>
    /// A value of zero or less makes SetTargetFactor write Factor at once and makes
    /// UpdateFactorSmoothing do nothing.
    /// </summary>
    [SerializeField, InspectorName("Factor補間時間"), Tooltip("Factor の補間時間(秒)。0 なら即時")]
    private float factorSmoothTime = 0.1f;
    /// <summary>
    /// Compared in squared form against the distance from the press point; the default 6 becomes 36
    /// squared pixels.
    /// </summary>
    [SerializeField, InspectorName("ドラッグ開始距離"), Tooltip("ドラッグ判定の開始距離(ピクセル)")]
    private float dragStartThresholdPixels = 6f;
    /// <summary>
    /// Multiplies each frame's finger ScreenDelta before it is added to DragDeltaXPixels/YPixels.
    /// </summary>
    [SerializeField, InspectorName("ドラッグ増幅倍率"), Tooltip("ドラッグ距離の増幅倍率")]
    private float dragDeltaScale = 1f;
    /// <summary>
    /// When true, every cached look parameter is targeted to zero at init, on a press that misses,
    /// and on release.
    /// </summary>
    [SerializeField, InspectorName("未クリック時は無効化"), Tooltip("クリックしていない間は対象パラメータを無効化")]
    private bool disableAllWhenIdle = true;
    /// <summary>
    /// Told which drawable was pressed, called every held frame with drag metrics, and cleared when
    /// tracking ends.
    /// </summary>
    [SerializeField, InspectorName("ドラッグ音声再生"), Tooltip("ドラッグ音声再生コンポーネント")]
    private DragAudioPlayer dragAudioPlayer;

    /// <summary>
    /// Model-local center of the bounds of all drawable vertices; TryGetCenterNormalized falls back
    /// to it when no debug display center exists.
    /// </summary>
    private Vector3 centerPosition;
    /// <summary>
    /// Smoothed look position; it starts at the normalized model center and then follows a drag
    /// target that is clamped to [-1,1] per axis.
    /// </summary>
    private Vector3 currentNormalized;
    /// <summary>
    /// Velocity state that persists between frames for the SmoothDamp in Update.
    /// </summary>
    private Vector3 smoothVelocity;
    private bool centerReady;
    /// <summary>
    /// Becomes true only after the finger has moved at least dragStartThresholdPixels from the
    /// press point.
    /// </summary>
    private bool isDragging;
    private Vector3 mouseDownPosition;
    /// <summary>
    /// Set to the clamped finger position on press and while dragging, and reset to zero when
    /// tracking ends.
    /// </summary>
    private Vector3 lastMousePosition;
    private bool initialized;
    /// <summary>
    /// True only when the press raycast found a drawable with a non-empty name; while it is false,
    /// held-finger frames keep the delta at zero.
    /// </summary>
    private bool isDragAllowed;
    /// <summary>
    /// Set by ActivateGroup to the pressed drawable; both the override entries and the health check
    /// are keyed on it.
    /// </summary>
    private string activeDrawableName;
    /// <summary>
    /// Factor of each resolved look parameter as read at init; its keys are the set that
    /// DeactivateAllLookParameters zeroes.
    /// </summary>
    private Dictionary<CubismLookParameter, float> originalFactors;
    /// <summary>
    /// Drawable name to its look parameters. The default string comparer makes this lookup
    /// case-sensitive, unlike the registry lookups that ignore case.
    /// </summary>
    private Dictionary<string, List<ResolvedLookParamEntry>> resolvedLookParams;
    /// <summary>
    /// Per-parameter eased Factor values, together with their targets and SmoothDamp velocities;
    /// CacheOriginalFactors creates all three together.
    /// </summary>
    private Dictionary<CubismLookParameter, float> currentFactors;
    private Dictionary<CubismLookParameter, float> targetFactors;
    private Dictionary<CubismLookParameter, float> factorVelocities;

    /// <summary>
    /// Index of the finger that pressed most recently; later frames only read the finger with this
    /// index.
    /// </summary>
    private int activeFingerIndex = NoActiveFingerIndex;
 // モデルの連続パラメータ上書き制御
 private string overrideSourceDrawableName = null;
 /// <summary>
 /// Cached conversion of the registry overrides for overrideSourceDrawableName; it is rebuilt only
 /// when the active drawable changes.
 /// </summary>
 private LastParameterOverrider.ParameterOverrideEntry[] activeOverrideEntries = null;
 /// <summary>
 /// If unassigned, ResolveParameterOverrideApplier finds one or adds one to the model.
 /// </summary>
 [SerializeField, InspectorName("パラメータ上書きコンポーネント")] private LastParameterOverrider parameterOverrideApplier;

    /// <summary>
    /// Scaled pixel drag summed since the threshold was crossed; reset to zero on every press and
    /// on release.
    /// </summary>
    public float DragDeltaXPixels { get; private set; }
    public float DragDeltaYPixels { get; private set; }

    public string ActiveDrawableName
    {
        get { return activeDrawableName; }
    }

    public bool IsDragging
    {
        get { return isDragging; }
    }

    public bool IsDragAllowed
    {
        get { return isDragAllowed; }
    }

    private void Start()
    {
        Debug.Log("DragScreennToParam Start called");
    }

    /// <summary>
    /// Removing the handler before adding it keeps a single subscription, even though
    /// TryResolveController may already have subscribed.
    /// </summary>
    private void OnEnable()
    {
        TryResolveController();
        if (controller != null)
        {
            controller.ModelLoaded -= OnControllerModelLoaded;
            controller.ModelLoaded += OnControllerModelLoaded;
        }
    }

    private void OnDisable()
    {
        if (controller != null)
        {
            controller.ModelLoaded -= OnControllerModelLoaded;
        }
    }

    /// <summary>
    /// Adopts the controller that raised the event and drops the model and reader references so
    /// they are resolved again from the new model. ResetState clears initialized, so the next
    /// Update runs TryInitialize again.
    /// </summary>
    private void OnControllerModelLoaded(S_Live2DController loadedController)
    {
        if (loadedController != null && controller != loadedController)
        {
            controller = loadedController;
        }

        model = null;
        dragDeltaReader = null;
        ResetState();
    }

    private void Update()
    {
        // Without a main camera nothing is initialized or updated this frame.
        Camera cam = Camera.main;
        if (cam == null)
        {
            return;
        }

        if (!TryInitialize(cam))
        {
            return;
        }

        // Runs before the center check so Factor transitions keep going even in frames where no
        // center is available.
        UpdateFactorSmoothing();

        // Retried every frame while init could not yet produce a center.
        if (!centerReady)
        {
            Vector3 center;
            if (TryGetCenterNormalized(cam, out center))
            {
                currentNormalized = center;
                centerReady = true;
            }
        }

        if (!centerReady)
        {
            return;
        }

        // ドラッグ量から相対位置を計算
        Vector3 dragNormalized = new Vector3(GetDragNormalizedX(), GetDragNormalizedY(), 0f);
        // The target is the drag delta over half the screen size, clamped to [-1,1]. Example: 96
        // px right on a 1920 px wide screen gives x = 96/1920*2 = 0.1. The maximum speed is
        // unbounded.
        currentNormalized = Vector3.SmoothDamp(currentNormalized, dragNormalized, ref smoothVelocity, smoothTime, Mathf.Infinity, Time.deltaTime);
        // The look target is planar, so depth is forced to zero after smoothing.
        currentNormalized.z = 0f;
    }

    /// <summary>
    /// Delta tracking runs first so the override update sees this frame's drag state. Update reads
    /// the delta on the following frame.
    /// </summary>
    private void LateUpdate()
    {
        UpdateDragDelta();
        UpdateDragParameterOverrides();
    }

    /// <summary>
    /// Runs its body once. It returns false, and is retried each frame, until a controller exists,
    /// its model is ready and a CubismModel is found. The order matters: the model is resolved
    /// before the override applier, which receives it, and resolved parameters are built before
    /// CacheOriginalFactors reads them.
    /// </summary>
    private bool TryInitialize(Camera cam)
    {
        if (initialized)
        {
            return true;
        }

        if (!TryResolveController())
        {
            return false;
        }

        // Waits for the controller's model to finish loading before touching any parameters.
        if (controller != null && !controller.IsModelReady)
        {
            return false;
        }

        ResolveModelAndCenter();
        ResolveParameterOverrideApplier();
        EnsureLookTargetAssigned();
        ResolveDragDeltaReader();
        ResolveDragAudioPlayer();
        // The resolve calls above are repeated on every retry until a model appears.
        if (model == null)
        {
            return false;
        }

        UpdateCenterFromDisplay();
        BuildResolvedLookParams();
        // Fills only when originalFactors is null, which is true on first init and after
        // ResetState.
        CacheOriginalFactors();

        if (disableAllWhenIdle)
        {
            // Deactivation happens after caching, so the stored originals are the Factor values
            // from before they were zeroed.
            DeactivateAllLookParameters();
        }

        Vector3 center;
        // If no center is found here, Update keeps retrying it while initialized stays true.
        if (TryGetCenterNormalized(cam, out center))
        {
            currentNormalized = center;
            centerReady = true;
        }

        initialized = true;
        return true;
    }

    /// <summary>
    /// Prefers a reader on the current model's CubismLookController and falls back to a scene-wide
    /// search. When none is found, the component's own deltas drive the look position.
    /// </summary>
    private void ResolveDragDeltaReader()
    {
        if (dragDeltaReader != null)
        {
            return;
        }

        // Runtime-loaded Live2D animators are attached to controller instances.
        if (controller != null && controller.IsModelReady && controller.CurrentModel != null)
        {
            CubismLookController lookController = controller.CurrentModel.GetComponentInChildren<CubismLookController>(true);
            if (lookController != null)
            {
                dragDeltaReader = lookController.GetComponent<MyCubismLookDragDeltaReader>();
            }
        }

        if (dragDeltaReader == null)
        {
            dragDeltaReader = FindObjectOfType<MyCubismLookDragDeltaReader>();
        }
    }

    /// <summary>
    /// Looks on this GameObject first, then anywhere in the scene; it may remain null, and every
    /// call site checks for that.
    /// </summary>
    private void ResolveDragAudioPlayer()
    {
        if (dragAudioPlayer == null)
        {
            dragAudioPlayer = GetComponent<DragAudioPlayer>();
        }

        if (dragAudioPlayer == null)
        {
            dragAudioPlayer = FindObjectOfType<DragAudioPlayer>();
        }
    }

    /// <summary>
    /// Runs every LateUpdate and resolves the applier each time. Overrides stay applied only while
    /// an allowed drag is active on a named drawable that has a registry entry.
    /// </summary>
    private void UpdateDragParameterOverrides()
    {
        ResolveParameterOverrideApplier();
        if (parameterOverrideApplier == null)
        {
            return;
        }

        Live2DModelRegistry.Entry entry = GetRegistryEntry();
        // 0.1 s is used when no registry entry can be found.
        float releaseSmoothTime = entry != null ? entry.DragParameterOverrideSmoothTime : 0.1f; // 0.1秒デフォルト

        // ドラッグが不可または離されている場合は解除（補間付き）
        if (entry == null || !isDragAllowed || !isDragging || string.IsNullOrEmpty(activeDrawableName))
        {
            overrideSourceDrawableName = null;
            activeOverrideEntries = null;
            // Cleared again on every idle frame, with the release smooth time passed through.
            parameterOverrideApplier.ClearContinuousOverrides(releaseSmoothTime);
            return;
        }

        // Compared ignoring case, so the entries are rebuilt only when the pressed drawable
        // changes and not on every frame.
        if (!string.Equals(overrideSourceDrawableName, activeDrawableName, System.StringComparison.OrdinalIgnoreCase))
        {
            overrideSourceDrawableName = activeDrawableName;
            activeOverrideEntries = BuildOverrideEntries(entry, activeDrawableName);
        }

        // A drawable with no configured overrides also clears anything left over from a previous
        // drawable.
        if (activeOverrideEntries == null || activeOverrideEntries.Length == 0)
        {
            parameterOverrideApplier.ClearContinuousOverrides(releaseSmoothTime);
            return;
        }

        parameterOverrideApplier.SetContinuousOverrides(activeOverrideEntries, releaseSmoothTime);
    }

    /// <summary>
    /// Only the first group whose drawableName matches ignoring case is used; later matching groups
    /// are ignored. Settings that are null or have an empty parameterId are skipped, and an empty
    /// result becomes null.
    /// </summary>
    private static LastParameterOverrider.ParameterOverrideEntry[] BuildOverrideEntries(Live2DModelRegistry.Entry entry, string drawableName)
    {
        if (entry == null || entry.DragParameterOverrideGroups == null || string.IsNullOrEmpty(drawableName))
        {
            return null;
        }

        for (int i = 0; i < entry.DragParameterOverrideGroups.Length; i++)
        {
            Live2DModelRegistry.DragParameterOverrideGroup group = entry.DragParameterOverrideGroups[i];
            if (group == null)
            {
                continue;
            }

            if (!string.Equals(group.drawableName, drawableName, System.StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (group.overrides == null || group.overrides.Length == 0)
            {
                // A matching group with no overrides ends the search with null instead of moving
                // on to later groups.
                return null;
            }

            List<LastParameterOverrider.ParameterOverrideEntry> convertedEntries = new List<LastParameterOverrider.ParameterOverrideEntry>(group.overrides.Length);
            for (int j = 0; j < group.overrides.Length; j++)
            {
                Live2DModelRegistry.ParameterOverrideSetting overrideSetting = group.overrides[j];
                if (overrideSetting != null && !string.IsNullOrEmpty(overrideSetting.parameterId))
                {
                    convertedEntries.Add(new LastParameterOverrider.ParameterOverrideEntry(overrideSetting.parameterId, overrideSetting.value, overrideSetting.blendMode));
                }
            }

            return convertedEntries.Count == 0 ? null : convertedEntries.ToArray();
        }

        return null;
    }

    /// <summary>
    /// Uses the component on the model's GameObject first and adds one there if it is missing.
    /// Without a model it falls back to this object or its parents. SetModel is called with the
    /// current model, which may be null, on every call.
    /// </summary>
    private void ResolveParameterOverrideApplier()
    {
        if (parameterOverrideApplier == null && model != null)
        {
            parameterOverrideApplier = model.GetComponent<LastParameterOverrider>();
            if (parameterOverrideApplier == null)
            {
                parameterOverrideApplier = model.gameObject.AddComponent<LastParameterOverrider>();
            }
        }

        if (parameterOverrideApplier == null)
        {
            parameterOverrideApplier = GetComponent<LastParameterOverrider>();
        }

        if (parameterOverrideApplier == null)
        {
            parameterOverrideApplier = GetComponentInParent<LastParameterOverrider>();
        }

        if (parameterOverrideApplier != null)
        {
            parameterOverrideApplier.SetModel(model);
        }
    }

    /// <summary>
    /// Makes this component the look target only when neither the controller's lookTarget nor the
    /// CubismLookController's Target is already set, so an existing assignment is never replaced.
    /// </summary>
    private void EnsureLookTargetAssigned()
    {
        TryResolveController();

        if (controller == null || controller.lookTarget != null || controller.CurrentModel == null)
        {
            return;
        }

        CubismLookController lookController = controller.CurrentModel.GetComponentInChildren<CubismLookController>(true);
        if (lookController == null || lookController.Target != null)
        {
            return;
        }

        lookController.Target = this;
    }

    /// <summary>
    /// A drag of half the screen height maps to 1. Example: 540 px up on a 1080 px screen gives
    /// 540/1080*2 = 1.0; more is clamped. A zero-height screen gives 0.
    /// </summary>
    private float GetDragNormalizedY()
    {
        float dragY = dragDeltaReader != null ? dragDeltaReader.DragDeltaYPixels : DragDeltaYPixels;
        if (Screen.height <= 0)
        {
            return 0f;
        }

        return Mathf.Clamp(dragY / Screen.height * 2f, -1f, 1f);
    }

    /// <summary>
    /// Same mapping as the Y axis, using Screen.width; for example, -480 px on 1920 gives -0.5.
    /// </summary>
    private float GetDragNormalizedX()
    {
        float dragX = dragDeltaReader != null ? dragDeltaReader.DragDeltaXPixels : DragDeltaXPixels;
        if (Screen.width <= 0)
        {
            return 0f;
        }

        return Mathf.Clamp(dragX / Screen.width * 2f, -1f, 1f);
    }

    /// <summary>
    /// Handles states in priority order: a new press, the tracked finger still held, the tracked
    /// finger released, and finally a tracked index whose finger has vanished. Each branch returns,
    /// so only one runs per frame.
    /// </summary>
    private void UpdateDragDelta()
    {
        LeanFinger finger;
        if (TryGetLeanFingerDown(out finger))
        {
            // A new press always takes over tracking, even if another finger was already being
            // tracked.
            activeFingerIndex = finger.Index;
            isDragging = false;
            activeDrawableName = null;

            string hitDrawableName = null;
            // A raycast exception is logged and treated as a miss, so the press state is still
            // reset below.
            try
            {
                isDragAllowed = TryGetHitDrawableName(finger.ScreenPosition, out hitDrawableName);
            }
            catch (System.Exception e)
            {
                Debug.LogError("Raycast判定中に例外: " + e.Message);
                isDragAllowed = false;
            }
            // Both deltas restart at zero, so each drag is measured from its own press.
            mouseDownPosition = finger.ScreenPosition;
            lastMousePosition = mouseDownPosition;
            DragDeltaXPixels = 0f;
            DragDeltaYPixels = 0f;

            // A hit enables that drawable's look group. A miss zeroes every look parameter when
            // idle disabling is on.
            if (isDragAllowed && !string.IsNullOrEmpty(hitDrawableName))
            {
                ActivateGroup(hitDrawableName);
                if (dragAudioPlayer != null)
                {
                    dragAudioPlayer.SetActiveDrawable(hitDrawableName);
                }
            }
            else if (disableAllWhenIdle)
            {
                DeactivateAllLookParameters();
            }

            // The press frame adds no delta.
            return;
        }

        if (TryGetActiveLeanFinger(out finger))
        {
            // A press that missed the model keeps the delta at zero for as long as the finger
            // stays down.
            if (!isDragAllowed)
            {
                DragDeltaXPixels = 0f;
                DragDeltaYPixels = 0f;
                return;
            }

            // The clamped position is used only for the threshold distance and lastMousePosition.
            Vector3 clampedMousePosition = ClampMouseToScreen(finger.ScreenPosition);
            Vector3 mouseDiff = clampedMousePosition - mouseDownPosition;
            float dragStartSqr = mouseDiff.sqrMagnitude;

            float dragDeltaSqr = 0f;
            float dragDeltaYPixels = 0f;

            // With the default 6 px, a move of (4,5) gives 16+25 = 41 ≥ 36, so dragging starts.
            // Movement before this frame is not added to the delta.
            if (!isDragging && dragStartSqr >= (dragStartThresholdPixels * dragStartThresholdPixels))
            {
                isDragging = true;
                lastMousePosition = clampedMousePosition;
            }

            if (isDragging)
            {
                // Accumulates the finger's own ScreenDelta, which is unclamped, rather than
                // differences of the clamped position.
                Vector2 dragDelta = finger.ScreenDelta;
                dragDeltaSqr = dragDelta.sqrMagnitude;
                dragDeltaYPixels = dragDelta.y;
                DragDeltaXPixels += dragDelta.x * dragDeltaScale;
                DragDeltaYPixels += dragDelta.y * dragDeltaScale;
                lastMousePosition = clampedMousePosition;
            }

            if (dragAudioPlayer != null)
            {
                // Called on every held frame, including before the threshold, when dragDeltaSqr is
                // 0 and isDragging is false.
                dragAudioPlayer.TryPlay(dragStartSqr, dragDeltaSqr, dragDeltaYPixels, isDragging);
            }

            return;
        }

        if (TryGetActiveLeanFingerUp())
        {
            EndDragTracking();
            return;
        }

        // The tracked finger is neither set nor reported as up, so tracking ends anyway.
        if (activeFingerIndex != NoActiveFingerIndex)
        {
            EndDragTracking();
        }
    }

    /// <summary>
    /// Returns every drag field to its idle value. It does not touch currentNormalized, which
    /// Update eases back toward the zero delta.
    /// </summary>
    private void EndDragTracking()
    {
        activeFingerIndex = NoActiveFingerIndex;
        isDragAllowed = false;
        DragDeltaXPixels = 0f;
        DragDeltaYPixels = 0f;
        activeDrawableName = null;
        isDragging = false;
        lastMousePosition = Vector3.zero;

        if (dragAudioPlayer != null)
        {
            dragAudioPlayer.ClearActiveDrawable();
        }

        if (disableAllWhenIdle)
        {
            DeactivateAllLookParameters();
        }
    }

    /// <summary>
    /// Returns a finger that went down this frame, skipping index -42. A finger with index -1 is
    /// returned at once; otherwise the first match in list order wins. It requires at least one
    /// LeanTouch instance.
    /// </summary>
    private static bool TryGetLeanFingerDown(out LeanFinger selected)
    {
        selected = null;

        if (LeanTouch.Instances == null || LeanTouch.Instances.Count == 0)
        {
            return false;
        }

        List<LeanFinger> fingers = LeanTouch.Fingers;
        if (fingers == null || fingers.Count == 0)
        {
            return false;
        }

        for (int i = 0; i < fingers.Count; i++)
        {
            LeanFinger finger = fingers[i];
            if (finger == null)
            {
                continue;
            }

            if (!finger.Down || finger.Index == -42)
            {
                continue;
            }

            if (finger.Index == -1)
            {
                selected = finger;
                return true;
            }

            if (selected == null)
            {
                selected = finger;
            }
        }

        return selected != null;
    }

    /// <summary>
    /// Finds the finger whose index matches activeFingerIndex and is still set; it fails
    /// immediately when nothing is tracked.
    /// </summary>
    private bool TryGetActiveLeanFinger(out LeanFinger selected)
    {
        selected = null;

        if (activeFingerIndex == NoActiveFingerIndex)
        {
            return false;
        }

        if (LeanTouch.Instances == null || LeanTouch.Instances.Count == 0)
        {
            return false;
        }

        List<LeanFinger> fingers = LeanTouch.Fingers;
        if (fingers == null || fingers.Count == 0)
        {
            return false;
        }

        for (int i = 0; i < fingers.Count; i++)
        {
            LeanFinger finger = fingers[i];
            if (finger == null)
            {
                continue;
            }

            if (finger.Index == activeFingerIndex && finger.Set)
            {
                selected = finger;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Searches both Fingers and InactiveFingers, so the tracked finger's release is detected in
    /// either list.
    /// </summary>
    private bool TryGetActiveLeanFingerUp()
    {
        if (activeFingerIndex == NoActiveFingerIndex)
        {
            return false;
        }

        if (LeanTouch.Instances == null || LeanTouch.Instances.Count == 0)
        {
            return false;
        }

        List<LeanFinger> fingers = LeanTouch.Fingers;
        if (fingers != null)
        {
            for (int i = 0; i < fingers.Count; i++)
            {
                LeanFinger finger = fingers[i];
                if (finger == null)
                {
                    continue;
                }

                if (finger.Index == activeFingerIndex && finger.Up)
                {
                    return true;
                }
            }
        }

        List<LeanFinger> inactiveFingers = LeanTouch.InactiveFingers;
        if (inactiveFingers != null)
        {
            for (int i = 0; i < inactiveFingers.Count; i++)
            {
                LeanFinger finger = inactiveFingers[i];
                if (finger == null)
                {
                    continue;
                }

                if (finger.Index == activeFingerIndex && finger.Up)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Uses the same selection rule as TryGetLeanFingerDown, but for fingers currently set: -42 is
    /// skipped, -1 is preferred, otherwise the first match.
    /// </summary>
    private static bool TryGetAnyLeanFingerSet(out LeanFinger selected)
    {
        selected = null;

        if (LeanTouch.Instances == null || LeanTouch.Instances.Count == 0)
        {
            return false;
        }

        List<LeanFinger> fingers = LeanTouch.Fingers;
        if (fingers == null || fingers.Count == 0)
        {
            return false;
        }

        for (int i = 0; i < fingers.Count; i++)
        {
            LeanFinger finger = fingers[i];
            if (finger == null)
            {
                continue;
            }

            if (!finger.Set)
            {
                continue;
            }

            if (finger.Index == -42)
            {
                continue;
            }

            if (finger.Index == -1)
            {
                selected = finger;
                return true;
            }

            if (selected == null)
            {
                selected = finger;
            }
        }

        return selected != null;
    }

    /// <summary>
    /// True when any finger other than index -42 was released this frame.
    /// </summary>
    private static bool TryGetAnyLeanFingerUp()
    {
        if (LeanTouch.Instances == null || LeanTouch.Instances.Count == 0)
        {
            return false;
        }

        List<LeanFinger> fingers = LeanTouch.Fingers;
        if (fingers == null || fingers.Count == 0)
        {
            return false;
        }

        for (int i = 0; i < fingers.Count; i++)
        {
            LeanFinger finger = fingers[i];
            if (finger == null)
            {
                continue;
            }

            if (!finger.Up)
            {
                continue;
            }

            if (finger.Index == -42)
            {
                continue;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// True only during an allowed drag on a named drawable whose name matches a registry
    /// TargetNames entry, ignoring case, and whose DragHealthFlags value at the same index is true.
    /// The first matching name decides; a flags array too short for that index gives false.
    /// </summary>
    public bool IsHealthIncreaseAllowed()
    {
        if (!isDragAllowed || !isDragging)
        {
            return false;
        }

        if (string.IsNullOrEmpty(activeDrawableName))
        {
            return false;
        }

        Live2DModelRegistry.Entry entry = GetRegistryEntry();
        if (entry == null || entry.TargetNames == null || entry.DragHealthFlags == null)
        {
            return false;
        }

        for (int i = 0; i < entry.TargetNames.Length; i++)
        {
            if (string.Equals(entry.TargetNames[i], activeDrawableName, System.StringComparison.OrdinalIgnoreCase))
            {
                return i < entry.DragHealthFlags.Length && entry.DragHealthFlags[i];
            }
        }

        return false;
    }

    /// <summary>
    /// Casts the camera ray through the press point up to 10000 units and picks the hit with the
    /// smallest Distance. The result is that drawable's GameObject name, and the method succeeds
    /// only if the name is non-empty.
    /// </summary>
    private bool TryGetHitDrawableName(Vector2 screenPosition, out string drawableName)
    {
        drawableName = null;

        Camera cam = Camera.main;
        if (cam == null)
        {
            return false;
        }

        GameObject modelRoot = ResolveModelRoot();
        if (modelRoot == null)
        {
            return false;
        }

        CubismRaycaster raycaster = modelRoot.GetComponent<CubismRaycaster>();
        if (raycaster == null)
        {
            return false;
        }

        // A fresh buffer is allocated on each press.
        CubismRaycastHit[] results = new CubismRaycastHit[RaycastResultCapacity];
        Ray ray = cam.ScreenPointToRay(screenPosition);
        int hitCount = raycaster.Raycast(ray, results, 10000f);
        if (hitCount <= 0)
        {
            return false;
        }

        float minDistance = float.MaxValue;
        CubismDrawable nearestDrawable = null;

        // Only the first hitCount entries are read; hits with no drawable are skipped.
        for (int i = 0; i < hitCount; i++)
        {
            CubismRaycastHit hit = results[i];
            if (hit.Drawable == null)
            {
                continue;
            }

            if (hit.Distance < minDistance)
            {
                minDistance = hit.Distance;
                nearestDrawable = hit.Drawable;
            }
        }

        if (nearestDrawable == null)
        {
            return false;
        }

        drawableName = nearestDrawable.name;
        return !string.IsNullOrEmpty(drawableName);
    }

    /// <summary>
    /// Maps parameter ids to the model's parameters, keeping the first on duplicate ids. Each
    /// group's ids are then resolved to CubismLookParameter components. Ids that are missing,
    /// unknown, or lack that component are skipped, and the same look parameter is never listed
    /// twice under one drawable.
    /// </summary>
    private void BuildResolvedLookParams()
    {
        resolvedLookParams = new Dictionary<string, List<ResolvedLookParamEntry>>();

        // 現在のモデルIDに対応する Registry の設定を読み込む
        Live2DModelRegistry.LookParamGroup[] groups = GetLookParamGroupsFromRegistry();
        if (model == null || groups == null)
        {
            return;
        }

        Dictionary<string, CubismParameter> parameterMap = new Dictionary<string, CubismParameter>();
        foreach (CubismParameter parameter in model.Parameters)
        {
            if (parameter == null || string.IsNullOrEmpty(parameter.Id) || parameterMap.ContainsKey(parameter.Id))
            {
                continue;
            }

            parameterMap.Add(parameter.Id, parameter);
        }

        foreach (Live2DModelRegistry.LookParamGroup group in groups)
        {
            if (group == null || string.IsNullOrEmpty(group.drawableName) || group.parameterIds == null)
            {
                continue;
            }

            List<ResolvedLookParamEntry> list;
            // Several groups naming the same drawable merge into one list.
            if (!resolvedLookParams.TryGetValue(group.drawableName, out list))
            {
                list = new List<ResolvedLookParamEntry>();
                resolvedLookParams.Add(group.drawableName, list);
            }

            for (int i = 0; i < group.parameterIds.Length; i++)
            {
                string parameterId = group.parameterIds[i];
                if (string.IsNullOrEmpty(parameterId))
                {
                    continue;
                }

                CubismParameter cubismParameter;
                if (!parameterMap.TryGetValue(parameterId, out cubismParameter))
                {
                    continue;
                }

                CubismLookParameter lookParam = cubismParameter.GetComponent<CubismLookParameter>();
                if (lookParam == null)
                {
                    continue;
                }

                bool exists = false;
                for (int j = 0; j < list.Count; j++)
                {
                    if (list[j] != null && list[j].Parameter == lookParam)
                    {
                        exists = true;
                        break;
                    }
                }

                if (exists)
                {
                    continue;
                }

                // The multiplier lines up with the id by index and is clamped to [0,1]. Example:
                // ids [A,B] with multipliers [1.7] give A = 1 and B = 1 (default, because the
                // array is short).
                float multiplier = 1f;
                if (group.parameterFactorMultipliers != null && i < group.parameterFactorMultipliers.Length)
                {
                    multiplier = Mathf.Clamp01(group.parameterFactorMultipliers[i]);
                }

                list.Add(new ResolvedLookParamEntry
                {
                    Parameter = lookParam,
                    Multiplier = multiplier
                });
            }
        }
    }

    /// <summary>
    /// Returns null when there is no controller, no modelId, no registry, or no entry for the
    /// modelId.
    /// </summary>
    private Live2DModelRegistry.LookParamGroup[] GetLookParamGroupsFromRegistry()
    {
        if (controller == null)
        {
            controller = FindObjectOfType<S_Live2DController>();
        }

        if (controller == null || string.IsNullOrEmpty(controller.modelId))
        {
            return null;
        }

        Live2DModelRegistry registry = ResolveRegistry();
        if (registry == null)
        {
            return null;
        }

        Live2DModelRegistry.Entry entry;
        if (registry.TryGetEntry(controller.modelId, out entry) && entry != null)
        {
            return entry.LookParamGroups;
        }

        return null;
    }

    /// <summary>
    /// The controller's own registry asset takes precedence over the default registry.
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
    /// Same lookup as GetLookParamGroupsFromRegistry, but returns the whole entry. It runs every
    /// LateUpdate, and the scene search happens only when no controller is held.
    /// </summary>
    private Live2DModelRegistry.Entry GetRegistryEntry()
    {
        if (controller == null)
        {
            controller = FindObjectOfType<S_Live2DController>();
        }

        if (controller == null || string.IsNullOrEmpty(controller.modelId))
        {
            return null;
        }

        Live2DModelRegistry registry = ResolveRegistry();
        if (registry == null)
        {
            return null;
        }

        Live2DModelRegistry.Entry entry;
        if (registry.TryGetEntry(controller.modelId, out entry) && entry != null)
        {
            return entry;
        }

        return null;
    }

    /// <summary>
    /// Creates all four dictionaries together, even when no parameters resolved, so later
    /// SetTargetFactor and smoothing calls find them. A parameter listed under several drawables is
    /// cached once, with the Factor it had at init.
    /// </summary>
    private void CacheOriginalFactors()
    {
        if (originalFactors != null)
        {
            return;
        }

        originalFactors = new Dictionary<CubismLookParameter, float>();
        currentFactors = new Dictionary<CubismLookParameter, float>();
        targetFactors = new Dictionary<CubismLookParameter, float>();
        factorVelocities = new Dictionary<CubismLookParameter, float>();
        if (resolvedLookParams == null)
        {
            return;
        }

        foreach (List<ResolvedLookParamEntry> entries in resolvedLookParams.Values)
        {
            if (entries == null)
            {
                continue;
            }

            foreach (ResolvedLookParamEntry entry in entries)
            {
                CubismLookParameter param = entry != null ? entry.Parameter : null;
                if (param == null || originalFactors.ContainsKey(param))
                {
                    continue;
                }

                // ここで元の値を取得！
                originalFactors.Add(param, param.Factor);
                // Current and target start at the original value, so nothing moves until a target
                // changes.
                currentFactors.Add(param, param.Factor);
                targetFactors.Add(param, param.Factor);
                factorVelocities.Add(param, 0f);
            }
        }
    }

    /// <summary>
    /// Zeroes every cached parameter, then targets only the pressed drawable's parameters to
    /// original Factor times multiplier. Pressing the same name again changes nothing.
    /// </summary>
    private void ActivateGroup(string drawableName)
    {
        if (string.IsNullOrEmpty(drawableName))
        {
            activeDrawableName = null;
            if (disableAllWhenIdle)
            {
                DeactivateAllLookParameters();
            }
            return;
        }

        // Ordinal, case-sensitive equality; only a different name passes through.
        if (string.Equals(drawableName, activeDrawableName))
        {
            return;
        }

        activeDrawableName = drawableName;
        // All targets are zeroed first, so the previous drawable's parameters fade out while the
        // new group's targets are set over the zeros.
        DeactivateAllLookParameters();

        List<ResolvedLookParamEntry> targetEntries = FindGroup(drawableName);
        if (targetEntries == null)
        {
            return;
        }

        foreach (ResolvedLookParamEntry entry in targetEntries)
        {
            CubismLookParameter param = entry != null ? entry.Parameter : null;
            float originalValue;

            if (param != null
                && originalFactors != null
                && originalFactors.TryGetValue(param, out originalValue))
            {
                // 元の値に倍率を掛けて代入
                float multiplier = entry != null ? Mathf.Clamp01(entry.Multiplier) : 1f;
                // Example: an original Factor of 0.8 with multiplier 0.5 gives a target of 0.4.
                // Parameters missing from originalFactors are left at zero.
                SetTargetFactor(param, originalValue * multiplier);
            }
        }

        LogActiveDraggedParameters(drawableName, targetEntries);
    }

    /// <summary>
    /// Logs each parameter's CubismParameter Id, or the GameObject name when there is no id. If
    /// nothing resolved, it falls back to the ids configured in the registry for that drawable.
    /// </summary>
    private void LogActiveDraggedParameters(string drawableName, List<ResolvedLookParamEntry> parameters)
    {
        if (string.IsNullOrEmpty(drawableName))
        {
            return;
        }

        if (parameters == null || parameters.Count == 0)
        {
            Debug.Log("[DragScreenToParam] drawable='" + drawableName + "' に対応するドラッグパラメータが見つかりません。");
            return;
        }

        List<string> parameterIds = new List<string>();
        for (int i = 0; i < parameters.Count; i++)
        {
            ResolvedLookParamEntry item = parameters[i];
            CubismLookParameter param = item != null ? item.Parameter : null;
            if (param == null)
            {
                continue;
            }

            CubismParameter cubismParameter = param.GetComponent<CubismParameter>();
            if (cubismParameter != null && !string.IsNullOrEmpty(cubismParameter.Id))
            {
                parameterIds.Add(cubismParameter.Id);
            }
            else
            {
                parameterIds.Add(param.name);
            }
        }

        if (parameterIds.Count == 0)
        {
            List<string> configuredIds = GetConfiguredParameterIds(drawableName);
            if (configuredIds != null && configuredIds.Count > 0)
            {
                parameterIds.AddRange(configuredIds);
            }
        }

        if (parameterIds.Count == 0)
        {
            Debug.LogWarning("[DragScreenToParam] drawable='" + drawableName + "' のランタイム参照が未解決です（モデル切替直後など）。");
            return;
        }

        Debug.Log("[DragScreenToParam] drawable='" + drawableName + "' でドラッグ中のパラメータ: [" + string.Join(", ", parameterIds) + "]");
    }

    /// <summary>
    /// Collects ids from every group whose name matches ignoring case. Duplicates and empty ids are
    /// dropped, and first-seen order is kept.
    /// </summary>
    private List<string> GetConfiguredParameterIds(string drawableName)
    {
        if (string.IsNullOrEmpty(drawableName))
        {
            return null;
        }

        Live2DModelRegistry.LookParamGroup[] groups = GetLookParamGroupsFromRegistry();
        if (groups == null)
        {
            return null;
        }

        List<string> ids = new List<string>();
        foreach (Live2DModelRegistry.LookParamGroup group in groups)
        {
            if (group == null)
            {
                continue;
            }

            if (!string.Equals(group.drawableName, drawableName, System.StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (group.parameterIds == null)
            {
                continue;
            }

            for (int i = 0; i < group.parameterIds.Length; i++)
            {
                string id = group.parameterIds[i];
                if (!string.IsNullOrEmpty(id) && !ids.Contains(id))
                {
                    ids.Add(id);
                }
            }
        }

        return ids;
    }

    /// <summary>
    /// Case-sensitive lookup; returns null for an empty name, missing tables, or an unknown
    /// drawable.
    /// </summary>
    private List<ResolvedLookParamEntry> FindGroup(string drawableName)
    {
        if (resolvedLookParams == null || string.IsNullOrEmpty(drawableName))
        {
            return null;
        }

        List<ResolvedLookParamEntry> list;
        if (!resolvedLookParams.TryGetValue(drawableName, out list))
        {
            return null;
        }

        return list;
    }

    /// <summary>
    /// Every cached parameter gets target zero. With smoothing on, UpdateFactorSmoothing eases them
    /// there; otherwise SetTargetFactor applies zero at once.
    /// </summary>
    private void DeactivateAllLookParameters()
    {
        if (originalFactors == null) return;

        foreach (KeyValuePair<CubismLookParameter, float> kv in originalFactors)
        {
            if (kv.Key != null)
            {
                // AddではなくSetでターゲットを固定する
                SetTargetFactor(kv.Key, 0.0f);
            }
        }
    }

    /// <summary>
    /// Setting a key both updates and adds it, so a parameter not cached before starts being
    /// smoothed. When factorSmoothTime is zero or less, Factor, the current value and the velocity
    /// are written immediately.
    /// </summary>
    private void SetTargetFactor(CubismLookParameter param, float target)
    {
        if (param == null || targetFactors == null || currentFactors == null)
        {
            return;
        }

        // Setting the target alone is enough when smoothing is on; UpdateFactorSmoothing moves
        // Factor on later frames.
        targetFactors[param] = target;

        if (factorSmoothTime <= 0f)
        {
            param.Factor = target;
            currentFactors[param] = target;
            if (factorVelocities != null)
            {
                factorVelocities[param] = 0f;
            }
        }
    }

    /// <summary>
    /// For each target, SmoothDamps the stored current value toward it and writes the result to
    /// Factor, keeping each parameter's velocity between frames. Parameters already approximately
    /// at their target are skipped. If no current value is stored, the live Factor is used.
    /// </summary>
    private void UpdateFactorSmoothing()
    {
        if (factorSmoothTime <= 0f || targetFactors == null || currentFactors == null)
        {
            return;
        }

        foreach (KeyValuePair<CubismLookParameter, float> kv in targetFactors)
        {
            CubismLookParameter param = kv.Key;
            if (param == null)
            {
                continue;
            }

            float target = kv.Value;
            float current;
            if (!currentFactors.TryGetValue(param, out current))
            {
                current = param.Factor;
            }

            if (Mathf.Approximately(current, target))
            {
                continue;
            }

            float velocity = 0f;
            float storedVelocity;
            if (factorVelocities != null && factorVelocities.TryGetValue(param, out storedVelocity))
            {
                velocity = storedVelocity;
            }

            // With the default 0.1 s, a change from 1 to 0 is mostly finished within a few tenths
            // of a second.
            current = Mathf.SmoothDamp(current, target, ref velocity, factorSmoothTime, Mathf.Infinity, Time.deltaTime);
            currentFactors[param] = current;
            if (factorVelocities != null)
            {
                factorVelocities[param] = velocity;
            }
            param.Factor = current;
        }
    }

    /// <summary>
    /// The controller's current model object, once ready, takes precedence over the model field.
    /// </summary>
    private GameObject ResolveModelRoot()
    {
        TryResolveController();

        if (controller != null && controller.IsModelReady && controller.CurrentModel != null)
        {
            return controller.CurrentModel;
        }

        if (model != null)
        {
            return model.gameObject;
        }

        return null;
    }

    /// <summary>
    /// Finds the debug center display in the scene if it is unset. A ready controller's model
    /// overrides any serialized model; otherwise the parent hierarchy is searched.
    /// </summary>
    private void ResolveModelAndCenter()
    {
        TryResolveController();

        if (centerDebug == null)
        {
            centerDebug = FindObjectOfType<CenterDebugDisplay>();
        }

        if (controller != null && controller.IsModelReady && controller.CurrentModel != null)
        {
            CubismModel controllerModel = controller.CurrentModel.GetComponentInChildren<CubismModel>(true);
            if (controllerModel != null)
            {
                model = controllerModel;
            }
        }

        if (model == null)
        {
            model = GetComponentInParent<CubismModel>();
        }
    }

    /// <summary>
    /// Keeps a position within [0, width] × [0, height] pixels; z passes through unchanged.
    /// </summary>
    private static Vector3 ClampMouseToScreen(Vector3 mousePosition)
    {
        float clampedX = Mathf.Clamp(mousePosition.x, 0f, Screen.width);
        float clampedY = Mathf.Clamp(mousePosition.y, 0f, Screen.height);
        return new Vector3(clampedX, clampedY, mousePosition.z);
    }

    /// <summary>
    /// Maps a world point from viewport [0,1] to [-1,1]. Example: viewport x 0.75 gives 0.75*2-1 =
    /// 0.5. The debug display's center is preferred; otherwise the model transform places
    /// centerPosition in world space. It fails only when neither source exists.
    /// </summary>
    private bool TryGetCenterNormalized(Camera cam, out Vector3 normalized)
    {
        Vector3 centerWorld;
        if (centerDebug != null && centerDebug.TryGetCenterWorld(out centerWorld))
        {
            Vector3 viewport = cam.WorldToViewportPoint(centerWorld);
            normalized = viewport * 2f - Vector3.one;
            normalized.z = 0f;
            return true;
        }

        if (model != null)
        {
            Vector3 centerWorldFromModel = model.transform.TransformPoint(centerPosition);
            Vector3 viewport = cam.WorldToViewportPoint(centerWorldFromModel);
            normalized = viewport * 2f - Vector3.one;
            normalized.z = 0f;
            return true;
        }

        normalized = Vector3.zero;
        return false;
    }

    /// <summary>
    /// An alternative target: once the finger passes the threshold, its screen position is mapped
    /// to [-1,1]; otherwise it returns the model center. It reads and writes the same
    /// mouseDownPosition and isDragging fields as UpdateDragDelta.
    /// </summary>
    private Vector3 GetTargetNormalized(Camera cam)
    {
        LeanFinger finger;
        if (TryGetLeanFingerDown(out finger))
        {
            mouseDownPosition = finger.ScreenPosition;
            isDragging = false;
        }

        if (TryGetAnyLeanFingerSet(out finger))
        {
            if (!isDragging)
            {
                float dragStartSqr = ((Vector3)finger.ScreenPosition - mouseDownPosition).sqrMagnitude;
                if (dragStartSqr >= (dragStartThresholdPixels * dragStartThresholdPixels))
                {
                    isDragging = true;
                }
            }

            if (isDragging)
            {
                Vector2 p = finger.ScreenPosition;
                Vector3 viewport = cam.ScreenToViewportPoint(p) * 2f - Vector3.one;
                viewport.z = 0f;
                return viewport;
            }
        }

        if (TryGetAnyLeanFingerUp())
        {
            isDragging = false;
        }

        return GetCenterNormalized(cam);
    }

    /// <summary>
    /// Gives zero when no center can be computed.
    /// </summary>
    private Vector3 GetCenterNormalized(Camera cam)
    {
        Vector3 normalized;
        TryGetCenterNormalized(cam, out normalized);
        return normalized;
    }

    /// <summary>
    /// Sets centerPosition to the center of the bounding box of every drawable vertex.
    /// TryGetCenterNormalized treats the result as model-local and transforms it by the model. With
    /// no vertices, the previous value is kept.
    /// </summary>
    private void UpdateCenterFromDisplay()
    {
        if (model == null || model.Drawables == null || model.Drawables.Length == 0)
        {
            return;
        }

        List<Vector3> points = new List<Vector3>();

        foreach (CubismDrawable drawable in model.Drawables)
        {
            if (drawable.VertexPositions == null)
            {
                continue;
            }

            points.AddRange(drawable.VertexPositions);
        }

        if (points.Count == 0)
        {
            return;
        }

        // The bounds start at the first point with zero size, so the origin is included only if a
        // vertex lies there.
        Bounds bounds = new Bounds(points[0], Vector3.zero);
        foreach (Vector3 point in points)
        {
            bounds.Encapsulate(point);
        }

        centerPosition = bounds.center;
    }

    // ICubismLookTargetの実装
    public Vector3 GetPosition()
    {
        // 正規化された位置を返す（{-1,-1,0}～{1,1,0}）
        return currentNormalized;
    }

    // ICubismLookTargetの実装
    public bool IsActive()
    {
        // 常にアクティブ
        return true;
    }

    /// <summary>
    /// Clears all cached state so the next Update runs TryInitialize again, which rebuilds the
    /// tables and re-reads the original Factors. Overrides are cleared with a zero smooth time.
    /// </summary>
    public void ResetState()
    {
        initialized = false;
        centerReady = false;
        isDragging = false;
        isDragAllowed = false;
        activeFingerIndex = NoActiveFingerIndex;
        activeDrawableName = null;
        if (dragAudioPlayer != null)
        {
            dragAudioPlayer.ClearActiveDrawable();
        }
        originalFactors = null;
        resolvedLookParams = null;
        currentFactors = null;
        targetFactors = null;
        factorVelocities = null;
        overrideSourceDrawableName = null;
        activeOverrideEntries = null;
        if (parameterOverrideApplier != null)
        {
            parameterOverrideApplier.ClearContinuousOverrides(0f);
        }
    }

    /// <summary>
    /// Subscribes to ModelLoaded whenever it finds a controller by scene search; removing the
    /// handler first prevents a double subscription.
    /// </summary>
    private bool TryResolveController()
    {
        if (controller == null)
        {
            controller = FindObjectOfType<S_Live2DController>();
            if (controller != null)
            {
                controller.ModelLoaded -= OnControllerModelLoaded;
                controller.ModelLoaded += OnControllerModelLoaded;
            }
        }

        return controller != null;
    }

    /// <summary>
    /// Pairs a resolved look parameter with its [0,1] multiplier for one drawable's group.
    /// </summary>
    private class ResolvedLookParamEntry
    {
        public CubismLookParameter Parameter;
        public float Multiplier;
    }
}
