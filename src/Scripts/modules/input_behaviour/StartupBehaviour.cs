/*
 * Drives the start screen. On ready, the fade value eases from 1 to 0 while the centred window
 * grows from 200 to 600. Once that finishes, the first interaction loads Collect.tscn, waits until
 * its setup flag is set, and removes Start.tscn. It then shrinks the window to 300 at the
 * pointer's position as the fade eases out again.
 */
using Godot;
using System;
using System.Threading.Tasks;

public partial class StartupBehaviour : InputBehaviourBase
{
    private bool _startTransitionDone = false;
    private WindowProvider _windowProvider;
    private GameManager _gameManager;

    public override void _Ready()
    {
        base._Ready();
        _windowProvider = AppManager.GetModule<WindowProvider>();
        _gameManager = AppManager.GetModule<GameManager>();

        // Position following stays off until the final transition's completion callback turns it
        // back on.
        DisablePosition = true;

        Vector2I endPos = _windowProvider.NormalizedToAbsolute(Vector2.One / 2f);

        AppManager.StartTransition(
            (t) =>
            {
                float et = Easing.EaseInOutCubic(t);
                _gameManager.SetFade(Easing.EaseInOutSine(1 - t));

                int windowSize = (int)Mathf.Lerp(200, 600, et);

                _windowProvider.SetSizeProperty(windowSize);
                _windowProvider.SetPositionAbsolute(endPos);
                _windowProvider.SetSize(windowSize);
            },
            () =>
            {
                _startTransitionDone = true;
            }, null, 0.2f);
    }

    private bool loadingScene = false;

    public override async void OnInteract(WindowInputMode mode)
    {
        if (!_startTransitionDone)
        {
            return;
        }

        // The flag is set before the first await, so interactions during loading return early
        // instead of loading Collect.tscn twice.
        if (loadingScene)
        {
            return;
        }

        loadingScene = true;

        _gameManager.SetFade(1f);

        await AppManager.AddSceneAsync("res://Collect.tscn");

        // MapController sets SceneSetupComplete after spawning, so this checks every 100 ms until
        // the new scene is populated.
        while (!_gameManager.SceneSetupComplete)
        {
            await Task.Delay(100);
        }

        AppManager.RemoveScene("res://Start.tscn");

        // The target is the input handler's relative position converted to absolute screen
        // coordinates.
        Vector2I endPos = _windowProvider.NormalizedToAbsolute(_inputHandler.RelativePosition);

        AppManager.StartTransition(
            (t) =>
            {
                float et = Easing.EaseInOutCubic(t);
                _gameManager.SetFade(Easing.EaseInOutSine(1 - t));

                int windowSize = (int)Mathf.Lerp(600, 300, et);

                _windowProvider.SetSizeProperty(windowSize);
                _windowProvider.SetPositionAbsolute(endPos);
                _windowProvider.SetSize(windowSize);
            },
            () =>
            {
                DisablePosition = false;
            }, null, 1.5f);
    }
}
