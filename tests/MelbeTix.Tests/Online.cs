using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using MelbeTix;
using MelbeTix.Multiplayer;
using MelbeTix.Multiplayer.Unity;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Base of the tests that play online: the server stand-in in this process, this process's player
/// (the example's scenes, run frame by frame) and other players as example processes.
/// </summary>
public class Online : IDisposable
{
	public static readonly MuseServer.GameServer Server;
	static int count;
	readonly List<Peer> peers = new List<Peer>();

	static Online()
	{
		Server = new MuseServer.GameServer(0);
		Server.Start();
		SolraLio.SystemSetting.Servers[0] = SolraLio.Server.Parse("127.0.0.1:" + Server.Port);
	}

	public Online()
	{
		Reset();
	}

	/// <summary>
	/// An empty scene, and no handlers left on the static SmartFox events.
	/// </summary>
	static void Reset()
	{
		Engine.Quit();
		foreach (FieldInfo handler in typeof(SmartFoxClientAPI.SFSEvent).GetFields(BindingFlags.Public | BindingFlags.Static))
			handler.SetValue(null, null);
		InviteCodeHandler.inviteCode = string.Empty;
	}

	/// <summary>
	/// A name no other test has used.
	/// </summary>
	public static string Name(string stem)
	{
		return stem + Interlocked.Increment(ref count);
	}

	/// <summary>
	/// Signs this process's player in and waits until it is connected.
	/// </summary>
	public MuseMultiplayerClient Play(string name, string page = "http://127.0.0.1/game")
	{
		Program.Start(name, page);
		Until(() => MuseMultiplayerClient.Instance != null && MuseMultiplayerClient.Instance.IsConnected);
		return MuseMultiplayerClient.Instance;
	}

	/// <summary>
	/// This process hosts a lobby (quick, or a custom game) that the peer joins from its list.
	/// </summary>
	public MuseMultiplayerClient HostWith(Peer joiner, bool quick)
	{
		MuseMultiplayerClient me = Play(Name("host"));
		me.CreateLobby(quick);
		Until(() => me.IsGameHost);
		joiner.Ask("lobbies", "key " + me.Lobby.uniqueKey);
		joiner.Send("join " + me.Lobby.uniqueKey);
		Until(() => me.GetLobbyPlayers().Length == 2);
		return me;
	}

	public Peer Peer(string name, string page = null, bool signIn = true)
	{
		Peer peer = new Peer(name, page, signIn);
		peers.Add(peer);
		return peer;
	}

	/// <summary>
	/// Runs this process's frames until done, failing after the given seconds.
	/// </summary>
	public static void Until(Func<bool> done, double seconds = 20)
	{
		Stopwatch watch = Stopwatch.StartNew();
		while (!done())
		{
			Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out");
			Program.Frame();
			Thread.Sleep(5);
		}
	}

	/// <summary>
	/// Runs this process's frames for the given seconds of real time.
	/// </summary>
	public static void Pause(double seconds)
	{
		Stopwatch watch = Stopwatch.StartNew();
		Until(() => watch.Elapsed.TotalSeconds >= seconds);
	}

	/// <summary>
	/// Runs this process's frames for the given seconds of frame time.
	/// </summary>
	public static void Wait(float seconds)
	{
		float end = Time.time + seconds;
		Until(() => Time.time >= end);
	}

	/// <summary>
	/// The key of the quick lobby the peer hosts once its quick search finds none.
	/// </summary>
	public static int HostQuickLobby(Peer host)
	{
		host.Send("quick");
		string entered = host.WaitFor("lobby enter:");
		Assert.Contains("quick True", entered);
		return KeyOf(entered);
	}

	/// <summary>
	/// The lobby key in a line the example printed.
	/// </summary>
	public static int KeyOf(string line)
	{
		return int.Parse(line.Split(" key ")[1].Split(' ')[0]);
	}

	public static MuseLobby Listed(MuseLobby[] lobbies, int key)
	{
		return lobbies.FirstOrDefault(lobby => lobby.uniqueKey == key);
	}

	public virtual void Dispose()
	{
		foreach (Peer peer in peers)
			peer.Dispose();
		Reset();
	}
}

/// <summary>
/// Another player: the example in a process of its own, driven by typed commands.
/// </summary>
public class Peer : IDisposable
{
	readonly Process process = new Process();
	readonly List<string> lines = new List<string>();
	int read;
	public readonly int UserId;

	public Peer(string name, string page, bool signIn)
	{
		process.StartInfo.FileName = "dotnet";
		process.StartInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
		process.StartInfo.ArgumentList.Add(name);
		if (page != null)
			process.StartInfo.ArgumentList.Add(page);
		process.StartInfo.Environment["MUSE_SERVER"] = "127.0.0.1:" + Online.Server.Port;
		process.StartInfo.RedirectStandardInput = true;
		process.StartInfo.RedirectStandardOutput = true;
		process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
		process.Start();
		process.BeginOutputReadLine();
		if (signIn)
			UserId = int.Parse(WaitFor("connected as " + name + " id ").Split(' ')[4]);
	}

	public void Send(string command)
	{
		process.StandardInput.WriteLine(command);
	}

	/// <summary>
	/// The next line that holds text, while this process runs its own frames.
	/// </summary>
	public string WaitFor(string text, double seconds = 20)
	{
		string found = null;
		try
		{
			Online.Until(() => (found = Next(text)) != null, seconds);
		}
		catch (Xunit.Sdk.XunitException)
		{
			lock (lines)
				throw new Exception("no \"" + text + "\" in:\n" + string.Join("\n", lines));
		}
		return found;
	}

	/// <summary>
	/// Sends the command until its answer holds text.
	/// </summary>
	public string Ask(string command, string text, double seconds = 20)
	{
		string found = null;
		Stopwatch since = null;
		Online.Until(() => {
			if ((found = Next(text)) == null && (since == null || since.Elapsed.TotalSeconds > 0.5))
			{
				Send(command);
				since = Stopwatch.StartNew();
			}
			return found != null;
		}, seconds);
		return found;
	}

	public bool Printed(string text)
	{
		lock (lines)
			return lines.Exists(line => line.Contains(text));
	}

	string Next(string text)
	{
		lock (lines)
			for (; read < lines.Count; read++)
				if (lines[read].Contains(text))
					return lines[read++];
		return null;
	}

	public void Dispose()
	{
		if (!process.HasExited)
			process.Kill();
	}
}
