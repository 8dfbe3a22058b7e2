/*
 * Plays a title screen that fades in, loads the start scene in the background, then fades out and
 * hands over to it. _Ready starts the one-second fade-in and the load; when the fade-in ends,
 * OnTransitionFinished waits for the load, fades out after a two-second pause, then adds the scene
 * and frees the launch screen and this node. Meanwhile _PhysicsProcess advances AnimTime, which
 * scrolls both shader materials.
 */
using Godot;
using System;
using System.Threading.Tasks;

public partial class TitleSequence : Node3D
{
	private float _animTime;
	public float AnimTime
	{
		get => _animTime;
		set
		{
			// The casts truncate only the time, so the title jitter is re-rolled whenever its
			// whole-second part changes, for example from 0.9 to 1.1.
			if((int)_animTime / _frameInterval != (int)value / _frameInterval)
			{
				_titleNameMat.SetShaderParameter("amplitudeX", Mathf.Lerp(-0.06f, 0.06f, Random.Shared.NextSingle()));
				_titleNameMat.SetShaderParameter("amplitudeY", Mathf.Lerp(-0.06f, 0.06f, Random.Shared.NextSingle()));
			}

			_titleBackgroundMat.SetShaderParameter("offsetX", (value + 2f));
			_titleBackgroundMat.SetShaderParameter("offsetY", value * 1.2f + 1f);


			_titleNameMat.SetShaderParameter("offsetX", (value + 2f));
			_titleNameMat.SetShaderParameter("offsetY", value * 1.2f + 1f);
			_animTime = value;
		}
	}

	[Export]
	public float _frameInterval;

	[Export]
	public Node _launchScreen;

	[Export]
	public TextureRect _titleName;
	ShaderMaterial _titleNameMat;
	
	[Export]
	public TextureRect _titleBackground;
	ShaderMaterial _titleBackgroundMat;

	PackedScene _loadedScene;

	public override async void _Ready()
	{
		_titleNameMat = _titleName.Material as ShaderMaterial;
		_titleBackgroundMat = _titleBackground.Material as ShaderMaterial;

		AnimTime = -1f;

		// Fade in
		Tween fadeInTween = CreateTween();

		fadeInTween.TweenMethod(Callable.From<float>(Fade), 0f, 1f, 1f);
		fadeInTween.Finished += OnTransitionFinished;
		fadeInTween.Play();


		_loadedScene = await AppManager.LoadSceneAsync("res://Start.tscn");
	}

	public async void OnTransitionFinished()
	{

		// Polls every 100 ms because the fade-in can end before the load completes.
		while (_loadedScene == null)
		{
			await Task.Delay(100);
		}

		// Fade out
		Tween fadeOutTween = CreateTween();
		fadeOutTween.TweenMethod(Callable.From<float>(Fade), 1f, 0f, 1f).SetDelay(2d);
		fadeOutTween.Finished += () =>
		{

			AppManager.AddScene(_loadedScene, "res://Start.tscn");

			_launchScreen.QueueFree();

			QueueFree();
		};
		fadeOutTween.Play();
	}

	public void Fade(float progress)
	{
		_titleBackgroundMat.SetShaderParameter("alpha", Mathf.Lerp(0f, 0.1f, progress));
		_titleNameMat.SetShaderParameter("alpha", progress);
	}

	public override void _PhysicsProcess(double delta)
	{
		AnimTime += (float)delta;
	}
}
