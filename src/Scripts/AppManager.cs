using Godot;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;


/// <summary>
/// Centralized container for all <see cref="Node"/> manager modules (eg. <see cref="InputHandler"/>).
/// </summary>
public partial class AppManager : Node
{
    /// <summary>
    /// One module per type key; registering the same key again replaces the stored module.
    /// </summary>
    Dictionary<Type, object> moduleReferences = new();
    public Dictionary<string, Node> loadedScenes = new();

    static AppManager instance;

    /// <summary>
    /// The one and only instance of <see cref="AppManager"/>
    /// </summary>
    public static AppManager _Instance => instance;

    #region Lifetime Processes

    /// <summary>
    /// Assigned here rather than in _Ready so the instance exists before the _Ready of other nodes.
    /// A second AppManager entering the tree frees itself and keeps the first one.
    /// </summary>
    public override void _EnterTree()
    {
        //Rig the Singleton
        if (instance != null)
        {
            QueueFree();
            return;
        }
        //Assign Static Reference
        instance = this;
        GD.Print("APP MANAGER INIT");
    }
    public override async void _Ready()
    {
        //staggered setup, so all modules can first register to app manager before continueing
        //this is just to prevent registration during registration
        MainLoop loop = Engine.GetMainLoop();
        // Waits two process frames before anything after this point runs.
        await loop.ToSignal(loop, SceneTree.SignalName.ProcessFrame);
        await loop.ToSignal(loop, SceneTree.SignalName.ProcessFrame);
    }

    #endregion

    #region Transition Processes
    /// <summary>
    /// Transition only concerns itself whether the transition in self. Not the data itself should be comitted and when.
    /// </summary>
    /// <param name="process">Loop Process with param: 0-1.</param>
    /// <param name="finished">Transition finished.</param>
    public static void StartTransition(Action<float> process, Action finished, CancellationToken? cancelTransition = null, float duration = 1f)
    {
        // Picks the overload by whether a token was given. The returned task is not awaited, so
        // the caller only learns of the end through finished.
        if (cancelTransition is not null)
            StartTransitionAsync(process, finished, cancelTransition.Value, duration);
        else
            StartTransitionAsync(process, finished, duration);
    }

    public static async Task StartTransitionAsync(Action<float> process, Action finished, CancellationToken cancelTransition, float duration)
    {
        MainLoop loop = Engine.GetMainLoop();
        double animTime = 0;

        // Each frame adds delta / duration. For example, with a duration of 2 s at 60 fps each
        // step adds about 0.0083, so the loop runs about 120 frames. process(1) below ensures the
        // last value is exactly 1.
        while (animTime <= 1)
        {
            // On cancellation neither process(1) nor finished is called.
            if (cancelTransition.IsCancellationRequested)
                return;

            process.Invoke((float)animTime);
            // Uses the AppManager's process delta, so _Instance must already exist.
            animTime += _Instance.GetProcessDeltaTime() / duration;
            await loop.ToSignal(loop, SceneTree.SignalName.ProcessFrame);
        }

        process.Invoke(1);
        finished.Invoke();
    }
    /// <summary>
    /// Same as the overload above, but it cannot be cancelled.
    /// </summary>
    public static async Task StartTransitionAsync(Action<float> process, Action finished, float duration)
    {
        MainLoop loop = Engine.GetMainLoop();
        double animTime = 0;

        while (animTime <= 1)
        {
            process.Invoke((float)animTime);
            animTime += _Instance.GetProcessDeltaTime() / duration;
            await loop.ToSignal(loop, SceneTree.SignalName.ProcessFrame);
        }

        process.Invoke(1);
        finished.Invoke();
    }
    #endregion

    #region Module Manager
    /// <summary>
    /// Register a reference to a module type <typeparamref name="T"/> generic.
    /// </summary>
    /// <typeparam name="T">Type key</typeparam>
    /// <param name="module">Instace of a module.</param>
    public static void Register<T>(object module)
    {
        // RemoveModule frees the previous module unless it is the same object.
        if (_Instance.moduleReferences.ContainsKey(typeof(T)))
            RemoveModule(typeof(T), module);
        GD.Print("REGISTERED MODULE " + typeof(T).Name);
        _Instance.moduleReferences[typeof(T)] = module;
    }
    /// <summary>
    /// Register a reference to a module type <typeparamref name="T"/> generic.
    /// Calls <paramref name="onReplaced"/> if module type already exits in manager.
    /// </summary>
    /// <typeparam name="T">Type key</typeparam>
    /// <param name="module">Instace of a module.</param>
    /// <param name="onReplaced">Action to be triggered if type key already exits.</param>
    public static void Register<T>(object module, Action<T> onReplaced)
    {
        if (_Instance.moduleReferences.ContainsKey(typeof(T)))
        {
            // onReplaced gets the incoming module cast to T, before the previous one is removed;
            // the cast throws if module is not a T.
            onReplaced.Invoke((T)module);
            RemoveModule(typeof(T), module);
        }
        GD.Print("REGISTERED MODULE " + typeof(T).Name);
        _Instance.moduleReferences[typeof(T)] = module;
    }
    public static void RemoveModule(Type type, object replacement)
    {
        // The indexer throws for an unknown type, so callers check ContainsKey first. A null entry
        // or the same object means nothing is freed.
        object obj = _Instance.moduleReferences[type];
        if (obj == null)
            return;
        if (obj == replacement)
            return;
        GD.Print("Removing previous Module");

        // Only Node modules inside the tree are queued for freeing; other objects are just dropped
        // from the dictionary.
        Node node = obj as Node;
        try
        {
            if (node != null && node.IsInsideTree())
                node.QueueFree();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Retrieve a reference of a module of <typeparamref name="T"/>.
    /// </summary>
    /// <typeparam name="T">Type Key</typeparam>
    /// <returns>Instance of module.</returns>
    public static T GetModule<T>()
    {
        // Returns default(T), which is null for classes, when nothing is registered, so callers
        // must cope with that.
        if (_Instance.moduleReferences.ContainsKey(typeof(T)))
            return (T)_Instance.moduleReferences[typeof(T)];
        GD.Print("The current Type has not been defined");
        return default(T);
    }
    #endregion

    #region SceneManager
    private static SceneTree GetSceneTree()
    {
        // Assumes the main loop is a SceneTree.
        return (SceneTree)Engine.GetMainLoop();
    }
    public static async void DontDestroyOnLoad(Node node)
    {
        // Reparenting to the root keeps the node alive when the scenes tracked in loadedScenes are
        // freed.
        await _Instance.ToSignal(_Instance.GetTree(), SceneTree.SignalName.PhysicsFrame);
        node.GetParent()?.RemoveChild(node);
        GetSceneTree().Root.AddChild(node);
    }
    public async static Task<PackedScene> LoadSceneAsync(string path)
    {
        // Reuse hands back a cached resource if present. Polls every 100 ms until the status
        // leaves InProgress; any end state other than Loaded throws.
        ResourceLoader.LoadThreadedRequest(path, cacheMode: ResourceLoader.CacheMode.Reuse);
        ResourceLoader.ThreadLoadStatus status;
        while ((status = ResourceLoader.LoadThreadedGetStatus(path)) == ResourceLoader.ThreadLoadStatus.InProgress)
            await Task.Delay(100);

        if (status != ResourceLoader.ThreadLoadStatus.Loaded)
            throw new FileLoadException($"Resource couldn't be loaded, reason: {status}");
        // Yields null if the resource is not a PackedScene, and Instantiate in the callers then
        // throws.
        return ResourceLoader.LoadThreadedGet(path) as PackedScene;
    }
    private async static Task<PackedScene> LoadSceneProgressAsync(string path, Action<double> progressAction)
    {
        ResourceLoader.LoadThreadedRequest(path, cacheMode: ResourceLoader.CacheMode.Reuse);
        Godot.Collections.Array progressArray = new();
        ResourceLoader.ThreadLoadStatus status;
        // LoadThreadedGetStatus writes the load progress (0 to 1) into progressArray[0]. The
        // callback only runs while InProgress, so it may never see 1.
        while ((status = ResourceLoader.LoadThreadedGetStatus(path, progressArray)) == ResourceLoader.ThreadLoadStatus.InProgress)
        {
            progressAction.Invoke(progressArray[0].AsDouble());
            await Task.Delay(100);
        }

        if (status != ResourceLoader.ThreadLoadStatus.Loaded)
            throw new FileLoadException($"Resource couldn't be loaded, reason: {status}");
        return ResourceLoader.LoadThreadedGet(path) as PackedScene;
    }
    public static async Task SetSceneAsync(string path)
    {
        // The new scene is added before the old ones are freed, so the root is never left without
        // a scene. Every tracked scene, including those from AddScene, is freed.
        var node = (await LoadSceneAsync(path)).Instantiate();
        SceneTree tree = GetSceneTree();
        tree.Root.AddChild(node);

        foreach (var scene in _Instance.loadedScenes.Values)
        {
            tree.Root.RemoveChild(scene);
            scene.QueueFree();
        }
        _Instance.loadedScenes.Clear();
        _Instance.loadedScenes.Add(path, node);
    }
    public static async Task SetSceneProgressAsync(string path, Action<double> progressAction)
    {
        var node = (await LoadSceneProgressAsync(path, progressAction)).Instantiate();
        SceneTree tree = GetSceneTree();
        tree.Root.AddChild(node);

        foreach (var scene in _Instance.loadedScenes.Values)
        {
            tree.Root.RemoveChild(scene);
            scene.QueueFree();
        }
        _Instance.loadedScenes.Clear();
        _Instance.loadedScenes.Add(path, node);
    }
    public static void AddScene(PackedScene sceneResource, string path)
    {
        Node newNode = sceneResource.Instantiate();
        // If path is already tracked, the new instance is still added to the root but is not
        // recorded, so RemoveScene and SetSceneAsync will not free it.
        if (!_Instance.loadedScenes.ContainsKey(path))
            _Instance.loadedScenes.Add(path, newNode);
        GetSceneTree().Root.AddChild(newNode);
    }
    public static async Task AddSceneAsync(string path)
    {
        AddScene(await LoadSceneAsync(path), path);
    }
    public static async Task AddSceneProgress(string path, Action<double> progressAction)
    {
        var node = (await LoadSceneProgressAsync(path, progressAction)).Instantiate();

        // Add throws on a duplicate path before the node reaches the tree.
        _Instance.loadedScenes.Add(path, node);
        GetSceneTree().Root.AddChild(node);

    }
    /// <summary>
    ///     Remove a loadedScene and free it
    /// </summary>
    /// <param name="path">Scene path to be removed.</param>
    public static void RemoveScene(string path)
    {
        // An unknown path is a no-op.
        if (!_Instance.loadedScenes.ContainsKey(path))
            return;
        Node node = _Instance.loadedScenes[path];
        _Instance.loadedScenes.Remove(path);
        if (node == null)
            return;
        GetSceneTree().Root.RemoveChild(node);
        node.QueueFree();
    }
    #endregion
}
