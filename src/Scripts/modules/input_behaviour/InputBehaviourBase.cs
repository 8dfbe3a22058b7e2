/*
 * Registers itself as the input handler's active behaviour when ready and gives subclasses empty
 * hooks for inspecting, seeking and interacting to override. The shared exit hook fades the game
 * out, shrinks the window toward 50 pixels at its current position, then quits the tree.
 */
using Godot;

public partial class InputBehaviourBase : Node
{
    public InputHandler _inputHandler;
    public bool DisablePosition {  get; set; }

    public override void _Ready()
	{
		_inputHandler = AppManager.GetModule<InputHandler>();
		// Each behaviour overwrites this property, so only the one readied last stays registered.
		_inputHandler.InputBehaviour = this;
	}

    public virtual void OnInspecting(){

    }

    public virtual void OnSeeking(){

    }

    public virtual void OnInteract(WindowInputMode mode){

    }

    public virtual void OnExit(){
        var windowProvider = AppManager.GetModule<WindowProvider>();
        var gameManager = AppManager.GetModule<GameManager>();
        DisablePosition = true;
        int startSize = windowProvider.Size;
		Vector2I endPos = windowProvider.Position;
        AppManager.StartTransition((a) => {
			float t = Easing.EaseInOutCubic(a);
            gameManager.SetFade(Easing.EaseInOutSine(a));
			int desiredSize = (int)Mathf.Lerp(startSize, 50, t);
			windowProvider.SetSizeProperty(desiredSize);
			// The start position is applied again on every step, so only the size changes while
			// the window shrinks.
			windowProvider.SetPositionAbsolute(endPos);
			windowProvider.SetSize(desiredSize);
		}, () => {
            GetTree().Quit();
		}, duration: 0.6f);
    }

	
}
