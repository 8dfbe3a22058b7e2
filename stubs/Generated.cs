// Stand-in for the Godot engine: what Godot's source generator writes for the game's [Signal] delegates.
using Godot;

public partial class NavController
{
    public static class SignalName
    {
        public static readonly StringName NavmeshInitialized = "NavmeshInitialized";
    }

    public event NavmeshInitializedEventHandler NavmeshInitialized
    {
        add => Connect(SignalName.NavmeshInitialized, new Callable(value));
        remove => Disconnect(SignalName.NavmeshInitialized, new Callable(value));
    }
}

public partial class WindowProvider
{
    public static class SignalName
    {
        public static readonly StringName WindowSizeChanged = "WindowSizeChanged";
    }

    public event WindowSizeChangedEventHandler WindowSizeChanged
    {
        add => Connect(SignalName.WindowSizeChanged, new Callable(value));
        remove => Disconnect(SignalName.WindowSizeChanged, new Callable(value));
    }
}
