/*
 * Plays the game through the example's typed commands and checks the window's size and position,
 * the input mode, the fade, the mouse mode and quitting. Each test starts a fresh game with
 * Game.Start or Game.InCollect, advances frames through waits or RunUntil, and reads state back
 * from AppManager's modules. Expected pixels follow from the 1920 by 1080 screen that
 * DisplayServer reports, with the window centred: 600 pixels sit at (660, 240) and 300 at (810,
 * 390).
 */
using System;
using Godot;
using Xunit;

public class InputTests
{
    static WindowProvider Window => AppManager.GetModule<WindowProvider>();
    static InputHandler Handler => AppManager.GetModule<InputHandler>();

    [Fact]
    public void StartScreenGrowsThenSpaceLoadsCollectAndTheWindowFollowsTheMouse()
    {
        var tree = Game.Start();
        tree.RunUntil(() => Game.Loaded("res://Start.tscn"), 6);
        tree.Play("wait 0.1");
        // After 0.1 s the start window is still growing, strictly between 200 and 600 pixels.
        Assert.InRange(tree.Root.Size.X, 201, 599);
        tree.Play("wait 0.2");
        Assert.Equal((new Vector2I(600, 600), new Vector2I(660, 240)), (tree.Root.Size, tree.Root.Position));
        Assert.Equal(0f, AppManager.GetModule<GameManager>()._colorRect.Color.A, 0.01f);

        tree.Play("space");
        tree.RunUntil(() => Game.Loaded("res://Collect.tscn"), 2);
        Assert.True(Game.Loaded("res://Start.tscn"));
        tree.RunUntil(() => !Game.Loaded("res://Start.tscn"), 2);
        Assert.True(AppManager.GetModule<GameManager>().SceneSetupComplete);
        tree.Play("wait 1.6");
        Assert.Equal((new Vector2I(300, 300), new Vector2I(810, 390)), (tree.Root.Size, tree.Root.Position));
        tree.Play("move 100 0");
        Assert.Equal(new Vector2I(910, 390), tree.Root.Position);
        Assert.Equal(0, SceneTree.Errors);
    }

    [Fact]
    public void SpaceBeforeTheStartTransitionEndsIsIgnored()
    {
        var tree = Game.Start();
        tree.RunUntil(() => Game.Loaded("res://Start.tscn"), 6);
        tree.Play("space", "wait 1.5");
        Assert.False(Game.Loaded("res://Collect.tscn"));
    }

    [Fact]
    public void TheWindowMovesTheCameraAndGrowsWhileInspecting()
    {
        var tree = Game.InCollect();
        tree.Play("move 192 -108", "wait 0.1");
        // 192 pixels is a tenth of 1920 and -108 a tenth of 1080 upward, so the relative position
        // moves from the centre 0.5 to 0.6 on both axes and the window to (810+192, 390-108).
        Assert.Equal(new Vector2(0.6f, 0.6f), Handler.RelativePosition);
        Assert.Equal(new Vector2I(1002, 282), tree.Root.Position);
        // At 40 pixels a unit, 192/40 = 4.8 across and 108/40 = 2.7 up, which is -Z; Y stays at
        // the camera's offset of 6.
        var camera = tree.Find<CameraController>().GlobalPosition;
        // 40 pixels of the screen a unit of the map, across and up
        Assert.Equal(new Vector3(4.8f, 6, -2.7f), camera with { X = MathF.Round(camera.X, 3), Z = MathF.Round(camera.Z, 3) });

        tree.Play("press", "wait 1.6");
        Assert.Equal((WindowInputMode.Inspecting, new Vector2I(600, 600), new Vector2I(660, 240)), (Handler.CurrentInputMode, tree.Root.Size, tree.Root.Position));
        tree.Play("release", "wait 0.5", "press");
        var shrinking = tree.Root.Size.X;
        tree.Play("wait 0.5");
        // Pressing again mid-shrink does not reverse at once: half a second later the window is
        // still smaller than when pressed.
        Assert.InRange(tree.Root.Size.X, 300, shrinking - 1);
        tree.Play("wait 2.5");
        Assert.Equal((new Vector2I(600, 600), new Vector2I(660, 240)), (tree.Root.Size, tree.Root.Position));
        tree.Play("release", "wait 1.6");
        // Releasing restores the seeking size and the position held before inspecting.
        Assert.Equal((WindowInputMode.Seeking, new Vector2I(300, 300), new Vector2I(1002, 282)), (Handler.CurrentInputMode, tree.Root.Size, tree.Root.Position));
        Assert.Equal(0, SceneTree.Errors);
    }

    [Fact]
    public void MotionIsClampedToTheScreenHalvedWhileInspectingAndIgnoredWhileDisabled()
    {
        var tree = Game.InCollect();
        tree.Play("move 5000 5000");
        // A 300-pixel window stops at (1920-300, 1080-300); a large negative move stops at (0, 0).
        Assert.Equal(new Vector2I(1620, 780), tree.Root.Position);
        tree.Play("move -9000 -9000");
        Assert.Equal(new Vector2I(0, 0), tree.Root.Position);
        Assert.Contains(Commands.Help, Player.Printed(() => tree.Play("move 5", "wait x")));
        Assert.Equal(new Vector2I(0, 0), tree.Root.Position);

        var before = Handler.RelativePosition;
        tree.Play("press", "move 192 0");
        // While inspecting, 192 pixels moves the relative position by 0.05 instead of 192/1920 =
        // 0.1.
        Assert.Equal(before.X + 0.05f, Handler.RelativePosition.X, 0.0001f);

        Handler.CurrentInputMode = WindowInputMode.Disabled;
        tree.Play("move 192 0");
        Assert.Equal(before.X + 0.05f, Handler.RelativePosition.X, 0.0001f);
    }

    [Fact]
    public void SettingTheWindowSizeReclampsWhileSeeking()
    {
        var tree = Game.InCollect();
        Vector2 boundsMax = default;
        Window.WindowSizeChanged += (min, max) => boundsMax = max;
        Window.Size = 600;
        // The maximum lies half the window in from the screen's edge: 1920 - 600/2 = 1620 over
        // 1920 and 1080 - 600/2 = 780 over 1080, and a large move stops there.
        Assert.Equal(new Vector2(1620 / 1920f, 780 / 1080f), boundsMax);
        Assert.Equal(new Vector2I(600, 600), tree.Root.Size);
        tree.Play("move 5000 0");
        Assert.Equal(1620 / 1920f, Handler.RelativePosition.X);
    }

    [Fact]
    public void EscapeShrinksTheWindowFadesToBlackReleasesTheMouseAndQuits()
    {
        var tree = Game.InCollect();
        var fade = AppManager.GetModule<GameManager>()._colorRect;
        Assert.Equal(Input.MouseModeEnum.Captured, Input.MouseMode);
        tree.Play("escape", "wait 0.3");
        Assert.Equal((WindowInputMode.Disabled, Input.MouseModeEnum.Visible), (Handler.CurrentInputMode, Input.MouseMode));
        Assert.InRange(fade.Color.A, 0.1f, 0.9f);
        Assert.InRange(tree.Root.Size.X, 51, 299);
        Assert.False(tree.Quitting);
        tree.Play("wait 0.4");
        // By 0.7 s the window has shrunk to 50 pixels, centred at ((1920-50)/2, (1080-50)/2), the
        // fade is opaque and the tree is quitting.
        Assert.Equal((new Vector2I(50, 50), new Vector2I(935, 515), 1f), (tree.Root.Size, tree.Root.Position, fade.Color.A));
        Assert.True(tree.Quitting);
        Assert.Equal(0, SceneTree.Errors);
    }
}
