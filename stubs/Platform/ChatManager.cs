// Stands in for the game platform's chat service: which channel the local user is in.
using System;
using System.Collections;

namespace MelbeTix
{
	public class ChatManager
	{
		/// <summary>
		/// The local user's channel: "general" or "game_KEY".
		/// </summary>
		public static string Channel = string.Empty;

		/// <summary>
		/// Platform user ids removed from each game's chat, by lobby key.
		/// </summary>
		public static Hashtable Removed = new Hashtable();

		public static void JoinChat()
		{
			SetChannel("general");
		}

		public static void JoinGameChat(int lobbyKey)
		{
			SetChannel("game_" + lobbyKey);
		}

		public static void RemoveUser(long museUserId, int lobbyKey)
		{
			if (!Removed.Contains(lobbyKey))
				Removed[lobbyKey] = new ArrayList();
			((ArrayList)Removed[lobbyKey]).Add(museUserId);
			Console.WriteLine("Chat: user {0} removed from game_{1}", museUserId, lobbyKey);
		}

		static void SetChannel(string channel)
		{
			Channel = channel;
			Console.WriteLine("Chat: in channel " + channel);
		}
	}
}
