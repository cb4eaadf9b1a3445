// Stands in for the game server (SmartFoxServer and its MuseEvents extension): the zone's logins, rooms, variables and messages.
using System;
using System.Collections;
using LitJson;
using SmartFoxClientAPI.Util;

namespace MuseServer
{
    public partial class GameServer
    {
        const string LobbyName = "Lobbies";

        // userId -> ServerUser (logged in).
        Hashtable users = new Hashtable();
        // roomId -> ServerRoom.
        Hashtable rooms = new Hashtable();
        ServerRoom lobby;
        int nextUserId = 1;
        int nextRoomId = 1;

        void InitZone()
        {
            lobby = new ServerRoom();
            lobby.Id = nextRoomId++;
            lobby.Name = LobbyName;
            lobby.MaxUsers = 10000;
            lobby.IsGame = false;
            rooms[lobby.Id] = lobby;
        }

        void SendRoomList(ClientConnection c)
        {
            JsonData list = Wire.NewArray();
            foreach (ServerRoom room in SortedRooms())
            {
                list.Add(RoomJson(room, false));
            }
            JsonData msg = Message("roomList");
            msg["rooms"] = list;
            Send(c, msg);
        }

        void Login(ClientConnection c, JsonData msg)
        {
            string name = Wire.GetString(msg, "name");
            name = name == null ? string.Empty : name.Trim();
            string error = null;
            if (c.User != null)
            {
                error = "already logged in as " + c.User.Name;
            }
            else if (name.Length == 0)
            {
                int n = nextUserId;
                while (FindUser("Guest_" + n) != null)
                {
                    n++;
                }
                name = "Guest_" + n;
            }
            else
            {
                ServerUser other = FindUser(name);
                if (other != null && !other.Connection.IsAlive())
                {
                    // The old connection is gone but its reader has not noticed yet.
                    Drop(other.Connection);
                    other = null;
                }
                if (other != null)
                {
                    error = "the name " + name + " is already logged in";
                }
            }
            JsonData answer = Wire.NewObject();
            answer["action"] = "loginResponse";
            if (error != null)
            {
                answer["s"] = false;
                answer["uid"] = -1;
                answer["name"] = name;
                answer["err"] = error;
                Log("login refused for '" + name + "': " + error);
            }
            else
            {
                ServerUser user = new ServerUser();
                user.Id = nextUserId++;
                user.Name = name;
                user.Connection = c;
                c.User = user;
                users[user.Id] = user;
                answer["s"] = true;
                answer["uid"] = user.Id;
                answer["name"] = name;
                answer["err"] = string.Empty;
                Log("login " + name + " (user " + user.Id + ")");
            }
            SendJson(c, answer);
        }

        void Logout(ClientConnection c)
        {
            if (c.User != null)
            {
                LogOut(c.User, true);
                c.User = null;
            }
            Send(c, Message("logout"));
        }

        /// <summary>
        /// A closed connection: its user leaves its rooms and is logged out.
        /// </summary>
        void Drop(ClientConnection c)
        {
            if (c.Dropped)
            {
                return;
            }
            c.Dropped = true;
            Close(c);
            if (c.User != null)
            {
                LogOut(c.User, false);
                c.User = null;
            }
            Log("connection " + c.Id + " closed");
        }

        void LogOut(ServerUser user, bool tellUser)
        {
            foreach (ServerRoom room in new ArrayList(user.Rooms))
            {
                Leave(user, room, tellUser);
            }
            users.Remove(user.Id);
            Log("logout " + user.Name + " (user " + user.Id + ")");
        }

        ServerUser FindUser(string name)
        {
            foreach (ServerUser u in users.Values)
            {
                if (u.Name == name)
                {
                    return u;
                }
            }
            return null;
        }

        /// <summary>
        /// A room by id (number) or name (string).
        /// </summary>
        ServerRoom FindRoom(JsonData nameOrId)
        {
            if (nameOrId == null)
            {
                return null;
            }
            if (nameOrId.IsInt)
            {
                return rooms[(int)nameOrId] as ServerRoom;
            }
            return FindRoom(nameOrId.ToString());
        }

        ServerRoom FindRoom(string name)
        {
            foreach (ServerRoom room in rooms.Values)
            {
                if (room.Name == name)
                {
                    return room;
                }
            }
            return null;
        }

        ArrayList SortedRooms()
        {
            ArrayList ids = new ArrayList(rooms.Keys);
            ids.Sort();
            ArrayList list = new ArrayList();
            foreach (int id in ids)
            {
                list.Add(rooms[id]);
            }
            return list;
        }

        /// <summary>
        /// Joins a room, first leaving the room leaveId (-1: none).
        /// </summary>
        void Join(ServerUser user, ServerRoom room, int leaveId)
        {
            if (room == null)
            {
                SendError(user.Connection, "joinError", "no such room");
                return;
            }
            if (room.Users.Contains(user))
            {
                SendError(user.Connection, "joinError", "already in room " + room.Name);
                return;
            }
            if (room.Users.Count >= room.MaxUsers)
            {
                SendError(user.Connection, "joinError", "room " + room.Name + " is full");
                Log(user.Name + " refused: room " + room.Name + " is full");
                return;
            }
            ServerRoom old = rooms[leaveId] as ServerRoom;
            if (old != null && old != room && old.Users.Contains(user))
            {
                Leave(user, old);
            }
            int index = room.IsGame ? room.NextPlayerIndex++ : -1;
            room.PlayerIndices[user.Id] = index;
            room.Users.Add(user);
            user.Rooms.Add(room);

            JsonData ok = Message("joinOk");
            ok["room"] = RoomJson(room, true);
            ok["me"] = index;
            Send(user, ok);
            JsonData enter = Message("userEnter");
            enter["room"] = room.Id;
            enter["user"] = UserJson(user, room);
            SendToRoom(room, enter, user);
            Log(user.Name + " joined " + room.Name + (room.IsGame ? " as player " + index : string.Empty));
        }

        void Leave(ServerUser user, ServerRoom room)
        {
            Leave(user, room, true);
        }

        void Leave(ServerUser user, ServerRoom room, bool tellUser)
        {
            room.Users.Remove(user);
            room.PlayerIndices.Remove(user.Id);
            user.Rooms.Remove(room);
            JsonData leave = Message("userLeave");
            leave["room"] = room.Id;
            leave["user"] = user.Id;
            leave["name"] = user.Name;
            SendToRoom(room, leave, null);
            if (tellUser)
            {
                JsonData left = Message("roomLeft");
                left["room"] = room.Id;
                Send(user, left);
            }
            Log(user.Name + " left " + room.Name);
            if (room.IsGame && room.Users.Count == 0)
            {
                rooms.Remove(room.Id);
                JsonData deleted = Message("roomDeleted");
                deleted["room"] = room.Id;
                deleted["name"] = room.Name;
                SendToAll(deleted);
                Log("room " + room.Name + " deleted");
            }
        }

        void Create(ServerUser user, JsonData msg)
        {
            string name = Wire.GetString(msg, "name");
            if (string.IsNullOrEmpty(name))
            {
                SendError(user.Connection, "createError", "no room name");
                return;
            }
            if (FindRoom(name) != null)
            {
                SendError(user.Connection, "createError", "the room name " + name + " is already in use");
                Log(user.Name + " could not create " + name + ": name in use");
                return;
            }
            ServerRoom room = new ServerRoom();
            room.Id = nextRoomId++;
            room.Name = name;
            room.MaxUsers = Math.Max(1, Wire.GetInt(msg, "max", 10));
            room.IsGame = Wire.GetBool(msg, "game");
            StoreVariables(room.Variables, Wire.Get(msg, "vars"));
            rooms[room.Id] = room;
            Log(user.Name + " created " + name + " (room " + room.Id + ", max " + room.MaxUsers + (room.IsGame ? ", game" : string.Empty) + ")");

            JsonData added = Message("roomAdded");
            added["room"] = RoomJson(room, false);
            Send(user, added);
            foreach (ServerUser u in users.Values)
            {
                if (u != user)
                {
                    Send(u, added);
                }
            }
            Join(user, room, Wire.GetInt(msg, "leave", -1));
        }

        void SetRoomVariables(ServerUser user, JsonData msg)
        {
            ServerRoom room = rooms[Wire.GetInt(msg, "room", -1)] as ServerRoom;
            JsonData vars = Wire.Get(msg, "vars");
            if (room == null || !room.Users.Contains(user) || vars == null || !vars.IsObject)
            {
                return;
            }
            StoreVariables(room.Variables, vars);
            JsonData update = Message("roomVars");
            update["room"] = room.Id;
            update["vars"] = vars;
            SendToRoom(room, update, null);
        }

        void SetUserVariables(ServerUser user, JsonData msg)
        {
            int roomId = Wire.GetInt(msg, "room", -1);
            ServerRoom room = rooms[roomId] as ServerRoom;
            JsonData vars = Wire.Get(msg, "vars");
            if (vars == null || !vars.IsObject)
            {
                return;
            }
            StoreVariables(user.Variables, vars);
            JsonData update = Message("userVars");
            update["room"] = roomId;
            update["user"] = user.Id;
            update["name"] = user.Name;
            update["vars"] = vars;
            if (room != null && room.Users.Contains(user))
            {
                SendToRoom(room, update, null);
            }
            else
            {
                Send(user, update);
            }
        }

        void PublicMessage(ServerUser user, JsonData msg)
        {
            ServerRoom room = rooms[Wire.GetInt(msg, "room", -1)] as ServerRoom;
            if (room == null || !room.Users.Contains(user))
            {
                return;
            }
            JsonData text = Message("pubMsg");
            text["room"] = room.Id;
            text["from"] = user.Id;
            text["name"] = user.Name;
            text["text"] = Wire.GetString(msg, "text");
            SendToRoom(room, text, null);
        }

        void PrivateMessage(ServerUser user, JsonData msg)
        {
            ServerUser to = users[Wire.GetInt(msg, "to", -1)] as ServerUser;
            if (to == null)
            {
                return;
            }
            JsonData text = Message("privMsg");
            text["room"] = Wire.GetInt(msg, "room", -1);
            text["from"] = user.Id;
            text["name"] = user.Name;
            text["to"] = to.Id;
            text["text"] = Wire.GetString(msg, "text");
            Send(to, text);
            if (to != user)
            {
                Send(user, text);
            }
        }

        /// <summary>
        /// Stores variables as sent; a null value deletes one.
        /// </summary>
        static void StoreVariables(Hashtable target, JsonData vars)
        {
            if (vars == null || !vars.IsObject)
            {
                return;
            }
            foreach (string name in vars.Keys)
            {
                if (vars[name] == null)
                {
                    target.Remove(name);
                }
                else
                {
                    target[name] = vars[name];
                }
            }
        }

        static JsonData VariablesJson(Hashtable vars)
        {
            JsonData obj = Wire.NewObject();
            foreach (DictionaryEntry entry in vars)
            {
                obj[(string)entry.Key] = (JsonData)entry.Value;
            }
            return obj;
        }

        JsonData RoomJson(ServerRoom room, bool withUsers)
        {
            JsonData obj = Wire.NewObject();
            obj["id"] = room.Id;
            obj["name"] = room.Name;
            obj["max"] = room.MaxUsers;
            obj["game"] = room.IsGame;
            obj["count"] = room.Users.Count;
            obj["vars"] = VariablesJson(room.Variables);
            if (withUsers)
            {
                JsonData list = Wire.NewArray();
                foreach (ServerUser u in room.Users)
                {
                    list.Add(UserJson(u, room));
                }
                obj["users"] = list;
            }
            return obj;
        }

        JsonData UserJson(ServerUser user, ServerRoom room)
        {
            JsonData obj = Wire.NewObject();
            obj["id"] = user.Id;
            obj["name"] = user.Name;
            obj["pi"] = room.PlayerIndices.Contains(user.Id) ? (int)room.PlayerIndices[user.Id] : -1;
            obj["vars"] = VariablesJson(user.Variables);
            return obj;
        }

        /// <summary>
        /// Sends to the room's users, except one (null: none).
        /// </summary>
        void SendToRoom(ServerRoom room, JsonData msg, ServerUser except)
        {
            foreach (ServerUser u in room.Users)
            {
                if (u != except)
                {
                    Send(u, msg);
                }
            }
        }

        void SendToAll(JsonData msg)
        {
            foreach (ServerUser u in users.Values)
            {
                Send(u, msg);
            }
        }

        /// <summary>
        /// An extension answer of type "json".
        /// </summary>
        void SendJson(ClientConnection c, JsonData data)
        {
            JsonData msg = Message("xt");
            msg["type"] = "json";
            msg["data"] = data;
            Send(c, msg);
        }

        /// <summary>
        /// An extension answer of type "str".
        /// </summary>
        void SendString(ServerUser u, string data)
        {
            JsonData msg = Message("xt");
            msg["type"] = "str";
            msg["data"] = data;
            Send(u, msg);
        }
    }
}
