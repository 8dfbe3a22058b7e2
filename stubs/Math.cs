// Stand-in for the Godot engine: its math types, with only the members that the game calls.
using System;

namespace Godot;

public static class Mathf
{
    public const float Pi = MathF.PI, Tau = 2 * MathF.PI;
    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static float Cos(float s) => MathF.Cos(s);
    public static float Sin(float s) => MathF.Sin(s);
    public static float Pow(float x, float y) => MathF.Pow(x, y);
    public static float Abs(float s) => MathF.Abs(s);
    public static int RoundToInt(float s) => (int)MathF.Round(s);
    public static float DegToRad(float deg) => deg * Pi / 180;
}

public record struct Vector2(float X, float Y)
{
    public static readonly Vector2 One = new(1, 1);
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.X * b.X, a.Y * b.Y);
    public static Vector2 operator /(Vector2 a, Vector2 b) => new(a.X / b.X, a.Y / b.Y);
    public static Vector2 operator *(Vector2 a, float s) => new(a.X * s, a.Y * s);
    public static Vector2 operator /(Vector2 a, float s) => new(a.X / s, a.Y / s);
    public static implicit operator Vector2(Vector2I v) => new(v.X, v.Y);
    public static explicit operator Vector2I(Vector2 v) => new((int)v.X, (int)v.Y);
    /// <summary>
    /// Rounds to at most three decimals, where Godot's Vector2 prints each component in full.
    /// </summary>
    public override readonly string ToString() => $"({X:0.###}, {Y:0.###})";
}

public record struct Vector2I(int X, int Y)
{
    public static readonly Vector2I One = new(1, 1);
    public static Vector2I operator -(Vector2I a, Vector2I b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2I operator *(Vector2I a, int s) => new(a.X * s, a.Y * s);
    public static Vector2I operator /(Vector2I a, int s) => new(a.X / s, a.Y / s);
    public override readonly string ToString() => $"({X}, {Y})";
}

public record struct Vector3(float X, float Y, float Z)
{
    public static readonly Vector3 One = new(1, 1, 1), Up = new(0, 1, 0), Down = new(0, -1, 0), Forward = new(0, 0, -1);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3 operator -(Vector3 a) => new(-a.X, -a.Y, -a.Z);
    public static Vector3 operator *(Vector3 a, Vector3 b) => new(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
    public static Vector3 operator /(Vector3 a, Vector3 b) => new(a.X / b.X, a.Y / b.Y, a.Z / b.Z);
    public static Vector3 operator *(Vector3 a, float s) => new(a.X * s, a.Y * s, a.Z * s);
    public static Vector3 operator /(Vector3 a, float s) => new(a.X / s, a.Y / s, a.Z / s);
    public readonly float Dot(Vector3 b) => X * b.X + Y * b.Y + Z * b.Z;
    public readonly Vector3 Cross(Vector3 b) => new(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
    public readonly float LengthSquared() => Dot(this);
    public readonly float Length() => MathF.Sqrt(LengthSquared());
    public readonly Vector3 Normalized() => LengthSquared() == 0 ? this : this / Length();
    public readonly float AngleTo(Vector3 to) => MathF.Atan2(Cross(to).Length(), Dot(to));
    public readonly float SignedAngleTo(Vector3 to, Vector3 axis) => Cross(to).Dot(axis) < 0 ? -AngleTo(to) : AngleTo(to);
    public readonly bool IsZeroApprox() => MathF.Abs(X) < 1e-6f && MathF.Abs(Y) < 1e-6f && MathF.Abs(Z) < 1e-6f;
    /// <summary>
    /// Rounded to three decimals too, unlike Godot's Vector3, which prints in full.
    /// </summary>
    public override readonly string ToString() => $"({X:0.###}, {Y:0.###}, {Z:0.###})";
}

public struct Quaternion
{
    public float X, Y, Z, W;
    public static readonly Quaternion Identity = new(0, 0, 0, 1);
    public Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }

    /// <summary>A rotation by angle (radians) about a normalized axis.</summary>
    public Quaternion(Vector3 axis, float angle)
        : this(axis.X * MathF.Sin(angle / 2), axis.Y * MathF.Sin(angle / 2), axis.Z * MathF.Sin(angle / 2), MathF.Cos(angle / 2)) { }

    /// <summary>The shortest rotation that turns the normalized arcFrom into the normalized arcTo.</summary>
    public Quaternion(Vector3 arcFrom, Vector3 arcTo)
    {
        var d = arcFrom.Dot(arcTo);
        if (d < -0.99999f)
        {
            this = new Quaternion(arcFrom.Cross(MathF.Abs(arcFrom.Y) < 0.9f ? Vector3.Up : new Vector3(1, 0, 0)).Normalized(), Mathf.Pi);
            return;
        }
        var c = arcFrom.Cross(arcTo);
        var s = MathF.Sqrt((1 + d) * 2);
        (X, Y, Z, W) = (c.X / s, c.Y / s, c.Z / s, s / 2);
    }

    public readonly float Dot(Quaternion b) => X * b.X + Y * b.Y + Z * b.Z + W * b.W;
    /// <summary>
    /// No check that the quaternion is normalized, where Godot's debug builds throw
    /// InvalidOperationException; here the conjugate is returned as is.
    /// </summary>
    public readonly Quaternion Inverse() => new(-X, -Y, -Z, W);
    public readonly Quaternion Normalized()
    {
        var l = MathF.Sqrt(Dot(this));
        return new(X / l, Y / l, Z / l, W / l);
    }

    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
        a.W * b.Y + a.Y * b.W + a.Z * b.X - a.X * b.Z,
        a.W * b.Z + a.Z * b.W + a.X * b.Y - a.Y * b.X,
        a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        var u = new Vector3(q.X, q.Y, q.Z);
        var t = u.Cross(v) * 2;
        return v + t * q.W + u.Cross(t);
    }

    public static Vector3 operator *(Vector3 v, Quaternion q) => q.Inverse() * v;

    /// <summary>Euler angles (radians) applied in YXZ order: yaw, then pitch, then roll.</summary>
    public static Quaternion FromEuler(Vector3 euler) =>
        new Quaternion(Vector3.Up, euler.Y) * new Quaternion(new Vector3(1, 0, 0), euler.X) * new Quaternion(new Vector3(0, 0, 1), euler.Z);

    /// <summary>The Euler angles (radians) of <see cref="FromEuler"/>'s YXZ order.</summary>
    public readonly Vector3 GetEuler()
    {
        var m12 = 2 * (Y * Z - X * W);
        var x = MathF.Asin(Math.Clamp(-m12, -1, 1));
        if (MathF.Abs(m12) > 0.99999f)
            return new(x, MathF.Atan2(-2 * (X * Z - Y * W), 1 - 2 * (Y * Y + Z * Z)), 0);
        return new(x, MathF.Atan2(2 * (X * Z + Y * W), 1 - 2 * (X * X + Y * Y)), MathF.Atan2(2 * (X * Y + Z * W), 1 - 2 * (X * X + Z * Z)));
    }

    public readonly float AngleTo(Quaternion to) => 2 * MathF.Acos(Math.Min(1, MathF.Abs(Dot(to))));

    /// <summary>
    /// Neither quaternion is checked for normalization, unlike Godot's debug builds, which throw.
    /// </summary>
    public readonly Quaternion Slerp(Quaternion to, float weight)
    {
        var d = Dot(to);
        if (d < 0)
            (d, to) = (-d, new Quaternion(-to.X, -to.Y, -to.Z, -to.W));
        float a = 1 - weight, b = weight;
        if (d < 0.9995f)
        {
            var angle = MathF.Acos(d);
            (a, b) = (MathF.Sin(a * angle) / MathF.Sin(angle), MathF.Sin(b * angle) / MathF.Sin(angle));
        }
        return new Quaternion(X * a + to.X * b, Y * a + to.Y * b, Z * a + to.Z * b, W * a + to.W * b).Normalized();
    }
}

/// <summary>A rotation basis, kept as its rotation (the game's nodes scale uniformly).</summary>
public readonly struct Basis
{
    readonly Quaternion _rotation;
    public Basis(Quaternion rotation) => _rotation = rotation;
    /// <summary>
    /// Returns the stored quaternion as given, where Godot orthonormalizes the matrix first and
    /// derives the rotation from it.
    /// </summary>
    public Quaternion GetRotationQuaternion() => _rotation;
}

public record struct Color(float R, float G, float B, float A);
