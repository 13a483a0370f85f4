/*
 * Plays a short voice clip and/or a sound effect while a Live2D drawable is dragged up and down,
 * using clip groups looked up in a model registry entry. Callers feed per-frame drag data through
 * PlayForDrawable or TryPlay; SetActiveDrawable resolves the drawable's clip group once through
 * GetRegistryEntry and ResolveSoundGroup. The active clips, the last played direction and clip
 * indices, and the last play time are shared state that TryPlay reads and updates. Voice clips go
 * to the AudioSource that lip sync watches, and effects go to a second AudioSource. A ModelLoaded
 * event from the controller clears that state.
 */
using UnityEngine;

public class DragAudioPlayer : MonoBehaviour
{
    [Header("参照")]
    [Tooltip("モデルコントローラ (ゲーム開始時に自動検索)")]
    [SerializeField] private S_Live2DController controller;
    [Tooltip("レジストリアセット (ゲーム開始時に自動検索)")]
    [SerializeField] private Live2DModelRegistry registryAsset;

    [Header("ドラッグ音声設定")]
    [Tooltip("ドラッグ音声を有効にする")]
    [SerializeField] private bool enableDragAudio = true;
    [Tooltip("ドラッグ開始距離の閾値(ピクセル)")]
    [SerializeField] private float startDistancePixels = 10f;
    [Tooltip("ドラッグ中の再生確率(0-1)")]
    [SerializeField] private float playProbability = 0.01f;
    [Tooltip("最短の再生間隔(秒)")]
    [SerializeField] private float minIntervalSeconds = 1f;

    [Tooltip("人物用の再生に使うAudioSource (未設定なら自動取得/追加)。リップシンクはこの AudioSource を監視する")]
    [SerializeField] private AudioSource audioSource;
    [Tooltip("人物用の音量")]
    [Range(0f, 1f)]
    [SerializeField] private float voiceVolume = 1f;
    [Tooltip("効果音用の再生に使うAudioSource (未設定なら自動で追加)。リップシンクには影響しない")]
    [SerializeField] private AudioSource seAudioSource;
    [Tooltip("効果音用の音量")]
    [Range(0f, 1f)]
    [SerializeField] private float seVolume = 1f;

    /// <summary>
    /// Applied only to AudioSources that EnsureAudioSources adds itself; voiceVolume and seVolume
    /// scale each PlayOneShot on top of this.
    /// </summary>
    private const float AutoCreatedSourceVolume = 0.2f;

    private string activeDrawableName;
    private AudioClip[] activeVoiceClips;
    private AudioClip[] activeSeClips;
    /// <summary>
    /// Zero means nothing has played since the drawable was set, so the first up or down move may
    /// play; after that only a reversal of direction can.
    /// </summary>
    private int lastPlayedVerticalDirection;
    private int lastVoiceClipIndex = -1;
    private int lastSeClipIndex = -1;
    /// <summary>
    /// A negative value means nothing has played yet, which skips the minimum-interval check in
    /// TryPlay.
    /// </summary>
    private float lastPlayTime = -1f;

    /// <summary>リップシンク対象の (人物) AudioSource。未設定なら自動取得/追加する。</summary>
    public AudioSource VoiceAudioSource
    {
        get
        {
            // Reading this property can add AudioSource components to the GameObject.
            EnsureAudioSources();
            return audioSource;
        }
    }

    void Start()
    {
        ResolveControllerAndRegistry();
    }

    /// <summary>
    /// Removing the handler before adding it keeps it from being registered twice, because
    /// ResolveControllerAndRegistry may already have subscribed when it found the controller.
    /// </summary>
    private void OnEnable()
    {
        ResolveControllerAndRegistry();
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

    private void OnControllerModelLoaded(S_Live2DController loadedController)
    {
        if (loadedController != null)
        {
            controller = loadedController;
        }
        ResolveRegistry();
        // モデル切替/リロード直後はドラッグ中の対象 Drawable が意味を失うため、
        // 音声ステートをクリアしておく (次のドラッグ開始時に SetActiveDrawable で改めて設定される)。
        ClearActiveDrawable();
    }

    /// <summary>
    /// Clips are looked up once here rather than every frame; resetting direction and indices lets
    /// the first vertical move in either direction play.
    /// </summary>
    public void SetActiveDrawable(string drawableName)
    {
        activeDrawableName = drawableName;
        Live2DModelRegistry.DragSoundGroup group = ResolveSoundGroup(drawableName);
        activeVoiceClips = group != null ? group.dragClips : null;
        activeSeClips = group != null ? group.seClips : null;
        lastPlayedVerticalDirection = 0;
        lastVoiceClipIndex = -1;
        lastSeClipIndex = -1;
    }

    public void ClearActiveDrawable()
    {
        activeDrawableName = null;
        activeVoiceClips = null;
        activeSeClips = null;
        lastPlayedVerticalDirection = 0;
        lastVoiceClipIndex = -1;
        lastSeClipIndex = -1;
    }

    /// <summary>
    /// Checks run from cheapest to most costly, and any failed check returns without changing
    /// state; only a successful play updates lastPlayTime and the direction.
    /// </summary>
    public void TryPlay(float dragDistanceSqr, float frameDragDistanceSqr, float frameDragDeltaY, bool isDragging)
    {
        if (!enableDragAudio)
        {
            return;
        }

        if (!isDragging)
        {
            return;
        }

        if (frameDragDistanceSqr <= 0f)
        {
            return;
        }

        // Y方向に移動しているか判定
        int frameVerticalDirection = ResolveVerticalDirection(frameDragDeltaY);
        if (frameVerticalDirection == 0)
        {
            // Y方向の移動がない場合はスキップ
            return;
        }

        // 直前に再生したときと同じ縦方向なら再生しない
        if (frameVerticalDirection == lastPlayedVerticalDirection)
        {
            return;
        }

        if (!HasClips(activeVoiceClips) && !HasClips(activeSeClips))
        {
            return;
        }

        // Distances arrive squared, so the threshold is squared too: 10 pixels becomes 100, and a
        // total drag of 8 pixels (64) is ignored.
        if (startDistancePixels > 0f)
        {
            if (dragDistanceSqr < startDistancePixels * startDistancePixels)
            {
                return;
            }
        }

        if (minIntervalSeconds > 0f && lastPlayTime >= 0f)
        {
            if (Time.time - lastPlayTime < minIntervalSeconds)
            {
                return;
            }
        }

        // With 0.01, Random.value must land at or below 0.01, so roughly one frame in a hundred
        // that passes the other checks plays; a value of 1 or more skips the roll.
        if (playProbability < 1f && Random.value > playProbability)
        {
            return;
        }

        EnsureAudioSources();
        if (audioSource == null)
        {
            return;
        }
        // 人物用(セリフ)と効果音用は別チャンネルで再生できるため、どちらかが再生中なら新たな再生を開始しない
        if (audioSource.isPlaying || (seAudioSource != null && seAudioSource.isPlaying))
        {
            return;
        }

        // 人物用(セリフ)と効果音用は、それぞれ用意されている種類の中から1つずつ選び、同時に再生してよい
        bool hasPlayed = false;

        AudioClip voiceClip = PickRandomClip(activeVoiceClips, ref lastVoiceClipIndex);
        if (voiceClip != null)
        {
            audioSource.PlayOneShot(voiceClip, voiceVolume);
            hasPlayed = true;
        }

        AudioClip seClip = PickRandomClip(activeSeClips, ref lastSeClipIndex);
        // The effect is chosen independently of the voice, so both, either or neither can play in
        // the same call.
        if (seClip != null && seAudioSource != null)
        {
            seAudioSource.PlayOneShot(seClip, seVolume);
            hasPlayed = true;
        }

        // When nothing played, time and direction stay unchanged, so the next frame can try again.
        if (!hasPlayed)
        {
            return;
        }

        lastPlayTime = Time.time;
        lastPlayedVerticalDirection = frameVerticalDirection;
    }

    /// <summary>
    /// The group is re-resolved only when the name changes, so direction and last-index state
    /// persist through a drag on one drawable.
    /// </summary>
    public void PlayForDrawable(string drawableName, float dragDistanceSqr, float frameDragDistanceSqr, float frameDragDeltaY, bool isDragging)
    {
        if (!string.Equals(activeDrawableName, drawableName, System.StringComparison.Ordinal))
        {
            SetActiveDrawable(drawableName);
        }
        TryPlay(dragDistanceSqr, frameDragDistanceSqr, frameDragDeltaY, isDragging);
    }

    /// <summary>
    /// Movements within 0.0001 of zero count as no vertical motion.
    /// </summary>
    private static int ResolveVerticalDirection(float deltaY)
    {
        if (deltaY > 0.0001f)
        {
            return 1;
        }
        if (deltaY < -0.0001f)
        {
            return -1;
        }
        return 0;
    }

    /// <summary>
    /// ドラッグ上下音声とは別に、指定した音声クリップを単独で再生する。
    /// useLipSyncSource が true の場合、（もし人物用 AudioSource に再生中の音声があっても）人物用の AudioSource で再生し、
    /// 効果音単体での呼び出しも含めリップシンクの対象となる。
    /// false の場合、効果音用の AudioSource で再生し、リップシンクは影響を受けない。
    /// </summary>
    public void PlaySpecificSound(AudioClip clip, bool useLipSyncSource)
    {
        if (clip == null)
        {
            return;
        }

        EnsureAudioSources();

        // true routes to the voice source so lip sync reacts, even if something is already playing
        // there; false routes to the effect source.
        AudioSource source = useLipSyncSource ? audioSource : seAudioSource;
        float volume = useLipSyncSource ? voiceVolume : seVolume;
        if (source != null)
        {
            source.PlayOneShot(clip, volume);
        }
    }

    private static bool HasClips(AudioClip[] clips)
    {
        return clips != null && clips.Length > 0;
    }

    /// <summary>
    /// The voice source is resolved first so the effect search can exclude it: GetComponent gives
    /// the first AudioSource, and the effect source becomes the next different one, or a newly
    /// added one.
    /// </summary>
    private void EnsureAudioSources()
    {
        if (audioSource == null)
        {
            audioSource = GetComponent<AudioSource>();
            if (audioSource == null)
            {
                audioSource = gameObject.AddComponent<AudioSource>();
                audioSource.playOnAwake = false;
                audioSource.volume = AutoCreatedSourceVolume;
            }
        }

        if (seAudioSource != null)
        {
            return;
        }

        // 人物用(セリフ)とは別チャンネルとして、効果音用に未使用の AudioSource を割り当てる。
        // 既に付いている AudioSource(voice用) 以外があれば流用し、無ければ新規追加する。
        AudioSource[] sources = GetComponents<AudioSource>();
        for (int i = 0; i < sources.Length; i++)
        {
            if (sources[i] != null && sources[i] != audioSource)
            {
                seAudioSource = sources[i];
                break;
            }
        }

        if (seAudioSource == null)
        {
            seAudioSource = gameObject.AddComponent<AudioSource>();
            seAudioSource.playOnAwake = false;
            seAudioSource.volume = AutoCreatedSourceVolume;
        }
    }

    /// <summary>
    /// Ordinal matching, so names must match exactly including case.
    /// </summary>
    private Live2DModelRegistry.DragSoundGroup ResolveSoundGroup(string drawableName)
    {
        if (string.IsNullOrEmpty(drawableName))
        {
            return null;
        }

        Live2DModelRegistry.Entry entry = GetRegistryEntry();
        if (entry == null || entry.DragSoundGroups == null || entry.DragSoundGroups.Length == 0)
        {
            return null;
        }

        // A drawable's position in TargetNames selects the group at the same index; only the first
        // matching name is checked, and if that index is out of range or null the search falls
        // through to the name scan below.
        if (entry.TargetNames != null)
        {
            for (int i = 0; i < entry.TargetNames.Length; i++)
            {
                if (!string.Equals(entry.TargetNames[i], drawableName, System.StringComparison.Ordinal))
                {
                    continue;
                }
                if (i < entry.DragSoundGroups.Length && entry.DragSoundGroups[i] != null)
                {
                    return entry.DragSoundGroups[i];
                }
                break;
            }
        }

        // Fallback: the first non-null group whose own drawableName matches.
        for (int i = 0; i < entry.DragSoundGroups.Length; i++)
        {
            var group = entry.DragSoundGroups[i];
            if (group == null)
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

    /// <summary>
    /// Returns null unless the controller exists, its model is ready, a registry is found, the
    /// modelId is non-empty and TryGetEntry succeeds.
    /// </summary>
    private Live2DModelRegistry.Entry GetRegistryEntry()
    {
        ResolveControllerAndRegistry();
        if (controller == null || !controller.IsModelReady)
        {
            return null;
        }

        Live2DModelRegistry registry = ResolveRegistry();
        if (registry == null)
        {
            return null;
        }

        string modelId = controller != null ? controller.modelId : null;
        if (string.IsNullOrEmpty(modelId))
        {
            return null;
        }

        if (registry.TryGetEntry(modelId, out Live2DModelRegistry.Entry entry) && entry != null)
        {
            return entry;
        }

        return null;
    }

    /// <summary>
    /// Priority is the serialized asset, then the controller's asset, then LoadDefault; a null
    /// result leaves the field null, so later calls try again.
    /// </summary>
    private Live2DModelRegistry ResolveRegistry()
    {
        if (registryAsset != null)
        {
            return registryAsset;
        }

        if (controller != null && controller.registryAsset != null)
        {
            registryAsset = controller.registryAsset;
            return registryAsset;
        }

        registryAsset = Live2DModelRegistry.LoadDefault();
        return registryAsset;
    }

    /// <summary>
    /// A controller found by search is subscribed to ModelLoaded here, since OnEnable may have run
    /// before it was found.
    /// </summary>
    private void ResolveControllerAndRegistry()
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

        ResolveRegistry();
    }

    /// <summary>
    /// ドラッグ音声や SE 音声を再生するクリップを、直前に再生したクリップ(lastIndex)と異なる候補から選ぶ。
    /// </summary>
    /// <param name="clips">抽選対象の音声クリップ配列。</param>
    /// <param name="lastIndex">直前に再生したクリップの添字(未再生時は -1)で、結果の添字もこの変数に書き戻す。</param>
    /// <returns>選ばれた音声クリップ。</returns>
    public static AudioClip PickRandomClip(AudioClip[] clips, ref int lastIndex)
    {
        if (clips == null || clips.Length == 0)
        {
            return null;
        }

        // With one clip a repeat is unavoidable, so it is returned and its index recorded.
        if (clips.Length == 1)
        {
            lastIndex = 0;
            return clips[0];
        }

        // 直前のクリップと異なるものを等確率で選ぶため、(length-1) 通りの候補に対して
        // lastIndex 以上の添字はひとつ繰り上げて歯抜けを避ける。
        int nextIndex;
        // An index of -1, or one left over from a longer array, allows any clip.
        if (lastIndex < 0 || lastIndex >= clips.Length)
        {
            nextIndex = Random.Range(0, clips.Length);
        }
        else
        {
            // Example with 4 clips and lastIndex 2: the exclusive range yields 0, 1 or 2, and 2
            // shifts to 3, giving 0, 1 or 3 with equal chance.
            nextIndex = Random.Range(0, clips.Length - 1);
            if (nextIndex >= lastIndex)
            {
                nextIndex++;
            }
        }

        lastIndex = nextIndex;
        return clips[nextIndex];
    }
}
