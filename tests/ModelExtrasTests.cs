/*
 * Covers the extra components on the current model. Live2DExpressionLayerMixer layers expressions
 * with fades and weights, Live2DVisibilityWaiter signals the first time the model is seen,
 * PhysicsStabilizer settles physics once, and a click warps a UI marker and a world ball. The
 * expression tests read ParamMouthOpenY and ParamCheek after stepping. Their expected values
 * encode the blend: an overwrite value lerps from the value below by weight, an additive value is
 * added scaled by weight, and a stopped layer fades back to what lies underneath.
 */
using Live2D.Cubism.Framework;
using Live2D.Cubism.Framework.Expression;
using Live2D.Cubism.Framework.Physics;
using UnityEngine;
using Xunit;

/// <summary>Expression layers, visibility wait, physics settle and click warp.</summary>
public class ModelExtrasTests : SceneTest
{
    GameObject Model => scene.Controller.CurrentModel;
    Live2DExpressionLayerMixer Mixer => Model.GetComponent<Live2DExpressionLayerMixer>();
    float Mouth => scene.Parameter("ParamMouthOpenY").Value;
    float Cheek => scene.Parameter("ParamCheek").Value;

    [Fact]
    public void ExpressionsFadeInOnLayersAndFadeOutWhenStopped()
    {
        Assert.True(Mixer.HasUpdateController);
        // The returned layer handle, 1 here, is what StopExpression and SetLayerWeight take.
        int smile = Mixer.PlayExpressionFromList(0);
        Assert.Equal(1, smile);
        Run(15);
        Assert.InRange(Mouth, 0.2f, 0.8f);
        Run(30);
        Assert.Equal(1f, Mouth, 3);
        Run(30);
        Assert.Equal(0.5f, Cheek, 3);

        // After the fade-out the layer is removed, so SetLayerWeight fails. One step later both
        // parameters are back at 0.
        Assert.True(Mixer.StopExpression(smile));
        Run(40);
        Assert.False(Mixer.SetLayerWeight(smile, 1f));
        Run(1);
        Assert.Equal(0f, Mouth);
        Assert.Equal(0f, Cheek);
    }

    [Fact]
    public void TheOnlyLayerBlendsByItsWeightAndFadesOutOverItsRestingValues()
    {
        scene.Parameter("ParamMouthOpenY").Value = 0.8f;
        scene.Parameter("ParamCheek").Value = 0.1f;
        int smile = Mixer.PlayExpressionFromList(0, 0.4f);
        Run(60);
        // Worked numbers at weight 0.4 from resting values 0.8 and 0.1: the mouth overwrites to
        // 0.8 + (1 - 0.8) * 0.4 = 0.88, and the cheek adds 0.1 + 0.5 * 0.4 = 0.3.
        Assert.Equal(0.88f, Mouth, 3);
        Assert.Equal(0.3f, Cheek, 3);

        Mixer.SetLayerWeight(smile, 1f);
        Mixer.StopExpression(smile);
        Run(15);
        // Halfway through the fade-out at weight 1, the mouth reads (1 + 0.8) / 2 = 0.9 and the
        // cheek reads (0.6 + 0.1) / 2 = 0.35.
        Assert.Equal(0.9f, Mouth, 2);
        Assert.Equal(0.35f, Cheek, 2);
        Run(20);
        Assert.Equal(0.8f, Mouth, 3);
        Assert.Equal(0.1f, Cheek, 3);

        Mixer.ExpressionsList.CubismExpressionObjects[0].FadeInTime = 0f;
        Mixer.SyncExp3SettingsWithExpressionList();
        // Even with an instant fade-in, a disabled list entry leaves the mouth at its resting 0.8.
        Mixer.Exp3Settings[0].Enabled = false;
        Mixer.PlayExpressionFromList(0);
        Run(10);
        Assert.Equal(0.8f, Mouth, 3);
    }

    [Fact]
    public void LaterLayersBlendOverEarlierOnesByTheirWeight()
    {
        Mixer.PlayExpressionFromList(0);
        int pout = Mixer.PlayExpressionFromList(1, 0.5f);
        Run(60);
        // The pout overwrites the smile's cheek of 0.5 with 0.2 at half weight: 0.5 + (0.2 - 0.5)
        // * 0.5 = 0.35. At full weight it reads 0.2.
        Assert.Equal(0.35f, Cheek, 3);
        Mixer.SetLayerWeight(pout, 1f);
        Run(1);
        Assert.Equal(0.2f, Cheek, 3);

        var blush = ScriptableObject.CreateInstance<CubismExpressionData>();
        blush.Parameters = new[] { new SerializableExpressionParameter { Id = "ParamCheek", Value = 0.2f, Blend = CubismParameterBlendMode.Additive } };
        Mixer.StopAllExpressions(0f);
        Mixer.PlayExpressionFromList(0);
        Mixer.PlayExpression(blush, 0.5f);
        Run(90);
        Assert.Equal(0.5f, Mouth, 3);
        Assert.Equal(0.35f, Cheek, 3);
    }

    [Fact]
    public void ADisabledListEntryFadesItsLayerOutWhileItKeepsPlaying()
    {
        int smile = Mixer.PlayExpressionFromList(0);
        Run(60);
        // Disabling the entry fades the output to 0 but keeps the layer, so SetLayerWeight still
        // succeeds.
        Mixer.Exp3Settings[0].Enabled = false;
        Run(70);
        Assert.Equal(0f, Mouth, 3);
        Assert.True(Mixer.SetLayerWeight(smile, 1f));
    }

    [Fact]
    public void TheLegacyPathAddsAndOverwritesByFadeWeight()
    {
        Mixer.UseLegacyBlendCalculation = true;
        int smile = Mixer.PlayExpressionFromList(0);
        Run(60);
        Assert.Equal(1f, Mouth, 3);
        Assert.Equal(0.5f, Cheek, 3);
        Mixer.SetLayerWeight(smile, 0.4f);
        Run(1);
        // On the legacy path, weight 0.4 scales the mouth from 0 to 0.4, and
        // StopAllExpressions(0f) clears it in one step.
        Assert.Equal(0.4f, Mouth, 3);
        Mixer.StopAllExpressions(0f);
        Run(1);
        Assert.Equal(0f, Mouth);
    }

    [Fact]
    public void WithoutAnUpdateControllerTheMixerRunsFromItsOwnLateUpdate()
    {
        Mixer.enabled = false;
        Object.DestroyImmediate(Model.GetComponent<CubismUpdateController>());
        // The mixer is switched off and on around the destroy, so it is enabled again once the
        // update controller is gone.
        Mixer.enabled = true;
        Assert.False(Mixer.HasUpdateController);
        Mixer.PlayExpressionFromList(0);
        Run(60);
        Assert.Equal(1f, Mouth, 3);
        // ClearAllExpressions removes every layer at once, so layer 1 no longer exists.
        Mixer.ClearAllExpressions();
        Assert.False(Mixer.SetLayerWeight(1, 1f));
    }

    [Fact]
    public void TheWaiterRaisesOnceWhenTheModelIsSeen()
    {
        var waiter = Model.GetComponent<Live2DVisibilityWaiter>();
        int seen = 0;
        waiter.OnVisibleOnce += () => seen++;
        waiter.StartCoroutine(waiter.WaitUntilVisible());
        // Two concurrent waits still raise OnVisibleOnce only once.
        waiter.StartCoroutine(waiter.WaitUntilVisible());
        Run(2);
        Assert.True(waiter.IsVisible);
        Assert.Equal(1, seen);
    }

    [Fact]
    public void TheWaiterEndsQuietlyWhenNothingIsSeenBeforeTheTimeout()
    {
        scene.Camera.transform.position = new Vector3(100f, 0f, -10f);
        var waiter = Model.GetComponent<Live2DVisibilityWaiter>();
        int seen = 0;
        waiter.OnVisibleOnce += () => seen++;
        waiter.StartCoroutine(waiter.WaitUntilVisible());
        // With the camera 100 units away, the wait runs out. Bringing the camera back afterwards
        // does not raise the event.
        Run(150);
        scene.Camera.transform.position = new Vector3(0f, 0f, -10f);
        Run(5);
        Assert.False(waiter.IsVisible);
        Assert.Equal(0, seen);
    }

    [Fact]
    public void PhysicsIsSettledExactlyOnceThroughTheUpdateControllerOrOnItsOwn()
    {
        Run(30);
        // On the model the stabiliser runs through the update controller, and on a bare object on
        // its own. Either way physics settles exactly once.
        Assert.Equal(1, Model.GetComponent<CubismPhysicsController>().StabilizationCount);
        Assert.True(Model.GetComponent<PhysicsStabilizer>().HasUpdateController);

        var plain = new GameObject("PlainModel", typeof(CubismPhysicsController), typeof(PhysicsStabilizer));
        Run(30);
        Assert.False(plain.GetComponent<PhysicsStabilizer>().HasUpdateController);
        Assert.Equal(1, plain.GetComponent<CubismPhysicsController>().StabilizationCount);
    }

    [Fact]
    public void AClickWarpsTheObjectsThereKeptInsideTheirBounds()
    {
        var marker = (RectTransform)scene.WarpMarker.transform;
        Click(new Vector2(1000f, 250f));
        // The marker's x is the click x minus 960, so 1000 gives 40. The ball is placed to sit
        // under the clicked screen point.
        Assert.Equal(new Vector2(40f, 50f), marker.anchoredPosition);
        Vector3 ball = scene.Camera.WorldToScreenPoint(scene.WarpBall.transform.position);
        Assert.Equal(1000f, ball.x, 2);
        Assert.Equal(250f, ball.y, 2);

        Click(new Vector2(5f, 1075f));
        // A click near the top-left corner clamps the marker to (-360, 110).
        Assert.Equal(new Vector2(-360f, 110f), marker.anchoredPosition);

        Mouse(new Vector2(1000f, 250f), true);
        // Dragging to x = 3000 also warps. The marker clamps to 360, and the ball stops at the
        // screen edge, 1920.
        Mouse(new Vector2(3000f, 250f), true);
        Assert.Equal(360f, marker.anchoredPosition.x);
        Assert.Equal(1920f, scene.Camera.WorldToScreenPoint(scene.WarpBall.transform.position).x, 2);
    }
}
