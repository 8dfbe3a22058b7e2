// Stand-in for the Godot engine: resources, the display, input, physics and navigation, plainly, with only the members that the game calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Godot;

public class Resource : GodotObject { }

/// <summary>A scene: each Instantiate builds a fresh node tree.</summary>
public class PackedScene : Resource
{
    readonly Func<Node> _build;
    public PackedScene(Func<Node> build) => _build = build;
    public Node Instantiate() => _build();
}

public static class ResourceLoader
{
    public enum CacheMode { Ignore, Reuse, Replace }
    public enum ThreadLoadStatus { InvalidResource, InProgress, Failed, Loaded }

    /// <summary>The scenes that the project holds, by their res:// path.</summary>
    public static readonly Dictionary<string, PackedScene> Scenes = new();
    static readonly Dictionary<string, int> _polls = new();

    public static void LoadThreadedRequest(string path, string typeHint = "", bool useSubThreads = false, CacheMode cacheMode = CacheMode.Reuse) => _polls[path] = 0;

    /// <summary>A requested scene is in progress (half loaded) at the first poll and loaded after it; any other path is invalid.</summary>
    public static ThreadLoadStatus LoadThreadedGetStatus(string path, Collections.Array progress = null)
    {
        if (!Scenes.ContainsKey(path) || !_polls.TryGetValue(path, out var polls))
            return ThreadLoadStatus.InvalidResource;
        _polls[path] = polls + 1;
        progress?.Clear();
        progress?.Add(polls == 0 ? 0.5 : 1.0);
        return polls == 0 ? ThreadLoadStatus.InProgress : ThreadLoadStatus.Loaded;
    }

    public static Resource LoadThreadedGet(string path) => Scenes.GetValueOrDefault(path);
}

public static class DisplayServer
{
    public static Vector2I ScreenGetSize(int screen = -1) => new(1920, 1080);
}

public static class Input
{
    public enum MouseModeEnum { Visible, Hidden, Captured }
    public static MouseModeEnum MouseMode { get; set; }
}

public enum Key { Space, Escape }

public enum MouseButton { Left }

public class InputEvent : Resource { }

public class InputEventKey : InputEvent
{
    public bool Pressed { get; set; }
    public Key Keycode { get; set; }
}

public class InputEventMouseMotion : InputEvent
{
    public Vector2 Relative { get; set; }
}

public class InputEventMouseButton : InputEvent
{
    public bool Pressed { get; set; }
    public MouseButton ButtonIndex { get; set; }
}

public class World3D
{
    public PhysicsDirectSpaceState3D DirectSpaceState { get; } = new();
}

public class PhysicsRayQueryParameters3D
{
    public Vector3 From { get; set; }
    public Vector3 To { get; set; }
    public static PhysicsRayQueryParameters3D Create(Vector3 from, Vector3 to, uint collisionMask = uint.MaxValue) => new() { From = from, To = to };
}

public class PhysicsDirectSpaceState3D
{
    /// <summary>The nearest point where the ray meets the ground of the navigation regions, or an empty result.</summary>
    public Collections.Dictionary IntersectRay(PhysicsRayQueryParameters3D parameters)
    {
        var ray = parameters.To - parameters.From;
        var hits = NavigationServer3D.Grounds()
            .Select(region => (region, along: (region.GlobalPosition.Y - parameters.From.Y) / ray.Y))
            .Where(hit => hit.along is >= 0 and <= 1 && hit.region.Covers(parameters.From + ray * hit.along))
            .Select(hit => hit.along);
        var result = new Collections.Dictionary();
        if (hits.Any())
            result["position"] = parameters.From + ray * hits.Min();
        return result;
    }
}

public class NavigationMesh : Resource
{
    public void Clear() { }
}

public class NavigationMeshSourceGeometryData3D : Resource
{
    public void Clear() { }
}

/// <summary>A region whose ground is flat: the square from -1 to 1 of its local X and Z, scaled by its Scale, at its height.</summary>
public class NavigationRegion3D : Node3D
{
    readonly Rid _rid = NavigationServer3D.NewRid();
    internal bool Enabled = true;
    public NavigationMesh NavigationMesh { get; set; }

    public Rid GetRid() => _rid;
    public Rid GetNavigationMap() => NavigationServer3D.Map;
    internal override void TreeChanged() => NavigationServer3D.RegionChanged(this);

    internal Vector3 ClosestPoint(Vector3 point)
    {
        var centre = GlobalPosition;
        return new(Math.Clamp(point.X, centre.X - Scale.X, centre.X + Scale.X), centre.Y, Math.Clamp(point.Z, centre.Z - Scale.Z, centre.Z + Scale.Z));
    }

    internal bool Covers(Vector3 point) => ClosestPoint(point) is var closest && closest.X == point.X && closest.Z == point.Z;
}

/// <summary>One navigation map for the one world, made of the enabled regions inside the tree.</summary>
public static class NavigationServer3D
{
    static ulong _lastRid;
    static readonly List<NavigationRegion3D> _regions = new();
    static bool _active, _changed;
    static long _iteration;
    internal static Rid Map { get; private set; }

    /// <summary>Emitted a frame after the map changed.</summary>
    public static event Action<Rid> MapChanged;

    internal static Rid NewRid() => new(++_lastRid);

    internal static void Reset()
    {
        (MapChanged, _active, _changed, _iteration, Map) = (null, true, false, 0, NewRid());
        _regions.Clear();
    }

    internal static void RegionChanged(NavigationRegion3D region)
    {
        _regions.Remove(region);
        if (region.IsInsideTree())
            _regions.Add(region);
        _changed = true;
    }

    internal static IEnumerable<NavigationRegion3D> Grounds() => _regions.Where(region => _active && region.Enabled);

    internal static void Sync()
    {
        if (!_changed)
            return;
        (_changed, _iteration) = (false, _iteration + 1);
        foreach (var handler in MapChanged?.GetInvocationList() ?? [])
            SceneTree.Guard(() => ((Action<Rid>)handler)(Map));
    }

    public static long MapGetIterationId(Rid map) => _iteration;

    public static void MapSetActive(Rid map, bool active) => (_active, _changed) = (active, true);

    public static void MapForceUpdate(Rid map) => _changed = true;

    public static void RegionSetEnabled(Rid region, bool enabled)
    {
        foreach (var each in _regions.Where(each => each.GetRid() == region))
            each.Enabled = enabled;
        _changed = true;
    }

    public static void RegionSetNavigationMesh(Rid region, NavigationMesh navigationMesh) => _changed = true;

    public static Vector3 MapGetClosestPoint(Rid map, Vector3 toPoint) =>
        Grounds().Select(region => region.ClosestPoint(toPoint)).OrderBy(point => (point - toPoint).LengthSquared()).FirstOrDefault();

    /// <summary>A straight path over the ground from origin to destination, in steps of at most one unit.</summary>
    public static Vector3[] MapGetPath(Rid map, Vector3 origin, Vector3 destination, bool optimize)
    {
        if (!Grounds().Any())
            return [];
        var (from, to) = (MapGetClosestPoint(map, origin), MapGetClosestPoint(map, destination));
        var steps = Math.Max(1, (int)MathF.Ceiling((to - from).Length()));
        return Enumerable.Range(0, steps + 1).Select(step => from + (to - from) * ((float)step / steps)).ToArray();
    }

    public static void ParseSourceGeometryData(NavigationMesh navigationMesh, NavigationMeshSourceGeometryData3D sourceGeometryData, Node rootNode, Callable callback) => callback.Call();

    /// <summary>Bakes on the next frame, as the engine's bake thread hands its callback back to the loop.</summary>
    public static void BakeFromSourceGeometryDataAsync(NavigationMesh navigationMesh, NavigationMeshSourceGeometryData3D sourceGeometryData, Callable callback) =>
        SynchronizationContext.Current.Post(_ => callback.Call(), null);
}
