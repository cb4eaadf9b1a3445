// Stands in for the Unity engine: game objects, which hold components.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public sealed class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		internal bool isPrefab;
		internal bool keepOnLoad;
		bool isActive = true;

		public GameObject() : this("New Game Object")
		{
		}

		public GameObject(string name) : this(name, false)
		{
		}

		internal GameObject(string name, bool prefab)
		{
			this.name = name;
			isPrefab = prefab;
			if (!prefab)
			{
				Engine.scene.Add(this);
			}
		}

		public Transform transform { get; } = new Transform();

		public bool active
		{
			get => isActive;
			set => SetActiveRecursively(value);
		}

		// In the scene, active, and not destroyed nor being destroyed.
		internal bool IsLiveInScene => !isPrefab && !destroyed && !dying && isActive;

		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

		public Component AddComponent(Type type)
		{
			if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
			{
				throw new ArgumentException("AddComponent needs a concrete Component type, not " + type);
			}
			if (destroyed)
			{
				throw new InvalidOperationException("The GameObject '" + name + "' has been destroyed.");
			}
			for (Type t = type; t != typeof(Component); t = t.BaseType)
			{
				foreach (RequireComponentAttribute required in t.GetCustomAttributes(typeof(RequireComponentAttribute), false))
				{
					if (required.Type != null && GetComponent(required.Type) == null)
					{
						AddComponent(required.Type);
					}
				}
			}
			Component c = (Component)Activator.CreateInstance(type);
			c.gameObject = this;
			components.Add(c);
			Awaken(c);
			return c;
		}

		public Component GetComponent(Type type) => components.Find(c => !c.destroyed && type.IsInstanceOfType(c));

		public T GetComponent<T>() where T : Component => GetComponent(typeof(T)) as T;

		public void SetActiveRecursively(bool state)
		{
			if (destroyed || state == isActive)
			{
				return;
			}
			// Activating an object only runs pending Awake calls here; Unity also sends OnEnable
			// to each enabled behaviour on it.
			if (state)
			{
				isActive = true;
				foreach (Component c in components.ToArray())
				{
					Awaken(c);
				}
				return;
			}
			List<Component> disabling = components.FindAll(c => c.IsDueOnDisable());
			isActive = false;
			foreach (Component c in disabling)
			{
				if (!c.destroyed)
				{
					Engine.CallMessage(c, "OnDisable");
				}
			}
			foreach (Component c in components.ToArray())
			{
				if (c is MonoBehaviour mb)
				{
					mb.StopAllCoroutines();
				}
			}
		}

		public static GameObject Find(string name) => Engine.scene.Find(go => go.IsLiveInScene && go.name == name);

		// Calls methodName(value) on each component that has it; an IEnumerator result runs as a coroutine.
		public void SendMessage(string methodName, object value)
		{
			bool received = false;
			foreach (Component c in components.ToArray())
			{
				MethodInfo method = c.destroyed ? null : Engine.FindMethod(c.GetType(), methodName, 1);
				if (method == null)
				{
					continue;
				}
				received = true;
				if (Engine.Invoke(method, c, new object[] { value }) is IEnumerator routine)
				{
					if (c is MonoBehaviour mb)
					{
						mb.Run(routine, methodName);
					}
					else
					{
						Debug.LogError("SendMessage " + methodName + ": coroutines need a MonoBehaviour.");
					}
				}
			}
			if (!received)
			{
				Debug.LogError("SendMessage " + methodName + " has no receiver!");
			}
		}

		// Runs Awake on a component once, when its object is in the scene and active.
		internal void Awaken(Component c)
		{
			if (c.awakeCalled || c.destroyed || !IsLiveInScene)
			{
				return;
			}
			c.awakeCalled = true;
			Engine.CallMessage(c, "Awake");
			c.awoken = true;
		}

		// Copies this object into the scene; copyOfWanted is the copy of the component `wanted`.
		internal GameObject Clone(Component wanted, out Component copyOfWanted)
		{
			copyOfWanted = null;
			GameObject copy = new GameObject(name + "(Clone)");
			copy.isActive = isPrefab || isActive;
			copy.transform.position = transform.position;
			copy.transform.rotation = transform.rotation;
			foreach (Component original in components.ToArray())
			{
				Component c = (Component)Activator.CreateInstance(original.GetType());
				// Only public fields are copied in this stub; Unity's Instantiate also copies
				// private fields marked SerializeField and remaps references that point inside the
				// copied object.
				foreach (FieldInfo field in original.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
				{
					if (!field.IsInitOnly && !field.IsDefined(typeof(NonSerializedAttribute), false)
						&& !typeof(Delegate).IsAssignableFrom(field.FieldType))
					{
						field.SetValue(c, field.GetValue(original));
					}
				}
				if (c is Behaviour b)
				{
					b.isEnabled = ((Behaviour)original).isEnabled;
				}
				c.gameObject = copy;
				copy.components.Add(c);
				if (ReferenceEquals(original, wanted))
				{
					copyOfWanted = c;
				}
			}
			foreach (Component c in copy.components.ToArray())
			{
				copy.Awaken(c);
			}
			return copy;
		}

		internal override void DestroyNow()
		{
			if (destroyed || dying)
			{
				return;
			}
			dying = true;
			foreach (Component c in components.ToArray())
			{
				c.DestroyNow();
			}
			// Anything added from inside OnDisable goes too, without callbacks.
			foreach (Component c in components)
			{
				c.destroyed = true;
				if (c is MonoBehaviour mb)
				{
					Engine.StopCoroutines(mb, null);
				}
			}
			components.Clear();
			destroyed = true;
			Engine.scene.Remove(this);
		}
	}
}
