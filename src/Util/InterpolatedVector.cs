/*
 * Smooths a Vector3 toward the latest data point by clamped linear blending. When a nonzero
 * velocity is set, it keeps moving the target so that motion continues between points.
 */
using UnityEngine;

namespace MelbeTix.Util
{
	[System.Serializable]
	public class InterpolatedVector
	{
		public InterpolatedVector(Vector3 initial, float correctionSpeed)
		{
			val = lastValue = nextValue = initial;
			rateOfChange = Vector3.zero;
			this.correctionSpeed = correctionSpeed;
			timeSinceData = 0f;
		}

		public InterpolatedVector(float correctionSpeed) : this(Vector3.zero, correctionSpeed)
		{
		}

		public InterpolatedVector() : this(Vector3.zero, 10)
		{
		}

		public Vector3 LastValue
		{
			get { return lastValue; }
			set { lastValue = value; }
		}

		public Vector3 Value
		{
			get
			{
				return val;
			}
		}

		public float LerpWeight
		{
			get { return timeSinceData * correctionSpeed; }
		}

		public float CorrectionSpeed
		{
			get { return correctionSpeed; }
			set { correctionSpeed = value; }
		}

		public float TimeSinceData
		{
			get { return timeSinceData; }
			set { timeSinceData = value; }
		}

		//Update this value using linear interpolation
		public void Update()
		{
			if (extrapolate)
			{
				// The target drifts by velocity times frame time: at (2,0,0) with 0.5 s frames, it
				// moves one unit along x on each Update.
				nextValue += rateOfChange * Time.deltaTime;
			}

			val = Vector3.Lerp(lastValue, nextValue, LerpWeight);

			timeSinceData += Time.deltaTime;
		}

		public void AddDataPoint(Vector3 pt)
		{
			// Blending from the shown value rather than the old target keeps the result continuous
			// when a point arrives before the last blend has finished.
			lastValue = Value;
			nextValue = pt;
			timeSinceData = 0;
		}

		public void SetExtrapolationSpeed(Vector3 rate)
		{
			extrapolate = rate != Vector3.zero;
			rateOfChange = rate;
		}

		private float correctionSpeed;
		private Vector3 lastValue;
		private Vector3 nextValue;
		private Vector3 rateOfChange;
		private float timeSinceData;
		private bool extrapolate;
		private Vector3 val;
	}
}
