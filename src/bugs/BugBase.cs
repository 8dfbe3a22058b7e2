/*
 * Moves a Godot node along navigation paths aimed toward a bias point. Activate asks the
 * NavController module for a path from the node's position, then for a second path from that
 * path's end. Each physics frame, the node advances an index along the current path. When the
 * index runs past the end, the next path becomes current and a new one is requested from its end.
 * Large turns toward the next waypoint are done by a tween that pauses movement, while a sine
 * wobble on the visuals runs throughout.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using FenveMex.scripts;

public partial class BugBase : Node3D
{
	public NavController _navController;

	public float _visualsSize;
	[Export] public BugData.BugType _bugType;
	[Export] public Vector3 _biasPosition;
	[Export] public float _distanceMaxError;
	[Export] public float _seekDistance;
	[Export] public float _maxAngleSkip = 0.3f;
	[Export] public float _speed;
	[Export] public float _turnSpeed;
	[Export] private Node3D _rotationHelper;
	[Export] private Node3D _bugVisuals;
	[Export] private float _visualsRotateAmount;
	[Export] private float _visualsRotateSpeed;

	private Vector3[] CurrentPath { get; set; }
	private Vector3[] NextPath { get; set; }

	private int currentPathIndex = 1;

	private int CurrentPathIndex
	{
		get
		{
			return currentPathIndex;
		}
		// SetNewTarget runs before the field changes, so it aims at the old index plus one.
		set
		{
			if (currentPathIndex == value)
				return;
			SetNewTarget();
			currentPathIndex = value;
		}
	}

	public bool Active { get; set; }

	private List<Vector3> filteredPath = new List<Vector3>();

	public override void _Ready()
	{
		_bugVisuals.Scale = Vector3.One * _visualsSize;
	}

	public void Activate()
	{
		_navController = AppManager.GetModule<NavController>();
		CurrentPath = GetPath(GlobalPosition);
		// An empty current path skips the second search, which leaves the bug inactive.
		NextPath = CurrentPath.Length == 0 ? CurrentPath : GetPath(CurrentPath[^1]);
		if (CurrentPath.Length == 0 || NextPath.Length == 0)
			GD.Print("No path found");

		Active = CurrentPath.Length > 0 && NextPath.Length > 0;
	}

	public BugData GetBugData()
	{
		return new BugData(_bugType, _seekDistance, _speed, _turnSpeed, _maxAngleSkip, _visualsSize);
	}

	/// <summary>
	/// Aims within ±searchAngle degrees of the bias direction, or in a random direction when the
	/// origin is level with the bias point. It probes the nav controller 3 units above that spot
	/// with a downward vector of 4. It retries until maxSearch runs out, then returns an empty
	/// array.
	/// </summary>
	public virtual Vector3[] GetPath(Vector3 origin, float searchAngle = 40, int maxSearch = 10)
	{
		if (maxSearch <= 0)
			return Array.Empty<Vector3>();

		var toBias = new Vector3(_biasPosition.X - origin.X, 0, _biasPosition.Z - origin.Z);
		var angle = toBias.IsZeroApprox() ? Random.Shared.NextSingle() * Mathf.Tau : Vector3.Forward.SignedAngleTo(toBias, Vector3.Up) + Mathf.DegToRad(Mathf.Lerp(-searchAngle, searchAngle, Random.Shared.NextSingle()));
		var direction = Quaternion.FromEuler(Vector3.Up * angle).Normalized() * Vector3.Forward * _seekDistance;
		var targetPoint = _navController.GetPoint(origin + direction + Vector3.Up * 3, Vector3.Down * 4);

		if (targetPoint == null)
		{
			return GetPath(origin, searchAngle, maxSearch - 1);
		}

		var path = _navController.GetPath(origin, targetPoint.Value);
		if (_distanceMaxError <= 0)
			return path;

		filteredPath.Clear();

		// Kept points start after the origin, and a point is dropped when it is too close to the
		// one before it.
		path[0] = origin;
		for (int i = 1; i < path.Length; i++)
		{
			var a = path[i - 1];
			var b = path[i];
			// The threshold is a squared distance: a value of 0.25 drops steps shorter than 0.5
			// units.
			if ((b - a).LengthSquared() <= _distanceMaxError)
				continue;

			filteredPath.Add(b);
		}

		// Fewer than two kept points counts as a failed search and triggers a retry.
		if (filteredPath.Count <= 1)
		{
			return GetPath(origin, searchAngle, maxSearch - 1);
		}
		else
			return filteredPath.ToArray();
	}

	public virtual void GetNextPath()
	{
		adjustRotationIndex = -1;
		
		CurrentPath = NextPath;
		NextPath = GetPath(CurrentPath[^1]);
		if (NextPath.Length == 0)
		{
			GD.Print("No path found");
			// When no new path is found, the bug walks its current path backwards.
			NextPath = CurrentPath.Reverse().ToArray();
		}

		// Writing the field directly skips the setter, so SetNewTarget is called explicitly
		// afterwards.
		currentPathIndex = 1;
		SetNewTarget();
	}

	/// <summary>
	/// An index past the current path spills into the next one: with a current length of 5, index 5
	/// reads NextPath[0].
	/// </summary>
	public Vector3 GetPathAtIndex(int index)
	{
		if (index < CurrentPath.Length)
			return CurrentPath[index];

		return NextPath[index - CurrentPath.Length];
	}

	public override void _PhysicsProcess(double delta)
	{
		if (!Active)
			return;

		var pathIndex = CalculateCurrentTarget(CurrentPathIndex);
		if (pathIndex == -1)
		{
			GetNextPath();
			return;
		}

		CurrentPathIndex = pathIndex;

		Move(CurrentPath[CurrentPathIndex], GetPathAtIndex(CurrentPathIndex + 1), (float)delta);
	}

	private bool adjustRotation = false;
	private float rotationTime = 0;
	private int adjustRotationIndex = -1;

	public virtual void Move(Vector3 currentTarget, Vector3 nextTarget, float delta)
	{
		// Movement stops while a rotation tween is running.
		if (adjustRotation)
			return;

		var direction = (currentTarget - GlobalPosition).Normalized();

		rotationTime += delta * _visualsRotateSpeed;
		// The sine value is mapped to the range 0–1, so the visuals swing between
		// ±_visualsRotateAmount degrees.
		_bugVisuals.RotationDegrees = Vector3.Forward * Mathf.Lerp(-_visualsRotateAmount, _visualsRotateAmount, (Mathf.Sin(rotationTime) + 1f) * .5f);

		var rotation = GlobalBasis.GetRotationQuaternion();
		// Each frame turns the heading by a fraction delta*_turnSpeed toward the direction of
		// travel.
		rotation = rotation.Slerp(new Quaternion(Vector3.Forward, direction).Normalized(), delta * _turnSpeed);
		GlobalRotation = rotation.GetEuler();
		GlobalPosition += direction * _speed * delta;
	}

	public virtual void SetNewTarget()
	{
		if (adjustRotation)
			return;

		adjustRotation = true;
		var target = GetPathAtIndex(CurrentPathIndex + 1);

		if ((GlobalPosition - target).IsZeroApprox())
		{
			adjustRotation = false;
			return;
		}

		_rotationHelper.LookAtFromPosition(GlobalPosition, target);
		var startRotation = GlobalBasis.GetRotationQuaternion();
		var endRotation = _rotationHelper.GlobalBasis.GetRotationQuaternion();

		var turnAngle = Mathf.Abs(startRotation.AngleTo(endRotation));

		// Turns smaller than _maxAngleSkip radians are left to the gradual slerp in Move.
		if (turnAngle < _maxAngleSkip)
		{
			adjustRotation = false;
			return;
		}

		// The tween lasts _turnSpeed*turnAngle seconds, so a larger _turnSpeed makes the turn
		// slower.
		var tween = CreateTween();
		tween.SetTrans(Tween.TransitionType.Linear);
		tween.SetEase(Tween.EaseType.InOut);
		tween.TweenMethod(Callable.From((float a) =>
		{
			var rotationTimeAdjusted = rotationTime + (a * _turnSpeed * turnAngle * _visualsRotateSpeed * 2);
			_bugVisuals.RotationDegrees = Vector3.Forward * Mathf.Lerp(-_visualsRotateAmount, _visualsRotateAmount, (Mathf.Sin(rotationTimeAdjusted) + 1f) * .5f);

			GlobalRotation = startRotation.Slerp(endRotation, a).GetEuler();
		}), 0f, 1f, _turnSpeed * turnAngle);
		tween.Finished += () =>
		{
			// Adds the same offset the tween reached at a=1, so the wobble continues without a
			// jump.
			rotationTime += _turnSpeed * turnAngle * _visualsRotateSpeed * 2; 
			adjustRotation = false;
		};
	}

	/// <summary>
	/// Skips, recursively, any waypoint within about 0.22 units. It returns -1 once the index
	/// leaves the range 1 to Length-1.
	/// </summary>
	private int CalculateCurrentTarget(int pathIndex)
	{
		if (pathIndex >= CurrentPath.Length)
			return -1;

		if (pathIndex <= 0)
			return -1;

		if ((CurrentPath[pathIndex] - GlobalPosition).LengthSquared() <= .05f)
			return CalculateCurrentTarget(pathIndex + 1);

		return pathIndex;
	}
}
