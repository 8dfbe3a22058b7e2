using System;
using Godot;
using VQuaternion = System.Numerics.Quaternion;
using VVector3 = System.Numerics.Vector3;
public static class VectorUtils
{
	public static Vector2 Lerp(Vector2 a, Vector2 b, float value)
	{
		return new(Mathf.Lerp(a.X, b.X, value), Mathf.Lerp(a.Y, b.Y, value));
	}
	public static Vector3 Lerp(Vector3 a, Vector3 b, float value)
	{
		return new(Mathf.Lerp(a.X, b.X, value), Mathf.Lerp(a.Y, b.Y, value), Mathf.Lerp(a.Z, b.Z, value));
	}

	public static Quaternion DirectionToQuaternion(Vector3 direction)
	{
		Vector3 up = Vector3.Up;
		Vector3 rotationAxis = up.Cross(direction).Normalized();
		
		float angle = up.AngleTo(direction);

		// Create the quaternion
		return new Quaternion(rotationAxis,angle);
	}

	public static Quaternion QuaternionLookRotation(Vector3 forward, Vector3 up) {
		Vector3 vector = forward.Normalized();
		Vector3 vector2 = up.Cross(vector).Normalized();
		Vector3 vector3 = vector.Cross(vector2);
		float m00 = vector2.X;
		float m01 = vector2.Y;
		float m02 = vector2.Z;
		float m10 = vector3.X;
		float m11 = vector3.Y;
		float m12 = vector3.Z;
		float m20 = vector.X;
		float m21 = vector.Y;
		float m22 = vector.Z;

		float num8 = (m00 + m11) + m22;
		Quaternion quaternion = new Quaternion();
		if (num8 > 0f) {
			float num = (float)System.Math.Sqrt(num8 + 1f);
			quaternion.W = num * 0.5f;
			num = 0.5f / num;
			quaternion.X = (m12 - m21) * num;
			quaternion.Y = (m20 - m02) * num;
			quaternion.Z = (m01 - m10) * num;
			return quaternion;
		}
		if ((m00 >= m11) && (m00 >= m22)) {
			float num7 = (float)System.Math.Sqrt(((1f + m00) - m11) - m22);
			float num4 = 0.5f / num7;
			quaternion.X = 0.5f * num7;
			quaternion.Y = (m01 + m10) * num4;
			quaternion.Z = (m02 + m20) * num4;
			quaternion.W = (m12 - m21) * num4;
			return quaternion;
		}
		if (m11 > m22) {
			float num6 = (float)System.Math.Sqrt(((1f + m11) - m00) - m22);
			float num3 = 0.5f / num6;
			quaternion.X = (m10 + m01) * num3;
			quaternion.Y = 0.5f * num6;
			quaternion.Z = (m21 + m12) * num3;
			quaternion.W = (m20 - m02) * num3;
			return quaternion;
		}
		float num5 = (float)System.Math.Sqrt(((1f + m22) - m00) - m11);
		float num2 = 0.5f / num5;
		quaternion.X = (m20 + m02) * num2;
		quaternion.Y = (m21 + m12) * num2;
		quaternion.Z = 0.5f * num5;
		quaternion.W = (m01 - m10) * num2;
		return quaternion;
	}


}
