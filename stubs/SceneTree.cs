// Stand-in for the Godot engine: the scene tree, its nodes, tweens and the frame loop that runs them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Godot;

public class MainLoop : GodotObject { }

public class SceneTree : MainLoop
{
    public static class SignalName
    {
        public static readonly StringName ProcessFrame = "process_frame", PhysicsFrame = "physics_frame";
    }

    public const double Delta = 1.0 / 60;

    /// <summary>Exceptions thrown in game code since this tree started: each was printed as an error.</summary>
    public static int Errors { get; private set; }

    public Window Root { get; } = new();
    public bool Quitting { get; private set; }
    internal readonly List<Tween> Tweens = new();
    internal readonly List<Node> DeleteQueue = new();
    readonly FrameContext _context = new();
    readonly Stopwatch _clock = Stopwatch.StartNew();
    double _nextFrame;

    /// <summary>Starts a fresh engine on this thread, which becomes the loop's thread.</summary>
    public SceneTree()
    {
        (Engine.Tree, Errors, Input.MouseMode) = (this, 0, Input.MouseModeEnum.Visible);
        NavigationServer3D.Reset();
        SynchronizationContext.SetSynchronizationContext(_context);
        Root.Enter();
        Root.Ready();
    }

    /// <summary>
    /// The exit code is ignored and only the Quitting flag is set, so only the loop that checks it
    /// stops; Godot ends the process with that code after the current frame.
    /// </summary>
    public void Quit(int exitCode = 0) => Quitting = true;

    /// <summary>One frame, paced to 60 a second of real time.</summary>
    public void Frame()
    {
        _nextFrame = Math.Max(_nextFrame + Delta, _clock.Elapsed.TotalSeconds - Delta);
        var ahead = _nextFrame - _clock.Elapsed.TotalSeconds;
        if (ahead > 0)
            Thread.Sleep(TimeSpan.FromSeconds(ahead));

        _context.Run();
        NavigationServer3D.Sync();
        EmitSignal(SignalName.PhysicsFrame);
        // Only _PhysicsProcess runs, once per frame; there is no _Process pass, which Godot also
        // runs on each node every frame.
        foreach (var node in Root.Subtree().Where(node => node.IsInsideTree()))
            Guard(() => node._PhysicsProcess(Delta));
        EmitSignal(SignalName.ProcessFrame);
        foreach (var tween in Tweens.ToArray().Where(tween => !tween.Step(Delta)))
            Tweens.Remove(tween);
        foreach (var node in DeleteQueue.ToArray())
            node.Free();
        DeleteQueue.Clear();
    }

    /// <summary>Runs game code as the engine does: an exception is printed as an error and counted, and the loop goes on.</summary>
    internal static void Guard(Action gameCode)
    {
        try
        {
            gameCode();
        }
        catch (Exception e)
        {
            Errors++;
            Console.Error.WriteLine($"ERROR: {(e as TargetInvocationException)?.InnerException ?? e}");
        }
    }

    /// <summary>Runs the continuations of the game's async methods on the loop's thread, once a frame.</summary>
    sealed class FrameContext : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback, object)> _posted = new();

        public override void Post(SendOrPostCallback callback, object state) => _posted.Enqueue((callback, state));

        public void Run()
        {
            for (var count = _posted.Count; count > 0 && _posted.TryDequeue(out var work); count--)
                Guard(() => work.Item1(work.Item2));
        }
    }
}

public class Node : GodotObject
{
    Node _parent;
    readonly List<Node> _children = new();
    bool _inside, _readied;
    internal bool Freed { get; private set; }

    public virtual void _EnterTree() { }
    public virtual void _Ready() { }
    public virtual void _PhysicsProcess(double delta) { }
    public virtual void _Input(InputEvent @event) { }
    internal virtual void TreeChanged() { }

    public Node GetParent() => _parent;
    public bool IsInsideTree() => _inside;
    public SceneTree GetTree() => Engine.Tree;
    public Window GetWindow() => GetTree().Root;
    /// <summary>
    /// Always the fixed 1/60 here, whereas Godot returns the measured time of the last process
    /// frame.
    /// </summary>
    public double GetProcessDeltaTime() => SceneTree.Delta;
    public void QueueFree() => GetTree().DeleteQueue.Add(this);

    public Tween CreateTween()
    {
        var tween = new Tween(this);
        GetTree().Tweens.Add(tween);
        return tween;
    }

    /// <summary>Adds the node; inside the tree, the subtree enters it (parents first) and is then made ready (children first).</summary>
    public void AddChild(Node node)
    {
        // There is no check for an existing parent: Godot refuses a node that already has one with
        // an error, while here the node stays in its old parent's child list too.
        node._parent = this;
        _children.Add(node);
        if (!_inside)
            return;
        node.Enter();
        node.Ready();
    }

    public void RemoveChild(Node node)
    {
        if (!_children.Remove(node))
            return;
        node._parent = null;
        if (_inside)
            node.Exit();
    }

    internal IEnumerable<Node> Subtree() => _children.ToArray().SelectMany(child => child.Subtree()).Prepend(this);

    internal void Enter()
    {
        _inside = true;
        SceneTree.Guard(_EnterTree);
        TreeChanged();
        foreach (var child in _children.ToArray())
            child.Enter();
    }

    internal void Ready()
    {
        foreach (var child in _children.ToArray())
            child.Ready();
        if (_readied || !_inside)
            return;
        _readied = true;
        SceneTree.Guard(_Ready);
    }

    void Exit()
    {
        foreach (var child in _children.ToArray())
            child.Exit();
        _inside = false;
        TreeChanged();
    }

    internal void Free()
    {
        _parent?.RemoveChild(this);
        foreach (var node in Subtree())
            node.Freed = true;
    }
}

public class Node3D : Node
{
    Quaternion _rotation = Quaternion.Identity;
    public Vector3 Position { get; set; }
    public Vector3 Scale { get; set; } = Vector3.One;

    public Vector3 RotationDegrees
    {
        get => _rotation.GetEuler() * (180 / Mathf.Pi);
        set => _rotation = Quaternion.FromEuler(value * (Mathf.Pi / 180));
    }

    Node3D Parent3D => GetParent() as Node3D;
    internal Quaternion GlobalQuaternion => Parent3D is { } parent ? parent.GlobalQuaternion * _rotation : _rotation;
    Vector3 GlobalScale => Parent3D is { } parent ? parent.GlobalScale * Scale : Scale;

    public Vector3 GlobalPosition
    {
        get => Parent3D is { } parent ? parent.GlobalPosition + parent.GlobalQuaternion * (parent.GlobalScale * Position) : Position;
        set => Position = Parent3D is { } parent ? parent.GlobalQuaternion.Inverse() * (value - parent.GlobalPosition) / parent.GlobalScale : value;
    }

    public Vector3 GlobalRotation
    {
        get => GlobalQuaternion.GetEuler();
        set => SetGlobalQuaternion(Quaternion.FromEuler(value));
    }

    public Basis GlobalBasis => new(GlobalQuaternion);

    void SetGlobalQuaternion(Quaternion rotation) => _rotation = Parent3D is { } parent ? parent.GlobalQuaternion.Inverse() * rotation : rotation;

    /// <summary>Moves the node to position and turns its front (-Z) to target, level with the up axis (Y).</summary>
    public void LookAtFromPosition(Vector3 position, Vector3 target)
    {
        GlobalPosition = position;
        var front = (target - position).Normalized();
        SetGlobalQuaternion(Quaternion.FromEuler(new Vector3(MathF.Asin(Math.Clamp(front.Y, -1, 1)), MathF.Atan2(-front.X, -front.Z), 0)));
    }

    public World3D GetWorld3D() => GetWindow().World3D;
}

public class Window : Node
{
    public Vector2I Position { get; set; }
    public Vector2I Size { get; set; }
    public World3D World3D { get; } = new();

    public void PushInput(InputEvent @event)
    {
        // Every node in the tree gets the event, root first in tree order, and none can stop it;
        // Godot passes _Input from the last node back towards the root and stops once a node marks
        // the event handled.
        foreach (var node in Subtree().Where(node => node.IsInsideTree()))
            SceneTree.Guard(() => node._Input(@event));
    }
}

public class Camera3D : Node3D
{
    /// <summary>Godot's default vertical field of view in degrees; the game's window is square.</summary>
    const float Fov = 75;

    /// <summary>
    /// Only the four side planes of a square view are tested; Godot also tests the near and far
    /// planes, so a point farther than the far plane counts as inside here but not there.
    /// </summary>
    public bool IsPositionInFrustum(Vector3 worldPoint)
    {
        var local = GlobalQuaternion.Inverse() * (worldPoint - GlobalPosition);
        var reach = -local.Z * MathF.Tan(Mathf.DegToRad(Fov) / 2);
        return local.Z < 0 && MathF.Abs(local.X) <= reach && MathF.Abs(local.Y) <= reach;
    }
}

public class PathFollow3D : Node3D
{
    public float Progress { get; set; }
}

public class CanvasItem : Node
{
    public Material Material { get; set; }
}

public class ColorRect : CanvasItem
{
    public Color Color { get; set; }
}

public class TextureRect : CanvasItem { }

public class Material : Resource { }

public class ShaderMaterial : Material
{
    readonly Dictionary<StringName, Variant> _parameters = new();
    public void SetShaderParameter(StringName param, Variant value) => _parameters[param] = value;
    public Variant GetShaderParameter(StringName param) => _parameters.GetValueOrDefault(param);
}

/// <summary>Runs its method tweeners one after another on each frame; stops with its node when that is freed.</summary>
public class Tween : GodotObject
{
    public enum TransitionType { Linear }
    public enum EaseType { InOut }

    readonly Node _boundNode;
    readonly Queue<MethodTweener> _tweeners = new();
    public event Action Finished;

    internal Tween(Node boundNode) => _boundNode = boundNode;

    public Tween SetTrans(TransitionType trans) => this;
    public Tween SetEase(EaseType ease) => this;
    public void Play() { }

    public MethodTweener TweenMethod(Callable method, Variant from, Variant to, double duration)
    {
        var tweener = new MethodTweener(method, from.AsSingle(), to.AsSingle(), duration);
        _tweeners.Enqueue(tweener);
        return tweener;
    }

    /// <summary>Advances the tween; false once it has finished or its node was freed.</summary>
    internal bool Step(double delta)
    {
        if (_boundNode.Freed)
            return false;
        if (!_boundNode.IsInsideTree())
            return true;
        if (_tweeners.TryPeek(out var tweener) && !tweener.Step(delta))
            return true;
        _tweeners.TryDequeue(out _);
        if (_tweeners.Count > 0)
            return true;
        SceneTree.Guard(() => Finished?.Invoke());
        return false;
    }
}

public class MethodTweener
{
    readonly Callable _method;
    readonly float _from, _to;
    readonly double _duration;
    double _delay, _elapsed;

    internal MethodTweener(Callable method, float from, float to, double duration) => (_method, _from, _to, _duration) = (method, from, to, duration);

    public MethodTweener SetDelay(double delay)
    {
        _delay = delay;
        return this;
    }

    /// <summary>Calls the method with the value for the time passed; true once it has reached the end.</summary>
    internal bool Step(double delta)
    {
        _elapsed += delta;
        if (_elapsed < _delay)
            return false;
        var progress = _duration > 0 ? Math.Min(1, (_elapsed - _delay) / _duration) : 1;
        SceneTree.Guard(() => _method.Call(Mathf.Lerp(_from, _to, (float)progress)));
        return progress >= 1;
    }
}
