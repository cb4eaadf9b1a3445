// Stands in for the Unity engine: Application, Debug, Time, Random and Mathf.
using System;

namespace UnityEngine
{
	public static class Application
	{
		public static bool isEditor => false;

		public static bool runInBackground { get; set; }

		// The page URL; set by the host.
		public static string absoluteURL { get; set; } = "";

		public static string loadedLevelName => Engine.LoadedLevel;

		// Hands the script to Engine.ExternalEval (the host's stand-in for the web page), if set.
		public static void ExternalEval(string script) => Engine.ExternalEval?.Invoke(script);

		public static bool CanStreamedLevelBeLoaded(string levelName) => Engine.IsLevelRegistered(levelName);

		public static void LoadLevel(string levelName) => Engine.LoadLevel(levelName);
	}

	public static class Debug
	{
		public static void Log(object message) => Console.WriteLine(Text(message));

		public static void LogWarning(object message) => Console.WriteLine("Warning: " + Text(message));

		public static void LogError(object message) => Console.WriteLine("Error: " + Text(message));

		static string Text(object message) => message == null ? "Null" : message.ToString();
	}

	public static class Time
	{
		public static float time => (float)Engine.time;

		public static float deltaTime { get; internal set; }
	}

	public static class Random
	{
		static readonly System.Random shared = new System.Random();

		// A number from min up to but not including max; min when max <= min.
		public static int Range(int min, int max)
		{
			if (max <= min)
			{
				return min;
			}
			lock (shared)
			{
				return shared.Next(min, max);
			}
		}
	}

	public static class Mathf
	{
		public static float Lerp(float a, float b, float t) => a + (b - a) * Math.Clamp(t, 0f, 1f);
	}
}
