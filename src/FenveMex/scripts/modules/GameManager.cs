/*
 * Holds shared game state: scene paths for flowers by index and bugs by type, the flowers placed
 * so far with their positions, the flower to place next and the bug in play. It registers itself
 * with AppManager when ready, and SetFade drives a full-screen black overlay.
 */
using Godot;
using System;
using System.Collections.Generic;
using FenveMex.scripts;
public partial class GameManager : Node
{
    
    [Export] public ColorRect _colorRect;
    public readonly Dictionary<int, string> _flowerByType = new()
    {
        { 0, "res://flowers/Flower1.tscn" },
        { 1, "res://flowers/Flower2.tscn" },
        { 2, "res://flowers/Flower3.tscn" },
        { 3, "res://flowers/Flower4.tscn" },
    };

    public readonly Dictionary<BugData.BugType, string> _bugByType = new()
    {
        { BugData.BugType.Kellerassel, "res://bugs/Bug1.tscn" },
        { BugData.BugType.Maikaefer, "res://bugs/Bug2.tscn" },
        { BugData.BugType.Marienkaefer, "res://bugs/Bug3.tscn" },
    };
    public BugData CurrentBug { get; set; }
    public List<Tuple<int, Vector3>> _flowers = new()
    {
        new(0, new (8.22f, -3.252f, -3.461f))
    };

    /// <summary>
    /// Next(4) yields 0 to 3, which are exactly the keys of _flowerByType.
    /// </summary>
    public int CurrentFlower { get; set; } = Random.Shared.Next(4);

    public bool SceneSetupComplete { get; set; } = false;

    public void PlaceCurrentFlower(Vector3 position)
    {
        // Records the current flower type at the given position, then draws a new random type, so
        // each placement can differ from the last.
        _flowers.Add(new (CurrentFlower, position));
        CurrentFlower = Random.Shared.Next(4);
    }
    

    public override void _Ready()
    {
        AppManager.Register<GameManager>(this);
        AppManager.DontDestroyOnLoad(this);
        
    }

    public void SetFade(float t)
    {
        // t is the overlay's alpha: 0 leaves it transparent and 1 makes the screen fully black.
        _colorRect.Color = new (0, 0, 0, t);
    }
}
