/*
 * Advances this node along its path by two units per physics second.
 */
using Godot;
using System;

public partial class BugsIntro : PathFollow3D
{
	public const float _speed = 2f;

	public override void _PhysicsProcess(double delta)
	{
		Progress += (float)delta * _speed;
	}
}
