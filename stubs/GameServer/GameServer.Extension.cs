// Stands in for the game server (SmartFoxServer and its MuseEvents extension): the MuseEvents extension.
using System;
using System.Collections;
using System.IO;
using LitJson;
using MelbeTix.Multiplayer.Events;
using SmartFoxClientAPI.Util;

namespace MuseServer
{
    public partial class GameServer
    {
        void Extension(ServerUser user, JsonData msg)
        {
            string ext = Wire.GetString(msg, "ext");
            string cmd = Wire.GetString(msg, "cmd");
            int roomId = Wire.GetInt(msg, "room", -1);
            JsonData parameters = Wire.Get(msg, "params");
            if (ext != "MuseEvents")
            {
                Log("unknown extension " + ext + " ignored");
                return;
            }
            if ((cmd == "sys" || cmd == "app") && parameters != null && parameters.IsArray)
            {
                MuseEvents(user, cmd, roomId, parameters);
            }
            else if (cmd == "getPublicRoomVars")
            {
                PublicRoomVariables(user, Wire.Get(parameters, "games"));
            }
            else
            {
                Log("unknown MuseEvents command " + cmd + " ignored");
            }
        }

        /// <summary>
        /// Each parameter is one base64 MuseEvent. The "sys" layer answers time sync (1),
        /// id blocks (16) and takes pings (3); everything else goes to the room's other users.
        /// </summary>
        void MuseEvents(ServerUser user, string layer, int roomId, JsonData parameters)
        {
            ServerRoom room = rooms[roomId] as ServerRoom;
            ArrayList relay = new ArrayList();
            for (int i = 0; i < parameters.Count; i++)
            {
                string encoded = parameters[i] == null ? null : parameters[i].ToString();
                if (string.IsNullOrEmpty(encoded))
                {
                    continue;
                }
                if (layer == "app")
                {
                    relay.Add(encoded);
                    continue;
                }
                MuseEvent evt;
                try
                {
                    evt = MuseEvent.Decode(Convert.FromBase64String(encoded));
                }
                catch (Exception e)
                {
                    Log(user.Name + ": unreadable event ignored: " + e.Message);
                    continue;
                }
                if (evt.Action == 1)
                {
                    // Time sync: the server's clock in field 0.
                    MuseEvent reply = new MuseEvent(0, 2, (MuseEvent.Scope)0);
                    int now = Now();
                    reply.ValidTime = now;
                    reply.SetInteger(0, now);
                    SendString(user, layer + "%" + roomId + "%" + Encode(reply));
                }
                else if (evt.Action == 16)
                {
                    // Id request: a block of this room's ids, none shared with another block.
                    if (room == null)
                    {
                        Log(user.Name + ": id request for unknown room " + roomId + " ignored");
                        continue;
                    }
                    int size = Math.Max(1, (int)evt.GetInteger(0));
                    MuseEvent reply = new MuseEvent(0, 17, (MuseEvent.Scope)0);
                    reply.ValidTime = Now();
                    reply.SetInteger(0, room.NextIdBlock);
                    reply.SetInteger(1, size);
                    Log(user.Name + " got ids " + room.NextIdBlock + ".." + (room.NextIdBlock + size - 1) + " of " + room.Name);
                    room.NextIdBlock += size;
                    SendString(user, layer + "%" + roomId + "%" + Encode(reply));
                }
                else if (evt.Action != 3)
                {
                    relay.Add(encoded);
                }
            }
            if (relay.Count > 0 && room != null)
            {
                string data = layer + "%" + roomId + "%" + string.Join("%", (string[])relay.ToArray(typeof(string)));
                foreach (ServerUser u in room.Users)
                {
                    if (u != user)
                    {
                        SendString(u, data);
                    }
                }
            }
        }

        static string Encode(MuseEvent evt)
        {
            // Own buffer: MuseEvent's shared one may be in use on another thread of a test process.
            return Convert.ToBase64String(evt.Encode(new MemoryStream()));
        }

        /// <summary>
        /// Answers "pubRooms": user count, max users and variables of the listed rooms that exist.
        /// </summary>
        void PublicRoomVariables(ServerUser user, JsonData names)
        {
            JsonData games = Wire.NewArray();
            if (names != null && names.IsArray)
            {
                for (int i = 0; i < names.Count; i++)
                {
                    ServerRoom room = names[i] == null ? null : FindRoom(names[i].ToString());
                    if (room == null)
                    {
                        continue;
                    }
                    JsonData game = Wire.NewObject();
                    game["id"] = room.Name;
                    game["p"] = room.Users.Count;
                    game["s"] = 0;
                    game["max"] = room.MaxUsers;
                    foreach (DictionaryEntry entry in room.Variables)
                    {
                        string key = (string)entry.Key;
                        if (key != "id" && key != "p" && key != "s" && key != "max")
                        {
                            game[key] = (JsonData)entry.Value;
                        }
                    }
                    games.Add(game);
                }
            }
            JsonData answer = Wire.NewObject();
            answer["action"] = "pubRooms";
            answer["games"] = games;
            SendJson(user.Connection, answer);
        }
    }
}
