/*
 * Drives the menu drawer, its overlay and the model buttons through clicks and steps. The drawer's
 * anchored x is -300 when open and -50 when closed, and a click on the overlay closes it. A model
 * button starts a wipe, swaps the controller's model while the wipe covers the screen, then marks
 * the new model's button as playing and not interactable. Locked buttons, repeated clicks and
 * failed loads must leave the switch released and the current model in place.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>The menu drawer and switching models from its buttons.</summary>
public class MenuTests : SceneTest
{
    float DrawerX => scene.Menu.drawerPanel.anchoredPosition.x;
    Button ButtonOf(int i) => scene.ModelButtons[i].GetComponent<Button>();

    [Fact]
    public void TheToggleOpensAndClosesTheDrawerWithItsOverlay()
    {
        OpenMenu();
        Assert.Equal(-300f, DrawerX, 2);
        Assert.True(scene.Overlay.gameObject.activeSelf);
        // While the drawer is open the overlay is active and fully opaque.
        Assert.Equal(1f, scene.Overlay.GetComponent<CanvasGroup>().alpha, 3);

        Click(DemoScene.ScreenPointOf(scene.MenuToggle));
        Run(40);
        Assert.Equal(-50f, DrawerX, 2);
        Assert.False(scene.Overlay.gameObject.activeSelf);
    }

    [Fact]
    public void AClickOnTheOverlayClosesTheDrawer()
    {
        OpenMenu();
        // A click at (200, 200) lands on the overlay rather than the drawer, and the drawer
        // closes.
        Click(new Vector2(200f, 200f));
        Run(40);
        Assert.Equal(-50f, DrawerX, 2);
        Assert.False(scene.Overlay.gameObject.activeSelf);
    }

    [Fact]
    public void CloseDrawerRunsItsCallbackOnceEvenWhenInterrupted()
    {
        OpenMenu();
        int interrupted = 0, completed = 0;
        // Reopening the drawer five steps into the close still runs the close callback, exactly
        // once. A later close that completes runs only its own callback.
        scene.Menu.CloseDrawer(() => interrupted++);
        Run(5);
        scene.Menu.OpenDrawer();
        Assert.Equal(1, interrupted);
        Run(40);
        scene.Menu.CloseDrawer(() => completed++);
        Run(40);
        Assert.Equal(1, interrupted);
        Assert.Equal(1, completed);
    }

    [Fact]
    public void AModelButtonSwitchesBehindTheWipeAndMarksTheCurrentModel()
    {
        ClickModelButton(1);
        Run(10);
        // Ten steps in, the wipe shows ModelB's logo and its black circle is growing, but modelId
        // still reads ModelA.
        Assert.Equal("ModelBLogo", scene.Wipe.GetComponentInChildren<SpriteRenderer>(true).sprite.name);
        Assert.True(scene.Wipe.blackCircleRect.localScale.x > 1f);
        Assert.Equal("ModelA", scene.Controller.modelId);

        Run(25);
        // By 35 steps the circle scale is above 40 and ModelB has replaced the model. After 105
        // steps the circle is back at 0 and the drawer is closed.
        Assert.Equal("ModelB(Clone)", scene.Controller.CurrentModel.name);
        Assert.True(scene.Wipe.blackCircleRect.localScale.x > 40f);
        Run(70);
        Assert.Equal(0f, scene.Wipe.blackCircleRect.localScale.x);
        Assert.Equal(-50f, DrawerX, 2);
        Assert.False(ButtonOf(1).interactable);
        Assert.True(scene.ModelButtons[1].playingOverlay.activeSelf);
        Assert.True(ButtonOf(0).interactable);
        Assert.False(scene.ModelButtons[0].playingOverlay.activeSelf);
    }

    [Fact]
    public void AModelMissingFromTheRegistryIsLocked()
    {
        OpenMenu();
        var locked = scene.ModelButtons[2];
        // Button 2 has no registry entry, so it is locked behind a 0.6 alpha overlay with a
        // padlock icon.
        Assert.True(locked.IsLocked);
        Assert.False(ButtonOf(2).interactable);
        var overlay = locked.transform.Find("LockOverlay");
        Assert.Equal(0.6f, overlay.GetComponent<Image>().color.a, 3);
        Assert.Equal("padlock", overlay.Find("LockIcon").GetComponent<Image>().sprite.name);

        using var log = new LogCapture();
        Click(DemoScene.ScreenPointOf(locked));
        // Invoking onClick directly bypasses the button's interactable flag. No load starts, and
        // modelId stays ModelA.
        ButtonOf(2).onClick.Invoke();
        Run(60);
        Assert.False(log.Has(LogType.Log, "ロード開始"));
        Assert.Equal("ModelA", scene.Controller.modelId);
    }

    [Fact]
    public void AClickDuringASwitchIsIgnoredAndDragSoundsWaitForTheWipe()
    {
        using var log = new LogCapture();
        ClickModelButton(1);
        // A second click during the switch is ignored and logged.
        ButtonOf(1).onClick.Invoke();
        Assert.True(log.Has(LogType.Log, "モデル切替中のため入力を無視します"));
        // A drag on empty screen during the switch plays no lean sound. Once the wipe has
        // finished, the same drag plays exactly one.
        Mouse(new Vector2(100f, 100f), true);
        Mouse(new Vector2(100f, 300f), true);
        Assert.Empty(scene.LeanAudio.GetComponent<AudioSource>().played);
        Mouse(new Vector2(100f, 300f), false, 120);
        Mouse(new Vector2(100f, 100f), true);
        Mouse(new Vector2(100f, 300f), true);
        Assert.Single(scene.LeanAudio.GetComponent<AudioSource>().played);
    }

    [Fact]
    public void AFailedLoadRollsTheWipeBackAndReleasesTheSwitch()
    {
        // Destroying ModelB's prefab makes the load fail. The wipe is rolled back to scale 0, the
        // model is not ready, and a later click is not treated as mid-switch.
        Object.DestroyImmediate(scene.Registry.models[1].Prefab);
        using var log = new LogCapture();
        ClickModelButton(1);
        Run(80);
        Assert.True(log.Has(LogType.Error, "ロードに失敗したため、切替演出を巻き戻します"));
        Assert.False(scene.Controller.IsModelReady);
        Assert.Equal(0f, scene.Wipe.blackCircleRect.localScale.x);
        ButtonOf(1).onClick.Invoke();
        Run(80);
        Assert.False(log.Has(LogType.Log, "モデル切替中のため入力を無視します"));
    }
}
