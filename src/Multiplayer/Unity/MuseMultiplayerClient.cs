/*
 * Keeps one client object alive across scenes that connects to a SmartFox server, tracks the lobby
 * rooms the server lists and the players in the joined lobby, and drives matchmaking and the move
 * into a game. Awake sets up the singleton and the client. Start picks the login name and server,
 * connects, registers the server callbacks and starts two coroutines: one pings and republishes
 * the local player, the other pumps the client every updateInterval. Callbacks fill the lobbies
 * and players hashtables, which are copied into arrays for queries and loops. Player number 1 is
 * host and alone writes lobby state; other clients apply it and run OnStartGame when the lobby
 * turns inGame.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using SmartFoxClientAPI;
using SmartFoxClientAPI.Data;
using MelbeTix.Multiplayer.Events;

namespace MelbeTix.Multiplayer.Unity
{
	public partial class MuseMultiplayerClient : MonoBehaviour
	{
		/// <summary>
		/// Occurs when a lobby is entered.
		/// </summary>
		[NonSerialized]
		public MuseLobbyEvent onLobbyEnter;
		
		/// <summary>
		/// Occurs when a lobby is exited.
		/// </summary>
		[NonSerialized]
		public MuseLobbyEvent onLobbyExit;
		
		/// <summary>
		/// Occurs when a player joins the current lobby.
		/// </summary>
		[NonSerialized]
		public MusePlayerEvent onPlayerJoin;
		
		/// <summary>
		/// Occurs when a player leaves the current lobby.
		/// </summary>
		[NonSerialized]
		public MusePlayerEvent onPlayerLeave;
		
		/// <summary>
		/// Occurs when the local player is kicked or banned from the current lobby.
		/// </summary>
		[NonSerialized]
		public MusePlayerKickEvent onPlayerRejected;
		
		/// <summary>
		/// Occurs when a multiplayer update cycle occurs. You must de-reference the MusePlayer.icon object
		/// when you destroy a MusePlayer object to avoid memory leaks.
		/// </summary>
		[NonSerialized]
		public VoidFunction onMultiplayerUpdate;
		
		/// <summary>
		/// Occurs when a multiplayer system error has halted execution of the code. 
		/// If this happens, either a bug in the networking code has appeared or something
		/// is attempting to access a non-existant server property, or the users connection has failed.
		/// </summary>
		public ErrorEvent onSystemError;
		
		/// <summary>
		/// The levels that can be played in the current context.
		/// </summary>
		public MuseLevel[] availableLevels;
		
		/// <summary>
		/// Read by HasMinimumPlayers and StartGame; Awake lowers it to 1 in the editor.
		/// </summary>
		public int minPlayersPerGame = 2;
		
		/// <summary>
		/// The maximum number of players per game.
		/// </summary>
		public int playersPerGame = 8;
		/// <summary>
		/// The update interval in seconds for multiplayer commands.
		/// </summary>
		public float updateInterval = .1f;
		public bool autoStartQuickGames = true;
		/// <summary>
		/// The time after the minimum number of players have joined a quick game before the game starts.
		/// </summary>
		public float quickGameStartTime = 10f;
		/// <summary>
		/// Seconds QuickJoinLoop searches before creating its own quick lobby; with the default 4
		/// and 0.25 s steps, creation happens on the pass where the timer reads 4.25, about 4.25 s
		/// in.
		/// </summary>
		public float quickGameSearchTime = 4f;
		/// <summary>
		/// Snapshot of the players table, rebuilt by UpdatePlayerArray; starts empty so loops over
		/// it work before any player exists.
		/// </summary>
		private MusePlayer[] playerArray = new MusePlayer[]{};
		/// <summary>
		/// Snapshot of the lobbies table, rebuilt by UpdateLobbyArray and read by every lobby
		/// query.
		/// </summary>
		private MuseLobby[] lobbyArray = new MuseLobby[]{};
		public string loginName = "Guest";
		/// <summary>
		/// Stays -1 when the local user data carries no Muse user id.
		/// </summary>
		public long museUserId = -1;
		public string application = "test";
		public string serverIp = "127.0.0.1";
		public int serverPort = 9339;
		
		/// <summary>
		/// Loop condition of both coroutines; once OnSystemError or a caught exception clears it,
		/// each loop stops at its next check.
		/// </summary>
		private bool itsAllOkay = true;
		public MuseMultiplayerClient()
		{}
		/// <summary>
		/// Set by the first Awake; later copies of the component destroy themselves.
		/// </summary>
		static MuseMultiplayerClient instance = null;
		public static MuseMultiplayerClient Instance
		{
			get
			{ return instance;
			}
		}
		public bool IsConnected
		{
			get
			{ return connected;
			}
		}
		public bool GameStarted
		{ get{ return gameStarted;}
		}
		private bool connected = false;
		SmartFoxGameClient client;
		MuseMultiplayerGame game;
		public bool IsInLobby
		{
			get
			{ return currentLobby != null;
			}
		}
		public bool HasMinimumPlayers
		{
			// Counts the local player only after FinishJoin has added it to players.
			get{ return IsInLobby && players.Count >= minPlayersPerGame;}
		}
		public bool TryingToJoin
		{
			get
			{ return trying;
			}
		}
		/// <summary>
		/// Example: quickGameStartTime 10 and a lobby timer of 3.5 give 6.5; gives -1 when no
		/// countdown is running.
		/// </summary>
		public float StartTimerRemaining
		{
			get
			{ return starting ? quickGameStartTime - currentLobby.timer : -1;
			}
		}
		/// <summary>
		/// Host is whoever holds player number 1 in the current lobby; numbers shift in
		/// OnUserLeave, so the host can change.
		/// </summary>
		public bool IsGameHost
		{
			get
			{ return currentLobby != null && localPlayer.playerNumber == 1;
			}
		}
		public bool IsReady
		{
			get
			{ return localPlayer != null && localPlayer.Ready && localPlayer.playerNumber > 0;
			}
		}
		/// <summary>
		/// Every player must be ready and hold a positive number; an empty player array gives true.
		/// </summary>
		public bool AllReady
		{
			get
			{
				bool a = true;
				foreach(MusePlayer p in playerArray)
				{
					a &= p.Ready;
					a &= p.playerNumber > 0;
				}
				return a;
			}
		}
		public bool ReadyToStart
		{
			get{ return IsConnected && AllReady && HasMinimumPlayers && !AnyInGame;}
		}
		/// <summary>
		/// True once any player has called AcknowledgeStart, which blocks new starts in
		/// ReadyToStart and QuickStartCheck.
		/// </summary>
		public bool AnyInGame
		{
			get
			{
				bool a = false;
				foreach(MusePlayer p in playerArray)
				{
					a |= p.Started;
				}
				return a;
			}
		}
		public int ServerTime
		{
			get
			{ return MuseEventClient.EstimatedServerTime;
			}
		}
		Hashtable players;
		MusePlayer localPlayer;
		MuseLobby currentLobby;
		Hashtable lobbies;
		public MusePlayer Player
		{ get{ return localPlayer;}
		}
		public MuseLobby Lobby
		{ get{ return currentLobby;}
		}
		/// <summary>
		/// Null when there is no lobby or its level index is outside availableLevels.
		/// </summary>
		public MuseLevel LobbyLevel
		{ get{ return currentLobby != null && currentLobby.level >= 0 && currentLobby.level < availableLevels.Length ? availableLevels[currentLobby.level] : null;}
		}
		public SmartFoxGameClient Client
		{
			get
			{ return client;
			}
		}
		public bool IsPlayerConnected(int userId)
		{
			return players.ContainsKey(userId);
		}
		/// <summary>
		/// Stores the new target for later connects and, when a client exists, sets it there before
		/// breaking the live connection.
		/// </summary>
		public void ChangeServer(string newServer, int newPort)
		{
			serverIp = newServer;
			serverPort = newPort;
			if(client != null)
			{
				client.serverName = newServer;
				client.serverPort = newPort;
				client.BreakConnection();
			}
		}
		/// <summary>
		/// Only the first instance survives; a duplicate is destroyed at once and returns before it
		/// can replace the tables or client.
		/// </summary>
		void Awake()
		{
			if(instance == null)
			{
				instance = this;
			}
			else if(instance != this)
			{
				DestroyImmediate(gameObject);
				return;
			}
			players = new Hashtable();
			lobbies = new Hashtable();
			// Kept across scene loads, which OnStartGame triggers when a game begins.
			DontDestroyOnLoad(this);
			// Lets one player start a game while testing in the editor.
			if(Application.isEditor)
			{ minPlayersPerGame = 1;
			}
			// Keeps coroutines, and with them the network pump, running while the window is
			// unfocused.
			Application.runInBackground = true;
			client = new SmartFoxGameClient();
			onSystemError += OnSystemError;
		}
		/// <summary>
		/// Each 4 s cycle records the client's lag on the local player, republishes its state,
		/// waits 2 s, pings the server and waits 2 s more.
		/// </summary>
		IEnumerator ConnectionTest()
		{
			while(itsAllOkay)
			{
				float updateEvery = 4;
				if(localPlayer != null && client != null)
				{
					localPlayer.Ping = client.Muse.Lag;
					UpdatePlayerState();
				}
				yield return new WaitForSeconds(updateEvery * .5f);
				if(client != null)
				{ client.PingServer();
				}
				yield return new WaitForSeconds(updateEvery * .5f);
			}
		}

		// Use this for initialization
		void Start ()
		{
			// A non-empty persona name replaces the default login name; the Muse id is only taken
			// from MuseUserData users.
			if(UserData.LocalUser != null && UserData.LocalUser.PersonaName != null && UserData.LocalUser.PersonaName != string.Empty)
			{
				Debug.Log("MP User: " + UserData.LocalUser.PersonaName);
				loginName = UserData.LocalUser.PersonaName;
				if(UserData.LocalUser is MuseUserData)
				{
					museUserId = (int)UserData.LocalUser.RawUser.UserId;
				}
				else
				{
					museUserId = -1;
				}
			}
			if(SolraLio.SystemSetting != null && SolraLio.SystemSetting.Servers != null && SolraLio.SystemSetting.Servers.Length > 0)
			{
				serverIp = SolraLio.SystemSetting.Servers[0].Ip;
				serverPort = SolraLio.SystemSetting.Servers[0].Port;
			}
			// An invite code only sets joinKey here; MultiplayerUpdate does the join once
			// connected and a lobby with that key is listed.
			if(InviteCodeHandler.inviteCode != null && InviteCodeHandler.inviteCode.Length > 0)
			{
				JoinGameByKey(InviteCodeHandler.inviteCode);
			}
			client.maxUsers = playersPerGame;
			client.serverPort = serverPort;
			Debug.Log(loginName);
			client.Connect(serverIp, loginName, application);
			InitSmartFoxCallbacks();
			StartCoroutine(ConnectionTest());
			StartCoroutine(MultiplayerUpdate());
		}
		
		/// <summary>
		/// SFSEvent events are static, so these handlers hold this object until
		/// RemoveSmartFoxCallbacks detaches the same set at quit.
		/// </summary>
		void InitSmartFoxCallbacks()
		{
			SmartFoxClientAPI.SFSEvent.onJoinRoom += OnJoinLobby;
			SmartFoxClientAPI.SFSEvent.onRoomListUpdate += OnRoomListUpdate;
			SmartFoxClientAPI.SFSEvent.onRoomAdded += OnRoomAdded;
			SmartFoxClientAPI.SFSEvent.onRoomDeleted += OnRoomDeleted;
			SmartFoxClientAPI.SFSEvent.onRoomVariablesUpdate += OnRoomVariablesUpdate;
			SmartFoxClientAPI.SFSEvent.onUserEnterRoom += OnUserEnter;
			SmartFoxClientAPI.SFSEvent.onUserLeaveRoom += OnUserLeave;
			SmartFoxClientAPI.SFSEvent.onUserVariablesUpdate += OnUserUpdate;
			SmartFoxClientAPI.SFSEvent.onLogin += OnLogin;
			client.Muse.onPublicRoomVarsUpdate += OnPublicRoomVarsUpdate;
			client.Muse.onUserRemoved += OnUserRemoved;
			client.Fox.debug = debugEvents;
			SmartFoxClientAPI.SFSEvent.onDebugMessage += OnDebugMessage;
			if(UserData.LocalUser != null)
			{ UserData.LocalUser.AvatarUrlLoaded += OnAvatarUrlLoaded;
			}
		}
		/// <summary>
		/// A late avatar address reloads the local icon and republishes the player so others see
		/// the new address.
		/// </summary>
		void OnAvatarUrlLoaded(UserDataEvent data)
		{
			Debug.Log("Received new avatar url...");
			if(localPlayer != null)
			{
				localPlayer.IconUrl = data.User.AvatarUrl;
				StartCoroutine(localPlayer.LoadIcon());
				UpdatePlayerState();
			}
		}
		void RemoveSmartFoxCallbacks()
		{
			SmartFoxClientAPI.SFSEvent.onJoinRoom -= OnJoinLobby;
			SmartFoxClientAPI.SFSEvent.onRoomListUpdate -= OnRoomListUpdate;
			SmartFoxClientAPI.SFSEvent.onRoomAdded -= OnRoomAdded;
			SmartFoxClientAPI.SFSEvent.onRoomDeleted -= OnRoomDeleted;
			SmartFoxClientAPI.SFSEvent.onRoomVariablesUpdate -= OnRoomVariablesUpdate;
			SmartFoxClientAPI.SFSEvent.onUserEnterRoom -= OnUserEnter;
			SmartFoxClientAPI.SFSEvent.onUserLeaveRoom -= OnUserLeave;
			SmartFoxClientAPI.SFSEvent.onUserVariablesUpdate -= OnUserUpdate;
			SmartFoxClientAPI.SFSEvent.onLogin -= OnLogin;
			client.Muse.onPublicRoomVarsUpdate -= OnPublicRoomVarsUpdate;
			client.Muse.onUserRemoved -= OnUserRemoved;
			SmartFoxClientAPI.SFSEvent.onDebugMessage -= OnDebugMessage;
			if(UserData.LocalUser != null)
			{ UserData.LocalUser.AvatarUrlLoaded -= OnAvatarUrlLoaded;
			}
		}
		private void OnDebugMessage(string msg)
		{
			Debug.Log(msg);
		}
		/// <summary>
		/// Subscribed in Awake; after it runs both coroutines stop.
		/// </summary>
		void OnSystemError(string msg, Exception cause)
		{
			Debug.LogError("The multiplayer system is halting because of...\n" + msg);
			if(cause != null)
			{
				Debug.LogError(cause);
			}
			itsAllOkay = false;
		}
		/// <summary>
		/// The first successful login creates the local player; a repeated success only replaces
		/// its User and keeps its other state; a failure clears it and raises onSystemError, which
		/// halts the loops.
		/// </summary>
		void OnLogin(bool success, string name, string error)
		{
			if(localPlayer == null && success)
			{
				localPlayer = new MusePlayer(new User(client.UserId, name));
				if(SolraLio.User != null)
				{
					localPlayer.MuseUserId = SolraLio.User.Id;
				}
				else
				{
					localPlayer.MuseUserId = -1;
				}
				// A fixed default icon address is used unless the local user data supplies an
				// avatar address.
				localPlayer.IconUrl = "http://docs.google.com/images/docs_logo_sm.gif";
				if(UserData.LocalUser != null && UserData.LocalUser.AvatarUrl != null)
				{
					localPlayer.IconUrl = UserData.LocalUser.AvatarUrl;
				}
				if(localPlayer.IconUrl != null)
				{
					Debug.Log(localPlayer.IconUrl);
					StartCoroutine(localPlayer.LoadIcon());
				}
				UpdatePlayerState();
			}
			else if(success)
			{
				localPlayer.User = new User(client.UserId, name);
				UpdatePlayerState();
			}
			else if(!success)
			{
				localPlayer = null;
				Debug.LogError("Login failed: " + error);
				if(onSystemError != null)
				{
					onSystemError(error, null);
				}
			}
		}
		/// <summary>
		/// inGame is read before and after applying changes to catch its switch from false to true;
		/// the host skips this because StartGame already started its own game.
		/// </summary>
		void OnRoomVariablesUpdate(Room room, Hashtable changes)
		{
			MuseLobby lobby = lobbies[room.GetId()] as MuseLobby;
			if(lobby != null)
			{
				bool started = lobby.inGame;
				lobby.ApplyRoomChanges(room, changes);
				if(!IsGameHost && !started && lobby.inGame)
				{
					StartCoroutine(OnStartGame());
					lastGameStart = MuseEventClient.EstimatedServerTime;
				}
			}
		}
		/// <summary>
		/// The host of the current lobby ignores these broadcasts because it is the one publishing
		/// that lobby's state.
		/// </summary>
		void OnPublicRoomVarsUpdate(Room room, IDictionary variables)
		{
			if(lobbies.Contains(room.GetId()))
			{
				MuseLobby lobby = (MuseLobby)lobbies[room.GetId()];
				if(lobby != currentLobby || localPlayer.playerNumber != 1)
				{
					lobby.SetRoomState(variables);
				}
			}
		}
		/// <summary>
		/// A room named like the current lobby's channel keeps the existing currentLobby object, so
		/// references to it stay valid while it gains its room.
		/// </summary>
		void OnRoomAdded(Room room)
		{
			if(MuseLobby.IsLobby(room))
			{
				if(currentLobby != null && room.GetName() == currentLobby.channel)
				{
					currentLobby.room = room;
					lobbies[room.GetId()] = currentLobby;
				}
				else
				{
					lobbies[room.GetId()] = new MuseLobby(room);
				}
				UpdateLobbyArray();
			}
		}
		/// <summary>
		/// A full list replaces the table, so lobbies missing from it are dropped.
		/// </summary>
		void OnRoomListUpdate(Hashtable rooms)
		{
			lobbies.Clear();
			UpdateLobbyArray();
			foreach(Room room in rooms.Values)
			{ OnRoomAdded(room);
			}
		}
		/// <summary>
		/// Completes the join of the current lobby's room: the players already there, numbered with
		/// the local player in the order they joined, then the lobby's state.
		/// </summary>
		void OnJoinLobby(Room room)
		{
			// Joins of any room other than the current lobby's channel, such as the initial
			// channel, are ignored.
			if(currentLobby == null || room.GetName() != currentLobby.channel)
			{ return;
			}
			currentLobby.room = room;
			lobbies[room.GetId()] = currentLobby;
			UpdateLobbyArray();
			// Sorting by player index numbers users in join order; indices 1, 3 and 7 get numbers
			// 1, 2 and 3.
			SortedList joined = new SortedList();
			foreach(User user in room.GetUserList().Values)
			{ joined[user.GetPlayerIndex()] = user;
			}
			int number = 0;
			foreach(User user in joined.Values)
			{
				MusePlayer player = localPlayer;
				// The local player is only numbered here; FinishJoin adds it to players.
				if(user.GetId() != localPlayer.UserId)
				{
					player = new MusePlayer(user);
					players[user.GetId()] = player;
					OnUserUpdate(user, user.GetVariables());
				}
				player.playerNumber = ++number;
			}
			UpdatePlayerArray();
			// A new lobby's host pushes its own state to the room; every other joiner reads the
			// state from the room.
			if(currentLobby.isNew && IsGameHost)
			{ UpdateLobbyState();
			}
			else
			{ currentLobby.InitializeState(room);
			}
			FinishJoin();
			// Joining a lobby already in a game starts loading it right away.
			if(currentLobby.inGame)
			{
				StartCoroutine(OnStartGame());
				lastGameStart = MuseEventClient.EstimatedServerTime;
			}
		}
		/// <summary>
		/// Losing the current lobby raises onSystemError, which halts the loops.
		/// </summary>
		void OnRoomDeleted(Room room)
		{
			MuseLobby lobby = null;
			int roomId = room.GetId();
			if(lobbies.Contains(roomId))
			{
				lobby = lobbies[roomId] as MuseLobby;
				lobbies.Remove(roomId);
				UpdateLobbyArray();
			}
			if(lobby != null && currentLobby == lobby)
			{
				Debug.LogError("Current lobby was deleted by the server!");
				if(onSystemError != null)
				{
					onSystemError("Current lobby was deleted by the server.", null);
				}
			}
		}
		void OnUserEnter(int roomId, User user)
		{
			Debug.Log(user.GetName() + " is here");

			// Ignores other rooms and users already listed, so a user filled in by OnJoinLobby is
			// not added twice.
			if(currentLobby != null && currentLobby.RoomId == roomId && !players.ContainsKey(user.GetId()))
			{
				MusePlayer player = new MusePlayer(user);
				//set player number manually for local clients because if a client is created from a desync ID
				//they will not receive the playerNumber field for their player. The local player number can only
				//change on join.
				player.playerNumber = players.Count + 1;
				players.Add(user.GetId(), player);
				UpdatePlayerArray();
				Debug.Log(player);
				if(onPlayerJoin != null)
				{
					onPlayerJoin(player);
				}
			}
		}
		/// <summary>
		/// Players numbered above the leaver move down one; if player 2 of 4 leaves, 3 becomes 2
		/// and 4 becomes 3.
		/// </summary>
		void OnUserLeave(int roomId, int userId, string name)
		{
			if(currentLobby != null && currentLobby.RoomId == roomId)
			{
				Debug.Log(name + " has left ");
				// Read before RemovePlayer, which drops the entry and destroys its icon.
				MusePlayer player = (MusePlayer)players[userId];
				RemovePlayer(userId);
				foreach(MusePlayer p in playerArray)
				{
					if(player != null && player.playerNumber > 0 && p.playerNumber > player.playerNumber)
					{
						p.playerNumber--;
					}
				}
				// When number 1 leaves, the former number 2 becomes host here, renames the lobby
				// after itself and publishes it.
				if(IsGameHost)
				{
					currentLobby.ownerName = localPlayer.UserName;
					currentLobby.SetDefaultName();
					UpdateLobbyState();
				}
				if(player != null && onPlayerLeave != null)
				{
					onPlayerLeave(player);
				}
			}
		}
		/// <summary>
		/// The server's reason code is cast to KickReason; listeners hear of any removal, and only
		/// the local player's own removal makes it leave.
		/// </summary>
		void OnUserRemoved(int userId, int roomId, int reason)
		{
			if(currentLobby != null && currentLobby.RoomId == roomId)
			{
				MusePlayer.KickReason kReason = (MusePlayer.KickReason)reason;
				MusePlayer p = (MusePlayer)players[userId];
				if(p != null && onPlayerRejected != null)
				{
					onPlayerRejected(p, kReason);
				}
				if(userId == localPlayer.UserId)
				{
					Debug.Log("Kicked for " + kReason);
					LeaveLobby();
				}
			}
		}
		/// <summary>
		/// The icon is reloaded only when the address in the new user state differs from the old
		/// one.
		/// </summary>
		void OnUserUpdate(User u, Hashtable vars)
		{
			MusePlayer player = players[u.GetId()] as MusePlayer;
			if(player != null)
			{
				string icon = player.IconUrl;
				player.SetUserState(u);
				if(player.IconUrl != icon)
				{
					Debug.Log("loading remote player's icon " + player.IconUrl);
					StartCoroutine(player.LoadIcon());
				}
			}
		}
		public ObjectViewPool GetObjectViews(int roomId)
		{
			return client.Muse.GetObjects(roomId);
		}
		/// <summary>
		/// Leaving the current lobby lets the update loop, which joins by key only outside a lobby,
		/// act on the key.
		/// </summary>
		public void JoinGameByKey(string key)
		{
			joinKey = key;
			if(connected && IsInLobby)
			{ LeaveLobby();
			}
		}
		public bool debugEvents;
		/// <summary>
		/// updateTimer starts at 4 so the first connected pass requests the game list at once; with
		/// updateInterval 0.1 it then grows by 0.1 each pass and requests again roughly every 3 s,
		/// only while no game is set.
		/// </summary>
		public IEnumerator MultiplayerUpdate()
		{
			float updateTimer = 4;
			while(itsAllOkay)
			{
				try
				{
					client.UpdateClient();
					// Counts as connected only after a successful login has created the local
					// player.
					connected = client.IsConnected() && localPlayer != null;
					if(connected)
					{
						if(!IsInLobby && joinKey != string.Empty)
						{
							MuseLobby[] lobbs = new MuseLobby[lobbies.Count];
							lobbies.Values.CopyTo(lobbs, 0);
							for(int i = 0; i < lobbs.Length; i++)
							{
								MuseLobby l = lobbs[i];
								if(CanJoin(l) && l.uniqueKey.ToString() == joinKey)
								{
									JoinLobby(l);
									// Clearing the key stops later passes from joining again.
									joinKey = string.Empty;
								}
							}
						}
						if(IsGameHost)
						{
							QuickStartCheck();
						}
						if(onMultiplayerUpdate != null)
						{ onMultiplayerUpdate();
						}
						if(game == null && updateTimer > 3)
						{
							updateTimer = 0;
							string[] names = GetRelevantGameNames(50);
							client.Muse.RequestGameListUpdate(names);
						}
						updateTimer += updateInterval;
					}
				}
				catch(Exception e)
				{
					Debug.LogError(e);
					itsAllOkay = false;
					if(onSystemError != null)
					{
						onSystemError(e.Message, e);
					}
				}
				// The wait sits outside the try because C# forbids yield return inside a try that
				// has a catch.
				yield return new WaitForSeconds(updateInterval);
			}
		}
		/// <summary>
		/// Must follow every change to lobbies, since queries read only the array.
		/// </summary>
		void UpdateLobbyArray()
		{
			lobbyArray = new MuseLobby[lobbies.Count];
			lobbies.Values.CopyTo(lobbyArray, 0);
		}
		/// <summary>
		/// Must follow every change to players, since loops and queries read only the array.
		/// </summary>
		void UpdatePlayerArray()
		{
			playerArray = new MusePlayer[players.Count];
			players.Values.CopyTo(playerArray, 0);
		}
		/// <summary>
		/// Returns up to count channel names of the open games in relevance order.
		/// </summary>
		string[] GetRelevantGameNames(int count)
		{
			ArrayList names = new ArrayList();
			MuseLobby[] games = GetOpenGamesByRelevance();
			for(int i = 0; i < games.Length && names.Count < count; i++)
			{
				names.Add(games[i].channel);
			}
			return (string[])names.ToArray(typeof(string));
		}
		public void JoinQuickGame()
		{
			StartCoroutine(QuickJoinLoop());
		}
		float timer = 0;
		bool trying = false;
		bool accepted = false;
		public bool CanJoin(MuseLobby game)
		{
			return game != null && game.Open;
		}
		/// <summary>
		/// Repeats every 0.25 s until a lobby accepts the player or one is created; does nothing
		/// when not connected.
		/// </summary>
		IEnumerator QuickJoinLoop()
		{
			if(lobbies != null && IsConnected)
			{
				trying = true;
				accepted = false;
				timer = 0;
				while(trying && !accepted)
				{
					MuseLobby good = null;
					if(lobbies.Count > 0)
					{
						for (int i = 0; i < lobbyArray.Length; i++)
							{
							MuseLobby l = lobbyArray[i];
							// Takes the first quick lobby that is open with a free slot.
							if(l.isQuick && l.Open && l.openSlots > 0)
								{
									good = l;
									break;
								}
							}
					}
					if(good != null)
					{
						timer = 0;
						JoinLobby(good);
						// Polls each second until FinishJoin sets accepted, or until the lobby is
						// left.
						while(!accepted && currentLobby != null)
						{ yield return new WaitForSeconds(1);
						}
						trying = false;
					}
					else if(timer > quickGameSearchTime)
					{
						CreateLobby(true);
						trying = false;
					}
					timer += .25f;
					yield return new WaitForSeconds(.25f);
				}
			}
		}
		/// <summary>
		/// Destroys the player's icon so its texture is released along with the entry.
		/// </summary>
		void RemovePlayer(int id)
		{
			MusePlayer player = players[id] as MusePlayer;
			if(player != null)
			{
				if(player.icon != null)
				{
					DestroyImmediate(player.icon);
				}
				players.Remove(id);
				UpdatePlayerArray();
			}
		}
		/// <summary>
		/// Host only; the player number becomes -1, which drops the player from GetLobbyPlayers,
		/// and the player is also removed from the lobby chat.
		/// </summary>
		public void KickUser(int userId, MusePlayer.KickReason reason)
		{
			if(currentLobby != null && currentLobby.room != null && IsGameHost)
			{
				client.RemoveUserFrom(userId, currentLobby.room.GetId(), (int)reason);
				if(onPlayerRejected != null && players.ContainsKey(userId))
				{
					MusePlayer player = players[userId] as MusePlayer;
					if(player != null)
					{
						player.playerNumber = -1;
					}
					onPlayerRejected(player, reason);
					ChatManager.RemoveUser(player.MuseUserId, currentLobby.uniqueKey);
				}
			}
		}
		/// <summary>
		/// Publishes the local player's fields to the current room; does nothing outside a lobby.
		/// </summary>
		public void UpdatePlayerState()
		{
			if(localPlayer != null && currentLobby != null)
			{
				Hashtable vars = localPlayer.Fields;
				client.UpdateUser(vars, currentLobby.RoomId);
			}
		}
		/// <summary>
		/// Only the host writes lobby variables; other clients receive them through the room
		/// callbacks.
		/// </summary>
		public void UpdateLobbyState()
		{
			if(currentLobby != null && IsGameHost)
			{
				if(currentLobby.room != null)
				{
					client.UpdateRoom(currentLobby.room.GetId(), currentLobby.GetVariables());
				}
				else
				{
					Debug.LogWarning("Can't update null room");
				}
			}
		}
		public void SendEvent(MuseEvent evt)
		{
			if(currentLobby != null && currentLobby.room != null)
			{ SendEvent(evt, currentLobby.room.GetId());
			}
			else
			{ Debug.LogError("Can't send " + evt + ", there is no lobby.");
			}
		}
		public void SendEvent(MuseEvent evt, int room)
		{
			client.SendEvent(evt, room);
		}
		//**************************************
		// LOBBY FUNCTIONS
		//**************************************
		
		public void CreateLobby(bool quick)
		{
			LeaveLobby();
			currentLobby = new MuseLobby(client.UserId, client.UserName, playersPerGame);
			currentLobby.isQuick = quick;
			if(quick)
			{
				currentLobby.level = UnityEngine.Random.Range(0, availableLevels.Length);
				currentLobby.inGame = false;
			}
			else
			{
				currentLobby.inGame = true;
			}
			// currentLobby is set before the join request so OnJoinLobby can match the room by
			// channel name.
			client.JoinChannel(currentLobby.channel);
		}
		/// <summary>
		/// OnJoinLobby finishes the join when the server confirms this channel.
		/// </summary>
		public void JoinLobby(MuseLobby lobby)
		{
			LeaveLobby();
			client.JoinChannel(lobby.channel);
			currentLobby = lobby;
		}
		/// <summary>
		/// Adds the local player to players, marks it ready and publishes it; accepted ends the
		/// wait in QuickJoinLoop.
		/// </summary>
		void FinishJoin()
		{
			if(onLobbyEnter != null)
			{ onLobbyEnter(currentLobby);
			}
			players[localPlayer.UserId] = localPlayer;
			UpdatePlayerArray();
			localPlayer.Ready = true;
			UpdatePlayerState();
			accepted = true;
			ChatManager.JoinGameChat(currentLobby.uniqueKey);
		}
		public void LeaveLobby()
		{
			LeaveLobby(false);
		}
		/// <summary>
		/// inQuit skips rejoining the general chat. Outside a lobby it still resets the local
		/// player number and clears players.
		/// </summary>
		void LeaveLobby(bool inQuit)
		{
			if(currentLobby != null && client != null)
			{
				MuseLobby exitedLobby = currentLobby;
				if(localPlayer != null)
				{
					localPlayer.Started = false;
				}
				client.LeaveChannel(currentLobby.channel);
				if(!inQuit)
				{
					ChatManager.JoinChat();
				}
				players.Clear();
				UpdatePlayerArray();
				currentLobby = null;
				starting = false;
				if(onLobbyExit != null)
				{ onLobbyExit(exitedLobby);
				}
			}
			else if(localPlayer != null)
			{
				localPlayer.playerNumber = -1;
				players.Clear();
				UpdatePlayerArray();
				currentLobby = null;
				starting = false;
			}
		}
		/// <summary>
		/// Server time of the latest game start, from the host's StartGame or a client seeing the
		/// lobby start.
		/// </summary>
		public int lastGameStart = 0;
		/// <summary>
		/// Host only and needs the minimum players; publishing inGame is how other clients learn of
		/// the start in OnRoomVariablesUpdate.
		/// </summary>
		public void StartGame()
		{
			Debug.Log("StartGame " + players.Count);
			if(IsGameHost && players.Count >= minPlayersPerGame)
			{
				lastGameStart = MuseEventClient.EstimatedServerTime;
				currentLobby.inGame = true;
				currentLobby.UpdateNextLobby();
				UpdateLobbyState();
				RequestRoomId();
				StartCoroutine(OnStartGame());
			}
		}
		bool gameStarted = false;
		void RequestRoomId()
		{
			Debug.Log("Requesting room id");
			if(IsGameHost)
			{ StartCoroutine(GetScoringId());
			}
		}
		/// <summary>
		/// The lobby is captured so a score id that arrives after the host changed lobbies is
		/// thrown away.
		/// </summary>
		IEnumerator GetScoringId()
		{
			MuseLobby lobby = currentLobby;
			WWW url = ScoreId.Request(localPlayer.MuseUserId, MelbeTix.GameConfig.GameSetting.GameId, availableLevels[currentLobby.level].levelNumber);
			Debug.Log("GetScoringId: " + url.url);
			yield return url;
			int scoreId = ScoreId.Parse(url);
			if(IsGameHost && currentLobby == lobby)
			{
				currentLobby.scoringId = scoreId;
				UpdateLobbyState();
			}
		}
		public string joinKey;
		/// <summary>
		/// Waits until the level's scene can load, marks HasLevel, then waits until every player
		/// has it; a local number of 0 or below ends the wait and leaves the lobby instead of
		/// loading.
		/// </summary>
		IEnumerator OnStartGame()
		{
			Debug.Log("OnStartGame");
			gameStarted = true;
			while(!Application.CanStreamedLevelBeLoaded(availableLevels[currentLobby.level].sceneName))
			{
				Debug.Log("Downloading level...");
				yield return new WaitForSeconds(.25f);
			}
			localPlayer.HasLevel = true;
			UpdatePlayerState();
			Debug.Log("Waiting for downloads");
			bool wait = true;
			while(wait && localPlayer.playerNumber > 0)
			{
				yield return new WaitForSeconds(.25f);
				wait = false;
				for(int i = 0; i < playerArray.Length; i++)
				{
					MusePlayer p = playerArray[i];
					if(p != null)
					{ wait |= !p.HasLevel;
					}
				}
			}
			Debug.Log("Done waiting");
			if(localPlayer.playerNumber > 0)
			{
				client.LeaveChannel("Lobbies");
				Application.LoadLevel(availableLevels[currentLobby.level].sceneName);
			}
			else
			{
				LeaveLobby();
			}
		}
		/// <summary>
		/// A non-null game stops MultiplayerUpdate's game list requests.
		/// </summary>
		public void SwitchToGame(MuseMultiplayerGame g)
		{
			game = g;
		}
		public void SetReady(bool ready)
		{
			localPlayer.Ready = ready;
			UpdatePlayerState();
		}
		public void SetLevel(int index)
		{
			if(IsGameHost)
			{
				currentLobby.level = index;
				UpdateLobbyState();
			}
		}
		/// <summary>
		/// Returns the snapshot array itself; updates replace it rather than change it.
		/// </summary>
		public MuseLobby[] GetLobbies()
		{
			return lobbyArray;
		}
		public MuseLobby[] GetPublicGames()
		{
			ArrayList games = new ArrayList();
			for(int i = 0; i < lobbyArray.Length; i++)
			{
				MuseLobby lobby = lobbyArray[i];
				if(lobby != null && !lobby.isQuick && !lobby.isPrivate && IsValidLevel(lobby.level))
				{
					games.Add(lobby);
				}
			}
			return (MuseLobby[])games.ToArray(typeof(MuseLobby));
		}
		/// <summary>
		/// Excludes private lobbies and the current one, sorted by LobbyRelevanceComparer.
		/// </summary>
		MuseLobby[] GetOpenGamesByRelevance()
		{
			ArrayList games = new ArrayList();
			for(int i = 0; i < lobbyArray.Length; i++)
			{
				MuseLobby lobby = lobbyArray[i];
				if(lobby != null && IsValidLevel(lobby.level) && !lobby.isPrivate && lobby != currentLobby && IsValidLevel(lobby.level))
				{
					games.Add(lobby);
				}
			}
			games.Sort(new LobbyRelevanceComparer());
			return (MuseLobby[])games.ToArray(typeof(MuseLobby));
		}
		public MuseLobby[] GetOpenQuickGames()
		{
			ArrayList games = new ArrayList();
			for(int i = 0; i < lobbyArray.Length; i++)
			{
				MuseLobby lobby = lobbyArray[i];
				if(lobby != null && lobby.isQuick && lobby.Open && IsValidLevel(lobby.level))
				{
					games.Add(lobby);
				}
			}
			return (MuseLobby[])games.ToArray(typeof(MuseLobby));
		}
		public MuseLobby[] GetQuickGames()
		{
			ArrayList games = new ArrayList();
			for(int i = 0; i < lobbyArray.Length; i++)
			{
				MuseLobby lobby = lobbyArray[i];
				if(lobby != null && lobby.isQuick && IsValidLevel(lobby.level))
				{
					games.Add(lobby);
				}
			}
			return (MuseLobby[])games.ToArray(typeof(MuseLobby));
		}
		/// <summary>
		/// True for any index below availableLevels.Length.
		/// </summary>
		public bool IsValidLevel(int levelNumber)
		{
			return levelNumber < availableLevels.Length;
		}
		/// <summary>
		/// Only numbered players, ordered by LobbyPlayerSorter.
		/// </summary>
		public MusePlayer[] GetLobbyPlayers()
		{
			ArrayList ps = new ArrayList();
			for(int i = 0; i < playerArray.Length; i++)
			{
				MusePlayer p = playerArray[i];
				if(p != null && p.playerNumber > 0)
				{
					ps.Add(p);
				}
			}
			ps.Sort(new LobbyPlayerSorter());
			return (MusePlayer[])ps.ToArray(typeof(MusePlayer));
		}
		/// <summary>
		/// Started feeds AnyInGame, which blocks new starts until EndGame clears it.
		/// </summary>
		public void AcknowledgeStart()
		{
			Debug.Log("AcknowledgeStart");
			localPlayer.Started = true;
			UpdatePlayerState();
		}
		/// <summary>
		/// Runs the same cleanup as quitting before destroying the object.
		/// </summary>
		public void ExitMultiplayer()
		{
			OnApplicationQuit();
			DestroyObject(gameObject);
		}
		/// <summary>
		/// Callbacks come off first so no handler here runs for the leave and disconnect that
		/// follow; icons are destroyed to release them.
		/// </summary>
		void OnApplicationQuit()
		{
			RemoveSmartFoxCallbacks();
			for(int i = 0; i < playerArray.Length; i++)
			{
				MusePlayer p = playerArray[i];
				if(p != null && p.icon != null)
				{ DestroyImmediate(p.icon);
				}
			}
			LeaveLobby(true);
			client.Disconnect();
		}
		/// <summary>
		/// Does nothing unless the lobby is in a game. Resets local game state, the host picks the
		/// next level and publishes it, then the player moves to the next lobby when one is set or
		/// leaves.
		/// </summary>
		public void EndGame()
		{
			if(currentLobby != null && currentLobby.inGame)
			{
				gameStarted = false;
				localPlayer.Started = false;
				localPlayer.HasLevel = false;
				UpdatePlayerState();
				currentLobby.scoringId = -1;
				if(IsGameHost)
				{
					currentLobby.begun = false;
					if(currentLobby.isQuick)
					{
						currentLobby.level = UnityEngine.Random.Range(0, availableLevels.Length);
					}
					else
					{
						// Steps to the next enabled level and wraps; with three levels and level
						// 2, it goes to 0, or to 1 if level 0 is disabled.
						do
						{
							currentLobby.level++;
							if(currentLobby.level >= availableLevels.Length)
							{ currentLobby.level = 0;
							}
						}
						while(!availableLevels[currentLobby.level].enabled);
					}
					UpdateLobbyState();
				}
				client.JoinInitialChannel();
				if(currentLobby.nextLobby != 0)
				{
					MuseLobby next = currentLobby.NextLobby(playersPerGame);
					JoinLobby(next);
				}
				else
				{ LeaveLobby();
				}
			}
		}
		/// <summary>
		/// Run by the host each update: starts the countdown in a quick lobby with enough players
		/// and cancels it, resetting the published timer, when players drop below the minimum.
		/// </summary>
		void QuickStartCheck()
		{
			if(IsInLobby && !currentLobby.inGame && !AnyInGame)
			{
				if(!starting && IsInLobby && currentLobby.isQuick && HasMinimumPlayers)
				{
					StartCoroutine("TimedStart", quickGameStartTime);
				}
				else if(starting && !HasMinimumPlayers)
				{
						StopCoroutine("TimedStart");
						starting = false;
						timer = 0;
						currentLobby.timer = 0;
						UpdateLobbyState();
				}
			}
			else
			{
				starting = false;
			}
		}
		bool starting = false;
		/// <summary>
		/// Counts in 0.5 s steps and publishes the timer each step so clients can show
		/// StartTimerRemaining; with quickGameStartTime 10 the game starts after 20 steps unless
		/// starting was cleared.
		/// </summary>
		IEnumerator TimedStart(float seconds)
		{
			Debug.Log("Timed start in " + seconds);
			timer = 0;
			starting = true;
			while(currentLobby != null && starting && timer < quickGameStartTime)
			{
				timer += .5f;
				currentLobby.timer = timer;
				UpdateLobbyState();
				yield return new WaitForSeconds(.5f);
			}
			if(starting && currentLobby != null && !currentLobby.inGame)
			{
				StartGame();
				starting = false;
				timer = 0;
			}
		}
	}
}
