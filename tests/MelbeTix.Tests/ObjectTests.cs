using System.Collections;
using System.Diagnostics;
using System.Threading;
using MelbeTix.Multiplayer.Events;
using MelbeTix.Multiplayer.Unity;
using MelbeTix.Util;
using UnityEngine;
using Xunit;

public class ObjectTests : Online
{
	[Fact]
	public void ASpawnedObjectAppearsOnTheOtherClientAndFollowsIt()
	{
		Peer peer = Peer(Name("viewer"));
		MuseMultiplayerClient me = HostWith(peer, false);
		peer.WaitFor("level loaded:");
		Until(() => MuseMultiplayerGame.Current != null);
		Assert.True(MuseMultiplayerClient.Instance.ServerTime > 0);
		MuseRemoteObject sign = Printer.Find(-1000);
		Assert.Equal(-1000, sign.MyView.Id);
		Assert.Contains("object: -1000 ", peer.Ask("objects", "object: -1000 "));

		Program.Run("spawn");
		MuseRemoteObject crate = ((Printer)Printer.All[Printer.All.Count - 1]).GetComponent<MuseRemoteObject>();
		Until(() => crate.MyView != null);
		ObjectView view = crate.MyView;
		Assert.True(view.HaveControl);
		// A view takes only updates sent after it took the last one, by each client's estimate
		// of the server's time: changes here are spaced wider than the estimates differ.
		peer.WaitFor("update: " + view.Id + " at (0.0, 0.0, 0.0)");
		Pause(0.3);
		Program.Run("move 1 2 3");
		peer.WaitFor("update: " + view.Id + " at (1.0, 2.0, 3.0) ctrl " + me.Player.UserId);
		Pause(0.3);
		// Confirmed, so the next change goes out at once rather than after the resend delay.
		Stopwatch sent = Stopwatch.StartNew();
		Program.Run("move 4 5 6");
		peer.WaitFor("update: " + view.Id + " at (4.0, 5.0, 6.0)");
		Assert.True(sent.ElapsedMilliseconds < 2000);
		// A change made while an update awaits its confirmation goes in the next update; that
		// one, lost on its way, is sent again after the resend delay.
		Pause(0.3);
		Program.Run("move 7 8 9");
		me.Client.Muse.UpdateViews();
		Program.Run("move 7 8 10");
		Until(() => view.GetViewUpdate() != null);
		peer.WaitFor("update: " + view.Id + " at (7.0, 8.0, 10.0)");

		Program.Run("timer 0.5");
		peer.WaitFor("timer start 1: " + view.Id);
		peer.WaitFor("timer finish 1: " + view.Id);
		Program.Run("event hello");
		peer.WaitFor("event hello: " + view.Id);
		// A release made while the move awaits its confirmation goes out after it.
		Pause(0.3);
		Program.Run("move 4 5 7");
		me.Client.Muse.UpdateViews();
		Program.Run("release");
		peer.Ask("objects", "object: " + view.Id + " at (4.0, 5.0, 7.0) ctrl -1 lock -1");
		Program.Run("take");

		peer.Send("take");
		Until(() => sign.MyView.Controller == peer.UserId);
		peer.Send("lock");
		Until(() => sign.IsLocked);
		sign.TakeControl();
		Assert.False(sign.IsLocal);

		Pause(0.3);
		Program.Run("destroy");
		peer.WaitFor("destroyed: " + view.Id);
	}

	[Fact]
	public void NewIdBlocksComeBeforeTheIdsRunOutAndControlIsReleasedOnANewUserId()
	{
		MuseMultiplayerClient me = Play(Name("ids"));
		me.CreateLobby(false);
		Until(() => MuseMultiplayerGame.Current != null && Printer.Find(-1000) != null);
		// Before the server's answer to its id request, a pool has no id to give.
		Assert.Null(new ObjectViewPool(me.Client.Muse, me.Lobby.RoomId).CreateObject(2));
		ObjectViewPool pool = me.GetObjectViews(me.Lobby.RoomId);
		Hashtable ids = new Hashtable();
		for (int i = 0; i < 500; i++)
		{
			ObjectView view = pool.CreateObject(2);
			Assert.True(view != null, "no id for object " + i);
			ids.Add(view.Id, view);
			Program.Frame();
			Thread.Sleep(1);
		}

		MuseRemoteObject sign = Printer.Find(-1000);
		sign.TakeControl();
		int before = me.Client.UserId;
		me.Client.BreakConnection();
		Until(() => me.IsConnected && me.Client.UserId > 0 && me.Client.UserId != before);
		Assert.Equal(-1, sign.MyView.Controller);
		Assert.True(sign.IsUncontrolled);
	}
}
