/*
 * Maps normalized coordinates onto a map area centred on the origin. Its width is MaxMapSize, its
 * height follows the screen's aspect ratio, and its Y axis is negated.
 */
using Godot;

public partial class MapBounds : Node3D
{
    private WindowProvider _windowProvider;
    [Export] public float MaxMapSize { get; set; }
    public static Vector2 MapSize { get; set; }
    public static Vector2 MapOffset { get; set; }

    public override void _Ready()
    {
        _windowProvider = AppManager.GetModule<WindowProvider>();
        CalculateBounds();
    }

    private void CalculateBounds()
    {
        float aspect = (float)_windowProvider._screenSize.Y / _windowProvider._screenSize.X;
        float height = MaxMapSize * aspect;
        MapSize = new Vector2(MaxMapSize, -height);
        // With MaxMapSize 100 on a 1920x1080 screen, MapSize is (100, -56.25) and the offset is
        // (-50, 28.125), so relative (0,0) maps to (-50, 28.125).
        MapOffset = MapSize * Vector2.One * -0.5f;
    }

    public static Vector2 RelativeToReal(Vector2 position)
    {
        return position * MapSize + MapOffset;
    }

    public static Vector2 RealToRelative(Vector2 position)
    {
        return (position - MapOffset) / MapSize;
    }
}
