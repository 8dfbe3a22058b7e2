// The player's typed commands, turned into the input events that the engine delivers, and the status line.
using System;
using System.Globalization;
using System.Linq;
using Godot;

public static class Commands
{
    /// <summary>
    /// Printed at startup and for any line with an unknown command or unparsable numbers.
    /// </summary>
    public const string Help = "commands: wait SECONDS, move DX DY, press, release, space, escape, status";

    /// <summary>Runs one command; returns the seconds that it asks to wait.</summary>
    public static double Run(SceneTree tree, string line)
    {
        // Repeated spaces are dropped; a blank line gives no words, so FirstOrDefault is null and
        // the help prints.
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        float Number(int index) => float.Parse(words[index], CultureInfo.InvariantCulture);
        // Needs at least count words after the command, each an invariant-culture float; the when
        // guards run it before Number, so Parse never sees a bad word: "move 5" lacks a second
        // number and "wait x" fails to parse, so both print the help.
        bool Numbers(int count) => words.Length > count && words.Skip(1).Take(count).All(word => float.TryParse(word, CultureInfo.InvariantCulture, out _));
        switch (words.FirstOrDefault())
        {
            case "wait" when Numbers(1):
                return Number(1);
            case "move" when Numbers(2):
                tree.Root.PushInput(new InputEventMouseMotion { Relative = new(Number(1), Number(2)) });
                break;
            case "press" or "release":
                // Both send a left-button event, pressed only for "press".
                tree.Root.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = words[0] == "press" });
                break;
            case "space" or "escape":
                // Only a key-down event is sent, never its release.
                tree.Root.PushInput(new InputEventKey { Keycode = words[0] == "space" ? Key.Space : Key.Escape, Pressed = true });
                break;
            case "status":
                Console.WriteLine(Status(tree));
                break;
            default:
                Console.WriteLine(Help);
                break;
        }
        return 0;
    }

    public static string Status(SceneTree tree)
    {
        var gameManager = AppManager.GetModule<GameManager>();
        var scenes = tree.Root.Subtree().OfType<TitleSequence>().Select(_ => "title").Concat(AppManager._Instance.loadedScenes.Keys);
        var race = tree.Root.Subtree().OfType<RaceController>().FirstOrDefault(race => race.BugWon);
        // Empty unless some race has BugWon; the player wins when the race's winning bug is its
        // current bug.
        var winner = race == null ? "" : race.WinnerBug == race.CurrentBug ? " winner=player" : " winner=opponent";
        // Adding 0 turns a negative-zero alpha into zero, so it prints 0.00 rather than -0.00.
        return $"status: scenes=[{string.Join(", ", scenes)}] window={tree.Root.Position} size={tree.Root.Size}"
            + $" mode={AppManager.GetModule<InputHandler>().CurrentInputMode} mouse={Input.MouseMode} fade={gameManager._colorRect.Color.A + 0:0.00}"
            + $" flowers=[{string.Join(", ", gameManager._flowers.Select(flower => $"{flower.Item1}@{flower.Item2}"))}] bug={gameManager.CurrentBug?._bugType.ToString() ?? "none"}{winner}";
    }
}
