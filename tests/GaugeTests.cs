/*
 * Drives the health gauge, the heart image, the pulse and the gauge slide through input and steps
 * on the demo scene. Health rises with the distance a health part is dragged, or per step while
 * the auto button is on, and otherwise falls by decayPerSecond. The heart's colour, scale and
 * sprite follow health. At 100 the auto button locks and the MAX heart becomes clickable. Its
 * click plays the Max motion, arms the delayed pulse and slides the gauge out, and a model switch
 * or load resets all of these.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>The health gauge, its heartbeat and MAX click, the pulse and the gauge slide.</summary>
public class GaugeTests : SceneTest
{
    Image HeartImage => scene.Heart.GetComponent<Image>();
    RectTransform Panel => (RectTransform)scene.GaugeSlide.transform;
    /// <summary>
    /// Screen point of the auto button, taken from the button itself rather than from a drawable.
    /// </summary>
    Vector2 AutoButton => DemoScene.ScreenPointOf(scene.AutoButton);

    /// <summary>
    /// Presses BodyTouch and swings 100 pixels either side of it for 60 moves, about 5900 pixels of
    /// travel. The full-gauge tests rely on this to reach 100 before release.
    /// </summary>
    void FillByDragging()
    {
        Vector2 body = scene.ScreenPointOf("BodyTouch");
        Mouse(body, true);
        for (int i = 1; i <= 60; i++) Mouse(body + new Vector2(0f, i % 2 == 0 ? 100f : -100f), true);
        Mouse(body, false, 2);
    }

    /// <summary>
    /// Clicks the heart and runs 30 steps so the click's effects can play out before the next
    /// check.
    /// </summary>
    void ClickMax() { Click(DemoScene.ScreenPointOf(scene.Heart)); Run(30); }

    /// <summary>
    /// Runs 120 steps after the button click so the model switch has finished before the asserts.
    /// </summary>
    void SwitchTo(int button)
    {
        ClickModelButton(button);
        Run(120);
    }

    [Fact]
    public void DraggingAHealthPartFillsTheGaugeByDistance()
    {
        Vector2 body = scene.ScreenPointOf("BodyTouch");
        Mouse(body, true);
        // Travel totals 10 + 100 + 100 = 210 pixels while the net displacement is only 10, so the
        // expected health of 4 comes from distance travelled.
        Mouse(body + new Vector2(0f, 10f), true);
        Mouse(body + new Vector2(0f, 110f), true);
        Mouse(body + new Vector2(0f, 10f), true);
        Assert.Equal(4f, scene.Gauge.CurrentHealth, 3);
        Assert.Equal("4", scene.Gauge.healthText.text);
        Mouse(body, false, 2);

        Vector2 head = scene.ScreenPointOf("HeadTouch");
        // HeadTouch is not a health part, so a 200 pixel drag leaves health at 4.
        Drag(head, head + new Vector2(0f, 200f));
        Assert.Equal(4f, scene.Gauge.CurrentHealth, 3);
    }

    [Fact]
    public void TheAutoButtonTogglesAutoIncreaseAndHoldsTheHeartColourWhileOnAndDecayRunsPerFrame()
    {
        Color resting = HeartImage.color;
        Click(AutoButton);
        Assert.True(scene.AutoToggle.On);
        // With auto on, health is about 20 after 60 steps, and the heart colour stays at its
        // resting value instead of following health.
        Run(60);
        Assert.Equal(20f, scene.Gauge.CurrentHealth, 0);
        Assert.Equal(resting, HeartImage.color);

        Click(AutoButton);
        Assert.False(scene.AutoToggle.On);
        // Turning auto off freezes health under the default decay. The colour then lerps from
        // minColor to maxColor by health / 100.
        float health = scene.Gauge.CurrentHealth;
        Run(30);
        Assert.Equal(health, scene.Gauge.CurrentHealth);
        Assert.Equal(Color.Lerp(scene.Heart.minColor, scene.Heart.maxColor, health / 100f), HeartImage.color);
        // With decay set to 10 per second, 60 steps remove about 10, which fits steps of 1/60
        // second.
        scene.Gauge.decayPerSecond = 10f;
        Run(60);
        Assert.Equal(health - 10f, scene.Gauge.CurrentHealth, 0);
    }

    [Fact]
    public void AFullGaugeGlowsLocksItsButtonsAndAModelSwitchResetsIt()
    {
        Click(AutoButton);
        FillByDragging();
        Assert.Equal(100f, scene.Gauge.CurrentHealth);
        Assert.Equal("100", scene.Gauge.healthText.text);
        // At full health the glow material's _GlowStrength reads 0.7, and a click on the locked
        // auto button leaves its toggle unchanged.
        Assert.Equal(0.7f, scene.Gauge.glowTargetImage.material.GetFloat("_GlowStrength"), 3);
        Assert.False(scene.AutoButton.interactable);
        Click(AutoButton);
        Assert.True(scene.AutoToggle.On);

        // Switching to model 1 resets health to 0, unlocks the auto button and turns it off, and
        // puts the default UI material back on the glow image.
        SwitchTo(1);
        Assert.Equal(0f, scene.Gauge.CurrentHealth);
        Assert.True(scene.AutoButton.interactable);
        Assert.False(scene.AutoToggle.On);
        Assert.False(scene.Gauge.autoIncreaseEnabled);
        Assert.Same(Graphic.defaultGraphicMaterial, scene.Gauge.glowTargetImage.material);
    }

    [Fact]
    public void TheHeartbeatPulsesAndFadesWithTheHealthRange()
    {
        scene.Gauge.SetHealth(60f);
        Run(30);
        // At 60 health the colour sits 0.6 of the way from minColor to maxColor, and the beat
        // peaks between 1.03 and 1.071 in scale.
        Assert.Equal(Color.Lerp(scene.Heart.minColor, scene.Heart.maxColor, 0.6f), HeartImage.color);
        float largest = 1f;
        for (int i = 0; i < 60; i++) { Run(1); largest = Mathf.Max(largest, scene.Heart.transform.localScale.x); }
        Assert.InRange(largest, 1.03f, 1.071f);

        // Waits for a beat above 1.05 before dropping health to 30, then tracks the largest growth
        // between steps. Staying within 0.001 to 0.03 means the beat keeps going and the range
        // change causes no jump.
        for (int i = 0; i < 120 && scene.Heart.transform.localScale.x < 1.05f; i++) Run(1);
        scene.Gauge.SetHealth(30f);
        float rise = 0f, last = scene.Heart.transform.localScale.x;
        for (int i = 0; i < 150; i++) { Run(1); rise = Mathf.Max(rise, scene.Heart.transform.localScale.x - last); last = scene.Heart.transform.localScale.x; }
        Assert.InRange(rise, 0.001f, 0.03f);
        Assert.Equal("HeartNormal", HeartImage.sprite.name);
        Assert.False(scene.MaxSwitchButton.activeSelf);
    }

    [Fact]
    public void AClickOnTheMaxHeartPlaysTheMaxMotionAndHoldsThePulse()
    {
        int clicked = 0;
        scene.Heart.MaxSpriteClicked += () => clicked++;
        ClickMax();
        // Below 100 a click on the heart must not raise MaxSpriteClicked.
        Assert.Equal(0, clicked);

        FillByDragging();
        Assert.Equal("HeartMax", HeartImage.sprite.name);
        // At 100 the heart shows the HeartMax sprite in plain white and the switch button appears.
        // A click then raises the event once, and the animator records a single Max state.
        Assert.Equal(Color.white, HeartImage.color);
        Assert.True(scene.MaxSwitchButton.activeSelf);
        ClickMax();
        Assert.Equal(1, clicked);
        Assert.Equal(new[] { "Max" }, scene.Controller.GetCurrentModelAnimator().playedStates);
        Run(30);
        // 30 steps after the MAX click, the heart scale is held at exactly 1.
        Assert.Equal(1f, scene.Heart.transform.localScale.x);

        // Dropping to 50 restores the normal sprite and hides the switch button within two steps.
        scene.Gauge.SetHealth(50f);
        Run(2);
        Assert.Equal("HeartNormal", HeartImage.sprite.name);
        Assert.False(scene.MaxSwitchButton.activeSelf);
    }

    [Fact]
    public void AModelLoadRestoresTheHeartbeatsNormalState()
    {
        FillByDragging();
        ClickMax();
        scene.Gauge.SetHealth(0f);
        // A direct load restores the normal heart immediately, with no steps run after the call.
        scene.Controller.LoadModelById("ModelB");
        Assert.Equal("HeartNormal", HeartImage.sprite.name);
        Assert.False(scene.MaxSwitchButton.activeSelf);
    }

    [Fact]
    public void ThePulseStartsAfterItsDelayOnAMaxClickAndStopsOnAModelLoad()
    {
        FillByDragging();
        ClickMax();
        // A MAX click first puts the pulse in a waiting state. After 160 steps it is pulsing, and
        // the panel scale peaks between 1.04 and 1.10.
        Assert.True(scene.Pulse.IsWaitingToStart);
        Assert.False(scene.Pulse.IsPulsing);
        Run(160);
        Assert.True(scene.Pulse.IsPulsing);
        float largest = 1f;
        for (int i = 0; i < 40; i++) { Run(1); largest = Mathf.Max(largest, Panel.localScale.x); }
        Assert.InRange(largest, 1.04f, 1.10f);

        // The switch stops the pulse and returns the panel to unit scale.
        SwitchTo(1);
        Assert.False(scene.Pulse.IsPulsing);
        Assert.Equal(Vector3.one, Panel.localScale);

        // From idle, Toggle arms the wait, and a second Toggle cancels it before pulsing starts.
        scene.Pulse.Toggle();
        Assert.True(scene.Pulse.IsWaitingToStart);
        scene.Pulse.Toggle();
        Assert.False(scene.Pulse.IsWaitingToStart);
        Assert.False(scene.Pulse.IsPulsing);
    }

    [Fact]
    public void TheGaugeSlidesPastTheNearestEdgeOnAMaxClickAndSnapsBackOnALoad()
    {
        FillByDragging();
        ClickMax();
        Assert.True(scene.GaugeSlide.IsSlidOut);
        var corners = new Vector3[4];
        Panel.GetWorldCorners(corners);
        // corners[2] is the top-right corner from GetWorldCorners. Its x below 0 puts the whole
        // panel left of world x = 0.
        Assert.True(corners[2].x < 0f);

        SwitchTo(1);
        Assert.False(scene.GaugeSlide.IsSlidOut);
        // The switch snaps the panel back to its resting anchored position of (40, 0).
        Assert.Equal(new Vector2(40f, 0f), Panel.anchoredPosition);

        scene.GaugeSlide.Toggle();
        Run(30);
        // Toggle slides the panel beyond -200, and SlideIn returns it to (40, 0).
        Assert.True(Panel.anchoredPosition.x < -200f);
        scene.GaugeSlide.SlideIn();
        Run(30);
        Assert.Equal(new Vector2(40f, 0f), Panel.anchoredPosition);
    }
}
