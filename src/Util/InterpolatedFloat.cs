/*
 * Smooths a float toward the latest data point. Each Update blends from the value shown when the
 * point arrived toward that point, and can optionally push the target along at a set rate per
 * second.
 */
using UnityEngine;

namespace MelbeTix.Util
{
	[System.Serializable]
	public class InterpolatedFloat
	{
		public InterpolatedFloat(float initial, float correctionSpeed)
		{
			val = lastValue = nextValue = initial;
			rateOfChange = 0;
			this.correctionSpeed = correctionSpeed;
			timeSinceData = 0f;
		}

		public InterpolatedFloat(float correctionSpeed) : this(0, correctionSpeed)
		{
		}

		public InterpolatedFloat() : this(0, 10)
		{
		}

		public float Value
		{
			get
			{
				return val;
			}
		}
		
		//Update this value using linear interpolation
		public void Update()
		{
			if (extrapolate)
			{
				nextValue += rateOfChange*Time.deltaTime;
			}
			
			// The weight is the time since the point times correctionSpeed, clamped to 1 by Lerp.
			// At speed 10 the value is halfway at 0.05 s and reaches the target after 0.1 s.
			val = Mathf.Lerp(lastValue, nextValue, timeSinceData * correctionSpeed);

			timeSinceData += Time.deltaTime;
		}

		public void AddDataPoint(float pt)
		{
			lastValue = Value;
			nextValue = pt;
			timeSinceData = 0;
		}

		public void SetExtrapolationSpeed(float rate)
		{
			extrapolate = rate != 0;
			rateOfChange = rate;
		}

		private float correctionSpeed;
		private float lastValue;
		private float nextValue;
		private float rateOfChange;
		private float timeSinceData;
		private bool extrapolate;
		private float val;
	}
}
