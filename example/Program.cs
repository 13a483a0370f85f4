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
    }

    static void Press(DemoScene scene, Vector2 position, bool down, int frames)
    {
        EngineHost.SetMouse(position, down);
        Run(scene, frames);
    }

    static void Run(DemoScene scene, int frames)
    {
        for (int i = 0; i < frames; i++) EngineHost.Step(Frame);
    }

    static void Report(DemoScene scene)
    {
        var drag = scene.Circle.GetComponent<DragScreenToParam>();
        Console.WriteLine($"   active part: {drag.ActiveDrawableName ?? "(none)"}  look position: {drag.GetPosition()}");
        foreach (var id in new[] { "ParamAngleX", "ParamAngleY", "ParamBodyAngleX", "ParamCheek" })
            Console.WriteLine($"   {id} = {scene.Parameter(id).Value:F3}");
    }
}
