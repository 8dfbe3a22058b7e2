/*
 * Builds the flower-and-bug scene once navigation is ready, then hands one chosen bug over to the
 * race scene. _Ready waits for the navmesh, spawns flowers from GameManager's list, optionally
 * spawns bugs around each flower, activates the bugs and sets GameManager.SceneSetupComplete.
 * SelectBug frees every other bug, stores the chosen bug's data in GameManager, animates the
 * window and fade, and then swaps Collect.tscn for Race.tscn.
 */
using Godot;
using FenveMex.scripts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

public partial class MapController : Node3D
{
    private GameManager _gameManager;
    private List<FlowerBasic> Flowers = new();
    private List<BugBase> Bugs = new();

    [Export] public bool SpawnBugs = true;

    [Export] public Node3D _flowerParent;
    [Export] public Node3D _bugsParent;
    [Export] public Camera3D _camera;
    [Export] public NavController _navController;
    [Export] public Node3D[] _removeOnSelect;

    public override async void _Ready()
    {
        AppManager.Register<MapController>(this);
        _gameManager = AppManager.GetModule<GameManager>();

        // Flowers and bugs are placed using navmesh points, so spawning waits for this signal.
        // SceneSetupComplete stays false until the end of _Ready, and StartupBehaviour polls that
        // flag.
        await ToSignal(_navController, NavController.SignalName.NavmeshInitialized);

        SpawnPlants();
        if (SpawnBugs)
        {
            InitAllBugs();
        }

        foreach (BugBase bug in Bugs)
        {
            bug.Activate();
        }
        _gameManager.SceneSetupComplete = true;
    }

    public void SpawnPlants()
    {
        List<Tuple<int, Vector3>> flowers = _gameManager._flowers;

        for (int i = 0; i < flowers.Count; i++)
        {
            int flowerType = flowers[i].Item1;
            Vector3 position = flowers[i].Item2;
            // Each tuple holds a type index and a position, and the type index selects the scene
            // path in _flowerByType.
            FlowerBasic flower = GD.Load<PackedScene>(_gameManager._flowerByType[flowerType]).Instantiate() as FlowerBasic;
            _flowerParent.AddChild(flower);
            flower.Position = position;
            Flowers.Add(flower);
        }
    }

    public void InitAllBugs()
    {
        foreach (FlowerBasic flower in Flowers)
        {
            GetBugsFlower(flower, flower.GetBugs(0));
        }
    }

    private void GetBugsFlower(FlowerBasic flower, BugData[] bugData)
    {
        for (int i = 0; i < bugData.Length; i++)
        {
            BugData data = bugData[i];
            BugBase bug = GD.Load<PackedScene>(_gameManager._bugByType[data._bugType]).Instantiate() as BugBase;
            data.ApplyData(bug);

            bug._biasPosition = flower.GlobalPosition;
            _bugsParent.AddChild(bug);

            bug.GlobalPosition = SearchBugStartPos(flower, bug);

            Bugs.Add(bug);
        }
    }

    private Vector3 SearchBugStartPos(FlowerBasic flower, BugBase bug)
    {
        // Casts 4 units downward from a random point of the flower. A miss recurses with a fresh
        // random point until a cast hits.
        Vector3? position = _navController.GetPoint(flower.GetRandomPosition(), Vector3.Down * 4);

        if (!position.HasValue)
        {
            return SearchBugStartPos(flower, bug);
        }
        return position.Value;
    }

    public BugBase GetSelectedBug()
    {
        // The reference is the navmesh point up to 20 units below the camera. The bug that wins is
        // the one inside the frustum with the smallest squared distance to that point. Null is
        // returned when the cast misses or no bug is visible.
        Vector3? point = _navController.GetPoint(_camera.GlobalPosition, Vector3.Down * 20);

        if (!point.HasValue)
        {
            return null;
        }

        return Bugs
            .Where(b => _camera.IsPositionInFrustum(b.GlobalPosition))
            .OrderBy(b => (b.GlobalPosition - point.Value).LengthSquared())
            .FirstOrDefault();
    }

    public Vector3? GetSelectedFlower()
    {
        return _navController.GetPoint(_camera.GlobalPosition, Vector3.Down * 20);
    }

    public async Task SelectBug(BugBase currentBug)
    {
        _gameManager.SceneSetupComplete = false;
        foreach (Node3D node in _removeOnSelect)
        {
            node.QueueFree();
        }

        foreach (BugBase bug in Bugs)
        {
            if (bug != currentBug)
            {
                bug.QueueFree();
            }
        }

        // The bug's data goes into GameManager before Collect.tscn is removed at the end of this
        // method.
        _gameManager.CurrentBug = currentBug.GetBugData();
        currentBug.Active = false;
        PackedScene scene = await AppManager.LoadSceneAsync("res://Race.tscn");

        WindowProvider windowProvider = AppManager.GetModule<WindowProvider>();
        Vector2I startPos = windowProvider.Position;

        await Task.Delay(1000);

        // Over 1.5 seconds the fade rises with et while the window moves from its saved position
        // toward the screen centre. The window also shrinks from 600 to 300, so et = 0.5 gives
        // 450.
        await AppManager.StartTransitionAsync(
            (t) =>
            {
                float et = Easing.EaseInOutCubic(t);
                Vector2I endPos = windowProvider.NormalizedToAbsolute(Vector2.One / 2f);
                _gameManager.SetFade(et);
                windowProvider.SetPositionAbsolute((Vector2I)VectorUtils.Lerp(startPos, endPos, et));
                windowProvider.SetSize((int)(Mathf.Lerp(600, 300, et)));
            },
            () =>
            {
            }, 1.5f);

        // Hardcoded for simplicity, since this function will only ever be executed in Collect.tscn
        SceneTree tree = (SceneTree)Engine.GetMainLoop();
        // The race scene is attached to the root and registered under its path in loadedScenes
        // before Collect.tscn is removed.
        Node sceneInstance = scene.Instantiate();
        tree.Root.AddChild(sceneInstance);

        AppManager._Instance.loadedScenes.Add("res://Race.tscn", sceneInstance);
        AppManager.RemoveScene("res://Collect.tscn");
    }
}
