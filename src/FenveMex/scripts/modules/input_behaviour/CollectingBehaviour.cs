/*
 * Animates the window between a small seeking view that follows the cursor and a larger centred
 * inspecting view. On interact, it passes the selected bug to MapController. Only one transition
 * runs at a time: each new one polls _transitionDone until the previous one finishes.
 * loadingNewScene blocks all further transitions and interactions once a bug is chosen.
 */
using System;
using System.Threading.Tasks;
using Godot;

public partial class CollectingBehaviour : InputBehaviourBase
{
    private WindowProvider _windowProvider;
    private bool loadingNewScene = false;
    public override void _Ready()
    {
        base._Ready();
        _windowProvider = AppManager.GetModule<WindowProvider>();
        // Sets the backing field so the setter does not call OnSeeking at startup. The mouse
        // capture that the setter would do is done on the next line instead.
        _inputHandler._currentInputMode = WindowInputMode.Seeking;

        Input.MouseMode = Input.MouseModeEnum.Captured;
    }

    private bool _transitionDone = true;

    public override async void OnInspecting()
    {
        if(loadingNewScene) return;
        if (!_transitionDone)
        {
            await WaitUntilTransitionDone();
        }
        
        _transitionDone = false;

        // Keeps InputHandler from moving the window during the zoom. It is cleared only when a
        // later OnSeeking transition finishes.
        DisablePosition = true;
        int startScreenSize = _windowProvider.Size;
        Vector2I startPos = _windowProvider.Position;
        // Centres a square window of the starting size. For example, on a 1920x1080 screen with
        // size 300 this gives (810, 390).
        Vector2 endPos = _windowProvider._screenSize / 2 - Vector2.One * startScreenSize/2;
        AppManager.StartTransition(a =>
        {
            float t = Easing.EaseInOutCubic(a);
            _windowProvider.SetPositionAbsolute((Vector2I)VectorUtils.Lerp(startPos, endPos, t));
            _windowProvider.SetSize((int)Mathf.Lerp(300, 600, t));
            
        }, () => _transitionDone = true);
    }

    public override async void OnSeeking()
    {
        if(loadingNewScene) return;
        if (!_transitionDone)
        {
            await WaitUntilTransitionDone();
        }
        _transitionDone = false;
        
        Vector2I startPos = _windowProvider.Position;
        AppManager.StartTransition(a =>
        {
            float t = Easing.EaseInOutCubic(a);
            // The target is recomputed every step, so the window follows cursor motion made during
            // the transition.
            Vector2I endPos = _windowProvider.NormalizedToAbsolute(_inputHandler.RelativePosition);
            _windowProvider.SetPositionAbsolute((Vector2I)VectorUtils.Lerp(startPos, endPos, t));
            _windowProvider.SetSize((int)Mathf.Lerp(600, 300, t));
        }, () => {
            _transitionDone = true;
            DisablePosition = false;
        });
    }

    private async Task WaitUntilTransitionDone()
    {
        while (!_transitionDone)
        {
            // Polls every 100 ms rather than being signalled when the transition completes.
            await Task.Delay(100);
        }
    }

    public override void OnInteract(WindowInputMode mode)
    {
        if(mode != WindowInputMode.Inspecting) return;
        if(loadingNewScene) return;
        
        var mappController = AppManager.GetModule<MapController>();
        BugBase bug = mappController.GetSelectedBug();
        if (bug == null)
        {
            GD.Print("No bug found");
            return;
        }
        
        // Disabling input shows the mouse, and loadingNewScene makes later transitions and
        // interactions return early.
        _inputHandler.CurrentInputMode = WindowInputMode.Disabled;
        loadingNewScene = true;
        mappController.SelectBug(bug);
    }
}
