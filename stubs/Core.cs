// Stand-in for the Godot engine: objects, signals, variants and the engine's services, with only the members that the game calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Godot;

[AttributeUsage(AttributeTargets.Delegate)]
public class SignalAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class ExportAttribute : Attribute { }

public sealed record StringName(string Name)
{
    public static implicit operator StringName(string name) => new(name);
    public override string ToString() => Name;
}

public readonly record struct Rid(ulong Id)
{
    public bool IsValid => Id != 0;
    public override string ToString() => $"RID({Id})";
}

public readonly record struct Variant(object Obj)
{
    public static implicit operator Variant(float value) => new(value);
    public static implicit operator Variant(double value) => new(value);
    public static implicit operator Variant(string value) => new(value);
    public static implicit operator Variant(Vector2 value) => new(value);
    public static implicit operator Variant(Vector3 value) => new(value);
    public static explicit operator Vector3(Variant value) => (Vector3)value.Obj;
    public double AsDouble() => Convert.ToDouble(Obj);
    public float AsSingle() => Convert.ToSingle(Obj);
}

public readonly record struct Callable(Delegate Delegate)
{
    public static Callable From(Action action) => new(action);
    public static Callable From<T0>(Action<T0> action) => new(action);

    internal void Call(params Variant[] args)
    {
        if (Delegate is Action<Variant[]> withArgs)
            withArgs(args);
        else
            Delegate.DynamicInvoke(Array.ConvertAll(args, arg => arg.Obj));
    }
}

public class GodotObject
{
    readonly Dictionary<StringName, List<Callable>> _connections = new();

    public void Connect(StringName signal, Callable callable)
    {
        if (!_connections.TryGetValue(signal, out var callables))
            _connections[signal] = callables = new();
        // A callable connected twice is kept and called twice here, whereas Godot refuses the
        // second connection of the same callable with an error.
        callables.Add(callable);
    }

    /// <summary>
    /// Disconnecting a callable that is not connected does nothing here, whereas Godot prints an
    /// error for it.
    /// </summary>
    public void Disconnect(StringName signal, Callable callable) => _connections.GetValueOrDefault(signal)?.Remove(callable);

    /// <summary>Calls each connection; an exception in one is printed as an error, and the others still run.</summary>
    public void EmitSignal(StringName signal, params Variant[] args)
    {
        foreach (var callable in _connections.GetValueOrDefault(signal)?.ToArray() ?? [])
            SceneTree.Guard(() => callable.Call(args));
    }

    public SignalAwaiter ToSignal(GodotObject source, StringName signal) => new(source, signal);
}

/// <summary>Awaits one emission of a signal; the awaiting method goes on within the emission, on the loop's thread.</summary>
public class SignalAwaiter : INotifyCompletion
{
    Action _continuation;
    Variant[] _result;

    public SignalAwaiter(GodotObject source, StringName signal)
    {
        Callable once = default;
        once = Callable.From<Variant[]>(args =>
        {
            source.Disconnect(signal, once);
            (_result, IsCompleted) = (args, true);
            _continuation?.Invoke();
        });
        source.Connect(signal, once);
    }

    public bool IsCompleted { get; private set; }
    public SignalAwaiter GetAwaiter() => this;
    public Variant[] GetResult() => _result;
    public void OnCompleted(Action continuation) => _continuation = continuation;
}

public static class GD
{
    public static void Print(params object[] what) => Console.WriteLine(string.Concat(what));
    public static T Load<T>(string path) where T : class => ResourceLoader.Scenes.GetValueOrDefault(path) as T;
}

public static class Engine
{
    internal static SceneTree Tree;
    public static MainLoop GetMainLoop() => Tree;
}
