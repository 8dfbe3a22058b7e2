// Starts a fresh game through the example's own setup, and plays it as the example does.
using System;
using System.Linq;
using System.Reflection;
using Godot;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// AppManager's state is static, so the assembly attribute above runs the tests one at a time.
/// </summary>
public static class Game
{
    /// <summary>A fresh game: the game's state is static, so the previous game's AppManager is forgotten first.</summary>
    public static SceneTree Start()
    {
        // Clears the private static field named "instance" by reflection; if that field is
        // renamed, GetField returns null and this line throws.
        typeof(AppManager).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        return Scenes.StartGame();
    }

    /// <summary>Runs the commands as typed into the example; each wait runs that many seconds of frames.</summary>
    public static void Play(this SceneTree tree, params string[] lines)
    {
        foreach (var line in lines)
            for (var frames = Math.Round(Commands.Run(tree, line) / SceneTree.Delta); frames > 0; frames--)
                tree.Frame();
    }

    public static void RunUntil(this SceneTree tree, Func<bool> done, double seconds)
    {
        // done is checked before each frame; the assert after the loop turns a timeout into a test
        // failure.
        for (var time = 0.0; !done() && time < seconds; time += SceneTree.Delta)
            tree.Frame();
        Assert.True(done(), $"not within {seconds} s");
    }

    /// <summary>
    /// Null when no node of that type is in the tree.
    /// </summary>
    public static T Find<T>(this SceneTree tree) => tree.Root.Subtree().OfType<T>().FirstOrDefault();

    public static bool Loaded(string path) => AppManager._Instance.loadedScenes.ContainsKey(path);

    /// <summary>From the title to Collect, as the player gets there: the start screen, then Space.</summary>
    public static SceneTree InCollect()
    {
        var tree = Start();
        tree.RunUntil(() => Loaded("res://Start.tscn"), 6);
        // Space is ignored until the start transition ends, hence the wait before it.
        tree.Play("wait 0.5", "space");
        tree.RunUntil(() => !Loaded("res://Start.tscn"), 3);
        // 1.6 s lets the 1.5 s transitions finish.
        tree.Play("wait 1.6");
        return tree;
    }
}

public static class Player
{
    /// <summary>Moves the mouse so that the camera stands over the point.</summary>
    public static void MoveOver(this SceneTree tree, Vector3 point)
    {
        // Mouse motion is converted to pixels on a 1920 × 1080 screen, with Y negated: a move of
        // 192, -108 raises RelativePosition by 0.1 on both axes.
        var relative = MapBounds.RealToRelative(new Vector2(point.X, point.Z)) - AppManager.GetModule<InputHandler>().RelativePosition;
        tree.Play(FormattableString.Invariant($"move {relative.X * 1920} {-relative.Y * 1080}"));
    }

    /// <summary>What the game prints while the commands run.</summary>
    public static string Printed(Action play)
    {
        var (printed, console) = (new System.IO.StringWriter(), Console.Out);
        Console.SetOut(printed);
        try
        {
            play();
        }
        finally
        {
            // The console is restored even when play throws.
            Console.SetOut(console);
        }
        return printed.ToString();
    }
}
