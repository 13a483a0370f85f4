/*
 * Checks S_Live2DController's loading by ID against the registry. It does not use the SceneTest
 * base: each test builds its own DemoScene and advances the engine with EngineHost.Step at 1/60
 * second. The first step loads the registry's first entry and wires up its raycaster, look
 * controller, animator, eye blink and mouth input. The later tests load by ID directly and check
 * case handling, scale and position, the empty-ID refusal and the unknown-ID failure.
 */
using System.Linq;
using Live2D.Cubism.Core;
using Live2D.Cubism.Framework.LookAt;
using Live2D.Cubism.Framework.MouthMovement;
using Live2D.Cubism.Framework.Raycasting;
using Live2D.Cubism.Framework;
using UnityEngine;
using Xunit;

/// <summary>S_Live2DController loads a model by ID from the registry.</summary>
public class LoadModelTests
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets a fresh scene.
    /// </summary>
    readonly DemoScene scene = DemoScene.Build();

    [Fact]
    public void StartLoadsTheRegistryModelAndWiresItUp()
    {
        int loaded = 0;
        scene.Controller.ModelLoaded += c => loaded++;
        // One step is expected to load the entry and raise ModelLoaded exactly once.
        EngineHost.Step(1f / 60f);

        var model = scene.Controller.CurrentModel;
        var entry = scene.Registry.models[0];
        Assert.True(scene.Controller.IsModelReady);
        Assert.Equal(1, loaded);
        Assert.Same(scene.Stage, model.transform.parent);
        Assert.Equal(entry.LocalPosition, model.transform.localPosition);
        Assert.Equal(new Vector3(1f, 1f, 1f), model.transform.localScale);
        Assert.NotNull(model.GetComponent<CubismRaycaster>());

        var look = model.GetComponent<CubismLookController>();
        // The look centre is ArtMesh278, and the look target is the drag component on
        // scene.Circle.
        Assert.Equal("ArtMesh278", look.Center.name);
        Assert.Same(scene.Circle.GetComponent<DragScreenToParam>(), look.Target);
        Assert.NotNull(look.GetComponent<MyCubismLookDragDeltaReader>());
        Assert.Same(entry.AnimatorController, model.GetComponent<Animator>().runtimeAnimatorController);
        Assert.Equal(entry.AutoEyeBlinkMean, model.GetComponent<CubismAutoEyeBlinkInput>().Mean);
        Assert.Same(scene.Audio.VoiceAudioSource, model.GetComponent<CubismAudioMouthInput>().AudioInput);

        // Only the entry's target drawables get a CubismRaycastable. ArtMesh278, the look centre,
        // gets none.
        Assert.Equal(new[] { "HeadTouch", "BodyTouch" }, entry.TargetDrawables.Select(d => d.name));
        Assert.All(entry.TargetDrawables, d => Assert.NotNull(d.GetComponent<CubismRaycastable>()));
        Assert.Null(model.transform.Find("Drawables/ArtMesh278").GetComponent<CubismRaycastable>());
        var angleY = scene.Parameter("ParamAngleY").GetComponent<CubismLookParameter>();
        Assert.Equal(30f, angleY.Factor);
        Assert.Equal(CubismLookAxis.Y, angleY.Axis);
        // The first look group's hover object is the first target drawable, HeadTouch.
        Assert.Same(entry.TargetDrawables[0].gameObject, entry.LookParamGroups[0].HoverAttachedObject);
    }

    [Fact]
    public void EntryScaleAndPositionComeFromTheRegistry()
    {
        EngineHost.Step(1f / 60f);
        // The lower-case "modelb" still loads ModelB, so the lookup ignores case. The entry
        // supplies scale 1.2 in x and y, with z left at 1.
        scene.Controller.LoadModelById("modelb");
        var model = scene.Controller.CurrentModel;
        Assert.Equal("ModelB(Clone)", model.name);
        Assert.Equal(new Vector3(1.2f, 1.2f, 1f), model.transform.localScale);
        Assert.Equal(new Vector3(0f, -2.5f, 0f), model.transform.localPosition);
    }

    [Fact]
    public void EmptyIdIsRefusedAndTheCurrentModelStays()
    {
        EngineHost.Step(1f / 60f);
        var current = scene.Controller.CurrentModel;
        using var log = new LogCapture();
        // The empty ID is rejected with a logged error, and the loaded model and ready flag stay
        // as they were.
        scene.Controller.LoadModelById("");
        Assert.True(log.Has(LogType.Error, "Model ID が未設定または空です"));
        Assert.Same(current, scene.Controller.CurrentModel);
        Assert.True(scene.Controller.IsModelReady);
    }

    [Fact]
    public void UnknownIdLogsItsErrorAndLoadsNothing()
    {
        EngineHost.Step(1f / 60f);
        var old = scene.Controller.CurrentModel;
        int loaded = 0;
        scene.Controller.ModelLoaded += c => loaded++;
        using var log = new LogCapture();
        // The old model is removed before the prefab lookup fails. Nothing is current afterwards,
        // the old object compares equal to null as a destroyed Unity object, and ModelLoaded is
        // never raised.
        scene.Controller.LoadModelById("NoSuchModel");
        EngineHost.Step(1f / 60f);
        Assert.True(log.Has(LogType.Error, "'NoSuchModel' のプレハブ取得に失敗しました"));
        Assert.False(scene.Controller.IsModelReady);
        Assert.Null(scene.Controller.CurrentModel);
        Assert.True(old == null);
        Assert.Equal(0, loaded);
    }
}
