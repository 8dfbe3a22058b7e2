/*
 * Moves the window between a small state that follows the input and a large centred inspecting
 * state, running one 1.5 second eased transition at a time. A shared flag orders the transitions.
 * Interacting while inspecting places the selected flower, fades out, loads the collect scene,
 * waits for it to finish setup, removes the place scene and fades back in.
 */
using Godot;
using System;
using System.Threading.Tasks;

public partial class PlacingBehaviour : InputBehaviourBase
{
    private WindowProvider _windowProvider;

    /// <summary>
    /// False while an inspect or seek animation runs; the next request polls it before starting its
    /// own.
    /// </summary>
    private bool _transitionDone = true;
    /// <summary>
    /// Set once interaction starts the scene change and never cleared here, so all later input is
    /// ignored.
    /// </summary>
    private bool loadingNewScene = false;

    public override void _Ready()
    {
        base._Ready();
        _windowProvider = AppManager.GetModule<WindowProvider>();
    }

    public override async void OnInspecting()
    {
        if(loadingNewScene) return;

        if(!_transitionDone)
            await WaitUntilTransitionDone();

        _transitionDone = false;
        DisablePosition = true;

        int startSize = _windowProvider.Size;
        Vector2I startPos = _windowProvider.Position;
        // With a 1920x1080 screen and size 300, endPos is (960,540) minus (150,150), which gives
        // (810,390).
        Vector2 endPos = _windowProvider._screenSize / 2 - Vector2.One * startSize * 0.5f;

        AppManager.StartTransition((a) => {
            float t = Easing.EaseInOutCubic(a);
            _windowProvider.SetPositionAbsolute((Vector2I)VectorUtils.Lerp(startPos, endPos, t));
            _windowProvider.SetSize((int)Mathf.Lerp(300, 600, t));
        }, () =>  {
            _transitionDone = true;
        }, duration: 1.5f);
        
    }

    public override async void OnSeeking()
    {
        if(loadingNewScene) return;
        if(!_transitionDone)
            await WaitUntilTransitionDone();
        
        _transitionDone = false;
        Vector2I startPos = _windowProvider.Position;
        AppManager.StartTransition((a) => {
            float t = Easing.EaseInOutCubic(a);
            // The target is recomputed on every step from the handler's current relative position,
            // so the window follows input that is still moving.
            Vector2I endPos = _windowProvider.NormalizedToAbsolute(_inputHandler.RelativePosition);
            _windowProvider.SetPositionAbsolute((Vector2I)VectorUtils.Lerp(startPos, endPos, t));
            _windowProvider.SetSize((int)Mathf.Lerp(600, 300, t));
        }, () =>  {
            _transitionDone = true;
            // Position updates come back only after the window has reached its follow position.
            DisablePosition = false;
        }, duration: 1.5f);
    }

    /// <summary>
    /// Polls the flag every 100 ms instead of awaiting the transition itself.
    /// </summary>
    private async Task WaitUntilTransitionDone(){
        while(!_transitionDone){
            await Task.Delay(100);
        }
    }

    public override async void OnInteract(WindowInputMode mode)
    {
        if(mode != WindowInputMode.Inspecting) return;
        if(loadingNewScene) return;

        var flowerPos = AppManager.GetModule<MapController>().GetSelectedFlower();
        // A null result means no flower is selected, and the interaction ends before any state
        // changes.
        if(flowerPos == null){
            GD.Print("No flower found");
            return;
        }
        // Set before the awaits, so interactions that arrive during loading return early.
        loadingNewScene = true;
        
        var gameManager = AppManager.GetModule<GameManager>();
        gameManager.PlaceCurrentFlower((Vector3)flowerPos);

         Vector2I startPos = _windowProvider.Position;
        await AppManager.StartTransitionAsync((a) => {
            float t = Easing.EaseInOutCubic(a);
            gameManager.SetFade(Easing.EaseInOutSine(a));
            Vector2I endPos = _windowProvider.NormalizedToAbsolute(_inputHandler.RelativePosition);
            _windowProvider.SetPositionAbsolute((Vector2I)VectorUtils.Lerp(startPos, endPos, t));
            _windowProvider.SetSize((int)Mathf.Lerp(600, 300, t));
        }, () =>  {
        }, duration: 1.5f);

        // Cleared before the scene is added, so the loop waits for the new scene to report that
        // setup is done.
        gameManager.SceneSetupComplete = false;
        await AppManager.AddSceneAsync("res://Collect.tscn");

        while(!gameManager.SceneSetupComplete){
            await Task.Delay(100);
        }

        // The place scene is removed only after the collect scene is ready; 1-a runs the fade in
        // reverse.
        AppManager.RemoveScene("res://Place.tscn");
        AppManager.StartTransition((a) => {
            gameManager.SetFade(Easing.EaseInOutSine(1-a));
        }, () =>  {
        }, duration: 1.5f);
    }
}
