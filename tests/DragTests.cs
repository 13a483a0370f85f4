/*
 * Exercises the drag-to-look path on the demo scene. Pressing on a touch drawable selects it. The
 * DragScreenToParam on scene.Circle then turns screen motion into a look position from -1 to 1,
 * and the part's look factors and overrides apply until release. Expected numbers assume the 1920
 * by 1080 screen that the constants below imply. Other tests cover the nearest-hit rule, the press
 * threshold, clamping at the edge, click logging, and the centre displays recorded in GUI.drawn.
 */
using Live2D.Cubism.Framework.LookAt;
using UnityEngine;
using Xunit;

/// <summary>Dragging a touch part, click logging and the centre displays.</summary>
public class DragTests : SceneTest
{
    /// <summary>
    /// Looked up on every access, so it always reads whichever component is on scene.Circle at that
    /// moment.
    /// </summary>
    DragScreenToParam Drag3 => scene.Circle.GetComponent<DragScreenToParam>();
    /// <summary>
    /// Reads the look factor of the named parameter. A dragged part sets these factors, and release
    /// is expected to put them back to zero.
    /// </summary>
    float Factor(string id) => scene.Parameter(id).GetComponent<CubismLookParameter>().Factor;

    [Fact]
    public void DraggingAPartTurnsTheModelAndReleaseLetsGo()
    {
        Vector2 head = scene.ScreenPointOf("HeadTouch");
        // Worked numbers: a 240 by 120 pixel drag gives a look position of 240/1920*2 = 0.25 and
        // 120/1080*2 ≈ 0.222, which the asserts below check.
        Drag(head, head + new Vector2(240f, 120f));

        Assert.Equal("HeadTouch", Drag3.ActiveDrawableName);
        // HeadTouch sets the AngleX and AngleY factors to 30 and 15 and leaves the body angle at
        // zero, unlike BodyTouch in the next test.
        Assert.Equal(30f, Factor("ParamAngleX"), 2);
        Assert.Equal(15f, Factor("ParamAngleY"), 2);
        Assert.Equal(0f, Factor("ParamBodyAngleX"), 2);
        var reader = scene.Controller.CurrentModel.GetComponent<MyCubismLookDragDeltaReader>();
        // The reader reports the raw vertical drag in pixels, 120 here, not the normalised value.
        Assert.Equal(120f, reader.DragDeltaYPixels, 2);
        Assert.Equal(240f / 1920f * 2f, Drag3.GetPosition().x, 2);
        Assert.Equal(120f / 1080f * 2f, Drag3.GetPosition().y, 2);
        // The parameter follows factor times position: 30 * 0.25 = 7.5, compared to one decimal
        // place.
        Assert.Equal(30f * Drag3.GetPosition().x, scene.Parameter("ParamAngleX").Value, 1);

        // Releasing clears the active drawable, the factors and the reader's pixel delta together.
        Mouse(head + new Vector2(240f, 120f), false, 60);
        Assert.Null(Drag3.ActiveDrawableName);
        Assert.Equal(0f, Factor("ParamAngleX"), 2);
        Assert.Equal(0f, reader.DragDeltaYPixels);
    }

    [Fact]
    public void ThePartsOverridesAreWrittenWhileDraggingAndEasedOutAfter()
    {
        Vector2 body = scene.ScreenPointOf("BodyTouch");
        Mouse(body, true);
        Mouse(body - new Vector2(0f, 20f), true, 2);
        var overrider = scene.Controller.CurrentModel.GetComponent<LastParameterOverrider>();
        // Sampled two moves into the press, the weight must lie strictly between 0 and 1, so it
        // rises gradually instead of jumping.
        float early = overrider.ContinuousWeight;
        Mouse(body - new Vector2(0f, 20f), true, 40);
        Assert.InRange(early, 0.01f, 0.99f);
        // At full weight the overrider holds ParamCheek at 1, and BodyTouch sets the body angle
        // factor to 10.
        Assert.Equal(1f, overrider.ContinuousWeight);
        Assert.Equal(1f, scene.Parameter("ParamCheek").Value, 3);
        Assert.Equal(10f, Factor("ParamBodyAngleX"), 2);

        // After release the weight eases back to 0, and ParamCheek follows it to 0.
        Mouse(body - new Vector2(0f, 20f), false, 40);
        Assert.Equal(0f, overrider.ContinuousWeight);
        Assert.Equal(0f, scene.Parameter("ParamCheek").Value, 3);
    }

    [Fact]
    public void TheNearestHitPartWins()
    {
        var drawables = scene.Controller.CurrentModel.transform.Find("Drawables");
        var body = drawables.Find("BodyTouch");
        // BodyTouch gets HeadTouch's vertices and is moved to z = -1, so both drawables are hit at
        // the head point. The expected winner is BodyTouch, the moved one.
        body.GetComponent<Live2D.Cubism.Core.CubismDrawable>().VertexPositions = drawables.Find("HeadTouch").GetComponent<Live2D.Cubism.Core.CubismDrawable>().VertexPositions;
        body.localPosition = new Vector3(0f, 0f, -1f);
        Mouse(scene.ScreenPointOf("HeadTouch"), true, 2);
        Assert.Equal("BodyTouch", Drag3.ActiveDrawableName);
    }

    [Fact]
    public void APressOffTheModelOrBelowTheThresholdMovesNothing()
    {
        // A drag that starts at (100, 100), off the model, leaves dragging disallowed and every
        // output at zero.
        Drag(new Vector2(100f, 100f), new Vector2(400f, 300f));
        Assert.False(Drag3.IsDragAllowed);
        Assert.Null(Drag3.ActiveDrawableName);
        Assert.Equal(0f, Drag3.DragDeltaXPixels);
        Assert.Equal(0f, scene.Parameter("ParamAngleX").Value);
        Mouse(new Vector2(400f, 300f), false);

        Vector2 head = scene.ScreenPointOf("HeadTouch");
        // A 4 by 3 pixel move is 5 pixels long. Dragging is allowed, but the move stays below the
        // threshold, so no delta is recorded.
        Drag(head, head + new Vector2(4f, 3f));
        Assert.True(Drag3.IsDragAllowed);
        Assert.False(Drag3.IsDragging);
        Assert.Equal(0f, Drag3.DragDeltaXPixels);
    }

    [Fact]
    public void TheLookPositionStopsAtTheScreenEdge()
    {
        Vector2 head = scene.ScreenPointOf("HeadTouch");
        // 1500 pixels right is 1500/1920*2 ≈ 1.56, and 1200 pixels down is ≈ -2.22. Both lie past
        // the screen edge, so the position clamps to 1 and -1.
        Drag(head, head + new Vector2(1500f, -1200f), 30, 60);
        Assert.Equal(1f, Drag3.GetPosition().x, 2);
        Assert.Equal(-1f, Drag3.GetPosition().y, 2);
    }

    [Fact]
    public void AClickLogsTheDrawablesUnderItAndNothingOffTheModel()
    {
        using var log = new LogCapture();
        Click(new Vector2(100f, 100f));
        // Checked by prefix, so off the model no hit line of any kind may appear.
        Assert.False(log.Has(LogType.Log, "CubismRaycaster hit"));
        Click(scene.ScreenPointOf("HeadTouch"));
        Assert.True(log.Has(LogType.Log, "CubismRaycaster hit: HeadTouch"));
    }

    [Fact]
    public void TheCentreDisplaysDrawAtTheTargetAndTheModelsBoundsCentre()
    {
        Run(1);
        Assert.Contains(GUI.drawn, d => d.kind == "Label" && d.content == "World: (0.000, 0.000, 0.000)");
        // The 48 pixel target texture is centred on x = 960, half the screen width, so its left
        // edge is 936. The label below starts 12 pixels right of centre.
        Assert.Contains(GUI.drawn, d => d.kind == "Texture" && d.rect.x == 960f - 24f && d.rect.y == 540f && d.rect.width == 48f);
        Assert.Contains(GUI.drawn, d => d.kind == "Label" && d.content == "Center" && d.rect.x == 972f);
        var centre = scene.Controller.CurrentModel.GetComponent<CubismModelCenterDisplay>();
        // The model's bounds centre is expected at y = 2.5 in world space.
        Assert.Equal(new Vector3(0f, 2.5f, 0f), centre.Center);
    }
}
