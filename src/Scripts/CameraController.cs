/*
 * Each physics frame, places the camera over the input position, mapped to world X and Z by
 * MapBounds, at height OffsetY.
 */
using Godot;

public partial class CameraController : Camera3D
{
    private InputHandler _inputHandler;
    [Export]
    public float OffsetY { get; set; }

    public override void _Ready()
    {
        // Looked up once here, so an InputHandler must already be registered with AppManager.
        _inputHandler = AppManager.GetModule<InputHandler>();
    }
    public override void _PhysicsProcess(double delta)
    {
        Vector2 realWorldPos = MapBounds.RelativeToReal(_inputHandler.RelativePosition);
        GlobalPosition = new Vector3(realWorldPos.X, OffsetY, realWorldPos.Y);
    }
}
