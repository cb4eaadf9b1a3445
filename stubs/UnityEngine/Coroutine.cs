// Stands in for the Unity engine: what a coroutine can yield.
using System;
using System.Collections;

namespace UnityEngine
{
	public class YieldInstruction
	{
	}

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal readonly float seconds;

		public WaitForSeconds(float seconds)
		{
			this.seconds = seconds;
		}
	}

	// Returned by StartCoroutine; yielding it waits until the coroutine has finished.
	public sealed class Coroutine : YieldInstruction
	{
		internal readonly IEnumerator routine;
		internal readonly MonoBehaviour owner;
		internal readonly string methodName;
		internal bool done;
		internal object waitingOn;
		internal double resumeAt;
		internal int lastFrame;

		internal Coroutine(IEnumerator routine, MonoBehaviour owner, string methodName)
		{
			this.routine = routine;
			this.owner = owner;
			this.methodName = methodName;
			lastFrame = Engine.frameCount;
		}
	}
}
