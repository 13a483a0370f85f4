/*
 * Tests the screen overlays on the demo scene. The circle mask cuts holes at the target parts'
 * screen centres after a model switch, and the centre logger supplies those centres. The
 * diff-image buttons toggle animator layers, the portrait shows a hover highlight, and the cutout
 * renders through a stencil copy of its material. Mask checks read shader properties back from the
 * material. Hole centres are normalised by screen width and height, and the radius by height.
 */
using Live2D.Cubism.Core;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>The circle mask, the diff-image buttons, the hover highlight and the cutout mask.</summary>
public class OverlayTests : SceneTest
{
    Image MaskImage => scene.CircleMask.GetComponent<Image>();
    Material MaskMaterial => MaskImage.material;
    Animator CurrentAnimator => scene.Controller.GetCurrentModelAnimator();

    [Fact]
    public void AfterASwitchTheCircleMaskOpensHolesAtTheTargetPartsAndFades()
    {
        ClickModelButton(1);
        // Steps one frame at a time, for at most 200 steps, until the mask appears after the
        // switch.
        for (int i = 0; i < 200 && !MaskImage.enabled; i++) Run(1);
        Assert.True(MaskImage.enabled);
        Assert.Equal(2, MaskMaterial.GetInt("_HoleCount"));
        Vector4[] holes = MaskMaterial.GetVectorArray("_HoleCenters");
        // The centre array has room for 8 entries, while _HoleCount is 2 for the two target parts.
        Assert.Equal(8, holes.Length);
        Vector2 head = scene.ScreenPointOf("HeadTouch");
        Assert.Equal(head.x / 1920f, holes[0].x, 3);
        Assert.Equal(head.y / 1080f, holes[0].y, 3);
        // A 50 pixel radius normalised by the 1080 pixel height.
        Assert.Equal(50f / 1080f, MaskMaterial.GetFloat("_HoleRadius"), 4);

        Run(40);
        // The overlay is fully opaque 40 steps after the mask appears. After 120 more it has faded
        // to 0 and the image is off.
        Assert.Equal(1f, MaskMaterial.GetColor("_OverlayColor").a, 3);
        Run(120);
        Assert.False(MaskImage.enabled);
        Assert.Equal(0f, MaskMaterial.GetColor("_OverlayColor").a, 3);
    }

    [Fact]
    public void WithNoCentresTheMaskStaysHidden()
    {
        // With no centre logger there are no centres, so the mask never turns on and no holes are
        // set.
        scene.CircleMask.centerLogger = null;
        scene.CircleMask.PlayOnceFromButton();
        Run(5);
        Assert.False(MaskImage.enabled);
        Assert.Equal(0, MaskMaterial.GetInt("_HoleCount"));
    }

    [Fact]
    public void TheLoggerGivesVertexAverageCentresAndDrawsItsMarkers()
    {
        Assert.True(scene.CenterLogger.TryGetDrawableCenterWorldPoint("BodyTouch", out Vector3 world));
        // BodyTouch's centre, the average of its vertices, is (0, -0.5, 0).
        Assert.Equal(new Vector3(0f, -0.5f, 0f), world);
        Assert.True(scene.CenterLogger.TryGetAllCentersScreenPoints(scene.Camera, out Vector2[] points));
        Assert.Equal(new[] { scene.ScreenPointOf("HeadTouch"), scene.ScreenPointOf("BodyTouch") }, points);
        Assert.True(scene.CenterLogger.TryGetDrawableCenterCanvasPoint("HeadTouch", scene.Camera, scene.Canvas, null, out Vector2 canvasPoint));
        // HeadTouch's canvas point is (0, 216), with the camera and the null argument passed
        // through.
        Assert.Equal(new Vector2(0f, 216f), canvasPoint);
        Assert.False(scene.CenterLogger.TryGetDrawableCenterWorldPoint("NoSuchPart", out _));
        Run(1);
        // Markers are drawn at x - 3 and at 1080 - y, because GUI rects measure y downward from
        // the top of the screen.
        Assert.Contains(GUI.drawn, d => d.kind == "Texture" && d.content == "UnityWhite" && d.rect.x == points[0].x - 3f && d.rect.y == 1080f - points[0].y);
    }

    [Fact]
    public void DiffButtonsToggleTheirAnimatorLayerAndAreReplacedOnASwitch()
    {
        Assert.Equal(new[] { "EquipImage_0", "EquipImage_1" }, new[] { scene.DiffPanel.GetChild(0).name, scene.DiffPanel.GetChild(1).name });
        Assert.Equal("ModelA_coat", scene.DiffPanel.GetChild(0).GetComponent<RawImage>().texture.name);
        Assert.Equal(225f, scene.DiffPanel.rect.height, 2);
        var corners = new Vector3[4];
        scene.DiffPanel.GetWorldCorners(corners);
        // The panel is 225 high, and its top-left corner sits at y = 1060, 20 pixels below the top
        // of the screen.
        Assert.Equal(1060f, corners[1].y, 2);

        int coat = CurrentAnimator.GetLayerIndex("Coat");
        Click(DemoScene.ScreenPointOf(scene.DiffPanel.GetChild(0)));
        // Clicking the first image toggles the Coat layer weight between 1 and 0.
        Assert.Equal(1f, CurrentAnimator.GetLayerWeight(coat));
        Click(DemoScene.ScreenPointOf(scene.DiffPanel.GetChild(0)));
        Assert.Equal(0f, CurrentAnimator.GetLayerWeight(coat));

        using var log = new LogCapture();
        Click(DemoScene.ScreenPointOf(scene.DiffPanel.GetChild(1)));
        // The second button's Hat layer is missing from the animator, which logs a warning.
        Assert.True(log.Has(LogType.Warning, "レイヤー 'Hat' が見つかりません"));

        ClickModelButton(1);
        Run(120);
        Assert.Equal(2, scene.DiffPanel.childCount);
        // After the switch the panel is rebuilt with two buttons showing ModelB's texture.
        Assert.Equal("ModelB_coat", scene.DiffPanel.GetChild(0).GetComponent<RawImage>().texture.name);
    }

    [Fact]
    public void HoveringLightsTheShownImageAndFollowsItWhenItChanges()
    {
        Mouse(DemoScene.ScreenPointOf(scene.Portrait), false, 10);
        var overlay = scene.Portrait.transform.Find("FaceNormal/HoverColorOverlay").GetComponent<Image>();
        Assert.True(overlay.enabled);
        // The highlight shows at alpha 0.35 and is not a raycast target, so it does not block
        // input to the portrait.
        Assert.Equal(0.35f, overlay.color.a, 3);
        Assert.False(overlay.raycastTarget);

        Mouse(new Vector2(900f, 900f), false, 10);
        Assert.False(overlay.enabled);
        Assert.Equal(0f, overlay.color.a);

        // Swapping the active child moves the highlight under FaceSmile and copies FaceSmile's
        // sprite after one step.
        scene.Portrait.transform.Find("FaceNormal").gameObject.SetActive(false);
        scene.Portrait.transform.Find("FaceSmile").gameObject.SetActive(true);
        Run(1);
        Assert.Equal("FaceSmile", overlay.transform.parent.name);
        Assert.Equal("FaceSmile", overlay.sprite.name);
    }

    [Fact]
    public void TheCutoutRendersWithItsOwnNotEqualStencilCopyUntilDestroyed()
    {
        Material rendering = scene.Cutout.materialForRendering;
        // The rendering material is a separate copy with stencil comparison NotEqual, while the
        // assigned material keeps 0. Later calls return the same copy.
        Assert.NotSame(scene.Cutout.material, rendering);
        Assert.Equal((int)UnityEngine.Rendering.CompareFunction.NotEqual, rendering.GetInt("_StencilComp"));
        Assert.Equal(0, scene.Cutout.material.GetInt("_StencilComp"));
        Assert.Same(rendering, scene.Cutout.materialForRendering);
        // Destroying the object destroys that copy too, which shows after one step.
        Object.Destroy(scene.Cutout.gameObject);
        Run(1);
        Assert.True(rendering == null);
    }
}
