using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Threading;
using MelbeTix;
using MelbeTix.Multiplayer;
using MelbeTix.Multiplayer.Events;
using MelbeTix.Multiplayer.Unity;
using MelbeTix.Util;
using UnityEngine;

/// <summary>
/// Plays Unity's and the web page's part for the multiplayer scripts, one player per process:
/// Example [NAME [PAGE_URL]]. Each line typed on standard input is one call (see README).
/// </summary>
public class Program
{
	static MuseMultiplayerClient mp;
	static MessageClient chat;
	static SFSMessage lastMessage;
	static GameObject prefab;
	static MuseRemoteObject spawned;
	static string pageUrl;
	static bool pageAnswer;
	static string status = "disconnected";

	public static void Main(string[] args)
	{
		// Missing arguments default to the name Guest and a page URL on the local machine.
		Start(args.Length > 0 ? args[0] : "Guest", args.Length > 1 ? args[1] : "http://127.0.0.1/game");
		ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
		// ReadLine blocks, so it runs on its own thread; at end of input it returns null, and a
		// final quit is queued so the main loop ends.
		Thread input = new Thread(() => { string line; while ((line = Console.ReadLine()) != null) lines.Enqueue(line); lines.Enqueue("quit"); });
		// A background thread does not keep the process alive after Main returns, even while it is
		// still blocked in ReadLine.
		input.IsBackground = true;
		input.Start();
		while (true)
		{
			Frame();
			string command;
			// Every line queued since the last pass runs after the frame; the first one for which
			// Run returns false ends Main.
			while (lines.TryDequeue(out command))
				if (!Run(command))
					return;
			// This is roughly one frame's worth of real time; the frame itself always advances by
			// a fixed 1/30 s, whatever the actual delay.
			Thread.Sleep(33);
		}
	}

	/// <summary>
	/// The launcher's sign-in, then the boot level.
	/// </summary>
	public static void Start(string name, string page)
	{
		pageUrl = page;
		// Guest plays without an account.
		if (name != "Guest")
			SolraLio.SignIn(name);
		MuseUserData.PopulateLocalUser();
		SolraLio.Server server = SolraLio.SystemSetting.Servers[0];
		GameConfig.GameSetting.WebServerUrl = string.Format("http://{0}:{1}/", server.Ip, server.Port);

		Application.absoluteURL = pageUrl;
		// The page answers on a later frame, as a browser would.
		Engine.ExternalEval = script => pageAnswer = true;
		// Both game levels share one builder; the lobby level builds the multiplayer client.
		Engine.RegisterLevel("lobby", BuildLobby);
		Engine.RegisterLevel("level1", BuildGame);
		Engine.RegisterLevel("level2", BuildGame);
		// Created once here; Frame later finds it by this name.
		new GameObject("InviteCodeHandler").AddComponent<InviteCodeHandler>();
	}

	/// <summary>
	/// One frame of 1/30 s, then what the page and the chat have to say.
	/// </summary>
	public static void Frame()
	{
		Engine.RunFrame(1 / 30f);
		if (pageAnswer)
		{
			pageAnswer = false;
			GameObject.Find("InviteCodeHandler").SendMessage("SetInviteCode", Uri.EscapeDataString(pageUrl));
			if (InviteCodeHandler.inviteCode == string.Empty)
				Application.LoadLevel("lobby");
		}
		// The status reads as connected only once mp exists and its client has a user id of 0 or
		// more. A line is printed only when this text changes, and only after BuildLobby has set
		// mp.
		string now = mp && mp.IsConnected && mp.Client.UserId >= 0 ? string.Format("connected as {0} id {1}", mp.Client.UserName, mp.Client.UserId) : "disconnected";
		if (mp && now != status)
			Console.WriteLine(status = now);
		PrintChat();
	}

	static void BuildLobby()
	{
		// Runs each time the lobby level loads.
		MuseMultiplayerClient client = new GameObject("Multiplayer").AddComponent<MuseMultiplayerClient>();
		// A duplicate destroys itself in Awake: the first client lives on across levels.
		if (!client)
			return;
		mp = client;
		mp.application = "test";
		// Their scene names are the levels registered with Engine in Start.
		mp.availableLevels = new MuseLevel[] { Level("level1", 1), Level("level2", 2) };
		mp.onLobbyEnter += lobby => Console.WriteLine("lobby enter: " + Describe(lobby));
		mp.onLobbyExit += lobby => Console.WriteLine("lobby exit: " + Describe(lobby));
		mp.onPlayerJoin += player => Console.WriteLine("player join: " + player);
		mp.onPlayerLeave += player => Console.WriteLine("player leave: " + player);
		mp.onPlayerRejected += (player, reason) => Console.WriteLine("player rejected: {0} for {1}", player, reason);
		mp.onSystemError += (message, cause) => Console.WriteLine("system error: " + message);
		// Cleared so that PrintChat builds a new chat client over the new client's connection; the
		// early return above for a duplicate leaves mp and chat as they were.
		chat = null;
	}

	static MuseLevel Level(string scene, int number)
	{
		// For example, Level("level2", 2) gives the name Level 2 and level number 2.
		MuseLevel level = new MuseLevel();
		level.sceneName = scene;
		level.levelName = "Level " + number;
		level.levelNumber = number;
		// No art: blank placeholders.
		level.levelImage = level.levelImageOff = new Texture2D(1, 1);
		return level;
	}

	public static void BuildGame()
	{
		// Rebuilt on every game level load. The manager's prefab lookup matches by remote type,
		// and remotePrefabs below lists only this prefab, with type 1.
		prefab = Engine.CreatePrefab("Crate");
		prefab.AddComponent<MuseRemoteObject>().remoteType = 1;
		prefab.AddComponent<Printer>();
		GameObject game = new GameObject("Game");
		game.AddComponent<MuseMultiplayerGame>();
		((MuseRemoteObjectManager)game.GetComponent(typeof(MuseRemoteObjectManager))).remotePrefabs = new GameObject[] { prefab };
		// Placed in the scene: the same id on every client.
		GameObject sign = new GameObject("Sign");
		sign.AddComponent<MuseRemoteObject>().remoteType = -1000;
		sign.AddComponent<Printer>();
		// Cleared so that target commands fall back to Printer.Find until spawn runs again in this
		// level.
		spawned = null;
		MuseMultiplayerGame current = MuseMultiplayerGame.Current;
		Console.WriteLine("level loaded: {0} room {1} players {2}", Application.loadedLevelName, current.GameRoom, Players(current.Players));
	}

	/// <summary>
	/// One typed command; false once the application has quit.
	/// </summary>
	public static bool Run(string command)
	{
		// Any failure prints its message after "! " and the loop carries on. Examples are
		// int.Parse on "level x", a missing word after "join", or mp still null before the lobby
		// loads.
		try
		{
			// Splitting on single spaces keeps empty words: "say  hi" gives say, an empty word and
			// hi, so Rest yields " hi".
			return Run(command.Trim().Split(' '));
		}
		catch (Exception e)
		{
			Console.WriteLine("! " + e.Message);
			return true;
		}
	}

	static bool Run(string[] w)
	{
		// Unity's bool conversion treats a destroyed spawned object as absent, so commands fall
		// back to the remote object whose view id is -1000. If neither exists, target is null and
		// target commands throw into the catch in Run(string).
		MuseRemoteObject target = spawned ? spawned : Printer.Find(-1000);
		switch (w[0])
		{
		case "quick": mp.JoinQuickGame(); break;
		case "create": mp.CreateLobby(false); break;
		case "join":
			// Every lobby whose key, as text, equals the second word is joined.
			foreach (MuseLobby lobby in mp.GetLobbies())
				if (lobby.uniqueKey.ToString() == w[1])
					mp.JoinLobby(lobby);
			break;
		case "lobbies":
			foreach (MuseLobby lobby in mp.GetLobbies())
				Console.WriteLine("  " + Describe(lobby));
			Console.WriteLine("  public {0} quick {1} open quick {2}", mp.GetPublicGames().Length, mp.GetQuickGames().Length, mp.GetOpenQuickGames().Length);
			break;
		case "players": Console.WriteLine("players: " + Players(mp.GetLobbyPlayers())); break;
		case "ready": mp.SetReady(true); break;
		case "unready": mp.SetReady(false); break;
		case "level": mp.SetLevel(int.Parse(w[1])); break;
		case "start": mp.StartGame(); break;
		case "kick": mp.KickUser(int.Parse(w[1]), MusePlayer.KickReason.Host); break;
		case "leave":
			// In a game level the game leaves, as a kicked player does, and the lobby level loads.
			if (MuseMultiplayerGame.Current != null)
			{
				MuseMultiplayerGame.Current.LeaveGame();
				Application.LoadLevel("lobby");
			}
			else
				mp.LeaveLobby();
			break;
		case "score":
			// The field is set before UpdatePlayerState, so that call sees the new score.
			mp.Player[MusePlayer.ScoreField] = int.Parse(w[1]);
			mp.UpdatePlayerState();
			break;
		case "leaderboard":
			foreach (MusePlayer player in MuseMultiplayerGame.Current.GetLeaderboard())
				Console.WriteLine("  {0} {1}", player.UserName, player[MusePlayer.ScoreField]);
			break;
		case "end": Application.LoadLevel("lobby"); break;
		case "say": chat.SendPublicMessage(Rest(w, 1)); break;
		// "tell 5 hello there" sends hello there to user id 5.
		case "tell": chat.SendPrivateMessage(Rest(w, 2), int.Parse(w[1])); break;
		case "spawn": spawned = ((GameObject)UnityEngine.Object.Instantiate(prefab)).GetComponent<MuseRemoteObject>(); break;
		// "move 1 2.5 -3" sets the target view's Position field to (1, 2.5, -3).
		case "move": StandardFields.SetVector3(target.MyView, StandardFields.Position, new Vector3(float.Parse(w[1]), float.Parse(w[2]), float.Parse(w[3]))); break;
		case "objects":
			foreach (Printer printer in Printer.All)
				if (printer)
					printer.Print("object");
			break;
		case "take": target.TakeControl(); break;
		case "lock": target.LockControl(); break;
		case "release": target.ReleaseControl(); break;
		// Seconds become milliseconds for timer id 1: "timer 1.5" gives 1500, and Printer reports
		// the timer's start and finish.
		case "timer": target.MyView.StartTimer(1, (int)(float.Parse(w[1]) * 1000)); break;
		case "event":
			MuseEvent evt = new MuseEvent(0, 100);
			// The text goes into string slot 0, which Printer reads back with GetString(0) in
			// onCustomEvent.
			evt.SetString(0, Rest(w, 1));
			target.SendCustomEvent(evt);
			break;
		// Acts on spawned rather than target; with nothing spawned, the catch in Run(string)
		// prints the error.
		case "destroy": spawned.RemoteDestroy(); break;
		case "drop": mp.Client.BreakConnection(); break;
		case "server": mp.ChangeServer(w[1], int.Parse(w[2])); break;
		case "quit":
			// Returning false makes Main stop reading commands and return.
			Engine.Quit();
			return false;
		default: Console.WriteLine("? " + string.Join(" ", w)); break;
		}
		return true;
	}

	static string Rest(string[] words, int from)
	{
		// Joins the words from index from onward: Rest([tell, 5, hi, all], 2) is "hi all", and
		// from equal to the length gives an empty string.
		return string.Join(" ", words, from, words.Length - from);
	}

	static string Describe(MuseLobby lobby)
	{
		return string.Format("{0} key {1} level {2} quick {3} private {4} inGame {5} open {6} scoring {7}", lobby.lobbyName, lobby.uniqueKey, lobby.level, lobby.isQuick, lobby.isPrivate, lobby.inGame, lobby.openSlots, lobby.scoringId);
	}

	static string Players(MusePlayer[] players)
	{
		string text = string.Empty;
		foreach (MusePlayer player in players)
			text += string.Format("{0}{1} {2} id {3} ready {4} ping {5}", text == string.Empty ? "" : ", ", player.playerNumber, player.UserName, player.UserId, player.Ready, player.Ping);
		return text;
	}

	static void PrintChat()
	{
		// The chat goes over the client's connection, made at its Start.
		if (chat == null && mp && mp.Client.Fox != null)
		{
			// Made once, as soon as the client's Fox connection exists; later frames reuse it.
			chat = new MessageClient(mp.Client.Fox);
			chat.AddCallbacks();
		}
		if (chat == null)
			return;
		ArrayList fresh = new ArrayList();
		// Walks back from the newest message until it meets the last one printed, comparing by
		// reference, and inserts each at the front so that fresh runs oldest first. With 5
		// messages and the last printed at index 2, indexes 3 and 4 print; if lastMessage is not
		// in the list, every message prints.
		for (int i = chat.MessageCount - 1; i >= 0 && chat.GetMessage(i) != lastMessage; i--)
			fresh.Insert(0, chat.GetMessage(i));
		foreach (SFSMessage message in fresh)
			Console.WriteLine("chat: " + message);
		if (fresh.Count > 0)
			lastMessage = (SFSMessage)fresh[fresh.Count - 1];
	}
}

/// <summary>
/// The game's script on each remote object: prints what reaches it.
/// </summary>
public class Printer : MonoBehaviour
{
	/// <summary>
	/// Every Printer that has run Awake stays in this list, so readers skip destroyed entries with
	/// Unity's bool check.
	/// </summary>
	public static ArrayList All = new ArrayList();
	MuseRemoteObject remote;

	void Awake()
	{
		All.Add(this);
		remote = GetComponent<MuseRemoteObject>();
		// Timer handlers are attached through MyView only once onRemoteStart fires, not here in
		// Awake.
		remote.onRemoteStart += () => {
			remote.MyView.onTimerStart += t => Print("timer start " + t.id);
			remote.MyView.onTimerFinish += t => Print("timer finish " + t.id);
		};
		// The same update callback also reports destruction, told apart by IsDestroyed.
		remote.onRemoteUpdate += () => Print(remote.IsDestroyed ? "destroyed" : "update");
		remote.onCustomEvent += evt => Print("event " + evt.GetString(0));
	}

	public static MuseRemoteObject Find(int viewId)
	{
		// Returns the remote object of the first live Printer whose view has this id, or null if
		// there is none.
		foreach (Printer printer in All)
			if (printer && printer.remote.MyView != null && printer.remote.MyView.Id == viewId)
				return printer.remote;
		return null;
	}

	public void Print(string what)
	{
		ObjectView view = remote.MyView;
		// Nothing prints while the object has no view.
		if (view != null)
			Console.WriteLine("{0}: {1} at {2} ctrl {3} lock {4}", what, view.Id, StandardFields.GetVector3(view, StandardFields.Position), view.Controller, view.LockOwner);
	}
}
