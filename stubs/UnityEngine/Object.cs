// Stands in for the Unity engine: the base Object, with Unity's "destroyed equals null" rule.
using System;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
	public class Object
	{
		internal bool destroyed;
		// Set while a destroy is in progress, so callbacks cannot start it twice.
		internal bool dying;

		public virtual string name { get; set; } = "";

		/// <summary>
		/// Destroy acts at once in this stub, unlike Unity, which carries out the destruction after
		/// the current Update loop; only DestroyImmediate acts at once in Unity.
		/// </summary>
		public static void Destroy(Object obj)
		{
			if (!ReferenceEquals(obj, null))
			{
				obj.DestroyNow();
			}
		}

		public static void DestroyImmediate(Object obj) => Destroy(obj);

		public static void DestroyObject(Object obj) => Destroy(obj);

		public static void DontDestroyOnLoad(Object obj)
		{
			GameObject go = obj is Component c ? c.gameObject : obj as GameObject;
			if (!ReferenceEquals(go, null))
			{
				go.keepOnLoad = true;
			}
		}

		public static Object FindObjectOfType(Type type)
		{
			foreach (GameObject go in Engine.scene.ToArray())
			{
				if (go.IsLiveInScene)
				{
					Object found = type.IsInstanceOfType(go) ? go : go.GetComponent(type);
					if (!ReferenceEquals(found, null))
					{
						return found;
					}
				}
			}
			return null;
		}

		public static Object Instantiate(Object original)
		{
			if (original == null)
			{
				throw new ArgumentException("The Object you want to instantiate is null or destroyed.");
			}
			Component copy;
			if (original is GameObject go)
			{
				return go.Clone(null, out copy);
			}
			if (original is Component c && !ReferenceEquals(c.gameObject, null))
			{
				c.gameObject.Clone(c, out copy);
				return copy;
			}
			Object clone = (Object)original.MemberwiseClone();
			clone.destroyed = clone.dying = false;
			clone.name = original.name + "(Clone)";
			return clone;
		}

		internal virtual void DestroyNow() => destroyed = true;

		public static bool operator ==(Object a, Object b)
		{
			bool aNull = ReferenceEquals(a, null) || a.destroyed;
			bool bNull = ReferenceEquals(b, null) || b.destroyed;
			return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
		}

		public static bool operator !=(Object a, Object b) => !(a == b);

		public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

		public override bool Equals(object other) => ReferenceEquals(this, other);

		public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

		public override string ToString() => name + " (" + GetType().FullName + ")";
	}
}
