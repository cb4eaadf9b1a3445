// Stands in for the game platform's sign-in and settings service.
using System;

namespace MelbeTix
{
	public class SolraLio
	{
		static MuseUser user;
		static Settings setting = new Settings();

		/// <summary>
		/// The signed-in user, null until the host signs one in.
		/// </summary>
		public static MuseUser User
		{
			get { return user; }
		}

		public static Settings SystemSetting
		{
			get { return setting; }
		}

		/// <summary>
		/// Signs a user in by name; the same name always gets the same id. Its avatar is served
		/// by the first game server.
		/// </summary>
		public static MuseUser SignIn(string name)
		{
			long id = 0;
			foreach (char c in name)
				id = (id * 31 + c) % 1000000007;
			Server server = setting.Servers[0];
			user = new MuseUser(id + 1, name, string.Format("http://{0}:{1}/avatar/{2}.png", server.Ip, server.Port, Uri.EscapeDataString(name)));
			return user;
		}

		public static void NullUser()
		{
			user = null;
		}

		public class Settings
		{
			/// <summary>
			/// The game servers, from MUSE_SERVER ("host:port"); by default this machine's server
			/// stand-in.
			/// </summary>
			public Server[] Servers = { Server.Parse(Environment.GetEnvironmentVariable("MUSE_SERVER") ?? "127.0.0.1:9339") };
		}

		public class Server
		{
			public string Ip;
			public int Port;

			public static Server Parse(string address)
			{
				Server server = new Server();
				int colon = address.LastIndexOf(':');
				server.Ip = address.Substring(0, colon);
				server.Port = int.Parse(address.Substring(colon + 1));
				return server;
			}
		}
	}
}
