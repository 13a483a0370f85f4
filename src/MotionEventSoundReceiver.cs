/*
 * Plays sound effects when a Live2D motion fires a named event, using the event-to-sound rows
 * passed to Configure. OnCubismMotionEvent matches every row whose event name equals the value
 * exactly, then plays it at once or after its delay on a coroutine. Each played row picks one clip
 * per group through DragAudioPlayer, passing a per-row, per-group record of the previous pick.
 * Delayed plays are kept in a list so Configure and OnDisable can cancel them.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// ---------------------------------------------------------------
// モーションイベント発音レシーバー
//
// 【役割】
//  Live2Dモーション（.motion3.json）に仕込んだイベント名を受け取り、
//  レジストリの「モーションイベント→SE」マッピングで SE を再生します。
// ---------------------------------------------------------------
[DisallowMultipleComponent]
public class MotionEventSoundReceiver : MonoBehaviour
{
    /// <summary>Cubismが呼ぶ固定のメッセージ名。</summary>
    public const string EventMethodName = "OnCubismMotionEvent";

    [Tooltip("再生に使う DragAudioPlayer。未設定なら自動検索")]
    [SerializeField] private DragAudioPlayer audioPlayer;

    [Tooltip("受け取ったイベント名をログに出す（イベント名の確認用）")]
    [SerializeField] private bool enableEventLog = true;

    // 発火前の待機中コルーチン（ブロック停止・破棄時のキャンセル用）
    private readonly List<Coroutine> _pendingRoutines = new List<Coroutine>();

    /// <summary>
    /// Null until Configure runs; while null, events are only logged.
    /// </summary>
    private Live2DModelRegistry.MotionEventSound[] _sounds;
    /// <summary>イベント行・グループごとの前回選択クリップ（連続再生回避用）。</summary>
    private int[][] _lastClipIndices;

    /// <summary>
    /// モデルの検証時にレジストリマッピングを設定する。
    /// </summary>
    public void Configure(Live2DModelRegistry.MotionEventSound[] sounds, DragAudioPlayer player)
    {
        // Cancels delays queued for the old rows, whose indices would no longer match the rebuilt
        // history.
        CancelPending();
        _sounds = sounds;
        // Every row's last pick is reset to -1.
        BuildClipHistory();
        // A null player keeps the current one; Play otherwise searches the scene.
        if (player != null)
        {
            audioPlayer = player;
        }
    }

    /// <summary>Cubismのモーションイベントから呼ばれる。</summary>
    public void OnCubismMotionEvent(string eventValue)
    {
        if (enableEventLog)
        {
            Debug.Log($"[MotionEvent] 発火: '{eventValue}' ({name})", this);
        }

        // The log line above runs first, so empty values are still logged.
        if (string.IsNullOrEmpty(eventValue) || _sounds == null)
        {
            return;
        }

        // Every matching row fires, not just the first, so several rows with the same event value
        // all play.
        for (int i = 0; i < _sounds.Length; i++)
        {
            Live2DModelRegistry.MotionEventSound mapping = _sounds[i];
            if (mapping == null
                || !string.Equals(mapping.eventValue, eventValue, System.StringComparison.Ordinal)
                || mapping.groups == null || mapping.groups.Length == 0)
            {
                // Skips null rows, rows whose name differs by case or content, and rows with no
                // groups.
                continue;
            }

            if (mapping.delaySeconds > 0f)
            {
                // The row index travels with the mapping so the delayed play updates the same
                // history slot. Finished coroutines stay in the list until CancelPending clears
                // it.
                _pendingRoutines.Add(StartCoroutine(PlayDelayed(i, mapping)));
            }
            else
            {
                Play(i, mapping);
            }
        }
    }

    /// <summary>音ズレ調整。指定秒後にグループの音を鳴らす。</summary>
    private IEnumerator PlayDelayed(int index, Live2DModelRegistry.MotionEventSound sound)
    {
        yield return new WaitForSeconds(sound.delaySeconds);
        Play(index, sound);
    }

    /// <summary>イベントで鳴らす。独立発音&口パクで再生する。</summary>
    private void Play(int index, Live2DModelRegistry.MotionEventSound sound)
    {
        // Resolved at play time, so until a player is found every play repeats the scene search.
        ResolveAudioPlayer();
        if (audioPlayer == null)
        {
            Debug.LogWarning("MotionEventSoundReceiver: DragAudioPlayer が見つからないため再生できません。", this);
            return;
        }

        // グループごとなので、このイベント行用の履歴を渡す
        int[] history = _lastClipIndices != null && index >= 0 && index < _lastClipIndices.Length
            ? _lastClipIndices[index]
            : null;

        for (int i = 0; i < sound.groups.Length; i++)
        {
            Live2DModelRegistry.MotionEventSoundGroup group = sound.groups[i];
            if (group == null || group.clips == null || group.clips.Length == 0)
            {
                continue;
            }

            // Falls back to -1 (nothing picked yet) when the history has no slot for this group,
            // such as a row whose groups grew after Configure.
            int last = history != null && i < history.Length ? history[i] : -1;
            // The previous index goes in by ref, and whatever value it holds afterwards is stored
            // below for this group's next play.
            AudioClip clip = DragAudioPlayer.PickRandomClip(group.clips, ref last);
            if (history != null && i < history.Length)
            {
                history[i] = last;
            }

            // Each group plays its own clip, so a row with three usable groups plays three sounds,
            // each with its own lipSync setting.
            audioPlayer.PlaySpecificSound(clip, group.lipSync);
        }
    }

    /// <summary>対象ごとに選択履歴を作る（-1は未選択）。</summary>
    private void BuildClipHistory()
    {
        if (_sounds == null)
        {
            _lastClipIndices = null;
            return;
        }

        // One array per row, sized to its groups; a null row or null groups gets an empty array.
        _lastClipIndices = new int[_sounds.Length][];
        for (int i = 0; i < _sounds.Length; i++)
        {
            int groupCount = _sounds[i] != null && _sounds[i].groups != null ? _sounds[i].groups.Length : 0;
            int[] history = new int[groupCount];
            for (int g = 0; g < groupCount; g++)
            {
                history[g] = -1;
            }
            _lastClipIndices[i] = history;
        }
    }

    private void ResolveAudioPlayer()
    {
        if (audioPlayer == null)
        {
            audioPlayer = FindObjectOfType<DragAudioPlayer>();
        }
    }

    /// <summary>
    /// Queued delayed plays are cancelled and are not resumed on re-enable.
    /// </summary>
    private void OnDisable()
    {
        CancelPending();
    }

    private void CancelPending()
    {
        for (int i = 0; i < _pendingRoutines.Count; i++)
        {
            if (_pendingRoutines[i] != null)
            {
                StopCoroutine(_pendingRoutines[i]);
            }
        }
        _pendingRoutines.Clear();
    }
}
