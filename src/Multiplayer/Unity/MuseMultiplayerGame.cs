/*
 * Ties one Unity scene's multiplayer match to the shared MuseMultiplayerClient. Awake registers
 * this object as the current game. It then primes the MuseRemoteObjectManager with the room's
 * object views and subscribes to client callbacks. Start acknowledges the start, optionally after
 * waiting for a scoring id, and on the host it arms a timeout that kicks players who never
 * acknowledge. Client updates recount acknowledgements until the host marks the lobby begun, and
 * each join, leave or kick refetches the players array from the lobby. OnDisable or LeaveGame ends
 * the game and unsubscribes; without a client only the object manager is initialised, with no
 * views.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MelbeTix;
using MelbeTix.Multiplayer;
using MelbeTix.Multiplayer.Events;
using UnityEngine;

namespace MelbeTix.Multiplayer.Unity {

    /// <summary>
    /// Sorts lobbies by a weight, highest first: quick adds 1, private adds 2, on both sides alike.
    /// </summary>
    public class GameComparer : IComparer {
	/// <summary>
	/// A quick-only first lobby (weight 1) against a private-only second lobby (weight 2) returns 2
	/// - 1 = 1, so the private lobby sorts ahead.
	/// </summary>
	public int Compare (object lobby1, object lobby2) {
	    MuseLobby l1 = (MuseLobby)lobby1;
	    MuseLobby l2 = (MuseLobby)lobby2;
	    int l1val = 0;
	    if (l1.isQuick) {
		l1val += 1;
	    }
	    if (l1.isPrivate) {
		l1val += 2;
	    }
	    int l2val = 0;
	    if (l2.isQuick) {
		l2val +=1;
	    }
	    if (l2.isPrivate) {
		l2val += 2;
	    }
	    return l2val - l1val;
	}
    }

    [RequireComponent (typeof (MuseRemoteObjectManager))]
    public class MuseMultiplayerGame : MonoBehaviour
    {
	public float ackTimeoutSeconds = 10.0f;
	public bool waitForScoringId = false;

	/// <summary>
	/// This is shared across scenes: Awake sets it, Current looks it up lazily and OnDisable clears
	/// it, so InProgress reads false once the game has ended.
	/// </summary>
	static MuseMultiplayerGame lastGame;
	int gameStartTime;
	MusePlayer[] players = new MusePlayer[0];

	int acknowledgedPlayers;
	MuseRemoteObjectManager rom;

	public static bool IsNetworkGame {
	    get {
		return MuseMultiplayerClient.Instance != null;
	    }
	}

	public static bool InProgress {
	    get {
		return IsNetworkGame && lastGame != null;
	    }
	}

	public static MuseMultiplayerGame Current {
	    get {
		// The scene is searched only while a client exists and nothing is cached, so offline play
		// gets null.
		if (IsNetworkGame && lastGame == null) {
		    lastGame = FindObjectOfType (typeof(MuseMultiplayerGame)) as MuseMultiplayerGame;
		}
		return lastGame;
	    }
	}

	public int GameStartTime {
	    get {
		return gameStartTime;
	    }
	}

	public string GameChannel {
	    get {
		if (Client == null || Client.Lobby == null) {
		    return string.Empty;
		}
		return Client.Lobby.channel;
	    }
	}

	public int GameRoom {
	    get {
		if (Client == null || Client.Lobby == null) {
		    return -1;
		}
		return Client.Lobby.RoomId;
	    }
	}

	public bool AllAcknowledged {
	    get {
		// This starts false for an empty roster, so having no players never counts as everyone
		// ready; a single player without Started also makes it false.
		bool ready = players.Length > 0;
		foreach (MusePlayer player in players) {
		    ready &= player.Started;
		}
		return ready;
	    }
	}

	public bool Begun {
	    get {
		// With no client the game counts as begun, so offline play is never held waiting.
		return Client == null || (Client.IsInLobby && Client.Lobby.begun);
	    }
	}

	MuseMultiplayerClient Client {
	    get {
		return MuseMultiplayerClient.Instance;
	    }
	}

	public MusePlayer[] Players {
	    get {
		return players;
	    }
	}

	public MuseLobby Lobby {
	    get {
		return Client.Lobby;
	    }
	}

	public bool IsHost {
	    get {
		return Client.IsGameHost;
	    }
	}

	public MusePlayer[] GetLeaderboard () {
	    MusePlayer[] list = new MusePlayer[players.Length];
	    // A copy is sorted so the players array keeps its lobby order.
	    players.CopyTo (list, 0);
	    Array.Sort (list, new ScorePlayerSorter());
	    return list;
	}

	public MusePlayer LocalPlayer {
	    get {
		return MuseMultiplayerClient.Instance.Player;
	    }
	}

	public MusePlayer GetPlayerByUserId (int id) {
	    for (int i = 0; i < players.Length; i++) {
		MusePlayer player = players[i];
		if (player.UserId == id) {
		    return player;
		}
	    }
	    return null;
	}

	void Awake () {
	    if (Client) {
		// Set here, not only when Current is read, so that OnDisable ends this game.
		lastGame = this;
		rom = GetComponent (typeof (MuseRemoteObjectManager)) as MuseRemoteObjectManager;
		rom.Init (Client.GetObjectViews (GameRoom));
		// This is read again after SwitchToGame, so the stored value is whatever lastGameStart
		// holds once the switch has run.
		gameStartTime = Client.lastGameStart;
		Client.SwitchToGame (this);
		gameStartTime = Client.lastGameStart;

		Client.onPlayerJoin += OnPlayerJoin;
		Client.onPlayerLeave += OnPlayerLeave;
		Client.onPlayerRejected += OnPlayerRejected;
		Client.onMultiplayerUpdate += MultiplayerUpdate;

		players = Client.GetLobbyPlayers();
	    } else {
		rom = GetComponent (typeof (MuseRemoteObjectManager)) as MuseRemoteObjectManager;
		rom.Init (null);
	    }
	}

	IEnumerator Start () {
	    if (Client) {
		if (waitForScoringId) {
		    yield return StartCoroutine (WaitForScoringId ());
		}

		if (Application.isEditor) {
		    yield return new WaitForSeconds (3.0f);
		}

		Client.AcknowledgeStart ();
		// Only the host starts the kick timeout.
		if (Client.IsGameHost) {
		    StartCoroutine (AcknowledgementTimeout (ackTimeoutSeconds));
		}
	    }
	}

	void MultiplayerUpdate () {
	    // Unity's overloaded bool is false once this component is destroyed, which guards
	    // callbacks that arrive before unsubscribing.
	    if (!this) {
		return;
	    }
	    // Counting stops once the lobby is begun; the host sets begun and pushes the lobby state
	    // as soon as every player has Started.
	    if (!Client.Lobby.begun) {
		acknowledgedPlayers = 0;

		foreach (MusePlayer player in players) {
		    if (player.Started) {
			acknowledgedPlayers++;
		    }
		}
		if (AllAcknowledged && Client.IsGameHost) {
		    Client.Lobby.begun = true;
		    Client.UpdateLobbyState ();
		}
	    }
	}

	IEnumerator AcknowledgementTimeout (float time) {
	    yield return new WaitForSeconds (time);

	    // After the delay, each player still not Started is kicked with reason Timeout, except the
	    // local player running this host.
	    foreach (MusePlayer player in players) {
		if (!player.Started && player != LocalPlayer) {
		    Client.KickUser (player.UserId, MusePlayer.KickReason.Timeout);
		}
	    }
	}

	IEnumerator WaitForScoringId () {
	    // This polls every quarter second until the lobby owner supplies a non-negative scoring
	    // id; clearing waitForScoringId also ends the wait.
	    while (Client.Lobby.scoringId < 0 && waitForScoringId) {
		yield return new WaitForSeconds (0.25f);
	    }
	    Debug.Log ("Received room id from lobby owner: " + Client.Lobby.scoringId);
	}

	void OnPlayerJoin (MusePlayer arg) {
	    if (!this) {
		return;
	    }

	    players = Client.GetLobbyPlayers();
	}

	void OnPlayerRejected (MusePlayer arg, MusePlayer.KickReason reason) {
	    if (!this) {
		Debug.LogWarning ("OnPlayerRejected: Game destroyed");
		return;
	    }
	    Debug.Log ("OnPlayerRejected");
	    // When the local player is kicked, it leaves the game and the lobby entirely; for anyone
	    // else only the roster is refreshed.
	    if (arg == LocalPlayer) {
		LeaveGame ();
	    } else {
		if (arg != null) {
		    Debug.Log (arg.UserName + " has been kicked."); 
		    players = Client.GetLobbyPlayers();
		}
	    }
	}

	void OnPlayerLeave (MusePlayer arg) {
	    if (!this) {
		Debug.LogWarning ("OnPlayerLeave: Game destroyed");
		return;
	    }

	    if (arg != null) {
		Debug.Log (arg.UserName + " has disconnected");
		players = Client.GetLobbyPlayers();
	    } else {
		Debug.LogWarning ("null player left - whut?");
	    }
	}

	public void UpdatePlayerState () {
	    Client.UpdatePlayerState ();
	}

	public void SendEvent (MuseEvent evt, int channel) {
	    Client.SendEvent (evt, channel);
	}

	public void SendEvent (MuseEvent evt) {
	    if (Client.Lobby != null) {
		Client.SendEvent (evt);
	    }
	}

	void OnDisable () {
	    // Client work happens only while this game is registered and the client is still in a
	    // lobby. lastGame is cleared either way, so a second call, such as Unity's own OnDisable
	    // after LeaveGame, does nothing more.
	    if (Client != null && lastGame != null && Client.IsInLobby) {
		Client.EndGame ();
		Client.SwitchToGame (null);
		Client.onPlayerLeave -= OnPlayerLeave;
		Client.onPlayerJoin -= OnPlayerJoin;
		Client.onPlayerRejected -= OnPlayerRejected;
		Client.onMultiplayerUpdate -= MultiplayerUpdate;
	    }
	    lastGame = null;
	}

	public void LeaveGame () {
	    // The game is ended and callbacks removed before the lobby is left.
	    OnDisable ();
	    if (Client != null) {
		Client.LeaveLobby ();
	    }
	}
    }
}
