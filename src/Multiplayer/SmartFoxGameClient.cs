/*
 * Wraps a SmartFox connection for a game: it connects and logs in, tracks the rooms it has joined,
 * forwards game events through a MuseEventClient, and measures round-trip latency. Connect tears
 * down any earlier session, builds a queue-mode client and event client, and starts the
 * connection. The caller must then call UpdateClient repeatedly, because that loop is where queued
 * server events are processed and the handlers below run. The handlers chain the session together:
 * a connection requests the room list and a login, and a room list update triggers auto-join plus
 * any pending named join. Join and leave events keep activeRooms current, and round-trip responses
 * feed a moving average that becomes the event client's lag.
 */
using System;
using SmartFoxClientAPI;
using SmartFoxClientAPI.Data;
using System.Collections;
using MelbeTix.Util;
using MelbeTix.Multiplayer.Events;

namespace MelbeTix.Multiplayer
{
        public partial class SmartFoxGameClient
        {
                const string InitialChannel = "Lobbies";
                public string serverName = "127.0.0.1";
                string AppName;
                /// <summary>
                /// Used both by Connect and by the reconnect attempts in UpdateClient.
                /// </summary>
                public int serverPort = 9339;
                string loginName = string.Empty;
                public string password = string.Empty;
                public int maxUsers = 10;
                /// <summary>
                /// UpdateClient only tries to reconnect when the update counter is a multiple of
                /// this value; at 30 the checks fall on updates 0, 30, 60 and so on.
                /// </summary>
                public int minUpdatesBeforeReconnect = 30;

                /// <summary>
                /// Null before Connect and after Disconnect, so most public members check it before
                /// use.
                /// </summary>
                SmartFoxClient client = null;
                
                MuseEventClient muse = null;

                /// <summary>
                /// Maps room id to Room for rooms this client has joined. OnJoinChannel fills it;
                /// OnLeaveChannel and LeaveChannel empty it. SendEvent, UpdateUser and PlayerNumber
                /// act only on rooms listed here.
                /// </summary>
                Hashtable activeRooms = new Hashtable ();

                // because updates don't happen at a fixed rate
                // no point trying to tell time or assume the user knows what UPM is
                // upd counter of game updates
                int updates = 0;

                // in ms
                int ping = 0;

                /// <summary>
                /// Set when a connect is issued and cleared in OnConnect whether or not it
                /// succeeded, so UpdateClient never starts a second attempt while one is pending.
                /// </summary>
                bool isConnecting = false;

                /// <summary>
                /// Holds at most the 10 most recent round-trip times; UpdatePing averages them.
                /// </summary>
                ArrayList pingSamples = new ArrayList ();

                /// <summary>
                /// The last channel name passed to JoinChannel(string). Every later room list
                /// update tries to join it again.
                /// </summary>
                string joining = string.Empty;

                public SmartFoxGameClient ()
                {
                        // Handlers are registered on static events here and at each Connect, and
                        // Disconnect removes them. The events hold this instance, so the finalizer
                        // cannot run while they are attached.
                        AddCallbacks ();
                }

                /// <summary>
                /// -1 when there is no client.
                /// </summary>
                public int UserId {
                        get { return ((client != null) ? client.myUserId : -1); }
                }

                /// <summary>
                /// Before Connect, and after Disconnect, this reads loginName, which the setter
                /// writes; once a client exists it reports the client's own name.
                /// </summary>
                public string UserName {
                        get { return ((client != null) ? client.myUserName : loginName); }
                        set { loginName = value; }
                }

                public SmartFoxClientAPI.SmartFoxClient Fox {
                        get { return client; }
                }
                
                public MuseEventClient Muse {
                        get { return muse; }
                }

                public int Ping {
                        get { return ping; }
                }

                ~SmartFoxGameClient ()
                {
                        RemoveCallbacks ();
                }

                public bool RequestedFallback {
                        get { return true; }
                }

                /// <summary>
                /// Events for a room that is not in activeRooms are dropped without a log entry;
                /// only the not-connected case logs a warning.
                /// </summary>
                public void SendEvent (MuseEvent evt, int roomId)
                {
                        if (client != null && client.IsConnected ()) {
                                if (activeRooms.Contains (roomId))
                                        muse.SendEvent (evt, roomId);
                        } else {
                                Log.Warn ("Can't send, not connected");
                        }
                }
                
                
                /// <summary>
                /// Requires the room to be known to the client, not joined. activeRoomId is set
                /// first so the variables go to that room.
                /// </summary>
                public void UpdateRoom (int roomId, ArrayList vars)
                {
                        if (client != null && vars != null && client.GetRoom(roomId) != null)
                        {
                                client.activeRoomId  = roomId;
                                client.SetRoomVariables(vars, roomId);
                        }
                }
                
                /// <summary>
                /// Unlike UpdateRoom, this requires an open connection and a room that has been
                /// joined.
                /// </summary>
                public void UpdateUser (Hashtable vars, int roomId)
                {
                        if (IsConnected() && vars != null && client != null && activeRooms.Contains(roomId) && client.GetRoom(roomId) != null)
                        {
                                client.activeRoomId = roomId;
                                client.SetUserVariables (vars, roomId);
                        }
                }

                /// <summary>
                /// The server's reply comes back later through OnRoundTripResponse, which updates
                /// Ping.
                /// </summary>
                public void PingServer ()
                {
                        if (IsConnected ()) {
                                client.RoundTripBench ();
                                muse.Ping ();
                        }
                }

                public bool IsConnected ()
                {
                        return (client != null) ? client.IsConnected () : false;
                }
                
                /// <summary>
                /// Gets the player number both in Unity and SFS
                /// </summary>
                /// <returns>
                /// The number.
                /// </returns>
                public int PlayerNumber (int room)
                {
                    // Returns -1 when there is no client or the room has not been joined.
                    if (client == null || !activeRooms.Contains(room))
                        return -1;
                    // RemoveUserFrom allows removals only when this index is 1.
                    return (activeRooms[room] as Room).GetMyPlayerIndex ();
                }

                /// <summary>
                /// Success or failure is reported later to OnConnect, during an UpdateClient call.
                /// </summary>
                public void Connect (string server, string userName, string application)
                {
                        serverName = server;
                        UserName = userName;
                        Log.Info (string.Format ("Connecting to {0}:{1}/{2}", serverName, serverPort, application));
                        AppName = application;
                        // Every Connect builds a new client and event client, after disconnecting
                        // and destroying the old ones.
                        Disconnect ();
                        // The constructor already registered the handlers, and Disconnect removed
                        // one copy, so this leaves each handler attached exactly once.
                        AddCallbacks ();
                        client = new SmartFoxClient ();
                        // In queue mode, server events wait in the client's queue until
                        // UpdateClient drains it.
                        client.runInQueueMode = true;
                        // The event client is bound to the new client and initialised before the
                        // connection starts.
                        muse = new MuseEventClient (client);
                        muse.Init ();
                        client.Connect (serverName, serverPort);
                        isConnecting = true;
                }

                // Fire shit off
                void AddCallbacks ()
                {
                        SFSEvent.onConnection += OnConnect;
                        SFSEvent.onLogin += OnLogin;
                        SFSEvent.onLogout += OnLogout;
                        SFSEvent.onConnectionLost += OnDisconnect;
                        SFSEvent.onRoomListUpdate += OnRoomListUpdate;
                        SFSEvent.onJoinRoom += OnJoinChannel;
                        SFSEvent.onRoomLeft += OnLeaveChannel;
                        SFSEvent.onJoinRoomError += OnJoinChannelError;
                        SFSEvent.onCreateRoomError += OnCreateRoomError;

                        SFSEvent.onRoundTripResponse += OnRoundTripResponse;
                        SFSEvent.onRoomAdded += OnRoomAdded;
                        SFSEvent.onRoomDeleted += OnRoomDeleted;
                }

                void RemoveCallbacks ()
                {
                        SFSEvent.onConnection -= OnConnect;
                        SFSEvent.onLogin -= OnLogin;
                        SFSEvent.onLogout -= OnLogout;
                        SFSEvent.onConnectionLost -= OnDisconnect;
                        SFSEvent.onRoomListUpdate -= OnRoomListUpdate;
                        SFSEvent.onJoinRoom -= OnJoinChannel;
                        SFSEvent.onRoomLeft -= OnLeaveChannel;

                        SFSEvent.onJoinRoomError -= OnJoinChannelError;
                        SFSEvent.onCreateRoomError -= OnCreateRoomError;
                        SFSEvent.onRoundTripResponse -= OnRoundTripResponse;
                        SFSEvent.onRoomAdded -= OnRoomAdded;
                        SFSEvent.onRoomDeleted -= OnRoomDeleted;
                }

                public void UpdateClient ()
                {
                        if (client != null) {
                                // The check runs before the increment, so the very first call
                                // (updates 0) can reconnect straight away.
                                if (updates % minUpdatesBeforeReconnect == 0 && !client.IsConnected () && !isConnecting) {
                                        client.Connect (serverName, serverPort);
                                        isConnecting = true;
                                }

                                updates++;

                                // Views are updated only while connected.
                                if (IsConnected ())
                                        muse.UpdateViews ();
                                // Empties the whole queue on each call, so handlers run on the
                                // caller's thread inside UpdateClient.
                                while (client.NumEventsInEventQueue() > 0) {
                                        client.ProcessSingleEventInEventQueue();
                                }
                        }
                }
                
                /// <summary>
                /// Sends the removal only when this player's index in the room is 1; otherwise it
                /// just logs an error.
                /// </summary>
                public void RemoveUserFrom (int userId, int room, int reason)
                {
                        if (PlayerNumber(room) == 1)
                                muse.SendRemoveUser(userId, room, reason);
                        else
                                Log.Error("You don't permission to remove users.");

                }

                /// <summary>
                /// On success it requests the room list and logs in. A login name of "Guest" logs
                /// in with an empty name and password. The first round-trip benchmark then starts
                /// latency sampling.
                /// </summary>
                void OnConnect (bool success, string error)
                {
                        isConnecting = false;
                        Log.Warn ("OnConnect {0} {1}", success, error);
                        if (success) {
                                client.GetRoomList ();
                                if (loginName != "Guest")
                                        client.Login (AppName, loginName, password);
                                else
                                        client.Login (AppName, string.Empty, string.Empty);
                                client.RoundTripBench ();
                        } else {
                                Log.Error (string.Format ("Connection failed: {0}", error));
                        }
                }

                void OnDisconnect ()
                {
                        Log.Warn ("Disconnected!");
                }

                /// <summary>
                /// On success loginName takes the name the server returned, so later UserName reads
                /// match the server.
                /// </summary>
                void OnLogin (bool success, string name, string error)
                {
                        // Five benchmarks fill half of the 10-sample window in UpdatePing.
                        if (success) {
                                Log.Warn ("Logged in as " + UserName + "/" + UserId);
                                loginName = name;

                                // doing 5 of these helps off-setting the lag ramp-up
                                for (int a = 0; a < 5; a++)
                                        client.RoundTripBench ();
                        } else {
                                Log.Error ("OnLogin: " + error);
                        }
                }

                void OnLogout ()
                {
                        Log.Info ("Logged out!");
                }

                void OnJoinChannel (Room room)
                {
                        // Keyed by room id; joining the same room again replaces the stored Room.
                        activeRooms [room.GetId ()] = room;
                        muse.OnJoinChannel (room);
                }
        
                void OnLeaveChannel (int roomId)
                {
                        // LeaveChannel has usually removed the entry already; removing a missing
                        // key does nothing.
                        activeRooms.Remove (roomId);
                        muse.OnLeaveChannel (roomId);
}

                void OnJoinChannelError (string err)
                {
                        Log.Error ("JoinChannel failed: " + err);
                }

                /// <summary>
                /// Refreshing the room list triggers OnRoomListUpdate, which retries the join by
                /// the name stored in joining.
                /// </summary>
                void OnCreateRoomError (string err)
                {
                        Log.Error ("JoinChannel (new) failed: " + err);
                        client.GetRoomList ();
                }

                void OnRoomAdded (Room room)
                {
                        Log.Info ("Room added " + room.GetName ());
                }

                /// <summary>
                /// Only logs; the room stays in activeRooms.
                /// </summary>
                void OnRoomDeleted (Room room)
                {
                        if (activeRooms.Contains (room.GetId ()))
                                Log.Error ("Active room deleted! " + room.GetId ());
                }

                void OnRoomListUpdate (Hashtable rooms)
                {
                        // Runs on every room list update, followed by a join of the pending named
                        // channel if one is set.
                        client.AutoJoin ();
                        if (joining.Length > 0)
                                client.JoinRoom(joining, string.Empty, false, true);
                }

                void OnUserEnterRoom (int roomId, User user)
                {
                        Log.Info (user.GetName () + " has entered " + roomId);
                }

                void OnUserLeaveRoom (int roomId, int userId, string userName)
                {
                        Log.Info (userName + " has left " + roomId);
                }

                void OnRoundTripResponse (int elapsed)
                {
                        UpdatePing (elapsed);
                        muse.Lag = this.ping;
                }

                /// <summary>
                /// After the add the count is at least 1, so the division below is never by zero.
                /// </summary>
                void UpdatePing (int elapsed)
                {
                        // Averages the last 10 samples.
                        pingSamples.Add (elapsed);
                        if (pingSamples.Count > 10)
                                pingSamples.RemoveAt (0);
                        int total = 0;
                        foreach (int sample in pingSamples)
                                total += sample;
                        // Integer division truncates: samples 100, 120 and 141 total 361, giving a
                        // ping of 120.
                        ping = total / pingSamples.Count;
                }

                /// <summary>
                /// Returns the name unchanged, so room names equal channel names.
                /// </summary>
                string RoomNameify (string channel)
                {
                        return channel;
                }

                /// <summary>
                /// Dereferences client with no null check, so call it only while a client exists.
                /// </summary>
                public Room GetRoom (int id)
                {
                        return client.GetRoom (id);
                }
                
                public Room GetRoomByName (string name)
                {
                        return client.GetRoomByName (name);
                }

                public void JoinInitialChannel ()
                {
                        // Dereferences client with no null check, so call it only after Connect.
                        client.AutoJoin ();
                }

                /// <summary>
                /// Creates the room if the client does not know of it, otherwise joins it. Either
                /// way joining is set, so later room list updates will join this channel.
                /// </summary>
                public void JoinChannel (string channel)
                {
                        joining = RoomNameify (channel);
                        if (GetRoomByName (channel) == null) {
                                client.CreateRoom (new NewRoomDescriptor (RoomNameify (channel), maxUsers, true, 0, new ArrayList ()));
                        } else {
                                client.JoinRoom (RoomNameify (channel));
                        }
                }

                /// <summary>
                /// Joins by id directly and does not change the pending name in joining.
                /// </summary>
                public void JoinChannel (int id)
                {
                        client.JoinRoom (id, string.Empty, false, true);
                }

                public void LeaveChannel (string channel)
                {
                        // Does nothing if the client has no room by that name. The entry is
                        // removed from activeRooms before the server confirms the leave.
                        Room room = GetRoomByName (RoomNameify (channel));
                        if (room != null) {
                                activeRooms.Remove (room.GetId ());
                                client.LeaveRoom (room.GetId ());
                        }
                }

                public void Disconnect ()
                {
                        // The try covers only the client calls; muse is destroyed and the handlers
                        // removed even if logout throws. The client is cleared, so UpdateClient
                        // makes no reconnect.
                        if (client != null)  
                                try {
                                        client.Logout ();
                                        client.Disconnect ();
                                } catch (Exception e) {
                                        Log.Error ("Close was weird {0}", e);
                                }
                        if (muse != null)
                                muse.Destroy ();
                        RemoveCallbacks ();
                        client = null;
                }

                /// <summary>
                /// Drops the socket but keeps the client and handlers, so UpdateClient reconnects
                /// at the next multiple of minUpdatesBeforeReconnect.
                /// </summary>
                public void BreakConnection ()
                {
                        if (client != null) client.Disconnect ();
                }
        }
}
