/*
 * Linear interpolation of Godot vectors per component, plus two ways to build a rotation
 * quaternion from a direction.
 */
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
		
		// Turning up about this axis by this angle lands on direction, e.g. direction (1,0,0)
		// gives axis (0,0,-1) and 90 degrees.
		float angle = up.AngleTo(direction);

		// Create the quaternion
		return new Quaternion(rotationAxis,angle);
	}

	public static Quaternion QuaternionLookRotation(Vector3 forward, Vector3 up) {
		// Builds an orthonormal basis with right, up and forward as matrix rows, then converts it
		// to a quaternion.
		Vector3 forwardAxis = forward.Normalized();
		Vector3 rightAxis = up.Cross(forwardAxis).Normalized();
		Vector3 upAxis = forwardAxis.Cross(rightAxis);
		float m00 = rightAxis.X;
		float m01 = rightAxis.Y;
		float m02 = rightAxis.Z;
		float m10 = upAxis.X;
		float m11 = upAxis.Y;
		float m12 = upAxis.Z;
		float m20 = forwardAxis.X;
		float m21 = forwardAxis.Y;
		float m22 = forwardAxis.Z;

		// The trace picks the largest component to take a root of; forward (0,0,1) with up (0,1,0)
		// gives trace 3 and the identity quaternion.
		float trace = (m00 + m11) + m22;
		Quaternion quaternion = new Quaternion();
		if (trace > 0f) {
			float rootW = (float)System.Math.Sqrt(trace + 1f);
			quaternion.W = rootW * 0.5f;
			rootW = 0.5f / rootW;
			quaternion.X = (m12 - m21) * rootW;
			quaternion.Y = (m20 - m02) * rootW;
			quaternion.Z = (m01 - m10) * rootW;
			return quaternion;
		}
		// Otherwise the branch for the largest diagonal element computes that component first,
		// keeping the root argument positive, and scales the rest from it.
		if ((m00 >= m11) && (m00 >= m22)) {
			float rootX = (float)System.Math.Sqrt(((1f + m00) - m11) - m22);
			float scaleX = 0.5f / rootX;
			quaternion.X = 0.5f * rootX;
			quaternion.Y = (m01 + m10) * scaleX;
			quaternion.Z = (m02 + m20) * scaleX;
			quaternion.W = (m12 - m21) * scaleX;
			return quaternion;
		}
		if (m11 > m22) {
			float rootY = (float)System.Math.Sqrt(((1f + m11) - m00) - m22);
			float scaleY = 0.5f / rootY;
			quaternion.X = (m10 + m01) * scaleY;
			quaternion.Y = 0.5f * rootY;
			quaternion.Z = (m21 + m12) * scaleY;
			quaternion.W = (m20 - m02) * scaleY;
			return quaternion;
		}
		float rootZ = (float)System.Math.Sqrt(((1f + m22) - m00) - m11);
		float scaleZ = 0.5f / rootZ;
		quaternion.X = (m20 + m02) * scaleZ;
		quaternion.Y = (m21 + m12) * scaleZ;
		quaternion.Z = 0.5f * rootZ;
		quaternion.W = (m01 - m10) * scaleZ;
		return quaternion;
	}


}
