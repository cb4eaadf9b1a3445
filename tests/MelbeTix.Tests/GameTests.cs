/*
 * Covers a game from start to end: the host starts it, every player loads the level, a scoring id
 * is requested, scores reach the leaderboard, and the group moves on to the next lobby. A test can
 * host through Online.HostWith, which waits until a Peer has joined, or it can join a Peer's quick
 * lobby. Program.Run types commands into this process's own player. ScoreId is also tested alone
 * against the server and against a port where nothing listens. The last test runs offline with no
 * client at all.
 */
using System.Collections;
using MelbeTix;
using MelbeTix.Multiplayer;
using MelbeTix.Multiplayer.Unity;
using UnityEngine;
using Xunit;

public class GameTests : Online
{
	[Fact]
	public void TheHostStartsAGameWithAScoringIdAndEveryoneAcknowledges()
	{
		Peer joiner = Peer(Name("player"));
		MuseMultiplayerClient me = HostWith(joiner, true);

		me.StartGame();
		// inGame is set as soon as StartGame returns, before any player has loaded the level.
		Assert.True(me.Lobby.inGame);
		Until(() => MuseMultiplayerGame.Current != null);
		MuseMultiplayerGame game = MuseMultiplayerGame.Current;
		Assert.Equal(me.Lobby.RoomId, game.GameRoom);
		// The joiner prints the level's scene name and the game room, and that room must be the
		// lobby's RoomId.
		Assert.Contains("level loaded: " + me.availableLevels[me.Lobby.level].sceneName + " room " + game.GameRoom, joiner.WaitFor("level loaded:"));
		// The game counts as begun only after every player has acknowledged it, and by then the
		// lobby holds a positive scoring id.
		Until(() => game.Begun && me.Lobby.scoringId > 0);
		Assert.True(game.AllAcknowledged);

		joiner.Send("score 7");
		Until(() => game.GetLeaderboard()[0].UserId == joiner.UserId);
		// The joiner is the only player who scored, so it is first and its ScoreField reads 7.
		Assert.Equal(7, game.GetLeaderboard()[0][MusePlayer.ScoreField]);
	}

	[Fact]
	public void AScoringIdIsNewAtEachRequestAndMinusOneWhenTheRequestFails()
	{
		// Both requests go to the test server, so each one must get a new positive id.
		GameConfig.GameSetting.WebServerUrl = "http://127.0.0.1:" + Server.Port + "/";
		WWW first = ScoreId.Request(5, GameConfig.GameSetting.GameId, 1);
		WWW second = ScoreId.Request(5, GameConfig.GameSetting.GameId, 1);
		// Nothing listens on port 1, so this request fails and its parse gives -1.
		GameConfig.GameSetting.WebServerUrl = "http://127.0.0.1:1/";
		WWW refused = ScoreId.Request(5, GameConfig.GameSetting.GameId, 1);
		Until(() => first.isDone && second.isDone && refused.isDone);

		Assert.True(ScoreId.Parse(first) > 0);
		Assert.NotEqual(ScoreId.Parse(first), ScoreId.Parse(second));
		Assert.Equal(-1, ScoreId.Parse(refused));
		// A null request also parses to -1 rather than throwing.
		Assert.Equal(-1, ScoreId.Parse(null));
	}

	[Fact]
	public void TheLevelLoadsOnlyOnceEveryPlayerHasIt()
	{
		Peer host = Peer(Name("waiter"));
		int key = HostQuickLobby(host);
		MuseMultiplayerClient me = Play(Name("downloader"));
		// This player's copy of the levels is still downloading.
		foreach (MuseLevel level in me.availableLevels)
			level.sceneName = "late" + level.sceneName;
		Until(() => Listed(me.GetOpenQuickGames(), key) != null);
		me.JoinLobby(Listed(me.GetLobbies(), key));
		Until(() => me.GetLobbyPlayers().Length == 2);

		host.Send("start");
		Until(() => me.GameStarted);
		// For two seconds of real time the host must not print a loaded level, because it waits
		// for every player.
		Pause(2);
		Assert.False(host.Printed("level loaded:"));

		foreach (MuseLevel level in me.availableLevels)
			Engine.RegisterLevel(level.sceneName, Program.BuildGame);
		host.WaitFor("level loaded:");
		Until(() => MuseMultiplayerGame.Current != null);
	}

	[Fact]
	public void AtTheEndTheGroupMovesIntoTheNextLobby()
	{
		Peer joiner = Peer(Name("mover"));
		MuseMultiplayerClient me = HostWith(joiner, true);
		me.StartGame();
		Until(() => MuseMultiplayerGame.Current != null && MuseMultiplayerGame.Current.Begun);
		// The next lobby's key is read before the game ends, so it can be compared after the move.
		int next = me.Lobby.nextLobby;

		Program.Run("end");
		joiner.Send("end");
		// Both players must arrive in the lobby named by nextLobby, and the host keeps its role.
		Until(() => me.IsInLobby && me.Lobby.uniqueKey == next && me.GetLobbyPlayers().Length == 2);
		Assert.True(me.IsGameHost);
		Assert.Null(MuseMultiplayerGame.Current);
	}

	[Fact]
	public void ACustomGameEndsOnItsNextLevelAndOutOfTheLobby()
	{
		MuseMultiplayerClient me = Play(Name("custom"));
		// A custom lobby loads its game at once, with no StartGame call.
		me.CreateLobby(false);
		Until(() => MuseMultiplayerGame.Current != null);
		MuseLobby lobby = me.Lobby;
		int level = lobby.level;
		string error = null;
		me.onSystemError += (message, cause) => error = message;

		// Leaving a custom game takes the player out of the lobby, advances the lobby's level by
		// one and returns chat to "general".
		Program.Run("leave");
		Assert.False(me.IsInLobby);
		Assert.Equal(level + 1, lobby.level);
		Assert.Equal("general", ChatManager.Channel);
		// One second of frame time checks that leaving raised no system error afterwards.
		Wait(1);
		Assert.Null(error);
		me.CreateLobby(false);
		// Comparing with the old lobby makes sure this game belongs to a new lobby.
		Until(() => MuseMultiplayerGame.Current != null && me.Lobby != lobby);
		Program.Run("leave");

		// A game level whose scripts never read Current ends its game all the same.
		foreach (MuseLevel next in me.availableLevels)
		{
			next.sceneName = "plain" + next.sceneName;
			// Each renamed scene only adds a bare MuseMultiplayerGame, so no scene script reads
			// Current.
			Engine.RegisterLevel(next.sceneName, () => new GameObject("Game").AddComponent<MuseMultiplayerGame>());
		}
		me.CreateLobby(false);
		Until(() => Engine.LoadedLevel.StartsWith("plain"));
		Program.Run("end");
		Assert.False(me.IsInLobby);
	}

	[Fact]
	public void TheHostKicksAPlayerOutOfTheLobbyAndOthersMayNot()
	{
		Peer joiner = Peer(Name("kicked"));
		MuseMultiplayerClient me = HostWith(joiner, true);
		// The joiner is second in the lobby's player list.
		MusePlayer kicked = me.GetLobbyPlayers()[1];
		MusePlayer rejected = null;
		me.onPlayerRejected += (player, reason) => rejected = player;

		// The joiner, who is not host, tries to kick the host first; the host must stay in the
		// lobby.
		joiner.Send("kick " + me.Player.UserId);
		me.KickUser(joiner.UserId, MusePlayer.KickReason.Host);

		Assert.Same(kicked, rejected);
		// ChatManager.Removed is keyed by the lobby's unique key and lists the MuseUserIds removed
		// from its chat.
		Assert.True(((ArrayList)ChatManager.Removed[me.Lobby.uniqueKey]).Contains(kicked.MuseUserId));
		Assert.Contains("for Host", joiner.WaitFor("player rejected:"));
		joiner.WaitFor("lobby exit:");
		Until(() => me.GetLobbyPlayers().Length == 1);
		Assert.True(me.IsInLobby);
	}

	[Fact]
	public void OfflineTheGameHasBegunAndRemoteObjectsStayDisabled()
	{
		GameObject scene = new GameObject("Offline");
		MuseMultiplayerGame game = scene.AddComponent<MuseMultiplayerGame>();
		MuseRemoteObject thing = new GameObject("Thing").AddComponent<MuseRemoteObject>();
		// Two frames let the game and the object manager run their setup.
		Engine.RunFrame(0.1f);
		Engine.RunFrame(0.1f);

		Assert.False(MuseMultiplayerGame.IsNetworkGame);
		Assert.True(game.Begun);
		Assert.True(MuseRemoteObjectManager.Instance.IsInitialized);
		Assert.False(thing.enabled);
		// With no network game the object has no view and counts as local, yet stays disabled.
		Assert.Null(thing.MyView);
		Assert.True(thing.IsLocal);
	}
}
