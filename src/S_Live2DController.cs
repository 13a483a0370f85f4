/*
 * Spawns one Live2D model prefab, chosen by modelId from a model registry, and wires it up at
 * runtime. The wiring covers raycasting on touch-point drawables, look-at center, target and
 * parameters, animator controller, eye blink, lip sync, motion-event sounds, and a column of
 * diff-image buttons in a UI panel. LoadModel is the entry point behind Start and LoadModelById.
 * It tears down the previous instance and spawned UI, instantiates the prefab, runs the Try/Ensure
 * steps in a fixed order, and only then sets the ready flag and raises ModelLoaded. The controller
 * subscribes itself to ModelLoaded, so hover objects are linked to LookParamGroups after every
 * earlier step has run. Resolved drawables and hover objects are written back onto the registry
 * entry object, so they outlive the model instance that produced them.
 */
using System.Collections.Generic;
using System.Text;
using Live2D.Cubism.Core;
using Live2D.Cubism.Framework;
using Live2D.Cubism.Framework.LookAt;
using Live2D.Cubism.Framework.MouthMovement;
using Live2D.Cubism.Framework.Raycasting;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Holds at most one live model instance in _current; each LoadModel call destroys the previous one
/// before spawning the next.
/// </summary>
public class S_Live2DController : MonoBehaviour
{
    [Header("モデルID（Live2DModelRegistry から取得）")]
    public string modelId;

    [Header("モデルレジストリアセット")]
    public Live2DModelRegistry registryAsset;

    // シーン初期化（表示位置/先端）
    [Header("配置設定")]
    public Transform spawnParent;
    /// <summary>
    /// Parent-local spawn position, used only when LoadModel has no registry entry; an entry's
    /// LocalPosition takes precedence.
    /// </summary>
    public Vector3 modelLocalPosition = new Vector3(0f, -2f, 0f);
    /// <summary>
    /// Fallback uniform scale, used only when there is no registry entry; LoadModel applies it to x
    /// and y only.
    /// </summary>
    public float modelLocalScale = 1f;

    [Header("モデル生成後に Target へ設定する LookTarget（ICubismLookTarget）")]
    public MonoBehaviour lookTarget;

    [Header("LookTarget が未設定ならこの名前のオブジェクトを探す")]
    public string lookTargetNameFallback = "Circle";

    // centerPath はデータ由来
    string centerPathHyphen = "Root-Drawables-ArtMesh278";

    [Header("連携")]
    [SerializeField] StartAnimatorButton startAnimatorButton;

    [Header("差分UI")]
    [Tooltip("差分画像プレハブの生成先となるシーン上のパネルUI")]
    [SerializeField] RectTransform diffImagePanelUI;

    [Header("リップシンク")]
    [Tooltip("口の動きに使う音声のAudioSource。未設定なら DragAudioPlayer のものを自動検索。ここで鳴らした音は全てリップシンクの対象になる")]
    [SerializeField] AudioSource voiceAudioSource;

    /// <summary>
    /// Root of the spawned model instance, or null before the first successful load and between
    /// teardown and Instantiate.
    /// </summary>
    GameObject _current;
    /// <summary>
    /// Rebuilt by TryAttachLookParameters on each load and keyed by the CubismLookParameter
    /// component. It is set to null during teardown, so ranges from a destroyed model are not kept.
    /// </summary>
    Dictionary<CubismLookParameter, ParameterRange> _lookParameterRanges;
    /// <summary>
    /// This controller owns the diff-image UI objects it spawned and destroys them on every reload
    /// and on disable.
    /// </summary>
    readonly List<GameObject> _spawnedDiffImageObjects = new List<GameObject>();
    /// <summary>
    /// Cleared at the start of LoadModel and set only after every wiring step of a successful spawn
    /// has run.
    /// </summary>
    bool _isModelReady;
    string _currentPrefabName;

    [Header("デバッグ")]
    public bool enableHoverDebugLog = true;

    public GameObject CurrentModel
    {
        get { return _current; }
    }

    public bool IsModelReady
    {
        // Also checks _current, because Unity's equality treats a destroyed object as null, so a
        // model destroyed elsewhere reports not ready.
        get { return _isModelReady && _current != null; }
    }

    public string CurrentModelPrefabName
    {
        get { return _currentPrefabName; }
    }

    /// <summary>
    /// Raised once per successful load, after all wiring steps; a load that finds no prefab raises
    /// nothing.
    /// </summary>
    public event System.Action<S_Live2DController> ModelLoaded;

    void OnEnable()
    {
        // Removing before adding keeps exactly one subscription, even if the component is enabled
        // and disabled repeatedly.
        ModelLoaded -= OnModelLoadedAttachLeanHover;
        ModelLoaded += OnModelLoadedAttachLeanHover;
    }

    void OnDisable()
    {
        ModelLoaded -= OnModelLoadedAttachLeanHover;
        // Only the diff-image UI is cleared here; the spawned model stays in the scene while the
        // controller is disabled.
        ClearDiffImageObjects();
    }

    void Start()
    {
        // Unity runs OnEnable before Start, so the hover handler is already subscribed when the
        // first load raises ModelLoaded.
        LoadModel();
    }

    public void LoadModelFromPrefab(GameObject prefab)
    {
        // The prefab argument is ignored; nothing is loaded or changed.
        Debug.LogWarning("LoadModelFromPrefab は廃止しました。modelId でロードしてください。");
    }

    public void LoadModelById(string id)
    {
        // An empty id leaves both modelId and the current model untouched.
        if (string.IsNullOrEmpty(id))
        {
            Debug.LogError("Model ID が未設定または空です。");
            return;
        }

        modelId = id;
        LoadModel();
    }

    public void LoadModel()
    {
        // The ready state is reset before anything else, so IsModelReady is false for the whole
        // reload, including every early return below.
        _isModelReady = false;
        _currentPrefabName = null;

        if (_current != null)
        {
            // Destroy is deferred to the end of the frame; clearing _current right away makes the
            // old instance invisible to every step below.
            Destroy(_current);
            _current = null;
        }

        ClearDiffImageObjects();

        _lookParameterRanges = null;

        GameObject prefab = null;
        Live2DModelRegistry.Entry registryEntry = null;
        if (!string.IsNullOrEmpty(modelId))
        {
            var reg = ResolveRegistry();
            if (reg != null && reg.TryGetEntry(modelId, out registryEntry))
            {
                prefab = registryEntry.Prefab;
            }
            else
            {
                // When the registry has no matching entry, the prefab comes from the static lookup
                // and registryEntry stays null. Position and scale then come from the Inspector
                // fields, and entry-driven steps such as eye blink, lip sync and diff images are
                // skipped.
                prefab = Live2DModelRegistry.GetPrefabStatic(modelId);
                if (prefab == null)
                {
                    Debug.LogError($"Live2DModelRegistry から Model ID '{modelId}' のプレハブ取得に失敗しました。");
                }
            }
        }
        else
        {
            Debug.LogError("Model ID が未設定です。ロード前に modelId を設定してください。");
            // An empty modelId returns here after teardown, leaving no model in the scene.
            return;
        }

        // When no prefab was found, the method ends with no model, _isModelReady false and no
        // ModelLoaded event.
        if (prefab != null)
        {
            _currentPrefabName = prefab.name;

            var parent = ResolveParent();

            // レジストリで上書きされている場合は反映
            Vector3 initialLocalPos = registryEntry != null ? registryEntry.LocalPosition : GetInitialLocalPosition(parent);
            // For example, an entry with LocalScale 1.5 ignores modelLocalScale.
            float localScale = registryEntry != null ? registryEntry.LocalScale : modelLocalScale;

            // Instantiate with worldPositionStays false, so the prefab's own local transform is
            // kept relative to the parent and then overwritten by the two lines below, making
            // position and scale always come from the registry entry, or else from
            // modelLocalPosition and modelLocalScale, which a registry load leaves as configured.
            _current = Instantiate(prefab, parent, false);
            if (_current == null)
            {
                Debug.LogError("Instantiate が null を返しました。プレハブ参照とコンパイルエラーを確認してください。");
                return;
            }
            // Clears any hide flags inherited from the prefab so the instance is visible in the
            // hierarchy and saved with the scene.
            _current.hideFlags = HideFlags.None;
            _current.transform.localPosition = initialLocalPos;
            // Only x and y are scaled; z stays 1 so the model's depth ordering is unchanged. For
            // example a scale of 1.5 gives a local scale of (1.5, 1.5, 1).
            _current.transform.localScale = new Vector3(localScale, localScale, 1f);

            Debug.Log($"Live2D プレハブ '{prefab.name}' を '{parent.name}' 配下に生成しました。pos={_current.transform.localPosition} scale={_current.transform.localScale}");

            // 新モデルロード時のみ、ドラッグトラッカーをリセット
            var trackers = FindObjectsOfType<DragScreenToParam>(true);
            // The true argument makes FindObjectsOfType include inactive trackers too, so disabled
            // ones are also reset for the new model.
            if (trackers != null)
            {
                foreach (var t in trackers)
                {
                    if (t != null) t.ResetState();
                }
            }


            // Order matters: the raycaster goes on the root before raycastables go on drawables.
            // Center and look target need the CubismLookController that TryAttachLookParameters
            // may refresh.
            TryAttachRaycaster(_current);
            TryAssignCenter(_current);
            TryAssignAnimatorController(_current, registryEntry);
            TryAttachAutoEyeBlink(_current, registryEntry);
            TryAttachAudioMouthInput(_current, registryEntry);
            TryAttachMotionEventSoundReceiver(_current, registryEntry);
            // This runs before TryAttachRaycastablesToTouchPoints because ResolveTouchPointNames
            // prefers the TargetDrawables resolved here over the raw TargetNames.
            EnsureTouchDrawablesAssigned(_current, registryEntry);
            TryAttachRaycastablesToTouchPoints(_current, registryEntry);
            TryAttachDragDeltaReader(_current);
            // These adds CubismLookParameter components and may refresh the look controller before
            // the look target is assigned.
            TryAttachLookParameters(_current, registryEntry);
            TryAssignLookTarget(_current);
            // Diff images depend only on the registry entry and the panel, not on the model
            // hierarchy.
            TrySpawnDiffImages(registryEntry);

            // モデル生成/TargetDrawables 評価が完了したタイミングで Hover 紐付けを行う
            _isModelReady = true;
            // The ready flag is set before invoking so handlers, including
            // OnModelLoadedAttachLeanHover, see IsModelReady as true.
            ModelLoaded?.Invoke(this);

            // LeanHover の自動ホバー評価完了前にイベントが流れる競合を避けるため、
            // Hover 紐付けは ModelLoaded イベント受信時に実行する。

        }
    }

    void TrySpawnDiffImages(Live2DModelRegistry.Entry registryEntry)
    {
        // Clearing first keeps the panel in step with the current entry; reloading the same model
        // does not duplicate buttons.
        ClearDiffImageObjects();

        if (registryEntry == null)
        {
            RefreshDiffImagePanelLayout();
            return;
        }

        var diffImagePrefab = registryEntry.DiffImagePrefab;
        var panel = diffImagePanelUI;
        var diffSettings = registryEntry.DiffSettings;
        // Every early exit still refreshes the layout, so the panel shrinks after the clear above
        // even when nothing is spawned.
        if (diffImagePrefab == null || panel == null || diffSettings == null || diffSettings.Length == 0)
        {
            RefreshDiffImagePanelLayout();
            return;
        }

        for (int i = 0; i < diffSettings.Length; i++)
        {
            var setting = diffSettings[i];
            if (setting == null)
            {
                continue;
            }

            // Passing false keeps the prefab's own RectTransform values relative to the panel
            // instead of preserving a world position.
            var spawned = Instantiate(diffImagePrefab, panel, false);
            if (spawned == null)
            {
                continue;
            }

            // The suffix is the index in DiffSettings, not a count of spawned items. Settings [a,
            // null, b] produce EquipImage_0 and EquipImage_2.
            spawned.name = $"EquipImage_{i}";

            var rawImage = spawned.GetComponentInChildren<RawImage>(true);
            if (rawImage != null)
            {
                rawImage.texture = setting.Sprite != null ? setting.Sprite.texture : null;
            }
            else
            {
                Debug.LogWarning($"差分画像プレハブ '{diffImagePrefab.name}' に RawImage が見つかりません。");
            }

            // An existing ChangeEquipImageButton on the prefab is reused; one is added only if
            // missing, so each spawned item has exactly one.
            var changeButton = spawned.GetComponent<ChangeEquipImageButton>();
            if (changeButton == null)
            {
                changeButton = spawned.AddComponent<ChangeEquipImageButton>();
            }

            // Each button is told which model and which animator layer it controls, taken from the
            // matching diff setting.
            changeButton.SetModelIdAndLayer(modelId, setting.AnimatorLayerName);
            _spawnedDiffImageObjects.Add(spawned);
        }

        RefreshDiffImagePanelLayout();
    }

    void ClearDiffImageObjects()
    {
        for (int i = 0; i < _spawnedDiffImageObjects.Count; i++)
        {
            var go = _spawnedDiffImageObjects[i];
            if (go == null)
            {
                continue;
            }

            // Because Destroy is deferred, the item is detached first so it no longer counts as a
            // panel child when RefreshDiffImagePanelLayout runs below.
            go.transform.SetParent(null, false);
            Destroy(go);
        }

        _spawnedDiffImageObjects.Clear();
        RefreshDiffImagePanelLayout();
    }

    void RefreshDiffImagePanelLayout()
    {
        if (diffImagePanelUI == null)
        {
            return;
        }

        // Pending canvas changes are flushed before layout is measured, so preferred heights
        // reflect newly spawned or removed children.
        Canvas.ForceUpdateCanvases();
        LayoutRebuilder.ForceRebuildLayoutImmediate(diffImagePanelUI);

        var verticalLayout = diffImagePanelUI.GetComponent<VerticalLayoutGroup>();
        if (verticalLayout != null)
        {
            int activeCount = 0;
            // The height is padding plus the preferred heights of active children plus spacing
            // between them. With padding 10 and 10, three children of 80, and spacing 5, that is
            // 20 + 240 + 2 × 5 = 270.
            float contentHeight = verticalLayout.padding.top + verticalLayout.padding.bottom;
            for (int i = 0; i < diffImagePanelUI.childCount; i++)
            {
                var child = diffImagePanelUI.GetChild(i) as RectTransform;
                if (child == null || !child.gameObject.activeSelf)
                {
                    continue;
                }

                float preferred = LayoutUtility.GetPreferredHeight(child);
                // A child with no positive preferred height, for example one without layout
                // components, falls back to its current rect height.
                if (preferred <= 0f)
                {
                    preferred = Mathf.Abs(child.rect.height);
                }

                contentHeight += preferred;
                activeCount++;
            }

            // Spacing is counted only between children: one child adds none, and n children add n
            // − 1 gaps.
            if (activeCount > 1)
            {
                contentHeight += verticalLayout.spacing * (activeCount - 1);
            }

            // Clamped at zero, so an empty panel collapses to zero height rather than a negative
            // size.
            SetDiffImagePanelHeightKeepTop(Mathf.Max(0f, contentHeight));
        }
        else
        {
            // Without a VerticalLayoutGroup the panel's own preferred height is used, and a zero
            // result leaves the current height unchanged.
            float preferredHeight = LayoutUtility.GetPreferredHeight(diffImagePanelUI);
            if (preferredHeight > 0f)
            {
                SetDiffImagePanelHeightKeepTop(preferredHeight);
            }
        }

        // The panel is rebuilt after resizing so its children are laid out within the new height
        // before the parent rebuild below.
        LayoutRebuilder.ForceRebuildLayoutImmediate(diffImagePanelUI);

        // Expand/Shrink 直後は子要素の外向き移動などでパネル位置がずれることがあるため、
        // もう一度レイアウトを再構築して最終位置へ収束させる。
        var parentRect = diffImagePanelUI.parent as RectTransform;
        if (parentRect != null)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(parentRect);
        }
    }

    void SetDiffImagePanelHeightKeepTop(float height)
    {
        if (diffImagePanelUI == null)
        {
            return;
        }

        var rect = diffImagePanelUI;
        var parentRect = rect.parent as RectTransform;
        bool hasParentRect = parentRect != null;

        // Resizing with current anchors grows or shrinks around the pivot, so the top edge is
        // recorded first and restored afterwards.
        Vector3 topEdgeWorldBefore = Vector3.zero;
        if (hasParentRect)
        {
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners); // 0:BL, 1:TL, 2:TR, 3:BR
            // The midpoint of the top-left and top-right corners is the world-space center of the
            // top edge.
            topEdgeWorldBefore = (corners[1] + corners[2]) * 0.5f;
        }

        // Negative heights are clamped to zero.
        rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(0f, height));

        if (!hasParentRect)
        {
            return;
        }

        // Corners read before a rebuild could still reflect the old size, so layout is forced
        // before measuring again.
        Canvas.ForceUpdateCanvases();
        LayoutRebuilder.ForceRebuildLayoutImmediate(rect);

        var corners2 = new Vector3[4];
        rect.GetWorldCorners(corners2); // 0:BL, 1:TL, 2:TR, 3:BR
        Vector3 topEdgeWorldAfter = (corners2[1] + corners2[2]) * 0.5f;

        // Example: with a centered pivot and height going from 100 to 200, the top edge rises by
        // 50. The delta is −50, and anchoredPosition.y drops by 50 in parent units, putting the
        // top edge back where it was.
        Vector3 worldDelta = topEdgeWorldBefore - topEdgeWorldAfter;
        Vector3 localDelta = parentRect.InverseTransformVector(worldDelta);
        rect.anchoredPosition += new Vector2(0f, localDelta.y);
    }

    /// <summary>
    /// LookTarget を設定する（優先: Inspector、その後 fallback 名称探索）
    /// </summary>
    private void TryAssignLookTarget(GameObject modelRoot)
    {
        // A MonoBehaviour assigned in the Inspector that does not implement ICubismLookTarget
        // casts to null, and the name fallback is used instead.
        ICubismLookTarget lookTargetComp = lookTarget as ICubismLookTarget;

        if (lookTargetComp == null && !string.IsNullOrEmpty(lookTargetNameFallback))
        {
            // GameObject.Find returns only active objects, so an inactive object with this name is
            // not found.
            var t = GameObject.Find(lookTargetNameFallback);
            if (t != null)
            {
                // The assignment below compiles because DragScreenToParam implements
                // ICubismLookTarget; the named object becomes a drag-driven look target.
                lookTargetComp = t.GetComponent<ICubismLookTarget>();
                if (lookTargetComp == null)
                {
                    // LookTarget が無ければ DragScreenToParam を追加して使う
                    lookTargetComp = t.AddComponent<DragScreenToParam>();
                }
            }
        }

        // CubismLookController を取得して Target を直接設定（Inspector と同じ結果）
        var look = modelRoot.GetComponentInChildren<CubismLookController>(true);
        // The first CubismLookController in the hierarchy is used, inactive children included.
        if (look == null)
        {
            Debug.LogWarning("モデル内に CubismLookController が見つかりません。");
            return;
        }

        if (lookTargetComp == null)
        {
            Debug.LogWarning("LookTarget が見つかりませんでした。lookTarget フィールドか名前探索を確認してください。");
            return;
        }

        // Target is typed as a Unity Object, so the interface reference is cast back to the
        // component that implements it.
        look.Target = lookTargetComp as UnityEngine.Object;
        Debug.Log($"CubismLookController '{look.name}' に LookTarget '{(lookTargetComp as UnityEngine.MonoBehaviour)?.name ?? lookTargetComp.ToString()}' を設定しました。");
    }

    private void TryAssignAnimatorController(GameObject modelRoot, Live2DModelRegistry.Entry registryEntry)
    {
        if (modelRoot == null)
        {
            return;
        }

        var entry = registryEntry;
        // When the caller has no entry, the registry is asked again by modelId; the same fallback
        // appears in several of the steps below.
        if (entry == null && !string.IsNullOrEmpty(modelId))
        {
            var reg = ResolveRegistry();
            if (reg != null)
            {
                reg.TryGetEntry(modelId, out entry);
            }
        }

        if (entry == null || entry.AnimatorController == null)
        {
            return;
        }

        // The controller goes on the first Animator found in the hierarchy, inactive children
        // included.
        var animator = modelRoot.GetComponentInChildren<Animator>(true);
        if (animator == null)
        {
            Debug.LogWarning($"Animator が見つからないため、Controller を割り当てできません。model='{modelRoot.name}'");
            return;
        }

        animator.runtimeAnimatorController = entry.AnimatorController;
        Debug.Log($"Animator '{animator.name}' に Controller '{entry.AnimatorController.name}' を設定しました。");
    }

    private void TryAttachMotionEventSoundReceiver(GameObject modelRoot, Live2DModelRegistry.Entry registryEntry)
    {
        if (modelRoot == null)
        {
            return;
        }

        var entry = registryEntry;
        if (entry == null && !string.IsNullOrEmpty(modelId))
        {
            var reg = ResolveRegistry();
            if (reg != null)
            {
                reg.TryGetEntry(modelId, out entry);
            }
        }

        // A missing or empty MotionEventSounds list adds no receiver at all.
        if (entry == null || entry.MotionEventSounds == null || entry.MotionEventSounds.Length == 0)
        {
            return;
        }

        var animator = modelRoot.GetComponentInChildren<Animator>(true);
        if (animator == null)
        {
            Debug.LogWarning($"Animator が見つからないため、モーションイベント音声を受け取れません。model='{modelRoot.name}'");
            return;
        }

        // The receiver sits on the Animator's GameObject because Unity delivers animation events
        // to components on that same object.
        var receiver = animator.gameObject.GetComponent<MotionEventSoundReceiver>();
        if (receiver == null)
        {
            receiver = animator.gameObject.AddComponent<MotionEventSoundReceiver>();
        }

        // The DragAudioPlayer passed in is whatever FindObjectOfType returns at load time and may
        // be null.
        receiver.Configure(entry.MotionEventSounds, ResolveDragAudioPlayer());
        Debug.Log($"モーションイベント音声を接続: object='{animator.name}' 設定数={entry.MotionEventSounds.Length}");
    }

    private DragAudioPlayer ResolveDragAudioPlayer()
    {
        // Only an active DragAudioPlayer is found; with several in the scene, which one is
        // returned is not specified.
        return FindObjectOfType<DragAudioPlayer>();
    }

    private void TryAttachAutoEyeBlink(GameObject modelRoot, Live2DModelRegistry.Entry registryEntry)
    {
        // When the entry disables eye blink, or there is no entry, any CubismAutoEyeBlinkInput
        // already on the prefab keeps its own settings.
        if (modelRoot == null || registryEntry == null || !registryEntry.AutoEyeBlinkEnabled)
        {
            return;
        }

        // An existing blink input anywhere in the model is reused; a new one is added on the root
        // only when none exists.
        var autoEyeBlink = modelRoot.GetComponentInChildren<CubismAutoEyeBlinkInput>(true);
        if (autoEyeBlink == null)
        {
            autoEyeBlink = modelRoot.AddComponent<CubismAutoEyeBlinkInput>();
        }

        // Mean, deviation and timescale are copied from the entry on each load, overwriting the
        // prefab's values.
        autoEyeBlink.Mean = registryEntry.AutoEyeBlinkMean;
        autoEyeBlink.MaximumDeviation = registryEntry.AutoEyeBlinkMaximumDeviation;
        autoEyeBlink.Timescale = registryEntry.AutoEyeBlinkTimescale;
    }

    private void TryAttachAudioMouthInput(GameObject modelRoot, Live2DModelRegistry.Entry registryEntry)
    {
        if (modelRoot == null || registryEntry == null || !registryEntry.LipSyncEnabled)
        {
            return;
        }

        var controller = modelRoot.GetComponentInChildren<CubismMouthController>(true);
        if (controller == null)
        {
            Debug.LogWarning($"リップシンク: CubismMouthController が見つかりません。model='{modelRoot.name}'");
            return;
        }

        // The audio input is placed on the mouth controller's own GameObject and reused if already
        // present.
        var audioMouth = controller.GetComponent<CubismAudioMouthInput>();
        if (audioMouth == null)
        {
            audioMouth = controller.gameObject.AddComponent<CubismAudioMouthInput>();
        }

        audioMouth.Gain = registryEntry.LipSyncGain;
        audioMouth.Smoothing = registryEntry.LipSyncSmoothing;
        var source = ResolveVoiceAudioSource();
        // The source is assigned even when null, so a component reused from the prefab does not
        // keep pointing at another source.
        audioMouth.AudioInput = source;

        if (source == null)
        {
            Debug.LogWarning("リップシンク: 音声用 AudioSource が見つからないため口は動きません。S_Live2DController の voiceAudioSource を設定してください。");
            return;
        }

        Debug.Log($"リップシンク接続: model='{modelRoot.name}' source='{source.name}' gain={audioMouth.Gain} smoothing={audioMouth.Smoothing} volume={source.volume}");
    }

    /// <summary>
    /// 音声再生に使う AudioSource を解決する。
    /// Inspector で設定されていればそれを使い、未設定なら DragAudioPlayer のものを探す。
    /// ここのクリック音・ボイス・モーションイベント音は、再生した方法に寄らず全てこのAudioSourceを通るのでリップシンクされる。
    /// </summary>
    private AudioSource ResolveVoiceAudioSource()
    {
        // An Inspector value always wins; the scene is searched only when it is unset.
        if (voiceAudioSource != null)
        {
            return voiceAudioSource;
        }

        var player = FindObjectOfType<DragAudioPlayer>();
        if (player != null)
        {
            // When the player exists but exposes no source, the field stays null and the search
            // repeats on the next call.
            voiceAudioSource = player.VoiceAudioSource;
        }

        return voiceAudioSource;
    }

    /// <summary>
    /// Drawables/... の指定パス配下から Center を設定する
    /// ・区切りはハイフン(-)
    /// ・Unity の Hierarchy の "/" にハイフンで置き換えて検索
    /// ・失敗したら先頭(例: Root)を落として再検索
    /// </summary>
    private void TryAssignCenter(GameObject modelRoot)
    {
        // The Center is only used by a look controller, so a model without one is left alone.
        var look = modelRoot.GetComponentInChildren<CubismLookController>(true);
        if (look == null) return;

        // ハイフンをスラッシュに正規化
        string path = (centerPathHyphen ?? string.Empty).Replace('-', '/');

        // 直接パスで探索
        var center = FindChildByPath(modelRoot.transform, path, '/');

        // もし見つからなければ先頭セグメント（例: Root）を取り除いて再検索
        if (center == null)
        {
            // Example: if "Root/Drawables/ArtMesh278" is not found, "Drawables/ArtMesh278" is
            // tried under the model root. A single-segment path has no shorter retry.
            var segs = path.Split(new[] { '/' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (segs.Length > 1)
            {
                var alt = string.Join("/", segs, 1, segs.Length - 1);
                center = FindChildByPath(modelRoot.transform, alt, '/');
            }
        }

        if (center == null)
        {
            Debug.LogWarning($"モデル '{modelRoot.name}' に Center パス '{centerPathHyphen}' が見つかりません。");
            return;
        }

        // The Center transform is what the look controller measures target offsets from.
        look.Center = center;
        Debug.Log($"モデル '{modelRoot.name}' の Center を '{centerPathHyphen}' に設定しました。");
    }

    /// <summary>
    /// モデルのルートに CubismRaycaster を付与（未付与なら）
    /// </summary>
    private void TryAttachRaycaster(GameObject modelRoot)
    {
        if (modelRoot == null) return;
        // The raycaster is added only once; an existing one from the prefab is kept.
        if (modelRoot.GetComponent<CubismRaycaster>() == null)
        {
            modelRoot.AddComponent<CubismRaycaster>();
            Debug.Log($"CubismRaycaster をモデルルート '{modelRoot.name}' にアタッチしました。");
        }
    }

    // モデルの TouchPoints（targetNames）に一致する Drawables 配下のオブジェクトへ CubismRaycastable を付与
    private void TryAttachRaycastablesToTouchPoints(GameObject modelRoot, Live2DModelRegistry.Entry registryEntry)
    {
        if (modelRoot == null)
        {
            return;
        }

        // Names come from resolved TargetDrawables when any exist, otherwise from TargetNames, via
        // ResolveTouchPointNames.
        string[] targetNames = ResolveTouchPointNames(registryEntry);
        if (targetNames == null || targetNames.Length == 0)
        {
            Debug.LogWarning("TouchPoints が未設定のため CubismRaycastable を付与できません。");
            return;
        }

        // The first transform named "Drawables" in a depth-first search of the model is taken as
        // the root for all touch lookups.
        var drawablesRoot = FindDeepChildByName(modelRoot.transform, "Drawables");
        if (drawablesRoot == null)
        {
            Debug.LogWarning("Drawables が見つからないため CubismRaycastable を付与できません。");
            return;
        }

        for (int i = 0; i < targetNames.Length; i++)
        {
            var name = targetNames[i];
            if (string.IsNullOrEmpty(name))
            {
                continue;
            }

            // Transform.Find checks direct children first, then a deep search covers nested
            // drawables.
            var t = drawablesRoot.Find(name);
            if (t == null)
            {
                t = FindDeepChildByName(drawablesRoot, name);
            }

            if (t == null)
            {
                // デバッグ: 子の名前一覧を出す
                var sb = new StringBuilder();
                // The candidate list is capped at the first 20 direct children to keep the warning
                // short.
                for (int k = 0; k < drawablesRoot.childCount && k < 20; k++)
                {
                    if (k > 0) sb.Append(", ");
                    sb.Append(drawablesRoot.GetChild(k).name);
                }
                Debug.LogWarning($"TouchPoint '{name}' が Drawables 配下に見つかりません。候補: {sb}");
                continue;
            }

            var drawable = t.GetComponent<CubismDrawable>();
            if (drawable == null)
            {
                Debug.LogWarning($"TouchPoint '{name}' に CubismDrawable が見つかりません。");
                continue;
            }

            var raycastable = t.GetComponent<CubismRaycastable>();
            if (raycastable == null)
            {
                raycastable = t.gameObject.AddComponent<CubismRaycastable>();
            }
            // Triangle precision tests hits against the drawable's mesh triangles instead of its
            // bounding box; an existing raycastable is switched to this too.
            raycastable.Precision = CubismRaycastablePrecision.Triangles;
        }
    }

    private void EnsureTouchDrawablesAssigned(GameObject modelRoot, Live2DModelRegistry.Entry registryEntry)
    {
        if (modelRoot == null)
        {
            return;
        }

        // Debug: ログ出力して現在の Drawables とレジストリ情報を確認
        try
        {
            // The guarded log only reads names, and any exception it raises is logged as a
            // warning, so it cannot stop the mapping below.
            var regIdForLog = registryEntry != null ? registryEntry.Id : "(null)";
            var targetNamesArrLog = registryEntry != null && registryEntry.TargetNames != null ? string.Join(",", registryEntry.TargetNames) : "(no names)";
            Debug.Log($"EnsureTouchDrawablesAssigned called. modelRoot={modelRoot.name}, registryEntry.Id={regIdForLog}, TargetNames={targetNamesArrLog}");
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning($"EnsureTouchDrawablesAssigned: debug build log failed: {ex.Message}");
        }

        var entry = registryEntry;
        // The method is called twice per load, from LoadModel and from the hover handler, and
        // resolves names afresh each time.
        if (entry == null && !string.IsNullOrEmpty(modelId))
        {
            var reg = ResolveRegistry();
            if (reg != null)
            {
                reg.TryGetEntry(modelId, out entry);
            }
        }

        if (entry == null || entry.TargetNames == null || entry.TargetNames.Length == 0)
        {
            return;
        }

        var drawablesRoot = FindDeepChildByName(modelRoot.transform, "Drawables");
        if (drawablesRoot == null)
        {
            return;
        }

        // The resolved array has the same length and order as TargetNames, so slot i always
        // belongs to TargetNames[i]; unresolved or empty names leave a null slot.
        var resolved = new CubismDrawable[entry.TargetNames.Length];
        // robust mapping: try exact transform path, name match, case-insensitive endsWith/contains
        for (int i = 0; i < entry.TargetNames.Length; i++)
        {
            var targetName = entry.TargetNames[i];
            if (string.IsNullOrEmpty(targetName))
            {
                continue;
            }

            // 1) try fast exact transform name lookups
            Transform found = drawablesRoot.Find(targetName);
            // Tries a direct child or relative path first, then an exact name anywhere below
            // Drawables.
            if (found == null)
            {
                found = FindDeepChildByName(drawablesRoot, targetName);
            }

            // 2) BFS search for any transform whose name or its CubismDrawable's name matches or ends with targetName
            if (found == null)
            {
                // Breadth-first, so shallower matches win. Each child is tested in order: exact
                // name, name ending with the target ignoring case, name containing it, then the
                // CubismDrawable's name. The first hit ends the search. For example, target "Eye"
                // matches a child named "LeftEye".
                var queue = new Queue<Transform>();
                queue.Enqueue(drawablesRoot);
                while (queue.Count > 0 && found == null)
                {
                    var t = queue.Dequeue();
                    for (int c = 0; c < t.childCount; c++)
                    {
                        var child = t.GetChild(c);
                        // direct name match
                        if (string.Equals(child.name, targetName, System.StringComparison.Ordinal))
                        {
                            found = child;
                            break;
                        }
                        // suffix/contains match
                        if (child.name.EndsWith(targetName, System.StringComparison.OrdinalIgnoreCase) || child.name.Contains(targetName))
                        {
                            found = child;
                            break;
                        }
                        var cd = child.GetComponent<CubismDrawable>();
                        if (cd != null && !string.IsNullOrEmpty(cd.name))
                        {
                            if (string.Equals(cd.name, targetName, System.StringComparison.Ordinal) || cd.name.EndsWith(targetName, System.StringComparison.OrdinalIgnoreCase))
                            {
                                found = child;
                                break;
                            }
                        }
                        // Only children that did not match are queued, so their subtrees are
                        // searched at the next depth.
                        queue.Enqueue(child);
                    }
                }
            }

            if (found == null)
            {
                // debug: log candidates under drawablesRoot
                var drawables = drawablesRoot.GetComponentsInChildren<CubismDrawable>(true);
                var sb = new StringBuilder();
                // At most 50 candidates are listed in the warning.
                for (int d = 0; d < drawables.Length && d < 50; d++)
                {
                    if (d > 0) sb.Append(", ");
                    var cd = drawables[d];
                    sb.AppendFormat("{0}({1})", cd.gameObject.name, cd.name);
                }
                Debug.LogWarning($"EnsureTouchDrawablesAssigned: target '{targetName}' not found under Drawables. Candidates: {sb}");
                continue;
            }

            // A matched transform without a CubismDrawable leaves this slot null.
            resolved[i] = found.GetComponent<CubismDrawable>();
        }

        // This overwrites TargetDrawables on the registry entry object, so the result persists
        // after the model is destroyed and is reused by ResolveTouchPointNames on later calls.
        entry.TargetDrawables = resolved;

        // Debug: 解決結果を出力（TargetNames -> GameObject/CubismDrawable の対応）
        try
        {
            // This listing covers every drawable under the root, unlike the capped list above, and
            // exceptions are caught so logging never undoes the assignment.
            var drawablesList = drawablesRoot.GetComponentsInChildren<CubismDrawable>(true);
            var debugSb = new StringBuilder();
            for (int d = 0; d < drawablesList.Length; d++)
            {
                if (d > 0) debugSb.Append(", ");
                var cd = drawablesList[d];
                debugSb.AppendFormat("{0}({1})", cd.gameObject.name, cd.name);
            }

            var mapSb = new StringBuilder();
            for (int k = 0; k < entry.TargetNames.Length; k++)
            {
                var tn = entry.TargetNames[k] ?? "(null)";
                var foundGo = resolved.Length > k && resolved[k] != null ? string.Format("{0}({1})", resolved[k].gameObject.name, resolved[k].name) : "(unassigned)";
                if (k > 0) mapSb.Append("; ");
                mapSb.AppendFormat("{0} => {1}", tn, foundGo);
            }

            Debug.Log($"EnsureTouchDrawablesAssigned Debug: DrawablesUnderRoot=[{debugSb}] Mapping=[{mapSb}]");
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning($"EnsureTouchDrawablesAssigned: debug map log failed: {ex.Message}");
        }
    }

    private void OnModelLoadedAttachLeanHover(S_Live2DController loadedController)
    {
        // Events from any other controller instance, or a load that left no model, are ignored.
        if (loadedController != this || loadedController.CurrentModel == null)
        {
            return;
        }

        // The entry is looked up again by modelId instead of reusing the one LoadModel used; with
        // no registry or id it is null.
        var entry = ResolveRegistryEntryForCurrentModel();
        TryAttachLeanHoverToTouchPoints(loadedController.CurrentModel, entry);
    }

    private Live2DModelRegistry.Entry ResolveRegistryEntryForCurrentModel()
    {
        if (string.IsNullOrEmpty(modelId))
        {
            return null;
        }

        var reg = ResolveRegistry();
        if (reg == null)
        {
            return null;
        }

        reg.TryGetEntry(modelId, out var entry);
        return entry;
    }

    private void TryAttachLeanHoverToTouchPoints(GameObject modelRoot, Live2DModelRegistry.Entry registryEntry)
    {
        if (modelRoot == null)
        {
            LogHoverDebug("TryAttachLeanHoverToTouchPoints: modelRoot が null のため処理を中断しました。");
            return;
        }

        LogHoverDebug($"TryAttachLeanHoverToTouchPoints: 開始 model='{modelRoot.name}'");

        // Every group's HoverAttachedObject is cleared first, so a group whose drawable is missing
        // on this model does not keep pointing at an object from the destroyed previous model.
        ResetHoverAttachedObjectRefs(registryEntry);
        // Runs the resolution again so TargetDrawables match the current instance before names and
        // hover targets are derived from them.
        EnsureTouchDrawablesAssigned(modelRoot, registryEntry);

        string[] targetNames = ResolveTouchPointNames(registryEntry);
        if (targetNames == null || targetNames.Length == 0)
        {
            LogHoverDebug("TryAttachLeanHoverToTouchPoints: targetNames が空です。");
            return;
        }

        var drawablesRoot = FindDeepChildByName(modelRoot.transform, "Drawables");
        if (drawablesRoot == null)
        {
            LogHoverDebug("TryAttachLeanHoverToTouchPoints: Drawables が見つかりません。");
            return;
        }

        LogHoverDebug($"TryAttachLeanHoverToTouchPoints: targetNames={targetNames.Length} EventSystem={(EventSystem.current != null ? EventSystem.current.name : "null")}");

        // Read after EnsureTouchDrawablesAssigned, so these are the drawables resolved for the
        // current model.
        var targetDrawables = registryEntry != null ? registryEntry.TargetDrawables : null;

        for (int i = 0; i < targetNames.Length; i++)
        {
            var targetName = targetNames[i];
            if (string.IsNullOrEmpty(targetName))
            {
                continue;
            }

            // Raycaster の判定結果と同じ Drawable を LeanHover 対象にするため、
            // ここでは TransformObject(Drawable).gameObject ではなく Drawable 自身へ付与する。
            // TargetDrawables が解決済みならそれを優先し、未解決時のみ Transform 解決へフォールバックする。
            var hoverTarget = ResolveTouchTargetTransform(drawablesRoot, targetDrawables, i, targetName);
            if (hoverTarget == null)
            {
                Debug.LogWarning($"LeanHover 付与対象 '{targetName}' が見つかりません。");
                continue;
            }

            LogHoverDebug($"対象解決: targetName='{targetName}' object='{hoverTarget.name}' path='{GetTransformPath(hoverTarget)}'");

            // Groups are matched by exact drawableName; only the first matching group receives the
            // hover object.
            var group = registryEntry != null ? FindLookParamGroup(registryEntry.LookParamGroups, targetName) : null;
            if (group != null)
            {
                // The hover object is stored on the registry entry's group.
                group.HoverAttachedObject = hoverTarget.gameObject;
                LogHoverDebug($"HoverAttachedObject 設定: target='{targetName}' object='{hoverTarget.name}'");
            }
            else
            {
                LogHoverDebug($"LookParamGroup 未検出: target='{targetName}'");
            }
        }
    }

    private static void ResetHoverAttachedObjectRefs(Live2DModelRegistry.Entry registryEntry)
    {
        if (registryEntry == null || registryEntry.LookParamGroups == null)
        {
            return;
        }

        // Null groups are skipped.
        for (int i = 0; i < registryEntry.LookParamGroups.Length; i++)
        {
            var group = registryEntry.LookParamGroups[i];
            if (group != null)
            {
                group.HoverAttachedObject = null;
            }
        }
    }

    private static Live2DModelRegistry.LookParamGroup FindLookParamGroup(Live2DModelRegistry.LookParamGroup[] groups, string drawableName)
    {
        if (groups == null || string.IsNullOrEmpty(drawableName))
        {
            return null;
        }

        // Comparison is ordinal and case-sensitive; groups with no drawableName never match.
        for (int i = 0; i < groups.Length; i++)
        {
            var group = groups[i];
            if (group == null || string.IsNullOrEmpty(group.drawableName))
            {
                continue;
            }

            if (string.Equals(group.drawableName, drawableName, System.StringComparison.Ordinal))
            {
                return group;
            }
        }

        return null;
    }

    private void LogHoverDebug(string message)
    {
        // Controlled by enableHoverDebugLog; warnings in the hover path are logged regardless of
        // this flag.
        if (!enableHoverDebugLog)
        {
            return;
        }

        Debug.Log($"[HoverDebug] {message}");
    }

    private static string GetTransformPath(Transform current)
    {
        if (current == null)
        {
            return "(null)";
        }

        // Walks up to the scene root, giving "Root/Parent/Child" style paths for log messages.
        var path = current.name;
        var parent = current.parent;
        while (parent != null)
        {
            path = parent.name + "/" + path;
            parent = parent.parent;
        }

        return path;
    }

    private static Transform ResolveTouchTargetTransform(Transform drawablesRoot, CubismDrawable[] targetDrawables, int index, string targetName)
    {
        // Index i refers to the position in targetNames. ExtractTargetNames drops nulls and
        // shifts indices, so the drawable at that index is used only when its name matches.
        if (targetDrawables != null && index >= 0 && index < targetDrawables.Length)
        {
            var drawable = targetDrawables[index];
            if (drawable != null && drawable.name == targetName)
            {
                return drawable.transform;
            }
        }

        // Without a matching drawable, falls back to a direct child or relative path, then to a
        // deep search by exact name.
        var transformByName = drawablesRoot.Find(targetName);
        if (transformByName != null)
        {
            return transformByName;
        }

        return FindDeepChildByName(drawablesRoot, targetName);
    }

    private string[] ResolveTouchPointNames(Live2DModelRegistry.Entry registryEntry)
    {
        if (registryEntry != null)
        {
            // TargetDrawables（ランタイム解決済み）を最優先し、TargetNames(文字列)に依存しない。
            var fromDrawables = ExtractTargetNames(registryEntry.TargetDrawables);
            // An array that resolves to no names falls through to the TargetNames strings.
            if (fromDrawables != null && fromDrawables.Length > 0)
            {
                return fromDrawables;
            }

            if (registryEntry.TargetNames != null)
            {
                return registryEntry.TargetNames;
            }
        }

        if (string.IsNullOrEmpty(modelId))
        {
            return null;
        }

        var reg = ResolveRegistry();
        // The asset fallback follows the same preference: resolved drawable names first, then
        // TargetNames, which may itself be null.
        if (reg != null && reg.TryGetEntry(modelId, out var entry) && entry != null)
        {
            // アセット経由でも同様に TargetDrawables を最優先で使う。
            var fromAsset = ExtractTargetNames(entry.TargetDrawables);
            if (fromAsset != null && fromAsset.Length > 0)
            {
                return fromAsset;
            }

            return entry.TargetNames;
        }

        return null;
    }

    /// <summary>
    /// registry に登録された Live2DModelRegistry を取得する（Inspector 割り当て優先）
    /// </summary>
    private Live2DModelRegistry ResolveRegistry()
    {
        // The Inspector asset takes precedence; otherwise the registry's default load is used on
        // every call.
        if (registryAsset != null)
        {
            return registryAsset;
        }
        return Live2DModelRegistry.LoadDefault();
    }

    /// <summary>
    /// 現在のモデルルートにある Animator を返す
    /// </summary>
    public Animator GetCurrentModelAnimator()
    {
        if (_current == null)
        {
            return null;
        }

        // Returns null when no model is loaded; otherwise the first Animator in the hierarchy,
        // inactive ones included.
        return _current.GetComponentInChildren<Animator>(true);
    }

    private static string[] ExtractTargetNames(CubismDrawable[] drawables)
    {
        if (drawables == null || drawables.Length == 0)
        {
            return null;
        }

        // TargetNames は Hover 判定用のフォールバック名であり、
        // 本来は衣装差分 GameObject 名 (ChangeEquipImageButton.targetObjectName) と一致させる準拠点にする。
        var names = new List<string>(drawables.Length);
        for (int i = 0; i < drawables.Length; i++)
        {
            var d = drawables[i];
            if (d == null || string.IsNullOrEmpty(d.name))
            {
                continue;
            }

            names.Add(d.name);
        }

        // Returns null rather than an empty array, so callers can treat "no drawables" and "no
        // names" the same way.
        return names.Count > 0 ? names.ToArray() : null;
    }

    /// <summary>
    /// CubismLookController に MyCubismLookDragDeltaReader を付与（重複防止）
    /// </summary>
    private void TryAttachDragDeltaReader(GameObject modelRoot)
    {
        if (modelRoot == null)
        {
            return;
        }

        var look = modelRoot.GetComponentInChildren<CubismLookController>(true);
        if (look == null)
        {
            return;
        }

        // At most one reader is added per look controller object, so repeated loads do not stack
        // readers.
        if (look.GetComponent<MyCubismLookDragDeltaReader>() == null)
        {
            look.gameObject.AddComponent<MyCubismLookDragDeltaReader>();
        }
    }

    /// <summary>
    /// モデル内の CubismLookParameter に Id / Min / Max / Default を設定する
    /// </summary>
    private void TryAttachLookParameters(GameObject modelRoot, Live2DModelRegistry.Entry registryEntry)
    {
        if (modelRoot == null)
        {
            return;
        }

        var entry = registryEntry;
        if (entry == null && !string.IsNullOrEmpty(modelId))
        {
            var reg = ResolveRegistry();
            if (reg != null)
            {
                reg.TryGetEntry(modelId, out entry);
            }
        }

        if (entry == null || entry.LookParamGroups == null || entry.LookParamGroups.Length == 0)
        {
            return;
        }

        // The "Parameters" transform is optional; without it parameters are found only by their
        // Id.
        var parametersRoot = FindDeepChildByName(modelRoot.transform, "Parameters");
        var cubismParameters = modelRoot.GetComponentsInChildren<CubismParameter>(true);

        // When two parameters share an Id, the first one found in the hierarchy is kept.
        var parameterById = new Dictionary<string, CubismParameter>(System.StringComparer.Ordinal);
        if (cubismParameters != null)
        {
            for (int i = 0; i < cubismParameters.Length; i++)
            {
                var parameter = cubismParameters[i];
                if (parameter == null || string.IsNullOrEmpty(parameter.Id) || parameterById.ContainsKey(parameter.Id))
                {
                    continue;
                }

                parameterById.Add(parameter.Id, parameter);
            }
        }

        bool shouldRefreshLookController = false;
        // A fresh map replaces any ranges from an earlier load.
        _lookParameterRanges = new Dictionary<CubismLookParameter, ParameterRange>();
        foreach (var group in entry.LookParamGroups)
        {
            if (group == null || group.parameterIds == null)
            {
                continue;
            }

            for (int i = 0; i < group.parameterIds.Length; i++)
            {
                var parameterId = group.parameterIds[i];
                if (string.IsNullOrEmpty(parameterId))
                {
                    continue;
                }

                CubismParameter cubismParameter = null;

                if (parametersRoot != null)
                {
                    // A direct child of "Parameters" whose GameObject name equals the id takes
                    // precedence over the Id lookup below.
                    var directChild = FindDirectChildByName(parametersRoot, parameterId);
                    if (directChild != null)
                    {
                        cubismParameter = directChild.GetComponent<CubismParameter>();
                    }
                }

                if (cubismParameter == null)
                {
                    // Ids that match neither lookup are skipped without a warning.
                    parameterById.TryGetValue(parameterId, out cubismParameter);
                }

                if (cubismParameter == null)
                {
                    continue;
                }

                var lookParameter = cubismParameter.GetComponent<CubismLookParameter>();
                if (lookParameter == null)
                {
                    lookParameter = cubismParameter.gameObject.AddComponent<CubismLookParameter>();
                    // The look controller is refreshed only when a component was newly added, so a
                    // prefab that already has its look parameters is left as is.
                    shouldRefreshLookController = true;
                }

                var range = new ParameterRange
                {
                    Min = cubismParameter.MinimumValue,
                    Max = cubismParameter.MaximumValue,
                    Default = cubismParameter.DefaultValue,
                };
                // Example: a parameter with Min −30, Max 30 and Default 0 stores that range and
                // gets Factor 30. If one id appears in two groups, the later one overwrites the
                // earlier.
                _lookParameterRanges[lookParameter] = range;

                // Factor は「動きの大きさ」を表現する正の値になるように設定する
                lookParameter.Factor = Mathf.Abs(range.Max);

                // An axis is set only when parameterAxes has an entry at the same index as the id;
                // otherwise the component keeps its current axis.
                if (group.parameterAxes != null && i < group.parameterAxes.Length)
                {
                    lookParameter.Axis = group.parameterAxes[i];
                }

                Debug.Log($"LookParameter Factor set: id='{cubismParameter.Id}', factor={lookParameter.Factor}");
            }
        }

        // Refresh runs once after all groups, not once per added component.
        if (shouldRefreshLookController)
        {
            var lookController = modelRoot.GetComponentInChildren<CubismLookController>(true);
            if (lookController != null)
            {
                lookController.Refresh();
            }
        }
    }

    /// <summary>
    /// root配下を再帰探索して、指定名のTransformを返す
    /// </summary>
    private static Transform FindDeepChildByName(Transform root, string name)
    {
        if (root == null || string.IsNullOrEmpty(name))
        {
            return null;
        }

        // Depth-first pre-order search that includes root itself, so a root with the target name
        // is returned before any child.
        if (root.name == name)
        {
            return root;
        }

        for (int i = 0; i < root.childCount; i++)
        {
            var found = FindDeepChildByName(root.GetChild(i), name);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// root直下の子から名前一致するTransformを返す
    /// </summary>
    private static Transform FindDirectChildByName(Transform root, string name)
    {
        if (root == null || string.IsNullOrEmpty(name))
        {
            return null;
        }

        // Only immediate children are checked, by exact case-sensitive name.
        for (int i = 0; i < root.childCount; i++)
        {
            var child = root.GetChild(i);
            if (child != null && child.name == name)
            {
                return child;
            }
        }

        return null;
    }

    /// <summary>
    /// root から指定パスでたどるユーティリティ
    /// </summary>
    private Transform FindChildByPath(Transform root, string path, char separator)
    {
        if (root == null || string.IsNullOrEmpty(path)) return null;
        // Empty segments are dropped, so "Root//Drawables" walks the same as "Root/Drawables". The
        // walk stops with null at the first missing segment.
        var segments = path.Split(new[] { separator }, System.StringSplitOptions.RemoveEmptyEntries);
        Transform cur = root;
        for (int i = 0; i < segments.Length; i++)
        {
            cur = cur.Find(segments[i]);
            if (cur == null) return null;
        }
        return cur;
    }

    /// <summary>
    /// 配置先の親を決定
    /// ・spawnParent があればそこ
    /// ・なければ自分自身
    /// </summary>
    private Transform ResolveParent()
    {
        // Without a spawnParent, the model is spawned under this controller's own transform.
        return (spawnParent != null) ? spawnParent : transform;
    }

    /// <summary>
    /// 初期ローカル位置のソースを決める
    /// ・Inspector の modelLocalPosition を親ローカル座標として使用
    /// </summary>
    private Vector3 GetInitialLocalPosition(Transform parent)
    {
        // The value is used as a local position under the parent chosen by ResolveParent.
        return modelLocalPosition;
    }

    /// <summary>
    /// CubismLookParameter の値レンジ情報を保持する構造体
    /// </summary>
    private struct ParameterRange
    {
        /// <summary>
        /// The values are copied from the CubismParameter at load time and do not follow later
        /// changes to the parameter.
        /// </summary>
        public float Min;
        public float Max;
        public float Default;
    }
}
