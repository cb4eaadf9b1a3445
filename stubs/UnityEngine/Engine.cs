// Stands in for the Unity engine: the host's side, which runs frames, levels and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	// Not in Unity: the program that plays Unity's part drives the stand-in through this class.
	public static class Engine
	{
		internal static readonly List<GameObject> scene = new List<GameObject>();
		internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
		static readonly Dictionary<string, Action> levels = new Dictionary<string, Action>();
		internal static int frameCount;
		internal static double time;

		// Receives the script given to Application.ExternalEval (the web page's part); null ignores it.
		public static Action<string> ExternalEval;

		// The level last loaded by Application.LoadLevel ("" before any, and after Quit).
		public static string LoadedLevel { get; private set; } = "";

		// One frame: time moves on, pending Starts run, then every coroutine whose wait is over resumes.
		public static void RunFrame(float seconds)
		{
			frameCount++;
			time += seconds;
			Time.deltaTime = seconds;
			List<Component> pending = new List<Component>();
			foreach (GameObject go in scene)
			{
				pending.AddRange(go.components.FindAll(c => c.awoken && !c.started));
			}
			foreach (Component c in pending)
			{
				if (!c.started && !c.destroyed && c.gameObject.IsLiveInScene && !(c is Behaviour b && !b.isEnabled))
				{
					c.started = true;
					if (CallMessage(c, "Start") is IEnumerator routine && c is MonoBehaviour mb)
					{
						mb.Run(routine, "Start");
					}
				}
			}
			foreach (Coroutine co in coroutines.ToArray())
			{
				if (co.done || co.lastFrame == frameCount)
				{
					continue;
				}
				if (!CanRunCoroutines(co.owner))
				{
					co.done = true;
				}
				else if (IsReady(co))
				{
					Step(co);
				}
			}
			coroutines.RemoveAll(co => co.done);
		}

		// OnApplicationQuit on every live behaviour, then an empty scene and no coroutines.
		public static void Quit()
		{
			foreach (GameObject go in scene.ToArray())
			{
				foreach (Component c in go.components.ToArray())
				{
					if (c is Behaviour && c.awoken && !c.destroyed && go.IsLiveInScene)
					{
						CallMessage(c, "OnApplicationQuit");
					}
				}
			}
			// A few passes, in case OnDisable creates objects.
			for (int pass = 0; pass < 10 && scene.Count > 0; pass++)
			{
				foreach (GameObject go in scene.ToArray())
				{
					go.DestroyNow();
				}
			}
			scene.ForEach(go => go.destroyed = true);
			scene.Clear();
			coroutines.ForEach(co => co.done = true);
			coroutines.Clear();
			LoadedLevel = "";
		}

		// Registers (or replaces) the level that Application.LoadLevel(name) builds with `build`.
		public static void RegisterLevel(string name, Action build) => levels[name] = build;

		// A GameObject that is an asset: no Awake/Start/OnDisable, never found, kept by LoadLevel and Quit.
		public static GameObject CreatePrefab(string name) => new GameObject(name, true);

		internal static bool IsLevelRegistered(string name) => name != null && levels.ContainsKey(name);

		internal static void LoadLevel(string name)
		{
			if (!IsLevelRegistered(name))
			{
				Debug.LogError("Level '" + name + "' couldn't be loaded because it has not been registered.");
				return;
			}
			foreach (GameObject go in scene.ToArray())
			{
				if (!go.keepOnLoad)
				{
					go.DestroyNow();
				}
			}
			LoadedLevel = name;
			levels[name]?.Invoke();
		}

		internal static bool CanRunCoroutines(MonoBehaviour owner)
		{
			return !owner.destroyed && (ReferenceEquals(owner.gameObject, null) || owner.gameObject.IsLiveInScene);
		}

		internal static void StopCoroutines(MonoBehaviour owner, string methodName)
		{
			foreach (Coroutine co in coroutines)
			{
				if (ReferenceEquals(co.owner, owner) && (methodName == null || co.methodName == methodName))
				{
					co.done = true;
				}
			}
		}

		// Runs a coroutine up to its next yield and records what it waits for.
		internal static void Step(Coroutine co)
		{
			co.lastFrame = frameCount;
			co.waitingOn = null;
			try
			{
				if (!co.routine.MoveNext())
				{
					co.done = true;
				}
			}
			catch (Exception e)
			{
				Debug.LogError(e);
				co.done = true;
			}
			if (!co.done)
			{
				co.waitingOn = co.routine.Current;
				co.resumeAt = co.waitingOn is WaitForSeconds wait ? time + wait.seconds : 0;
			}
		}

		static bool IsReady(Coroutine co)
		{
			switch (co.waitingOn)
			{
				case WaitForSeconds _:
					// A microsecond of slack absorbs float rounding in the summed frame times.
					return time + 1e-6 >= co.resumeAt;
				case Coroutine inner:
					return inner.done;
				case WWW www:
					return www.isDone;
				default:
					return true;
			}
		}

		// Finds an instance method of any visibility on the class or its bases.
		internal static MethodInfo FindMethod(Type type, string name, int parameterCount)
		{
			for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
			{
				foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (m.Name == name && !m.IsGenericMethodDefinition && m.GetParameters().Length == parameterCount)
					{
						return m;
					}
				}
			}
			return null;
		}

		// Calls a parameterless message such as Awake if the component has it.
		internal static object CallMessage(Component c, string name)
		{
			MethodInfo method = FindMethod(c.GetType(), name, 0);
			return method == null ? null : Invoke(method, c, null);
		}

		// Exceptions thrown by script methods are logged, as Unity does, not passed on.
		internal static object Invoke(MethodInfo method, object target, object[] args)
		{
			try
			{
				return method.Invoke(target, args);
			}
			catch (TargetInvocationException e)
			{
				Debug.LogError(e.InnerException ?? e);
			}
			catch (ArgumentException e)
			{
				Debug.LogError(e);
			}
			return null;
		}
	}
}
