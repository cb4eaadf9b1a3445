/*
 * Holds one level's scene name, display name, number, on and off images and an enabled flag as a
 * Unity asset.
 */
using UnityEngine;

namespace MelbeTix.Multiplayer.Unity
{
	public class MuseLevel : ScriptableObject
	{
		public string sceneName;
		
		public string levelName;
		
		public int levelNumber;

		public Texture levelImageOff;
		
		public Texture levelImage;

		public bool enabled = true;

		public MuseLevel()
		{
			sceneName = string.Empty;
			levelName = string.Empty;
			levelImage = null;
		}
	}
}
