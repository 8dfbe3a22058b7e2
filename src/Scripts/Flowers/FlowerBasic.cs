/*
 * Gives each flower a weighted pool of bug types picked by _flowerId, and draws random bug batches
 * and spawn points around it.
 */
using Godot;
using Brilarix.Server.Extensions;
using FenveMex.scripts;
using System;
using static FenveMex.scripts.BugData;

public partial class FlowerBasic : Node3D
{
	private WeightedList<BugType> _currentWeighted;
#pragma warning disable
	/// <summary>
	/// Built on first use and then cached, so later changes to _flowerId have no effect; ids
	/// outside 0 to 3 throw at runtime.
	/// </summary>
	private WeightedList<BugType> _bugSet => _currentWeighted ??= _flowerId switch
	{
		0 => new()
		{
			{BugType.Kellerassel, 1},
			{BugType.Maikaefer, 0.2},
		},
		1 => new()
		{
			{BugType.Kellerassel, 0.1},
			{BugType.Maikaefer, 0.3},
			{BugType.Marienkaefer, 2},
		},
		2 => new()
		{
			{BugType.Kellerassel, 1},
			{BugType.Maikaefer, 1},
			{BugType.Marienkaefer, 1},
		},
		3 => new()
		{
			{BugType.Maikaefer, 1},
			{BugType.Kellerassel, 0.1},
		},
	};

	[Export] public int _flowerId;
#pragma warning restore

	public BugData[] GetBugs(int count = default)
	{
		// A zero or omitted count picks 3 or 4 bugs, since Next excludes its upper bound.
		if (count == 0)
			count = Random.Shared.Next(3, 5);
		BugData[] bugs = new BugData[count];
		for (int i = 0; i < bugs.Length; i++)
		{
			bugs[i] = BugData.GernerateRandom(_bugSet.GetRandom());
		}
		return bugs;
	}

	public Vector3 GetRandomPosition()
	{
		return GlobalPosition + Vector3.Up * 3f + Vector3.Forward * Mathf.Lerp(1, 6, Random.Shared.NextSingle()) * Quaternion.FromEuler(new Vector3(0, Random.Shared.NextSingle() * 360, 0)).Normalized();
	}


}
