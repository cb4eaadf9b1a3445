// Stands in for the Unity engine: Vector3, Quaternion and Transform.
using System;
using System.Globalization;

namespace UnityEngine
{
	public struct Vector3
	{
		public float x;
		public float y;
		public float z;

		public Vector3(float x, float y, float z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public static Vector3 zero => new Vector3(0f, 0f, 0f);

		public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

		public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

		public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

		public static Vector3 operator *(float d, Vector3 a) => a * d;

		// Close enough counts as equal, as in Unity.
		public static bool operator ==(Vector3 a, Vector3 b)
		{
			Vector3 d = a - b;
			// The cut-off here is a squared distance below 1e-9, while Unity's is below 1e-10, so
			// vectors about 3e-5 apart count as equal here but not in Unity.
			return d.x * d.x + d.y * d.y + d.z * d.z < 1e-9f;
		}

		public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

		public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
		{
			t = Mathf.Lerp(0f, 1f, t);
			return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
		}

		public override bool Equals(object other) => other is Vector3 v && x.Equals(v.x) && y.Equals(v.y) && z.Equals(v.z);

		public override int GetHashCode() => HashCode.Combine(x, y, z);

		public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1})", x, y, z);
	}

	public struct Quaternion
	{
		public float x;
		public float y;
		public float z;
		public float w;

		public Quaternion(float x, float y, float z, float w)
		{
			this.x = x;
			this.y = y;
			this.z = z;
			this.w = w;
		}

		public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

		// Component-wise along the shorter way round, then normalised.
		public static Quaternion Lerp(Quaternion a, Quaternion b, float t)
		{
			t = Mathf.Lerp(0f, 1f, t);
			float sign = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w < 0f ? -1f : 1f;
			Quaternion r = new Quaternion(a.x + (sign * b.x - a.x) * t, a.y + (sign * b.y - a.y) * t,
				a.z + (sign * b.z - a.z) * t, a.w + (sign * b.w - a.w) * t);
			float length = (float)Math.Sqrt(r.x * r.x + r.y * r.y + r.z * r.z + r.w * r.w);
			return length > 0f ? new Quaternion(r.x / length, r.y / length, r.z / length, r.w / length) : r;
		}

		public override bool Equals(object other) => other is Quaternion q && x.Equals(q.x) && y.Equals(q.y) && z.Equals(q.z) && w.Equals(q.w);

		public override int GetHashCode() => HashCode.Combine(x, y, z, w);

		public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1}, {3:F1})", x, y, z, w);
	}

	// No parenting: the local values are the same storage as the world ones.
	public class Transform
	{
		/// <summary>
		/// Transform here is a plain class kept outside the components list, unlike Unity, where it
		/// is a Component that GetComponent finds.
		/// </summary>
		public Vector3 position { get; set; }

		public Quaternion rotation { get; set; } = Quaternion.identity;

		public Vector3 localPosition
		{
			get => position;
			set => position = value;
		}

		public Quaternion localRotation
		{
			get => rotation;
			set => rotation = value;
		}
	}
}
