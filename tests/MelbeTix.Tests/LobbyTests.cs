/*
 * Covers the lobby list and life inside a lobby: listing and deletion, publishing lobby state,
 * joining and numbering players, invite links, quick matches with their start countdown, and sort
 * order. Peers host or watch lobbies, and this process's player reads its own lists after each
 * change. Peer.Ask resends a command every half second until a printed line holds the expected
 * text, which covers the time the server takes to spread changes. Two comparers are tested
 * directly on lobbies built in memory.
 */
using System;
using System.Collections;
using System.Linq;
using MelbeTix.Multiplayer;
using MelbeTix.Multiplayer.Unity;
using Xunit;

public class LobbyTests : Online
{
	[Fact]
	public void LobbiesAreListedWithTheirPublicStateAndGoWhenDeleted()
	{
		MuseMultiplayerClient me = Play(Name("browser"));
		Peer host = Peer(Name("lister"));
		int key = HostQuickLobby(host);

		// Waiting on the open quick games list also makes sure the lobby appears there, not only
		// in the full list.
		Until(() => Listed(me.GetOpenQuickGames(), key) != null);
		MuseLobby lobby = Listed(me.GetLobbies(), key);
		// Each list returns the same MuseLobby object, and a quick lobby is left out of the public
		// games list.
		Assert.Same(lobby, Listed(me.GetQuickGames(), key));
		Assert.Null(Listed(me.GetPublicGames(), key));
		// With only its host inside, the lobby reports 7 open slots.
		Assert.Equal(7, lobby.openSlots);
		Assert.False(lobby.inGame);

		host.Send("leave");
		Until(() => Listed(me.GetLobbies(), key) == null);
		// A room that is no lobby comes and goes while this player is in none.
		string error = null;
		me.onSystemError += (message, cause) => error = message;
		me.Client.JoinChannel("party");
		Until(() => me.Client.GetRoomByName("party") != null);
		me.Client.LeaveChannel("party");
		Until(() => me.Client.GetRoomByName("party") == null);
		Assert.Null(error);

		MuseLobby older = new MuseLobby(1, "a", 8), newer = new MuseLobby(1, "b", 8);
		older.MarkRelevant();
		// Half a second of frame time gives the two lobbies different relevance times, and the one
		// marked later sorts first.
		Wait(0.5f);
		newer.MarkRelevant();
		ArrayList byRelevance = new ArrayList { older, newer };
		byRelevance.Sort(new LobbyRelevanceComparer());
		Assert.Same(newer, byRelevance[0]);
	}

	[Fact]
	public void TheHostPublishesItsLobbyAndItsLevel()
	{
		MuseMultiplayerClient me = Play(Name("host"));
		MuseLobby entered = null;
		me.onLobbyEnter += lobby => entered = lobby;
		Peer watcher = Peer(Name("watcher"));

		me.CreateLobby(true);
		Until(() => entered != null);
		Assert.True(me.IsGameHost);
		// The player who creates the lobby is its host and gets player number 1.
		Assert.Equal(1, me.Player.playerNumber);
		Assert.Same(me.Lobby, entered);
		// Chat moves to a channel named after the lobby's unique key.
		Assert.Equal("game_" + entered.uniqueKey, MelbeTix.ChatManager.Channel);
		// The lobby's indexer keeps custom values that read back unchanged.
		entered["round"] = 3;
		Assert.Equal(3, entered["round"]);

		// The watcher keeps asking until the server's copy of the lobby shows the published level
		// and flags.
		watcher.Ask("lobbies", "key " + entered.uniqueKey + " level " + entered.level + " quick True private False inGame False open 7");
		// 1 minus the level switches between levels 0 and 1, so a level of 0 becomes 1, and the
		// change must reach the watcher.
		me.SetLevel(1 - entered.level);
		watcher.Ask("lobbies", "key " + entered.uniqueKey + " level " + (1 - entered.level) + " quick True");
	}

	[Fact]
	public void AJoinerSeesTheHostsLevelAndFlagsAndBothAreNumbered()
	{
		MuseMultiplayerClient me = Play(Name("joiner"));
		Peer host = Peer(Name("quickhost"));
		int key = HostQuickLobby(host);
		Until(() => Listed(me.GetOpenQuickGames(), key) != null);
		// The host's own listing is taken before the join, so its flags can be checked against
		// what the joiner saw.
		string hosted = host.Ask("lobbies", "key " + key);

		me.JoinLobby(Listed(me.GetLobbies(), key));
		Until(() => me.IsInLobby && me.GetLobbyPlayers().Length == 2);

		MusePlayer[] players = me.GetLobbyPlayers();
		// Players are numbered in join order, so the host is 1 and this player is 2.
		Assert.Equal(host.UserId, players[0].UserId);
		Assert.Equal(1, players[0].playerNumber);
		Assert.Same(me.Player, players[1]);
		Assert.Equal(2, players[1].playerNumber);
		Assert.False(me.IsGameHost);
		Assert.Contains("level " + me.Lobby.level + " quick True private False inGame False", hosted);
		Assert.Contains("player join: { Player 2 " + me.Player.UserName, host.WaitFor("player join:"));

		// The host shows as ready and has an icon from the joiner's side.
		Until(() => players[0].Ready && players[0].icon != null);

		me.SetReady(false);
		// The host must see this player's ready flag turn false.
		host.Ask("players", "2 " + me.Player.UserName + " id " + me.Player.UserId + " ready False");
		host.Send("leave");
		Until(() => me.IsGameHost && me.GetLobbyPlayers().Length == 1);
		// When the host leaves, this player takes over the lobby and it is renamed after the new
		// host.
		Assert.Equal(me.Player.UserName + "'s Game", me.Lobby.lobbyName);
	}

	[Fact]
	public void AnInviteKeyInThePageUrlJoinsThatLobby()
	{
		Peer host = Peer(Name("inviter"));
		int key = HostQuickLobby(host);

		// The lobby key follows the "#" in the page address.
		MuseMultiplayerClient me = Play(Name("invited"), "http://127.0.0.1/game#" + key);
		Assert.Equal(key.ToString(), InviteCodeHandler.inviteCode);
		// The invite code is taken from the part after "#", and the window location keeps the part
		// before it.
		Assert.Equal("http://127.0.0.1/game", InviteCodeHandler.windowLocation);
		Until(() => me.IsInLobby && me.Lobby.uniqueKey == key && me.GetLobbyPlayers().Length == 2);
	}

	[Fact]
	public void AQuickMatchJoinsAnOpenQuickLobbyAndTheHostsCountdownStartsIt()
	{
		Peer host = Peer(Name("countdown"));
		int key = HostQuickLobby(host);
		MuseMultiplayerClient me = Play(Name("quick"));
		Until(() => Listed(me.GetOpenQuickGames(), key) != null);

		me.JoinQuickGame();
		Until(() => me.IsInLobby && me.Lobby.uniqueKey == key);
		// A positive timer shows that the host's countdown has started.
		Until(() => me.Lobby.timer > 0);
		// This wait allows 30 seconds rather than the default 20, because the countdown has to run
		// out.
		Until(() => MuseMultiplayerGame.Current != null, 30);
		Assert.Equal(me.availableLevels[me.Lobby.level].sceneName, UnityEngine.Engine.LoadedLevel);
	}

	[Fact]
	public void TheCountdownStopsWhenPlayersDropBelowTheMinimum()
	{
		MuseMultiplayerClient me = Play(Name("quickhost"));
		me.JoinQuickGame();
		// With no open quick lobby, a quick search makes this player host its own lobby.
		Until(() => me.IsInLobby && me.IsGameHost);
		Peer joiner = Peer(Name("dropper"));
		joiner.Send("quick");
		joiner.WaitFor("lobby enter:");

		Until(() => me.StartTimerRemaining > 0);
		joiner.Send("leave");
		// StartTimerRemaining falls back to -1 once the joiner leaves and only one player is left.
		Until(() => me.StartTimerRemaining == -1);
		// Waiting longer than the quick start time shows that the stopped countdown never starts
		// the game.
		Wait(me.quickGameStartTime + 1);
		Assert.False(me.Lobby.inGame);
	}

	[Fact]
	public void LobbiesSortByWeightAndRelevance()
	{
		MuseLobby plain = new MuseLobby(1, "a", 8), quick = new MuseLobby(1, "b", 8);
		MuseLobby hidden = new MuseLobby(1, "c", 8), both = new MuseLobby(1, "d", 8);
		quick.isQuick = both.isQuick = true;
		hidden.isPrivate = both.isPrivate = true;
		ArrayList lobbies = new ArrayList { plain, both, quick, hidden };

		lobbies.Sort(new GameComparer());

		// GameComparer sorts private and quick first, then private, then quick, then neither.
		Assert.Equal(new object[] { both, hidden, quick, plain }, lobbies.ToArray());
		Assert.Equal(0, new GameComparer().Compare(both, both));
		// Comparing a lobby with null gives 0 rather than throwing.
		Assert.Equal(0, new LobbyRelevanceComparer().Compare(plain, null));
	}
}
