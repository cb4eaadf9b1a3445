namespace MelbeTix
{
	/// <summary>
	/// The game's settings: its id on the web server, and that server's base URL (by default
	/// this machine's server stand-in).
	/// </summary>
	public class GameConfig
	{
		public static GameConfig GameSetting = new GameConfig();

		public int GameId = 1;

		public string WebServerUrl = "http://127.0.0.1:9339/";
	}
}
