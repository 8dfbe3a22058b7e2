/*
 * Keeps a square game window of side Size centred on a stored screen point, and converts between
 * pixel coordinates (Y down) and normalized 0 to 1 coordinates (Y up). Changing Size resizes the
 * window and emits WindowSizeChanged with the normalized range the centre may take while the
 * window stays on screen. Screen size is cached on entering the tree, but the window is fetched in
 * _Ready, so resizing or moving needs _Ready to have run.
 */
using Godot;

public partial class WindowProvider : Node
{
  private Window _window;
  private int _size = 300;
  public Vector2I _screenSize;

  [Signal]
  public delegate void WindowSizeChangedEventHandler(Vector2 boundsMin, Vector2 boundsMax);
  
  public int Size
  {
    get => _size;
    set
    {
      if (_size == value)
        return;
      
      _size = value;
      SetSize(_size);
      var (boundsMin, boundsMax) = GetBoundsNormalized();
      EmitSignal(SignalName.WindowSizeChanged, boundsMin, boundsMax);
    }
  }
  
  public Vector2I Position { get; set; }
  
  public override void _EnterTree()
  {
    AppManager.Register<WindowProvider>(this);
    _screenSize = DisplayServer.ScreenGetSize();
  }

  public override void _Ready()
  {
    AppManager.DontDestroyOnLoad(this);
    _window = GetWindow();
  }

  private void OnWindowSizeChange()
  {
    GD.Print("WINDOW SIZE CHANGED");
    // Restores the stored Size if the window now has any other size.
    if (_window.Size == Vector2I.One * Size)
      return;
    SetSize(Size);
  }

  public void SetSize(int size)
  {
    _window.Size = Vector2I.One * size;
  }

  public void SetSizeProperty(int size)
  {
    // Changes the stored size without resizing the window or emitting the signal.
    _size = size;
  }

  public void SetPositionAbsolute(Vector2I position)
  {
    Position = position;
    // Position is the centre; the window's top-left is offset by half the size: Size 300 at
    // (1000,500) places it at (850,350).
    _window.Position = position - Vector2I.One * (Size / 2);
  }

  public Vector2 AbsoluteToNormalized(Vector2I position)
  {
    var x = position.X;
    // Y is flipped so normalized y grows upward: on a 1080-high screen pixel y 1080 maps to 0.
    var y = _screenSize.Y - position.Y;

    return new Vector2(x, y) / _screenSize;
  }
  
  public Vector2I NormalizedToAbsolute(Vector2 position)
  {
    var x = Mathf.RoundToInt(position.X * _screenSize.X);
    var y = Mathf.RoundToInt(_screenSize.Y - position.Y * _screenSize.Y);

    return new Vector2I(x, y);
  }

  public (Vector2I min, Vector2I max) GetBoundsAbsolute()
  {
    var halfSize = Size / 2;
    // In pixels min is the lowest-left centre and max the highest-right; on 1920x1080 with Size
    // 300, min is (150,930) and max (1770,150).
    var min = new Vector2I(halfSize, _screenSize.Y - halfSize);
    var max = new Vector2I(_screenSize.X - halfSize, halfSize);
    return (min, max);
  }
  
  public (Vector2 min, Vector2 max) GetBoundsNormalized()
  {
    var (boundsMin, boundsMax) = GetBoundsAbsolute();
    var min = AbsoluteToNormalized(boundsMin);
    var max = AbsoluteToNormalized(boundsMax);
    return (min, max);
  }
}
