using System;
using System.Globalization;
using UnityEngine;

/// <summary>
/// The start: builds the scene, lets S_Live2DController load the first model, feeds a short mouse session and
/// prints the log as it goes.
/// </summary>
public static class Program
{
    const float Frame = 1f / 60f;

    public static void Main()
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        var scene = DemoScene.Build();
        Console.WriteLine("== frame 1: S_Live2DController.Start loads the model");
        EngineHost.Step(Frame);
        Run(scene, 2);

        Console.WriteLine("== before any press");
        Report(scene);
        Vector2 head = scene.ScreenPointOf("HeadTouch");
        Console.WriteLine($"== press on HeadTouch at {head}");
        Press(scene, head, true, 1);
        Report(scene);
        Console.WriteLine("== drag 240 px right and 120 px up");
        for (int i = 1; i <= 12; i++) Press(scene, head + new Vector2(20f * i, 10f * i), true, 1);
        Press(scene, head + new Vector2(240f, 120f), true, 20);
        Report(scene);
        Console.WriteLine("== release");
        Press(scene, head + new Vector2(240f, 120f), false, 40);
        Report(scene);

        Vector2 body = scene.ScreenPointOf("BodyTouch");
        Console.WriteLine($"== press on BodyTouch at {body} and drag 150 px down: its override writes ParamCheek");
        Press(scene, body, true, 1);
        for (int i = 1; i <= 10; i++) Press(scene, body - new Vector2(0f, 15f * i), true, 1);
        Press(scene, body - new Vector2(0f, 150f), true, 20);
        Report(scene);
        Console.WriteLine("== release");
        Press(scene, body - new Vector2(0f, 150f), false, 40);
        Report(scene);

        Console.WriteLine("== rub HeadTouch up and down: drag voices and effects");
        Press(scene, head, true, 1);
        for (int round = 0; round < 3; round++)
        {
            for (int i = 1; i <= 6; i++) Press(scene, head + new Vector2(0f, 20f * i), true, 1);
            Press(scene, head + new Vector2(0f, 120f), true, 40);
            for (int i = 5; i >= 0; i--) Press(scene, head + new Vector2(0f, 20f * i), true, 1);
            Press(scene, head, true, 40);
        }
        Press(scene, head, false, 1);
        ReportSounds(scene);

        Console.WriteLine("== the model's motion raises the event 'Greeting' (as Unity delivers animation events)");
        scene.Controller.GetCurrentModelAnimator().gameObject.SendMessage(MotionEventSoundReceiver.EventMethodName, "Greeting");
        Run(scene, 40);
        ReportSounds(scene);

        Console.WriteLine("== click on empty space, then on HeadTouch");
        Press(scene, new Vector2(100f, 100f), true, 1);
        Press(scene, new Vector2(100f, 100f), false, 1);
        Press(scene, head, true, 1);
        Press(scene, head, false, 1);
        Console.WriteLine("== open the menu, click the locked ModelC, then switch to ModelB");
        Click(scene, DemoScene.ScreenPointOf(scene.MenuToggle));
        Run(scene, 40);
        ReportMenu(scene);
        Click(scene, DemoScene.ScreenPointOf(scene.ModelButtons[2]));
        Click(scene, DemoScene.ScreenPointOf(scene.ModelButtons[1]));
        for (int i = 0; i < 6; i++)
        {
            Run(scene, 15);
            Console.WriteLine($"   t={Time.time:F2}s wipe scale={scene.Wipe.blackCircleRect.localScale.x:F1} logo={(scene.Wipe.GetComponentInChildren<SpriteRenderer>(true).sprite?.name ?? "none")} model={scene.Controller.modelId}");
        }
        Run(scene, 30);
        ReportMenu(scene);

        Console.WriteLine("== rub the health-flagged BodyTouch until the gauge is full");
        body = scene.ScreenPointOf("BodyTouch");
        Press(scene, body, true, 1);
        for (int i = 1; i <= 60 && scene.Gauge.CurrentHealth < scene.Gauge.MaxHealth; i++)
        {
            Press(scene, body + new Vector2(0f, i % 2 == 0 ? 100f : -100f), true, 1);
            if (i % 15 == 0) ReportGauge(scene);
        }
        Press(scene, body, false, 2);
        ReportGauge(scene);
        Console.WriteLine("== click the MAX heart");
        Click(scene, DemoScene.ScreenPointOf(scene.Heart));
        Run(scene, 30);
        ReportGauge(scene);
        Run(scene, 200);
        ReportGauge(scene);
        Console.WriteLine("== switch back to ModelA from the menu");
        Click(scene, DemoScene.ScreenPointOf(scene.MenuToggle));
        Run(scene, 40);
        Click(scene, DemoScene.ScreenPointOf(scene.ModelButtons[0]));
        Run(scene, 120);
        ReportGauge(scene);

        Console.WriteLine("== after the switch the circle mask opened holes at the target parts");
        var maskMaterial = scene.CircleMask.GetComponent<UnityEngine.UI.Image>().material;
        Console.WriteLine($"   holes={maskMaterial.GetInt("_HoleCount")} centres=[{string.Join(", ", Array.ConvertAll(maskMaterial.GetVectorArray("_HoleCenters") ?? new Vector4[0], v => v.ToString()))}]");
        Console.WriteLine($"   diff buttons: {string.Join(", ", Array.ConvertAll(scene.DiffPanel.GetComponentsInChildren<ChangeEquipImageButton>(), b => $"{b.name} ({b.GetComponent<UnityEngine.UI.RawImage>().texture.name})"))} panel height={scene.DiffPanel.rect.height:F0}");
        var coat = scene.DiffPanel.GetChild(0).GetComponent<UnityEngine.UI.Button>();
        Click(scene, DemoScene.ScreenPointOf(coat));
        var animator = scene.Controller.GetCurrentModelAnimator();
        Console.WriteLine($"   clicked {coat.name}: Coat layer weight={animator.GetLayerWeight(animator.GetLayerIndex("Coat"))}");
        Click(scene, DemoScene.ScreenPointOf(scene.DiffPanel.GetChild(1)));

        Console.WriteLine("== hover the portrait");
        Press(scene, DemoScene.ScreenPointOf(scene.Portrait), false, 10);
        var overlay = scene.Portrait.transform.Find("FaceNormal/HoverColorOverlay").GetComponent<UnityEngine.UI.Image>();
        Console.WriteLine($"   overlay alpha={overlay.color.a:F2} shown={overlay.enabled}");
        Press(scene, new Vector2(900f, 900f), false, 10);
        Console.WriteLine($"   after leaving: overlay alpha={overlay.color.a:F2} shown={overlay.enabled}");

        Console.WriteLine("== the new model: physics settled once, wait until it is seen, play expressions on layers");
        var model = scene.Controller.CurrentModel;
        Console.WriteLine($"   physics stabilizations: {model.GetComponent<Live2D.Cubism.Framework.Physics.CubismPhysicsController>().StabilizationCount}");
        var waiter = model.GetComponent<Live2DVisibilityWaiter>();
        waiter.OnVisibleOnce += () => Console.WriteLine($"   the model is visible (t={Time.time:F2}s)");
        waiter.StartCoroutine(waiter.WaitUntilVisible());
        Run(scene, 2);
        var mixer = model.GetComponent<Live2D.Cubism.Framework.Expression.Live2DExpressionLayerMixer>();
        int smile = mixer.PlayExpressionFromList(0);
        Run(scene, 15);
        Console.WriteLine($"   Smile fading in (layer {smile}): ParamMouthOpenY={scene.Parameter("ParamMouthOpenY").Value:F3} ParamCheek={scene.Parameter("ParamCheek").Value:F3}");
        Run(scene, 30);
        Console.WriteLine($"   Smile in: ParamMouthOpenY={scene.Parameter("ParamMouthOpenY").Value:F3} ParamCheek={scene.Parameter("ParamCheek").Value:F3}");
        int pout = mixer.PlayExpressionFromList(1);
        Run(scene, 60);
        Console.WriteLine($"   Smile and Pout (layer {pout}): ParamMouthOpenY={scene.Parameter("ParamMouthOpenY").Value:F3} ParamCheek={scene.Parameter("ParamCheek").Value:F3}");
        mixer.StopAllExpressions();
        Run(scene, 60);
        Console.WriteLine($"   stopped: ParamMouthOpenY={scene.Parameter("ParamMouthOpenY").Value:F3} ParamCheek={scene.Parameter("ParamCheek").Value:F3}");

        Console.WriteLine("== click near the bottom left corner: the marker and the ball warp there, kept inside");
        Click(scene, new Vector2(5f, 5f));
        Console.WriteLine($"   marker at {scene.WarpMarker.GetComponent<RectTransform>().anchoredPosition}, ball at screen {scene.Camera.WorldToScreenPoint(scene.WarpBall.transform.position)}");

        Console.WriteLine("== click the gauge's auto-increase button, wait a second, click it again");
        var heartImage = scene.Heart.GetComponent<UnityEngine.UI.Image>();
        Console.WriteLine($"   before: health={scene.Gauge.CurrentHealth:F1} heart colour={heartImage.color}");
        Click(scene, DemoScene.ScreenPointOf(scene.AutoButton));
        Run(scene, 60);
        Console.WriteLine($"   on: toggle={scene.AutoToggle.On} autoIncrease={scene.Gauge.autoIncreaseEnabled} health={scene.Gauge.CurrentHealth:F1} heart colour={heartImage.color}");
        Click(scene, DemoScene.ScreenPointOf(scene.AutoButton));
        Run(scene, 60);
        Console.WriteLine($"   off: toggle={scene.AutoToggle.On} autoIncrease={scene.Gauge.autoIncreaseEnabled} health={scene.Gauge.CurrentHealth:F1} heart colour={heartImage.color}");

        Console.WriteLine("== what OnGUI drew in the last frame");
        foreach (var d in GUI.drawn) if (d.kind == "Label") Console.WriteLine($"   label at {d.rect}: {d.content}");
    }

    static void Press(DemoScene scene, Vector2 position, bool down, int frames)
    {
        EngineHost.SetMouse(position, down);
        Run(scene, frames);
    }

    static void Click(DemoScene scene, Vector2 at)
    {
        Press(scene, at, true, 1);
        Press(scene, at, false, 1);
    }

    static void ReportGauge(DemoScene scene)
    {
        var heart = scene.Heart.GetComponent<UnityEngine.UI.Image>();
        Console.WriteLine($"   health={scene.Gauge.CurrentHealth:F1} text={scene.Gauge.healthText.text} heart={heart.sprite.name} heartScale={scene.Heart.transform.localScale.x:F3} glow={scene.Gauge.glowTargetImage.material.GetFloat("_GlowStrength"):F1} " +
            $"leanButton={scene.AutoButton.interactable} switchButton={scene.MaxSwitchButton.activeSelf} pulsing={scene.Pulse.IsPulsing} slidOut={scene.GaugeSlide.IsSlidOut} panelX={((RectTransform)scene.GaugeSlide.transform).anchoredPosition.x:F0} " +
            $"motions=[{string.Join(", ", scene.Controller.GetCurrentModelAnimator().playedStates)}]");
    }

    static void ReportMenu(DemoScene scene)
    {
        Console.WriteLine($"   drawer x={scene.Menu.drawerPanel.anchoredPosition.x:F0} overlay shown={scene.Overlay.gameObject.activeSelf} current model={scene.Controller.modelId}");
        foreach (var b in scene.ModelButtons)
            Console.WriteLine($"   button {b.modelId}: interactable={b.GetComponent<UnityEngine.UI.Button>().interactable} playing={b.transform.Find("PlayingOverlay").gameObject.activeSelf} locked={b.IsLocked}");
    }

    static void Run(DemoScene scene, int frames)
    {
        for (int i = 0; i < frames; i++) EngineHost.Step(Frame);
    }

    static void ReportSounds(DemoScene scene)
    {
        var sources = scene.Audio.GetComponents<AudioSource>();
        Console.WriteLine($"   voice source played: {string.Join(", ", sources[0].played.ConvertAll(c => c.name))}");
        Console.WriteLine($"   effect source played: {string.Join(", ", sources[1].played.ConvertAll(c => c.name))}");
        Console.WriteLine($"   lean drag source played: {string.Join(", ", scene.LeanAudio.GetComponent<AudioSource>().played.ConvertAll(c => c.name))}");
    }

    static void Report(DemoScene scene)
    {
        var drag = scene.Circle.GetComponent<DragScreenToParam>();
        Console.WriteLine($"   active part: {drag.ActiveDrawableName ?? "(none)"}  look position: {drag.GetPosition()}");
        var overrider = scene.Controller.CurrentModel.GetComponent<LastParameterOverrider>();
        if (overrider != null) Console.WriteLine($"   drag override weight: {overrider.ContinuousWeight:F3}");
        foreach (var id in new[] { "ParamAngleX", "ParamAngleY", "ParamBodyAngleX", "ParamCheek" })
            Console.WriteLine($"   {id} = {scene.Parameter(id).Value:F3}");
    }
}
