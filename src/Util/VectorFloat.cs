/*
 * Three-component float vector with approximate equality: two vectors are equal when every
 * component differs by at most Epsilon, and != is the exact opposite of ==.
 */
using System;

namespace MelbeTix.Util
{
	public struct VectorFloat
	{
		public float x, y, z;

		public VectorFloat(float X, float Y, float Z)
		{
			x = X;
			y = Y;
			z = Z;
		}

		public static float Epsilon = 0.00001F;

		/// <summary>
		/// Example: (0,0,0) and (1,-2,3) give 1 + 2 + 3 = 6.
		/// </summary>
		static public float ManhattanDistance (VectorFloat a, VectorFloat b)
		{
			return Math.Abs (a.x - b.x) + Math.Abs (a.y - b.y) + Math.Abs (a.z - b.z);
		}

		public override bool Equals (object other)
		{
			if (other is VectorFloat && other != null)
				return (VectorFloat)other == this;
			return false;
		}

		public override int GetHashCode ()
		{
			return x.GetHashCode () ^ y.GetHashCode () ^ z.GetHashCode ();
		}

		public override string ToString ()
		{
			return String.Format ("<{0},{1},{2}>", x, y, z);
		}

		public static VectorFloat operator +(VectorFloat a, VectorFloat b)
		{
			return new VectorFloat (a.x + b.x, a.y + b.y, a.z + b.z);
		}

		public static VectorFloat operator -(VectorFloat a, VectorFloat b)
		{
			return new VectorFloat (a.x - b.x, a.y - b.y, a.z - b.z);
		}

		/// <summary>
		/// Example: x values 1.0 and 1.000005 differ by about 0.000005, which is within Epsilon, so
		/// they compare equal.
		/// </summary>
		public static bool operator ==(VectorFloat a, VectorFloat b)
		{
			VectorFloat c = a - b;
			return Math.Abs (c.x) <= Epsilon && Math.Abs (c.y) <= Epsilon && Math.Abs (c.z) <= Epsilon;
		}

		public static bool operator !=(VectorFloat a, VectorFloat b)
		{
			VectorFloat c = a - b;
			return Math.Abs (c.x) > Epsilon || Math.Abs (c.y) > Epsilon || Math.Abs (c.z) > Epsilon;
		}

	}
}
