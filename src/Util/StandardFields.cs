/*
 * Reads and writes Unity vectors on ObjectView fields through VectorFloat, and names the integer
 * field ids for time, position, rotation and the two velocities.
 */
using UnityEngine;
using MelbeTix.Multiplayer.Events;

namespace MelbeTix.Util
{
	public class StandardFields
	{

		public static Vector3 GetVector3(ObjectView o, int fieldId)
		{
			VectorFloat vec = o.GetVector(fieldId);
			return new Vector3(vec.x, vec.y, vec.z);
		}

		public static void SetVector3(ObjectView o, int fieldId, Vector3 v)
		{
			// Writing to a null view does nothing.
			if (o != null)
				o.SetVector(fieldId, new VectorFloat(v.x, v.y, v.z));
		}

		// Individual values
		public const int Time = 10;
		public const int Position = 11;
		public const int Rotation = 12;
		
		// Physics
		public const int Velocity = 21;
		public const int AngularVelocity = 22;
	}
}
