// The start here: plays the Godot engine's part. It builds the game (Scenes.cs), runs its frame loop at 60 frames
// a second, and delivers the commands typed on standard input, one a line (Commands.cs), until the game quits or the input ends.
using System;
using System.Collections.Concurrent;
using System.Threading;
using Godot;

var tree = Scenes.StartGame();
Console.WriteLine(Commands.Help);
var lines = new BlockingCollection<string>();
new Thread(() =>
{
    for (string line; (line = Console.ReadLine()) != null;)
        lines.Add(line);
    lines.CompleteAdding();
}) { IsBackground = true }.Start();

double time = 0, waitUntil = 0;
while (!tree.Quitting)
{
    if (time >= waitUntil && lines.TryTake(out var line))
        waitUntil = time + Commands.Run(tree, line);
    else if (time >= waitUntil && lines.IsCompleted)
        break;
    tree.Frame();
    time += SceneTree.Delta;
}
