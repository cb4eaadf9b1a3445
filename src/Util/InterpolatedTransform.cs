/*
 * Drives a Transform's world position and rotation toward network data points through one vector
 * interpolator and one quaternion interpolator. Both are seeded from the transform and share one
 * correction speed. Update must run every frame to advance them and write the results back.
 */
using UnityEngine;

namespace MelbeTix.Util
{
	[System.Serializable]
	public class InterpolatedTransform
	{	
		public InterpolatedTransform(Transform t, float correction)
		{
			transform = t;
			positionInterpolator = new InterpolatedVector(t.position, correction);
			rotationInterpolator = new InterpolatedQuaternion(t.rotation, correction);
		}

		//interpolate
		public void Update()
		{
			positionInterpolator.Update();
			rotationInterpolator.Update();

			// World values, as the interpolators were seeded with.
			transform.position = positionInterpolator.Value;
			transform.rotation = rotationInterpolator.Value;
		}

		public void AddDataPoint(Quaternion r, Vector3 p)
		{
			positionInterpolator.AddDataPoint(p);
			rotationInterpolator.AddDataPoint(r);
		}

		public void SetVelocity(Vector3 v)
		{
			// Velocity only moves the position target; rotation has no extrapolation.
			positionInterpolator.SetExtrapolationSpeed(v);
		}

		private Transform transform;
		private InterpolatedVector positionInterpolator;
		private InterpolatedQuaternion rotationInterpolator;
	}
}
