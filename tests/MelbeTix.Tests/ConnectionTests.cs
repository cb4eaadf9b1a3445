/*
 * Checks how the local client signs in, keeps its link to the server and moves to another server.
 * Each test signs a player in through Online.Play and drives other players as Peer processes.
 * Online.Until runs this process's frames until a condition holds, so every wait also advances the
 * client. The last test starts a second server and stops it in its finally block.
 */
using MelbeTix;
using MelbeTix.Multiplayer.Events;
using MelbeTix.Multiplayer.Unity;
using Xunit;

public class ConnectionTests : Online
{
	[Fact]
	public void APlayerSignsInAsThePlatformUserAndARefusedLoginIsASystemError()
	{
		string name = Name("signed");
		MuseMultiplayerClient me = Play(name);
		Assert.Equal(name, me.Player.UserName);
		// The game player's MuseUserId must equal the signed-in platform user's Id, while its
		// UserId comes from the socket client.
		Assert.Equal(SolraLio.User.Id, me.Player.MuseUserId);
		Assert.Equal(me.Client.UserId, me.Player.UserId);
		// The icon arrives after sign-in, so the test waits for it rather than asserting at once.
		Until(() => me.Player.icon != null);

		// A second process using a name already signed in has its login refused, and it prints
		// that refusal as a system error.
		Assert.Contains("system error:", Peer(name, null, false).WaitFor("error"));
		// The name "Guest" is not kept as given; the peer reports a name that begins with
		// "Guest_".
		Assert.StartsWith("connected as Guest_", Peer("Guest", null, false).WaitFor("connected as"));

		me.ExitMultiplayer();
		Assert.False(me);
		// Running exactly minUpdatesBeforeReconnect updates gives the client every chance to
		// reconnect on its own, and it must not.
		for (int i = 0; i < me.Client.minUpdatesBeforeReconnect; i++)
			me.Client.UpdateClient();
		Assert.False(me.Client.IsConnected());
		// Back in the lobby level, the next client signs in alone.
		UnityEngine.Application.LoadLevel("lobby");
		Until(() => MuseMultiplayerClient.Instance != null && MuseMultiplayerClient.Instance.IsConnected);
	}

	[Fact]
	public void TheSmoothedPingIsTheLagAndIsPublished()
	{
		MuseMultiplayerClient me = Play(Name("pinger"));
		// ServerTime above zero shows the client has a server time before the ping starts.
		Until(() => me.ServerTime > 0);
		me.Client.PingServer();
		// Ten round trips alternate 100, 200, 100, and so on, so the smoothed ping settles at
		// their mean, 150.
		for (int i = 0; i < 10; i++)
			SmartFoxClientAPI.SFSEvent.onRoundTripResponse(i % 2 == 0 ? 100 : 200);

		Assert.Equal(150, me.Client.Ping);
		Assert.Equal(150, me.Client.Muse.Lag);
		me.CreateLobby(true);
		// Once the player is in a lobby, its published ping reaches the lobby, at 100 or more
		// after the samples above.
		Until(() => me.Player.Ping >= 100);
	}

	[Fact]
	public void ADroppedConnectionReconnectsAndAServerChangeSignsInThere()
	{
		MuseMultiplayerClient me = Play(Name("mover"));
		Peer host = Peer(Name("first"));
		host.Send("create");
		int key = KeyOf(host.WaitFor("lobby enter:"));
		Until(() => Listed(me.GetLobbies(), key) != null);
		int first = me.Client.UserId;
		me.Client.BreakConnection();
		// After a broken connection the client reconnects by itself and gets a different UserId
		// from the server.
		Until(() => me.IsConnected && me.Client.UserId > 0 && me.Client.UserId != first);

		// The second server is created with port 0, and the test reads the port it actually got
		// back from Port.
		MuseServer.GameServer other = new MuseServer.GameServer(0);
		other.Start();
		try
		{
			int before = me.Client.UserId;
			string name = me.Player.UserName;
			me.ChangeServer("127.0.0.1", other.Port);
			Until(() => me.IsConnected && me.Client.UserId > 0 && me.Client.UserId != before && me.Player.UserId == me.Client.UserId);
			// serverPort must follow ChangeServer, and the player keeps its name across the move.
			Assert.Equal(other.Port, me.Client.serverPort);
			Assert.Equal(name, me.Player.UserName);
			// The new server's list replaces the old one's.
			Until(() => Listed(me.GetLobbies(), key) == null);
		}
		finally
		{
			// The scene is emptied even when an assertion fails, then the second server stops.
			UnityEngine.Engine.Quit();
			other.Stop();
		}
	}
}
