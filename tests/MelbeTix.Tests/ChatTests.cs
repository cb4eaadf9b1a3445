/*
 * Checks MessageClient's chat history. The first test plays a session through the helpers
 * inherited from Online: a peer posts publicly, the player sends that peer a private message, and
 * the server sends an admin message. It then checks the text, type and order of each kept entry.
 * The second test raises sixty admin events straight from SFSEvent on a freshly made
 * SmartFoxClient and checks that only the newest entries remain.
 */
using MelbeTix.Multiplayer;
using MelbeTix.Multiplayer.Unity;
using Xunit;

public class ChatTests : Online
{
	[Fact]
	public void PublicPrivateAndAdminMessagesAreKept()
	{
		MuseMultiplayerClient me = Play(Name("chatter"));
		MessageClient chat = new MessageClient(me.Client.Fox);
		chat.AddCallbacks();
		string name = Name("talker");
		Peer peer = Peer(name);

		peer.Send("say hello all");
		Until(() => chat.MessageCount == 1);
		Assert.Equal("[" + name + "@Lobbies] hello all", chat.GetMessage(0).ToString());
		Assert.Equal(SFSMessage.MessageType.Public, chat.GetMessage(0).type);

		chat.SendPrivateMessage("psst", peer.UserId);
		Assert.Contains("[" + me.Player.UserName + "@Lobbies] psst", peer.WaitFor("chat: [" + me.Player.UserName));
		Until(() => chat.MessageCount == 2);
		Assert.Equal(SFSMessage.MessageType.Private, chat.GetMessage(1).type);

		Server.SendAdminMessage("maintenance");
		Until(() => chat.MessageCount == 3);
		Assert.Equal("[ADMIN@Server] maintenance", chat.GetMessage(2).ToString());
		// Asking for an index past the last kept message gives null rather than throwing.
		Assert.Null(chat.GetMessage(3));
	}

	[Fact]
	public void TheHistoryKeepsTheLast50()
	{
		MessageClient chat = new MessageClient(new SmartFoxClientAPI.SmartFoxClient());
		chat.AddCallbacks();
		for (int i = 0; i < 60; i++)
			SmartFoxClientAPI.SFSEvent.onAdminMessage("line " + i);

		Assert.Equal(MessageClient.MAX_HISTORY, chat.MessageCount);
		Assert.Equal("[ADMIN@Server] line 10", chat.GetMessage(0).ToString());
		Assert.Equal("[ADMIN@Server] line 59", chat.GetMessage(49).ToString());
	}
}
