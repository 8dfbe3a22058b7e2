/*
 * Turns mouse and key input into a normalized cursor position that moves the window through
 * WindowProvider. It also switches between the Disabled, Seeking and Inspecting modes. Each mode
 * change through the property sets mouse capture and tells the current InputBehaviour. The handler
 * registers itself in _EnterTree and looks up WindowProvider in _Ready, so that module must
 * already be registered by then.
 */
using Godot;

public partial class InputHandler : Node
{
    public Vector2 RelativePosition { get; set; }
    
    public (Vector2, Vector2) RelativeBounds { get; set; }

    private WindowProvider _windowProvider;


    public InputBehaviourBase InputBehaviour;

    public WindowInputMode CurrentInputMode
    {
        get => _currentInputMode;
        set
        {
            // Setting the same mode again does nothing, so the behaviour is not notified twice and
            // no transition restarts.
            if (value == _currentInputMode) return;
            _currentInputMode = value;
            switch (_currentInputMode)
            {
                case WindowInputMode.Disabled:
                    Input.MouseMode = Input.MouseModeEnum.Visible;
                    break;
                case WindowInputMode.Seeking:
                    Input.MouseMode = Input.MouseModeEnum.Captured;
                    InputBehaviour?.OnSeeking();
                    break;
                case WindowInputMode.Inspecting:
                    Input.MouseMode = Input.MouseModeEnum.Captured;
                    InputBehaviour?.OnInspecting();
                    break;
            }
        }
    }

    /// <summary>
    /// Writing this field directly changes the mode without the setter's mouse-mode change or
    /// behaviour callback.
    /// </summary>
    public WindowInputMode _currentInputMode;
    

    public override void _EnterTree()
    {        
        AppManager.Register<InputHandler>(this);
    }

    public override void _Ready()
    {
        AppManager.DontDestroyOnLoad(this);
        _windowProvider = AppManager.GetModule<WindowProvider>();
        InitialSetup();
    }

    private void InitialSetup()
    {
        // The cursor starts at the centre of the screen in normalized coordinates.
        RelativePosition = _windowProvider.AbsoluteToNormalized(_windowProvider._screenSize / 2);
        RelativeBounds = _windowProvider.GetBoundsNormalized();
        _windowProvider.WindowSizeChanged += (min, max) =>
        {
            // Resizes outside Seeking leave RelativeBounds at its old values until a later resize
            // happens while seeking.
            if (CurrentInputMode != WindowInputMode.Seeking) return;

            RelativeBounds = (min, max);
            SetClampedPosition();
        };
    }

    public override void _Input(InputEvent @event)
    {
        if (@event is InputEventKey key)
        {
            // Key releases are ignored. Space and Escape are handled even while Disabled, and
            // Escape calls OnExit before input is disabled.
            if(!key.Pressed) return;
            if (key.Keycode == Key.Space)
            {
                InputBehaviour.OnInteract(CurrentInputMode);
            }
            else if (key.Keycode == Key.Escape)
            {
                InputBehaviour.OnExit();
                CurrentInputMode = WindowInputMode.Disabled;  
            }
        }
        if(CurrentInputMode == WindowInputMode.Disabled) return;
        
        if (@event is InputEventMouseMotion motion)
        {
            float relativeMotionScalar = CurrentInputMode == WindowInputMode.Seeking ? 1 : 0.5f;
            // Pixel motion is divided per axis by the screen size, Y is flipped, and Inspecting
            // moves at half speed. For example, on a 1920x1080 screen a motion of (96, 54) adds
            // (0.05, -0.05) while Seeking and (0.025, -0.025) while Inspecting.
            RelativePosition += motion.Relative * new Vector2(1, -1) * relativeMotionScalar / _windowProvider._screenSize;
            RelativePosition = new Vector2(Mathf.Clamp(RelativePosition.X, RelativeBounds.Item1.X, RelativeBounds.Item2.X), Mathf.Clamp(RelativePosition.Y, RelativeBounds.Item1.Y, RelativeBounds.Item2.Y));
            SetClampedPosition();
        }

        if (@event is InputEventMouseButton button)
        {
            // Only the left button counts. Pressing it enters Inspecting and releasing it returns
            // to Seeking.
            if (button.ButtonIndex != MouseButton.Left) return;

            CurrentInputMode = button.Pressed ? WindowInputMode.Inspecting : WindowInputMode.Seeking;
        }
    }

    public void SetClampedPosition()
    {
        // While the behaviour sets DisablePosition, RelativePosition keeps updating but the window
        // is not moved.
        if (InputBehaviour.DisablePosition) return;
        
        _windowProvider.SetPositionAbsolute(_windowProvider.NormalizedToAbsolute(RelativePosition));
    }
}
