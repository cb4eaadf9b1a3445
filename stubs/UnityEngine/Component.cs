// Stands in for the Unity engine: components, behaviours and MonoBehaviour with its coroutines.
using System;
using System.Collections;
using System.Reflection;

namespace UnityEngine
{
	/// <summary>
	/// Destroying a component sends it OnDisable but never OnDestroy, and it is removed at once;
	/// Unity also calls OnDestroy on a behaviour that was active, and carries out Destroy after the
	/// current Update loop.
	/// </summary>
	public class Component : Object
	{
		internal bool awakeCalled;
		internal bool awoken;
		internal bool started;

		public GameObject gameObject { get; internal set; }

		public Transform transform => gameObject.transform;

		public override string name
		{
			get => ReferenceEquals(gameObject, null) ? base.name : gameObject.name;
			set
			{
				if (ReferenceEquals(gameObject, null))
				{
					base.name = value;
				}
				else
				{
					gameObject.name = value;
				}
			}
		}

		public Component GetComponent(Type type) => ReferenceEquals(gameObject, null) ? null : gameObject.GetComponent(type);

		public T GetComponent<T>() where T : Component => GetComponent(typeof(T)) as T;

		// An enabled, awoken behaviour on an active scene object gets OnDisable when it goes.
		internal bool IsDueOnDisable()
		{
			return this is Behaviour b && b.isEnabled && awoken && !destroyed && !ReferenceEquals(gameObject, null)
				&& !gameObject.isPrefab && !gameObject.destroyed && gameObject.active;
		}

		internal override void DestroyNow()
		{
			if (destroyed || dying)
			{
				return;
			}
			dying = true;
			if (IsDueOnDisable())
			{
				Engine.CallMessage(this, "OnDisable");
			}
			destroyed = true;
			gameObject?.components.Remove(this);
			if (this is MonoBehaviour mb)
			{
				Engine.StopCoroutines(mb, null);
			}
		}
	}

	public class Behaviour : Component
	{
		internal bool isEnabled = true;

		public bool enabled
		{
			get => isEnabled;
			// Setting enabled to true sends no OnEnable in this stub, unlike Unity, which calls
			// OnEnable when a behaviour on an active object is enabled.
			set
			{
				bool due = IsDueOnDisable();
				isEnabled = value;
				if (!value && due)
				{
					Engine.CallMessage(this, "OnDisable");
				}
			}
		}
	}

	public class MonoBehaviour : Behaviour
	{
		public Coroutine StartCoroutine(IEnumerator routine) => Run(routine, null);

		public Coroutine StartCoroutine(string methodName) => StartByName(methodName, new object[0]);

		public Coroutine StartCoroutine(string methodName, object value) => StartByName(methodName, new object[] { value });

		// Stops every coroutine of this behaviour that was started by that method name.
		public void StopCoroutine(string methodName)
		{
			if (methodName != null)
			{
				Engine.StopCoroutines(this, methodName);
			}
		}

		public void StopAllCoroutines() => Engine.StopCoroutines(this, null);

		Coroutine StartByName(string methodName, object[] args)
		{
			MethodInfo method = Engine.FindMethod(GetType(), methodName, args.Length);
			if (method == null || !typeof(IEnumerator).IsAssignableFrom(method.ReturnType))
			{
				Debug.LogError("Coroutine '" + methodName + "' couldn't be started!");
				return null;
			}
			return Engine.Invoke(method, this, args) is IEnumerator routine ? Run(routine, methodName) : null;
		}

		// Starts a coroutine and runs it up to its first yield.
		internal Coroutine Run(IEnumerator routine, string methodName)
		{
			if (routine == null)
			{
				Debug.LogError("StartCoroutine: the routine is null.");
				return null;
			}
			Coroutine co = new Coroutine(routine, this, methodName);
			if (!Engine.CanRunCoroutines(this))
			{
				Debug.LogError("Coroutine couldn't be started because '" + name + "' is inactive or destroyed!");
				co.done = true;
				return co;
			}
			Engine.coroutines.Add(co);
			Engine.Step(co);
			return co;
		}
	}
}
