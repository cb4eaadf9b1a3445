// Stands in for the Unity engine: textures, ScriptableObject and the script attributes.
using System;

namespace UnityEngine
{
	public class Texture : Object
	{
	}

	public class Texture2D : Texture
	{
		// The encoded image bytes, as given to LoadImage (never decoded here).
		public byte[] data;

		public Texture2D()
		{
		}

		public Texture2D(int width, int height)
		{
			this.width = width;
			this.height = height;
		}

		public int width { get; private set; }

		public int height { get; private set; }

		public bool LoadImage(byte[] bytes)
		{
			data = bytes;
			return true;
		}
	}

	public class ScriptableObject : Object
	{
	}

	[AttributeUsage(AttributeTargets.Field)]
	public sealed class HideInInspectorAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class RequireComponentAttribute : Attribute
	{
		public RequireComponentAttribute(Type type)
		{
			Type = type;
		}

		public Type Type { get; private set; }
	}
}
