using UnityEngine;

/// <summary>A test on the example's scene, loaded and stepped like the start program, with the mouse under its control.</summary>
public abstract class SceneTest
{
    protected const float Frame = 1f / 60f;
    protected readonly DemoScene scene = DemoScene.Build();

    protected SceneTest() => EngineHost.Step(Frame);

    protected void Run(int frames) { for (int i = 0; i < frames; i++) EngineHost.Step(Frame); }

    protected void Mouse(Vector2 position, bool down, int frames = 1)
    {
        EngineHost.SetMouse(position, down);
        Run(frames);
    }

    /// <summary>Presses at from, moves to to in steps, holds for settle frames.</summary>
    protected void Drag(Vector2 from, Vector2 to, int steps = 10, int settle = 30)
    {
        Mouse(from, true);
        for (int i = 1; i <= steps; i++) Mouse(from + (to - from) * ((float)i / steps), true);
        Mouse(to, true, settle);
    }

    protected void Click(Vector2 at) { Mouse(at, true); Mouse(at, false); }

    protected void OpenMenu()
    {
        Click(DemoScene.ScreenPointOf(scene.MenuToggle));
        Run(40);
    }

    /// <summary>Opens the menu and clicks the button of model i.</summary>
    protected void ClickModelButton(int i)
    {
        OpenMenu();
        Click(DemoScene.ScreenPointOf(scene.ModelButtons[i]));
    }
}
