/*
 * Holds movement and size traits for one bug and copies them onto a BugBase with ApplyData. Values
 * come either straight from the first constructor or, through GernerateRandom, from per-type
 * ranges, with each trait drawn independently.
 */
using System;
using Godot;

namespace FenveMex.scripts;

public class BugData
{
    public enum BugType
    {
        Kellerassel,
        Maikaefer, 
        Marienkaefer
    }
    
    public BugType _bugType;

    private float _size;
    private float _seekDistance;
    private float _speed;
    private float _turnSpeed;
    private float _maxAngleSkip;
    
    public BugData(BugType bugType, float seekDist, float speed, float turnSpeed, float maxAngleSkip, float size)
    {
        _bugType = bugType;
        _seekDistance = seekDist;
        _speed = speed;
        _turnSpeed = turnSpeed;
        _maxAngleSkip = maxAngleSkip;
        _size = size;
    }

    /// <summary>
    /// Each trait is linearly interpolated between its two bounds by its own random factor in [0,
    /// 1), so the traits of one bug are not correlated.
    /// </summary>
    public BugData(BugType bugType, float minSeekDist, float maxSeekDist, 
        float minSpeed, float maxSpeed, 
        float minTurnSpeed, float maxTurnSpeed, 
        float minAngleSkip, float maxAngleSkip,
        float minSize, float maxSize)
    {
        _bugType = bugType;
        _seekDistance = Mathf.Lerp(minSeekDist, maxSeekDist, Random.Shared.NextSingle());
        _speed = Mathf.Lerp(minSpeed, maxSpeed, Random.Shared.NextSingle());
        _turnSpeed = Mathf.Lerp(minTurnSpeed, maxTurnSpeed, Random.Shared.NextSingle());
        _maxAngleSkip = Mathf.Lerp(minAngleSkip, maxAngleSkip, Random.Shared.NextSingle());
        _size = Mathf.Lerp(minSize, maxSize, Random.Shared.NextSingle());
    }

    /// <summary>
    /// Arguments are min then max for seek distance, speed, turn speed, angle skip and size; for
    /// example a Kellerassel gets a seek distance from 5 up to 8. An undefined enum value throws.
    /// </summary>
    public static BugData GernerateRandom(BugType type)
    {
        return type switch
        {
            BugType.Kellerassel => new BugData(type, 5f, 8f, 1.3f, 1.9f, 1.9f, 2.5f, 0.30f, 0.40f, 1f, 1.4f),
            BugType.Maikaefer => new BugData(type, 7f, 9f, 1.2f, 1.7f, 1f, 2f, 1.20f, 1.50f, 1.3f, 1.7f),
            BugType.Marienkaefer => new BugData(type, 4f, 7f, 1.1f, 1.8f, 0.4f, 1f, 3.0f, 4.0f, 1.2f, 1.4f),
            _ => throw new System.Runtime.CompilerServices.SwitchExpressionException(type)
        };
    }

    public void ApplyData(BugBase bug)
    {
        bug._seekDistance = _seekDistance;
        bug._maxAngleSkip = _maxAngleSkip;
        bug._turnSpeed = _turnSpeed;
        bug._speed = _speed;
        bug._visualsSize = _size;
    }
}
