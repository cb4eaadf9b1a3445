using System.Collections;
using UnityEngine;

/// <summary>
/// Singleton kept across scene loads that gets the page URL from the hosting browser and reads an
/// invite code from it.
/// </summary>
public class InviteCodeHandler : MonoBehaviour
{
	private static InviteCodeHandler Instance;

	// The invite code found in the URL passed to the window.  This value is set from Javascript in the Page contatining the Unity plugin.
	public static string inviteCode = string.Empty;

	// Should be the full text of the window.URL variable passed in from
	// the javascript engine.  Some levels could use this to determine
	// what links led them to their landing page.
	public static string windowLocation = string.Empty;

	void Awake()
	{
		// Duplicates from reloaded scenes destroy themselves so the URL is requested only once.
		if (Instance != null && Instance != this)
		{
			Object.Destroy(gameObject);
		}
		else if (Instance == null)
		{
			Instance = this;

			// Ask our Javascript for invite code
			// Depending on where the app is being loaded, we need to handle getting the browser URL a little differently
			//
			// Embedded mobile app
			if (Application.absoluteURL.StartsWith("http"))
			{ 
				Application.ExternalEval("mesa.MesaLauncher.sendMessageToUnity('InviteCodeHandler', 'SetInviteCode', escape(window.location));");
			}
			// Editor and xWeb
			else
			{
				Application.ExternalEval("GetUnity().SendMessage('InviteCodeHandler', 'SetInviteCode', escape(window.location));");
			}

			// Retain across levels
			DontDestroyOnLoad(gameObject);
		}
	}

	// This is called via SendMessage() from Javascript in whatever browser is hosting the plugin
	public IEnumerator SetInviteCode(string urlEscaped)
	{
		string url = WWW.UnEscapeURL(urlEscaped);

		// The invite code is everything after the first '#'; with no '#' the code stays as it was.
		int pound = url.IndexOf("#");
		
		if (pound >= 0)
		{
			inviteCode = url.Substring(pound + 1);
			windowLocation = url.Substring(0, pound);
		}
		else
		{
			windowLocation = url;
		}

		if (inviteCode != string.Empty)
		{
			// Waits frame by frame until the lobby scene is streamed in, since loading it sooner
			// would fail.
			while (!Application.CanStreamedLevelBeLoaded("lobby"))
			{
				yield return 0;
			}
			Application.LoadLevel("lobby");
		}
	}
}
