/*
 * Sets up and runs a bug race to a goal flower. _Ready spawns the flower for the game manager's
 * current flower type and eases the window from its current spot to the screen point of the
 * player's spawn while driving the fade. It then spawns the player's bug and the opponents the
 * flower provides, activates every bug and switches input to captured seeking. Each physics step
 * marks the first bug within range of the flower as winner. LoadNextScene picks the next scene by
 * whether the player's bug won, waits for its setup flag, then removes the race scene.
 */
using Godot;
using FenveMex.scripts;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

public partial class RaceController : Node3D
{
  /// <summary>
  /// Compared against a squared distance, so this is a squared length: a value of 4 lets bugs
  /// within 2 units finish.
  /// </summary>
  [Export] public float _winDistance;
  [Export] public Node3D _bugsParent;
  [Export] public Node3D[] _bugSpawns;
  [Export] public Node3D _flowerSpawn;
  
  private List<BugBase> Bugs = new();
  public BugBase CurrentBug;
  public BugBase WinnerBug;
  public bool BugWon { get; set; } = false;
  private FlowerBasic _flower;
  private GameManager _gameManager;

  public override async void _Ready()
  {
    _gameManager = AppManager.GetModule<GameManager>();
    
    SpawnGoal();

    var windowProvider = AppManager.GetModule<WindowProvider>();
    var inputHandler = AppManager.GetModule<InputHandler>();
    var startRelative = inputHandler.RelativePosition;
    var startPos = windowProvider.Position;

    // The player's spawn, entry 0, is mapped from world X/Z to normalized map space and then to
    // screen pixels, giving the window's target centre.
    var spawnPosition = _bugSpawns[0].GlobalPosition;
    var relativePos = MapBounds.RealToRelative(new Vector2(spawnPosition.X, spawnPosition.Z));
    var endPos = windowProvider.NormalizedToAbsolute(relativePos);

    await AppManager.StartTransitionAsync(a =>
    {
      var t = Easing.EaseInOutCubic(a);
      windowProvider.SetPositionAbsolute((Vector2I)VectorUtils.Lerp(startPos, endPos, t));
      inputHandler.RelativePosition = VectorUtils.Lerp(startRelative, relativePos, t);
      // Fade is driven by 1-a, the reverse of the movement progress.
      _gameManager.SetFade(Easing.EaseInOutSine(1-a));
    }, () => { }, duration: 1.5f);
    
    await Task.Delay(1000);
    SpawnPlayerBug();
    SpawnOpponentBugs();
    
    await Task.Delay(1000);
    // SpawnOpponentBugs is not awaited and adds a bug every 200 ms; with two opponents that is
    // about 400 ms, inside this 1000 ms delay, so they are in Bugs before activation.
    foreach (var bug in Bugs) bug.Activate();
    AppManager.GetModule<InputHandler>()._currentInputMode = WindowInputMode.Seeking;
    Godot.Input.MouseMode =  Input.MouseModeEnum.Captured;

    // Other code polls this flag, as LoadNextScene does, to know setup has finished.
    _gameManager.SceneSetupComplete = true;
  }

  private void SpawnGoal()
  {
    var type = _gameManager.CurrentFlower;
    var position = _flowerSpawn.GlobalPosition;
    var flowerScene = GD.Load<PackedScene>(_gameManager._flowerByType[type]);
    var flowerInstance = flowerScene.Instantiate() as FlowerBasic;

    _flowerSpawn.AddChild(flowerInstance);
    flowerInstance.GlobalPosition = position;
    _flower = flowerInstance;
  }
  
  private void SpawnPlayerBug()
  {
    var bugData = _gameManager.CurrentBug;
    CurrentBug = SpawnBug(bugData, _bugSpawns[0].GlobalPosition);
  }

  private async void SpawnOpponentBugs()
  {
    // Opponents take spawn points 1 onward, so _bugSpawns needs one more entry than the number of
    // bugs returned.
    var bugData = _flower.GetBugs(2);
    for (int i = 0; i < bugData.Length; i++)
    {
      await Task.Delay(200);
      var newBug = bugData[i];
      var spawn = _bugSpawns[1+i].GlobalPosition;
      SpawnBug(newBug, spawn);
    }
  }
  
  private BugBase SpawnBug(BugData bugData, Vector3 position)
  {
    var type = bugData._bugType;
    var bugScene = GD.Load<PackedScene>(_gameManager._bugByType[type]);
    var bugInstance = bugScene.Instantiate() as BugBase;
    
    bugData.ApplyData(bugInstance);
    // Set before AddChild, so the value is already in place when the bug enters the tree.
    bugInstance._biasPosition = _flower.GlobalPosition;

    _bugsParent.AddChild(bugInstance);
    bugInstance.GlobalPosition = position;
    Bugs.Add(bugInstance);
    return bugInstance;
  }

  public override void _PhysicsProcess(double delta)
  {
    var distance = 0f;
    for (var i = 0; i < Bugs.Count; i++)
    {
      var bug = Bugs[i];
      // Squared length avoids a square root and must match the squared _winDistance.
      distance = (bug.GlobalPosition - _flower.GlobalPosition).LengthSquared();
      if (distance < _winDistance)
      {
        bug.Active = false;
        // Only the first bug in range becomes winner; later arrivals are just deactivated. Within
        // one frame the lower index wins, so the player's bug, added first, wins a tie.
        if (!BugWon)
        {
          WinnerBug = bug;
          BugWon = true;
        }
      }
    }
  }

  public async void LoadNextScene()
  {
    // Reset so the flag's current true value cannot end the wait below before the new scene
    // finishes its own setup.
    _gameManager.SceneSetupComplete = false;
    if (CurrentBug == WinnerBug)
    {
      await AppManager.AddSceneAsync("res://Place.tscn");
    }
    else
    {
      await AppManager.AddSceneAsync("res://Collect.tscn");
    }
    while (!_gameManager.SceneSetupComplete)
      await Task.Delay(100);

    // The race scene is removed only once the next scene reports ready.
    AppManager.RemoveScene("res://Race.tscn");
    AppManager.StartTransition(a =>
    {
      _gameManager.SetFade(Easing.EaseInOutSine(1-a));
    }, () => { }, duration: 1.5f);
  }
}
