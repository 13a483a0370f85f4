/*
 * Plays a short random clip while the finger with Index -1 is dragged with the left mouse button
 * held, then fades the clip out. HandleFingerUpdate receives every LeanTouch.OnFingerUpdate and
 * picks the strong or weak clip group by vertical drag speed. PlayRandomAudio starts the clip and
 * the fade coroutine, and isPlaying blocks new clips until the fade or StopPlaybackIfNeeded clears
 * it. A static flag shared by every instance lets other code silence all drag sounds at once.
 */
using UnityEngine;
using Lean.Touch;
using System.Collections;

[RequireComponent(typeof(AudioSource))]
public class AudioDragPlayer : MonoBehaviour
{
    // 演出中は、ドラッグ音も止める共有フラグ。
    // SetSuspended() 経由で切り替える。
    private static bool _suspendPlayback = false;
    /// <summary>
    /// Because the flag is static, one call mutes every AudioDragPlayer, and while it is set each
    /// finger update stops any clip in progress.
    /// </summary>
    public static void SetSuspended(bool suspended) => _suspendPlayback = suspended;

    [Header("音声設定")]
    public AudioClip[] strongDragClips;  // グループA
    public AudioClip[] weakDragClips;    // グループB

    /// <summary>
    /// Compared with the vertical screen movement per update, in pixels: a delta of 150 exceeds the
    /// default 100 and picks strongDragClips, while 100 or less picks weakDragClips.
    /// </summary>
    public float dragSpeedThreshold = 100f;
    /// <summary>
    /// Checked against Random.value on each update where the finger moves and no clip plays; 0
    /// never starts a clip.
    /// </summary>
    public float playProbability = 0.5f;

    public float playDuration = 1f;
    public float fadeDuration = 1f;

    private AudioSource audioSource;
    /// <summary>
    /// A value of -1 means no clip has played yet in that group, so the first pick may be any
    /// index.
    /// </summary>
    private int lastPlayedIndexStrong = -1;
    private int lastPlayedIndexWeak = -1;
    private bool isPlaying = false;

    private Coroutine fadeCoroutine = null;

    private float currentDeltaY = 0f;

    void OnEnable()
    {
        audioSource = GetComponent<AudioSource>();
        if (audioSource == null)
        {
            audioSource = gameObject.AddComponent<AudioSource>();
        }

        LeanTouch.OnFingerUpdate += HandleFingerUpdate;
    }

    void OnDisable()
    {
        LeanTouch.OnFingerUpdate -= HandleFingerUpdate;

        if (fadeCoroutine != null)
        {
            StopCoroutine(fadeCoroutine);
            fadeCoroutine = null;
            isPlaying = false;
        }
    }

    private void HandleFingerUpdate(LeanFinger finger)
    {
        if (_suspendPlayback)
        {
            StopPlaybackIfNeeded();
            return;
        }
        if (finger.Index != -1 || !Input.GetMouseButton(0))
        {
            return;
        }

        float deltaY = Mathf.Abs(finger.ScreenDelta.y);

        // Only one clip plays at a time, so updates during playback or fade are ignored, and an
        // update with no vertical movement never starts one.
        if (deltaY > 0f && !isPlaying && Random.value < playProbability)
        {
            if (deltaY > dragSpeedThreshold)
            {
                PlayRandomAudio(strongDragClips, ref lastPlayedIndexStrong, "グループA", deltaY);
            }
            else
            {
                PlayRandomAudio(weakDragClips, ref lastPlayedIndexWeak, "グループB", deltaY);
            }
        }
    }

    private void PlayRandomAudio(AudioClip[] clips, ref int lastIndex, string groupName, float deltaY)
    {
        if (clips.Length == 0) return;

        int randomIndex;
        if (lastIndex == -1 || clips.Length == 1)
        {
            randomIndex = Random.Range(0, clips.Length);
        }
        else
        {
            // Collects every index except the last one played, so a clip never repeats twice in a
            // row; with 4 clips and lastIndex 2 the candidates are 0, 1 and 3.
            int[] candidates = new int[clips.Length - 1];
            int candidateIndex = 0;
            for (int i = 0; i < clips.Length; i++)
            {
                if (i != lastIndex) candidates[candidateIndex++] = i;
            }
            randomIndex = candidates[Random.Range(0, candidates.Length)];
        }

        lastIndex = randomIndex; 
        audioSource.clip = clips[randomIndex];
        // Volume is reset to full because a finished fade leaves it at 0.
        audioSource.volume = 1f;
        audioSource.Play();

        currentDeltaY = deltaY;
        Debug.Log(groupName + " 音声再生開始: " + audioSource.clip.name + " (強度: " + deltaY.ToString("F2") + ")");

        isPlaying = true;
        fadeCoroutine = StartCoroutine(FadeOutAfterDelay(playDuration));
    }

    private IEnumerator FadeOutAfterDelay(float delay)
    {
        yield return new WaitForSeconds(delay);
        // The fade runs inside this coroutine, so stopping fadeCoroutine also stops the fade.
        yield return FadeOut(fadeDuration);
    }

    private IEnumerator FadeOut(float duration)
    {
        float startVolume = audioSource.volume;
        float time = 0f;

        // The fade is linear: with duration 1 and start volume 1 the volume is 0.5 after 0.5 s,
        // and a duration of 0 skips the loop and silences the clip at once.
        while (time < duration)
        {
            time += Time.deltaTime;
            audioSource.volume = Mathf.Lerp(startVolume, 0f, time / duration);
            yield return null;
        }

        audioSource.volume = 0f;
        audioSource.Stop();

        Debug.Log("音声再生終了: " + audioSource.clip.name + " (強度: " + currentDeltaY.ToString("F2") + ")");
        isPlaying = false;
        fadeCoroutine = null;
    }

    void StopPlaybackIfNeeded()
    {
        if (!isPlaying || audioSource == null) return;
        if (fadeCoroutine != null)
        {
            StopCoroutine(fadeCoroutine);
            fadeCoroutine = null;
        }
        audioSource.Stop();
        isPlaying = false;
    }
}
