/*
 * Smooths a rotation the same way InterpolatedFloat smooths a float, but without extrapolation.
 * Properties expose the start rotation, the elapsed time and the blend weight so that callers can
 * adjust the blend.
 */
using UnityEngine;

namespace MelbeTix.Util
{
	[System.Serializable]
	public class InterpolatedQuaternion
	{
		public InterpolatedQuaternion(Quaternion initial, float correctionSpeed)
		{
			lastValue = nextValue = val = initial;
			this.correctionSpeed = correctionSpeed;
			timeSinceData = 0f;
		}

		public InterpolatedQuaternion(float correctionSpeed) : this(Quaternion.identity, correctionSpeed)
		{
		}

		public InterpolatedQuaternion() : this(Quaternion.identity, 10)
		{
		}

		public Quaternion LastValue
		{
			get { return lastValue; }
			set { lastValue = value; }
		}

		public float CorrectionSpeed
		{
			get { return correctionSpeed; }
			set { correctionSpeed = value; }
		}

		public Quaternion Value
		{
			get
			{
				return val;
			}
		}

		public float TimeSinceData
		{
			get { return timeSinceData; }
			set { timeSinceData = value; }
		}

		/// <summary>
		/// A value of 1 or more means Update now shows the target, since Quaternion.Lerp clamps its
		/// weight.
		/// </summary>
		public float LerpWeight
		{
			get { return timeSinceData * correctionSpeed; }
		}

		//Update this value using linear interpolation
		public void Update()
		{
			// Uses the weight before this frame's time is added, so the first Update after a point
			// still shows the start rotation.
			val = Quaternion.Lerp(lastValue, nextValue, timeSinceData * correctionSpeed);

			timeSinceData += Time.deltaTime;
		}

		public void AddDataPoint(Quaternion pt)
		{
			lastValue = Value;
			nextValue = pt;
			timeSinceData = 0;
		}

		private float correctionSpeed;
		private Quaternion lastValue;
		private Quaternion nextValue;
		private float timeSinceData;
		private Quaternion val;
	}
}
