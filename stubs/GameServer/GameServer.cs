// Stands in for the game server (SmartFoxServer and its MuseEvents extension): listener, connections and request dispatch.
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LitJson;
using SmartFoxClientAPI.Util;

namespace MuseServer
{
    /// <summary>
    /// Listens on 127.0.0.1; one thread per connection reads lines, all requests are handled
    /// under one lock, and replies are written in lock order.
    /// </summary>
    public partial class GameServer
    {
        readonly object sync = new object();
        int port;
        TcpListener listener;
        bool stopping;
        Stopwatch clock = Stopwatch.StartNew();
        int nextConnectionId = 1;
        ArrayList connections = new ArrayList();

        /// <summary>
        /// port 0 picks a free one (see Port after Start).
        /// </summary>
        public GameServer(int port)
        {
            this.port = port;
            InitZone();
        }

        public int Port
        {
            get { return port; }
        }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Console.WriteLine("listening on 127.0.0.1:" + port);
            Thread accept = new Thread(AcceptLoop);
            accept.IsBackground = true;
            accept.Name = "GameServer accept";
            accept.Start();
        }

        public void Stop()
        {
            lock (sync)
            {
                stopping = true;
                foreach (ClientConnection c in connections)
                {
                    Close(c);
                }
            }
            if (listener != null)
            {
                listener.Stop();
            }
            Log("stopped");
        }

        /// <summary>
        /// Sends an admin message to every logged-in user.
        /// </summary>
        public void SendAdminMessage(string text)
        {
            lock (sync)
            {
                JsonData msg = Message("admin");
                msg["text"] = text;
                foreach (ServerUser u in users.Values)
                {
                    Send(u, msg);
                }
                Log("admin message: " + text);
            }
        }

        void AcceptLoop()
        {
            while (true)
            {
                TcpClient tcp;
                try
                {
                    tcp = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                ClientConnection c = new ClientConnection();
                c.Tcp = tcp;
                tcp.NoDelay = true;
                c.Stream = tcp.GetStream();
                // A client that stops reading must not block the server for ever.
                c.Stream.WriteTimeout = 10000;
                lock (sync)
                {
                    if (stopping)
                    {
                        tcp.Close();
                        return;
                    }
                    c.Id = nextConnectionId++;
                    connections.Add(c);
                }
                Thread reader = new Thread(delegate() { Read(c); });
                reader.IsBackground = true;
                reader.Name = "GameServer connection " + c.Id;
                reader.Start();
            }
        }

        void Read(ClientConnection c)
        {
            try
            {
                StreamReader reader = new StreamReader(c.Stream, new UTF8Encoding(false));
                string line = reader.ReadLine();
                if (line != null && (line.StartsWith("GET ") || line.StartsWith("POST ")))
                {
                    HandleHttp(c, line, reader);
                }
                else
                {
                    while (line != null)
                    {
                        // Each message here is one line of JSON ended by a newline, whereas
                        // SmartFoxServer 1.x ends each message with a zero byte.
                        JsonData msg = Wire.Parse(line);
                        lock (sync)
                        {
                            if (c.Dropped)
                            {
                                break;
                            }
                            if (msg != null)
                            {
                                Handle(c, msg);
                            }
                            else if (line.Trim().Length > 0)
                            {
                                Log("connection " + c.Id + ": unreadable line ignored");
                            }
                        }
                        line = reader.ReadLine();
                    }
                }
            }
            catch (Exception)
            {
            }
            lock (sync)
            {
                Drop(c);
                connections.Remove(c);
            }
        }

        /// <summary>
        /// Handles one request (under the lock).
        /// </summary>
        void Handle(ClientConnection c, JsonData msg)
        {
            string type = Wire.GetString(msg, "t");
            try
            {
                switch (type)
                {
                    case "roomList":
                        SendRoomList(c);
                        return;
                    case "login":
                        Login(c, msg);
                        return;
                    case "logout":
                        Logout(c);
                        return;
                    case "rtb":
                        Send(c, Message("rtb"));
                        return;
                }
                ServerUser user = c.User;
                if (user == null)
                {
                    if (type == "join" || type == "autoJoin")
                    {
                        SendError(c, "joinError", "not logged in");
                    }
                    else if (type == "create")
                    {
                        SendError(c, "createError", "not logged in");
                    }
                    return;
                }
                switch (type)
                {
                    case "autoJoin":
                        Join(user, lobby, Wire.GetInt(msg, "leave", -1));
                        break;
                    case "join":
                        Join(user, FindRoom(Wire.Get(msg, "room")), Wire.GetInt(msg, "leave", -1));
                        break;
                    case "create":
                        Create(user, msg);
                        break;
                    case "leave":
                    {
                        ServerRoom room = rooms[Wire.GetInt(msg, "room", -1)] as ServerRoom;
                        if (room != null && room.Users.Contains(user))
                        {
                            Leave(user, room);
                        }
                        break;
                    }
                    case "roomVars":
                        SetRoomVariables(user, msg);
                        break;
                    case "userVars":
                        SetUserVariables(user, msg);
                        break;
                    case "pubMsg":
                        PublicMessage(user, msg);
                        break;
                    case "privMsg":
                        PrivateMessage(user, msg);
                        break;
                    case "xt":
                        Extension(user, msg);
                        break;
                    default:
                        Log("connection " + c.Id + ": unknown request " + type);
                        break;
                }
            }
            catch (Exception e)
            {
                Log("connection " + c.Id + ": request " + type + " failed: " + e.Message);
            }
        }

        /// <summary>
        /// Milliseconds since the server started, plus 1 (always above 0).
        /// </summary>
        int Now()
        {
            return (int)clock.ElapsedMilliseconds + 1;
        }

        static JsonData Message(string type)
        {
            JsonData msg = Wire.NewObject();
            msg["t"] = type;
            return msg;
        }

        void SendError(ClientConnection c, string type, string error)
        {
            JsonData msg = Message(type);
            msg["err"] = error;
            Send(c, msg);
        }

        void Send(ServerUser u, JsonData msg)
        {
            Send(u.Connection, msg);
        }

        void Send(ClientConnection c, JsonData msg)
        {
            if (c == null || c.Closed)
            {
                return;
            }
            try
            {
                Wire.WriteLine(c.Stream, msg);
            }
            catch (Exception)
            {
                // The reader thread drops the user.
                Close(c);
            }
        }

        void Close(ClientConnection c)
        {
            c.Closed = true;
            try
            {
                c.Tcp.Close();
            }
            catch (Exception)
            {
            }
        }

        void Log(string text)
        {
            Console.WriteLine("[server] " + text);
        }
    }
}
