// The engine's part that Godot's scenes play: the node trees of the game's scenes, built from its own classes
// with their [Export] fields set, under the paths that the game loads them by.
using System.Linq;
using System.Reflection;
using FenveMex.scripts;
using Godot;

public static class Scenes
{
    /// <summary>The height of the flat ground in Collect, Race and Place, where GameManager's first flower stands.</summary>
    public const float Ground = -3.252f;

    /// <summary>Registers the scenes, adds the autoloads and the title scene to a fresh tree, as Godot starts the game.</summary>
    public static SceneTree StartGame()
    {
        var tree = new SceneTree();
        ResourceLoader.Scenes["res://Start.tscn"] = new(() => With(new Node(), new StartupBehaviour()));
        ResourceLoader.Scenes["res://Collect.tscn"] = new(() => Map(new CollectingBehaviour(), spawnBugs: true));
        ResourceLoader.Scenes["res://Race.tscn"] = new(Race);
        ResourceLoader.Scenes["res://Place.tscn"] = new(() => Map(new PlacingBehaviour(), spawnBugs: false));
        for (var id = 0; id < 4; id++)
        {
            var flowerId = id;
            ResourceLoader.Scenes[$"res://flowers/Flower{id + 1}.tscn"] = new(() => new FlowerBasic { _flowerId = flowerId });
        }
        foreach (var type in System.Enum.GetValues<BugData.BugType>())
            ResourceLoader.Scenes[$"res://bugs/Bug{(int)type + 1}.tscn"] = new(() => Bug(type));

        tree.Root.AddChild(new AppManager());
        tree.Root.AddChild(new WindowProvider());
        tree.Root.AddChild(new InputHandler());
        var fade = new ColorRect();
        tree.Root.AddChild(With(new GameManager { _colorRect = fade }, fade));
        tree.Root.AddChild(Title());
        return tree;
    }

    static Node Title()
    {
        var launchScreen = new ColorRect { Color = new(0, 0, 0, 1) };
        var title = new TitleSequence
        {
            _frameInterval = 1,
            _launchScreen = launchScreen,
            _titleName = new TextureRect { Material = new ShaderMaterial() },
            _titleBackground = new TextureRect { Material = new ShaderMaterial() },
        };
        With(launchScreen, title._titleBackground, title._titleName);
        return With(title, launchScreen, With(new Node3D(), new BugsIntro()));
    }

    static Node Map(InputBehaviourBase behaviour, bool spawnBugs)
    {
        var map = new MapController
        {
            SpawnBugs = spawnBugs,
            _flowerParent = new Node3D(),
            _bugsParent = new Node3D(),
            _camera = Camera(),
            _navController = Nav(),
            _removeOnSelect = new[] { new Node3D() },
        };
        return With(map, map._flowerParent, map._bugsParent, map._camera, map._navController, map._removeOnSelect[0], behaviour, Bounds());
    }

    static Node Race()
    {
        var race = new RaceController
        {
            _winDistance = 4,
            _bugsParent = new Node3D(),
            _flowerSpawn = new Node3D { Position = new(0, Ground, -4) },
            _bugSpawns = new[] { -3f, 0f, 3f }.Select(x => new Node3D { Position = new(x, Ground, 3) }).ToArray(),
        };
        With(race, race._bugSpawns);
        return With(race, race._bugsParent, race._flowerSpawn, Nav(), Camera(), Bounds(), new RacingBehaviour { _raceController = race });
    }

    static Node Bug(BugData.BugType type)
    {
        var bug = new BugBase { _bugType = type, _distanceMaxError = 0.1f };
        var (rotationHelper, visuals) = (new Node3D(), new Node3D());
        foreach (var (field, value) in new (string, object)[] { ("_rotationHelper", rotationHelper), ("_bugVisuals", visuals), ("_visualsRotateAmount", 10f), ("_visualsRotateSpeed", 6f) })
            typeof(BugBase).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(bug, value);
        return With(bug, rotationHelper, visuals);
    }

    /// <summary>The ground: a flat square of 38 units a side, under all but the edges of the map.</summary>
    static NavController Nav()
    {
        var region = new NavigationRegion3D { NavigationMesh = new NavigationMesh(), Position = new(0, Ground, 0), Scale = new(19, 1, 19) };
        return With(new NavController { NavigationRegion3D = region }, region);
    }

    static CameraController Camera() => new() { OffsetY = 6, RotationDegrees = new(-90, 0, 0) };

    static MapBounds Bounds() => new() { MaxMapSize = 48 };

    static T With<T>(T node, params Node[] children) where T : Node
    {
        foreach (var child in children)
            node.AddChild(child);
        return node;
    }
}
