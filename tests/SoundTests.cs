/*
 * Tests of the demo scene's sounds, driven by simulated mouse input and frame steps. Drags on a
 * touch area play voices and effects on the audio object. Free drags play Lean clips whose choice
 * follows drag speed. Suspension stops these clips. Motion events sent to the model play grouped
 * sounds, some of them after a delay.
 */
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>Drag voices and effects, Lean drag sounds, motion-event sounds.</summary>
public class SoundTests : SceneTest
{
    AudioSource Voice => scene.Audio.VoiceAudioSource;
    /// <summary>
    /// Single throws unless the audio object has exactly one source besides the voice source.
    /// </summary>
    AudioSource Effect => scene.Audio.GetComponents<AudioSource>().Single(s => s != Voice);
    AudioSource Lean => scene.LeanAudio.GetComponent<AudioSource>();

    /// <summary>
    /// Clip names in play order, for comparing with literal lists.
    /// </summary>
    string[] Played(AudioSource source) => source.played.Select(c => c.name).ToArray();

    [Fact]
    public void RubbingAPartPlaysOneVoiceAndOneEffectPerTurn()
    {
        Vector2 head = scene.ScreenPointOf("HeadTouch");
        // A 60-pixel drag in 3 steps with 1 settle frame passes the start distance, so one voice
        // and one rub effect play.
        Drag(head, head + new Vector2(0f, 60f), 3, 1);
        Assert.Single(Voice.played);
        Assert.StartsWith("ModelA_voice", Voice.played[0].name);
        Assert.StartsWith("ModelA_rub", Effect.played[0].name);

        // Going down to +100, holding 30 frames, then back up to +40 plays no second voice.
        Mouse(head + new Vector2(0f, 100f), true, 30);
        Mouse(head + new Vector2(0f, 40f), true, 1);
        Assert.Single(Voice.played);

        // After 40 more held frames, the next down-and-up plays a second voice. Both the voice and
        // the effect differ from the first clips.
        Mouse(head + new Vector2(0f, 40f), true, 40);
        Mouse(head + new Vector2(0f, 120f), true, 1);
        Mouse(head + new Vector2(0f, 60f), true, 1);
        Assert.Equal(2, Voice.played.Count);
        Assert.NotEqual(Voice.played[0], Voice.played[1]);
        Assert.NotEqual(Effect.played[0], Effect.played[1]);
    }

    [Fact]
    public void NothingPlaysBeforeTheStartDistance()
    {
        Vector2 head = scene.ScreenPointOf("HeadTouch");
        // An 8-pixel drag has already started dragging but is still short of the start distance,
        // so nothing plays.
        Drag(head, head + new Vector2(0f, 8f), 2, 1);
        Assert.True(scene.Circle.GetComponent<DragScreenToParam>().IsDragging);
        Assert.Empty(Voice.played);
    }

    [Fact]
    public void LeanDragSoundsFollowTheDragSpeedAndFadeOut()
    {
        var start = new Vector2(100f, 100f);
        Mouse(start, true);
        // A 150-pixel jump in one frame picks a "strong" clip.
        Mouse(start + new Vector2(0f, 150f), true);
        Assert.StartsWith("strong", Lean.played[0].name);
        Mouse(start + new Vector2(0f, 150f), true, 70);
        // After 70 frames without movement the clip is either still playing or fading. After 140
        // frames it is silent and stopped.
        Assert.True(Lean.isPlaying || Lean.volume < 1f);
        Mouse(start + new Vector2(0f, 150f), true, 70);
        Assert.Equal(0f, Lean.volume);
        Assert.False(Lean.isPlaying);

        // A 20-pixel move picks a "weak" clip. After 130 still frames, the next move picks a
        // different clip.
        Mouse(start + new Vector2(0f, 170f), true);
        Assert.StartsWith("weak", Lean.played[1].name);
        Mouse(start + new Vector2(0f, 170f), true, 130);
        Mouse(start + new Vector2(0f, 190f), true);
        Assert.NotEqual(Lean.played[1], Lean.played[2]);
    }

    [Fact]
    public void LeanDragSoundsAreCutAndSilentWhileSuspended()
    {
        try
        {
            var start = new Vector2(100f, 100f);
            Mouse(start, true);
            Mouse(start + new Vector2(0f, 150f), true);
            Assert.True(Lean.isPlaying);
            // Suspension is static and stops the playing clip at once. Moves while suspended add
            // no clips.
            AudioDragPlayer.SetSuspended(true);
            Mouse(start + new Vector2(0f, 300f), true);
            Assert.False(Lean.isPlaying);
            Mouse(start + new Vector2(0f, 450f), true, 5);
            Assert.Single(Lean.played);

            AudioDragPlayer.SetSuspended(false);
            Mouse(start + new Vector2(0f, 600f), true, 70);
            AudioDragPlayer.SetSuspended(true);
            Mouse(start + new Vector2(0f, 750f), true);
            AudioDragPlayer.SetSuspended(false);
            Mouse(start + new Vector2(0f, 900f), true, 20);
            // A short suspension between resumes does not stop the third clip from playing at full
            // volume.
            Assert.Equal(3, Lean.played.Count);
            Assert.True(Lean.isPlaying);
            Assert.Equal(1f, Lean.volume);
        }
        finally { AudioDragPlayer.SetSuspended(false); }
    }

    [Fact]
    public void AMotionEventPlaysItsGroupsOnTheirSourcesAndDelayedRowsLater()
    {
        var model = scene.Controller.GetCurrentModelAnimator().gameObject;
        Assert.NotNull(model.GetComponent<MotionEventSoundReceiver>());
        // "Greeting" plays a hello voice and the chime at once.
        model.SendMessage(MotionEventSoundReceiver.EventMethodName, "Greeting");
        Assert.StartsWith("ModelA_hello", Voice.played.Single().name);
        Assert.Equal(new[] { "chime" }, Played(Effect));
        Run(20);
        Assert.Equal(new[] { "chime" }, Played(Effect));
        Run(15);
        // The bell is a delayed row: it has not played by frame 20 but has played by frame 35.
        Assert.Equal(new[] { "chime", "bell" }, Played(Effect));

        model.SendMessage(MotionEventSoundReceiver.EventMethodName, "Greeting");
        // Repeating the event picks a different voice clip.
        Assert.NotEqual(Voice.played[0], Voice.played[1]);
        // Event names are matched with case, so "greeting" plays nothing.
        model.SendMessage(MotionEventSoundReceiver.EventMethodName, "greeting");
        Assert.Equal(2, Voice.played.Count);
    }
}
