// Replaces the SmartFoxServer 1.x .NET client API (SmartFoxClientAPI): the client, talking to the game server stand-in over TCP.
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LitJson;
using SmartFoxClientAPI.Data;
using SmartFoxClientAPI.Util;

namespace SmartFoxClientAPI
{
    /// <summary>
    /// Requests go out at once; what arrives is queued by a reader thread and raised, one
    /// event per call, by ProcessSingleEventInEventQueue on the caller's thread.
    /// </summary>
    public class SmartFoxClient
    {
        public int myUserId = -1;
        public string myUserName = string.Empty;
        public int activeRoomId = -1;
        public bool debug;
        /// <summary>
        /// This stub never reads this flag and always queues events for
        /// ProcessSingleEventInEventQueue. In the real client, setting it to false makes events
        /// fire straight away on the client's own network thread.
        /// </summary>
        public bool runInQueueMode = true;

        /// <summary>
        /// One TCP connection; a reconnect makes a new one, so an old reader cannot disturb it.
        /// </summary>
        class Connection
        {
            public TcpClient tcp;
            public NetworkStream stream;
            public volatile bool closed;
            public readonly object writeLock = new object();
            // Stopwatch timestamps of round trip requests, oldest first.
            public Queue pings = new Queue();
        }

        readonly object queueLock = new object();
        Queue queue = new Queue();
        volatile Connection connection;

        // The client's model, touched only on the caller's thread.
        Hashtable rooms = new Hashtable();
        Hashtable users = new Hashtable();
        // Ids of the joined rooms, last joined last.
        ArrayList joined = new ArrayList();

        #region Connection

        public void Connect(string host, int port)
        {
            if (IsConnected())
            {
                Disconnect();
            }
            Connection conn = new Connection();
            try
            {
                conn.tcp = new TcpClient();
                conn.tcp.NoDelay = true;
                conn.tcp.Connect(host, port);
                conn.stream = conn.tcp.GetStream();
            }
            catch (Exception e)
            {
                try
                {
                    conn.tcp.Close();
                }
                catch (Exception)
                {
                }
                JsonData failed = Local("_connection");
                failed["ok"] = false;
                failed["err"] = e.Message;
                Enqueue(failed);
                return;
            }
            connection = conn;
            JsonData ok = Local("_connection");
            ok["ok"] = true;
            ok["err"] = null;
            Enqueue(ok);
            Thread reader = new Thread(delegate() { Read(conn); });
            reader.IsBackground = true;
            reader.Name = "SmartFoxClient reader";
            reader.Start();
        }

        public bool IsConnected()
        {
            Connection conn = connection;
            return conn != null && !conn.closed;
        }

        public void Disconnect()
        {
            Connection conn = connection;
            if (conn != null)
            {
                Lost(conn);
            }
        }

        void Read(Connection conn)
        {
            try
            {
                StreamReader reader = new StreamReader(conn.stream, new UTF8Encoding(false));
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    JsonData msg = Wire.Parse(line);
                    if (msg == null)
                    {
                        continue;
                    }
                    if (Wire.GetString(msg, "t") == "rtb")
                    {
                        long sent = Stopwatch.GetTimestamp();
                        lock (conn.writeLock)
                        {
                            if (conn.pings.Count > 0)
                            {
                                sent = (long)conn.pings.Dequeue();
                            }
                        }
                        double ms = (Stopwatch.GetTimestamp() - sent) * 1000.0 / Stopwatch.Frequency;
                        msg["ms"] = (int)Math.Round(ms);
                    }
                    lock (queueLock)
                    {
                        if (conn.closed)
                        {
                            return;
                        }
                        queue.Enqueue(msg);
                    }
                }
            }
            catch (Exception)
            {
            }
            Lost(conn);
        }

        /// <summary>
        /// Closes a connection and queues onConnectionLost, once per connection.
        /// </summary>
        void Lost(Connection conn)
        {
            lock (queueLock)
            {
                if (conn.closed)
                {
                    return;
                }
                conn.closed = true;
                queue.Enqueue(Local("_lost"));
            }
            try
            {
                conn.tcp.Close();
            }
            catch (Exception)
            {
            }
        }

        void Send(JsonData msg)
        {
            Connection conn = connection;
            if (conn == null || conn.closed)
            {
                return;
            }
            if (debug && SFSEvent.onDebugMessage != null)
            {
                SFSEvent.onDebugMessage("[SFS send] " + msg.ToJson());
            }
            lock (conn.writeLock)
            {
                try
                {
                    if (Wire.GetString(msg, "t") == "rtb")
                    {
                        conn.pings.Enqueue(Stopwatch.GetTimestamp());
                    }
                    Wire.WriteLine(conn.stream, msg);
                }
                catch (Exception)
                {
                    Lost(conn);
                }
            }
        }

        /// <summary>
        /// A new message of the given type (requests, and events made by the client itself).
        /// </summary>
        static JsonData Local(string type)
        {
            JsonData msg = Wire.NewObject();
            msg["t"] = type;
            return msg;
        }

        void Enqueue(JsonData msg)
        {
            lock (queueLock)
            {
                queue.Enqueue(msg);
            }
        }

        #endregion

        #region Requests

        public void GetRoomList()
        {
            Send(Local("roomList"));
        }

        public void Login(string zone, string name, string password)
        {
            JsonData msg = Local("login");
            msg["zone"] = zone;
            msg["name"] = name;
            msg["pass"] = password;
            Send(msg);
        }

        public void Logout()
        {
            Send(Local("logout"));
        }

        public void AutoJoin()
        {
            JsonData msg = Local("autoJoin");
            msg["leave"] = activeRoomId;
            Send(msg);
        }

        public void JoinRoom(object nameOrId)
        {
            JoinRoom(nameOrId, string.Empty, false, false);
        }

        public void JoinRoom(object nameOrId, string password, bool isSpectator, bool dontLeave)
        {
            JsonData msg = Local("join");
            msg["room"] = (nameOrId is int) ? new JsonData((int)nameOrId) : new JsonData(Convert.ToString(nameOrId));
            msg["pass"] = password;
            msg["spec"] = isSpectator;
            // The room to leave first, -1 for none.
            msg["leave"] = dontLeave ? -1 : activeRoomId;
            Send(msg);
        }

        public void CreateRoom(NewRoomDescriptor d)
        {
            if (d == null || !IsConnected())
            {
                return;
            }
            JsonData msg = Local("create");
            msg["name"] = d.name;
            msg["max"] = d.maxUsers;
            msg["game"] = d.isGame;
            msg["spec"] = d.maxSpectators;
            msg["vars"] = VariablesJson(d.variables);
            msg["leave"] = activeRoomId;
            Send(msg);
        }

        public void LeaveRoom(int roomId)
        {
            JsonData msg = Local("leave");
            msg["room"] = roomId;
            Send(msg);
        }

        public Room GetRoom(int id)
        {
            return rooms[id] as Room;
        }

        public Room GetRoomByName(string name)
        {
            foreach (Room room in rooms.Values)
            {
                if (room.GetName() == name)
                {
                    return room;
                }
            }
            return null;
        }

        public void SetRoomVariables(ArrayList variables, int roomId)
        {
            JsonData msg = Local("roomVars");
            msg["room"] = roomId;
            msg["vars"] = VariablesJson(variables);
            Send(msg);
        }

        public void SetUserVariables(Hashtable variables, int roomId)
        {
            JsonData msg = Local("userVars");
            msg["room"] = roomId;
            JsonData vars = Wire.NewObject();
            if (variables != null)
            {
                foreach (DictionaryEntry entry in variables)
                {
                    vars[entry.Key.ToString()] = Wire.ToJson(entry.Value);
                }
            }
            msg["vars"] = vars;
            Send(msg);
        }

        public void SendPublicMessage(string text)
        {
            JsonData msg = Local("pubMsg");
            msg["room"] = activeRoomId;
            msg["text"] = text;
            Send(msg);
        }

        public void SendPrivateMessage(string text, int userId)
        {
            JsonData msg = Local("privMsg");
            msg["to"] = userId;
            msg["room"] = activeRoomId;
            msg["text"] = text;
            Send(msg);
        }

        /// <summary>
        /// type "str": parameters is a list of strings; "json": a Hashtable.
        /// </summary>
        public void SendXtMessage(string extensionName, string cmd, object parameters, string type, int roomId)
        {
            JsonData msg = Local("xt");
            msg["ext"] = extensionName;
            msg["cmd"] = cmd;
            msg["type"] = type;
            msg["room"] = roomId;
            msg["params"] = Wire.ToJson(parameters);
            Send(msg);
        }

        public void RoundTripBench()
        {
            Send(Local("rtb"));
        }

        public string GetRawProtocolSeparator()
        {
            return "%";
        }

        static JsonData VariablesJson(ArrayList variables)
        {
            JsonData vars = Wire.NewObject();
            if (variables != null)
            {
                foreach (object item in variables)
                {
                    RoomVariable v = item as RoomVariable;
                    if (v != null)
                    {
                        vars[v.GetName()] = Wire.ToJson(v.GetValue());
                    }
                }
            }
            return vars;
        }

        #endregion

        #region Queue

        public int NumEventsInEventQueue()
        {
            lock (queueLock)
            {
                return queue.Count;
            }
        }

        /// <summary>
        /// Updates the model for the oldest queued message and raises its event.
        /// </summary>
        public void ProcessSingleEventInEventQueue()
        {
            JsonData msg;
            lock (queueLock)
            {
                if (queue.Count == 0)
                {
                    return;
                }
                msg = (JsonData)queue.Dequeue();
            }
            if (debug && SFSEvent.onDebugMessage != null)
            {
                SFSEvent.onDebugMessage("[SFS] " + msg.ToJson());
            }
            Handle(msg);
        }

        void Handle(JsonData msg)
        {
            switch (Wire.GetString(msg, "t"))
            {
                case "_connection":
                    if (SFSEvent.onConnection != null)
                    {
                        SFSEvent.onConnection(Wire.GetBool(msg, "ok"), Wire.GetString(msg, "err"));
                    }
                    break;
                case "_lost":
                    Reset();
                    if (SFSEvent.onConnectionLost != null)
                    {
                        SFSEvent.onConnectionLost();
                    }
                    break;
                case "logout":
                    Reset();
                    if (SFSEvent.onLogout != null)
                    {
                        SFSEvent.onLogout();
                    }
                    break;
                case "roomList":
                    OnRoomList(msg);
                    break;
                case "xt":
                    OnExtension(msg);
                    break;
                case "joinOk":
                    OnJoin(msg);
                    break;
                case "joinError":
                    if (SFSEvent.onJoinRoomError != null)
                    {
                        SFSEvent.onJoinRoomError(Wire.GetString(msg, "err"));
                    }
                    break;
                case "createError":
                    if (SFSEvent.onCreateRoomError != null)
                    {
                        SFSEvent.onCreateRoomError(Wire.GetString(msg, "err"));
                    }
                    break;
                case "roomLeft":
                    OnRoomLeft(Wire.GetInt(msg, "room", -1));
                    break;
                case "roomAdded":
                {
                    Room room = UpdateRoom(msg["room"]);
                    if (SFSEvent.onRoomAdded != null)
                    {
                        SFSEvent.onRoomAdded(room);
                    }
                    break;
                }
                case "roomDeleted":
                    OnRoomDeleted(msg);
                    break;
                case "roomVars":
                    OnRoomVariables(msg);
                    break;
                case "userVars":
                    OnUserVariables(msg);
                    break;
                case "userEnter":
                    OnUserEnter(msg);
                    break;
                case "userLeave":
                    OnUserLeave(msg);
                    break;
                case "pubMsg":
                {
                    User sender = GetUser(Wire.GetInt(msg, "from", -1), Wire.GetString(msg, "name"));
                    if (SFSEvent.onPublicMessage != null)
                    {
                        SFSEvent.onPublicMessage(Wire.GetString(msg, "text"), sender, Wire.GetInt(msg, "room", -1));
                    }
                    break;
                }
                case "privMsg":
                {
                    User sender = GetUser(Wire.GetInt(msg, "from", -1), Wire.GetString(msg, "name"));
                    if (SFSEvent.onPrivateMessage != null)
                    {
                        SFSEvent.onPrivateMessage(Wire.GetString(msg, "text"), sender, Wire.GetInt(msg, "room", -1), sender.GetId());
                    }
                    break;
                }
                case "admin":
                    if (SFSEvent.onAdminMessage != null)
                    {
                        SFSEvent.onAdminMessage(Wire.GetString(msg, "text"));
                    }
                    break;
                case "rtb":
                    if (SFSEvent.onRoundTripResponse != null)
                    {
                        SFSEvent.onRoundTripResponse(Wire.GetInt(msg, "ms", 0));
                    }
                    break;
            }
        }

        /// <summary>
        /// Forgets rooms, users and the login (after a logout or a lost connection).
        /// </summary>
        void Reset()
        {
            foreach (Room room in rooms.Values)
            {
                room.ClearUsers();
            }
            rooms.Clear();
            users.Clear();
            joined.Clear();
            activeRoomId = -1;
            myUserId = -1;
        }

        void OnRoomList(JsonData msg)
        {
            Hashtable seen = new Hashtable();
            JsonData list = Wire.Get(msg, "rooms");
            if (list != null && list.IsArray)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    Room room = UpdateRoom(list[i]);
                    seen[room.GetId()] = room;
                }
            }
            // Rooms missing from the list are gone.
            foreach (object id in new ArrayList(rooms.Keys))
            {
                if (!seen.Contains(id))
                {
                    rooms.Remove(id);
                    joined.Remove(id);
                }
            }
            if (SFSEvent.onRoomListUpdate != null)
            {
                SFSEvent.onRoomListUpdate(new Hashtable(rooms));
            }
        }

        void OnExtension(JsonData msg)
        {
            string type = Wire.GetString(msg, "type");
            object data;
            if (type == "json")
            {
                JsonData json = Wire.Get(msg, "data");
                // The login answer also sets the local user (MuseEventClient does the same).
                if (json != null && Wire.GetString(json, "action") == "loginResponse" && Wire.GetBool(json, "s"))
                {
                    myUserId = Wire.GetInt(json, "uid", -1);
                    myUserName = Wire.GetString(json, "name");
                }
                data = json;
            }
            else
            {
                data = Wire.GetString(msg, "data");
            }
            if (SFSEvent.onExtensionResponse != null)
            {
                SFSEvent.onExtensionResponse(data, type);
            }
        }

        void OnJoin(JsonData msg)
        {
            JsonData info = msg["room"];
            Room room = UpdateRoom(info);
            room.ClearUsers();
            JsonData list = Wire.Get(info, "users");
            if (list != null && list.IsArray)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    User user = UpdateUser(list[i], room);
                    room.AddUser(user, Wire.GetInt(list[i], "pi", -1));
                }
            }
            room.joined = true;
            room.SetMyPlayerIndex(room.IsGame() ? Wire.GetInt(msg, "me", -1) : -1);
            joined.Remove(room.GetId());
            joined.Add(room.GetId());
            activeRoomId = room.GetId();
            if (SFSEvent.onJoinRoom != null)
            {
                SFSEvent.onJoinRoom(room);
            }
        }

        void OnRoomLeft(int roomId)
        {
            Room room = GetRoom(roomId);
            if (room != null)
            {
                room.RemoveUser(myUserId);
                room.ClearUsers();
            }
            joined.Remove(roomId);
            if (activeRoomId == roomId)
            {
                activeRoomId = joined.Count > 0 ? (int)joined[joined.Count - 1] : -1;
            }
            if (SFSEvent.onRoomLeft != null)
            {
                SFSEvent.onRoomLeft(roomId);
            }
        }

        void OnRoomDeleted(JsonData msg)
        {
            int id = Wire.GetInt(msg, "room", -1);
            Room room = GetRoom(id);
            if (room == null)
            {
                room = new Room(id, Wire.GetString(msg, "name"), 0, false);
            }
            rooms.Remove(id);
            joined.Remove(id);
            if (activeRoomId == id)
            {
                activeRoomId = joined.Count > 0 ? (int)joined[joined.Count - 1] : -1;
            }
            if (SFSEvent.onRoomDeleted != null)
            {
                SFSEvent.onRoomDeleted(room);
            }
        }

        void OnRoomVariables(JsonData msg)
        {
            Room room = GetRoom(Wire.GetInt(msg, "room", -1));
            if (room == null)
            {
                return;
            }
            Hashtable changed = new Hashtable();
            SetValues(room.GetVariables(), Wire.Get(msg, "vars"), true, changed);
            if (SFSEvent.onRoomVariablesUpdate != null)
            {
                SFSEvent.onRoomVariablesUpdate(room, changed);
            }
        }

        void OnUserVariables(JsonData msg)
        {
            User user = GetUser(Wire.GetInt(msg, "user", -1), Wire.GetString(msg, "name"));
            Hashtable changed = new Hashtable();
            SetValues(user.GetVariables(), Wire.Get(msg, "vars"), false, changed);
            if (SFSEvent.onUserVariablesUpdate != null)
            {
                SFSEvent.onUserVariablesUpdate(user, changed);
            }
        }

        void OnUserEnter(JsonData msg)
        {
            int roomId = Wire.GetInt(msg, "room", -1);
            Room room = GetRoom(roomId);
            JsonData info = msg["user"];
            User user = UpdateUser(info, room);
            if (room != null)
            {
                room.AddUser(user, Wire.GetInt(info, "pi", -1));
            }
            if (SFSEvent.onUserEnterRoom != null)
            {
                SFSEvent.onUserEnterRoom(roomId, user);
            }
        }

        void OnUserLeave(JsonData msg)
        {
            int roomId = Wire.GetInt(msg, "room", -1);
            int userId = Wire.GetInt(msg, "user", -1);
            Room room = GetRoom(roomId);
            if (room != null)
            {
                room.RemoveUser(userId);
            }
            if (SFSEvent.onUserLeaveRoom != null)
            {
                SFSEvent.onUserLeaveRoom(roomId, userId, Wire.GetString(msg, "name"));
            }
        }

        #endregion

        #region Model

        /// <summary>
        /// Updates (or adds) the one Room object for the room described.
        /// </summary>
        Room UpdateRoom(JsonData info)
        {
            int id = Wire.GetInt(info, "id", -1);
            Room room = GetRoom(id);
            string name = Wire.GetString(info, "name");
            int max = Wire.GetInt(info, "max", 0);
            bool game = Wire.GetBool(info, "game");
            if (room == null)
            {
                room = new Room(id, name, max, game);
                rooms[id] = room;
            }
            else
            {
                room.SetInfo(name, max, game);
            }
            room.SetUserCount(Wire.GetInt(info, "count", room.GetUserCount()));
            JsonData vars = Wire.Get(info, "vars");
            if (vars != null)
            {
                room.GetVariables().Clear();
                SetValues(room.GetVariables(), vars, true, new Hashtable());
            }
            return room;
        }

        /// <summary>
        /// Updates the one User object for a user listed in a room (with its variables).
        /// </summary>
        User UpdateUser(JsonData info, Room room)
        {
            User user = GetUser(Wire.GetInt(info, "id", -1), Wire.GetString(info, "name"));
            if (room != null && room.IsGame())
            {
                user.SetPlayerIndex(Wire.GetInt(info, "pi", -1));
            }
            JsonData vars = Wire.Get(info, "vars");
            if (vars != null)
            {
                user.GetVariables().Clear();
                SetValues(user.GetVariables(), vars, false, new Hashtable());
            }
            return user;
        }

        User GetUser(int id, string name)
        {
            User user = users[id] as User;
            if (user == null)
            {
                user = new User(id, name);
                users[id] = user;
            }
            else
            {
                user.SetName(name);
            }
            return user;
        }

        /// <summary>
        /// Stores received variables: a null deletes; room numbers become double, user
        /// numbers keep their type (int as int).
        /// </summary>
        static void SetValues(Hashtable target, JsonData vars, bool roomVars, Hashtable changed)
        {
            if (vars == null || !vars.IsObject)
            {
                return;
            }
            foreach (string name in vars.Keys)
            {
                JsonData value = vars[name];
                if (value == null)
                {
                    target.Remove(name);
                }
                else if (roomVars && (value.IsInt || value.IsLong || value.IsDouble))
                {
                    target[name] = Convert.ToDouble(Wire.ToValue(value));
                }
                else
                {
                    target[name] = Wire.ToValue(value);
                }
                changed[name] = true;
            }
        }

        #endregion
    }
}
