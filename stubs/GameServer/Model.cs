// Stands in for the game server (SmartFoxServer and its MuseEvents extension): connections, users and rooms.
using System;
using System.Collections;
using System.Net.Sockets;

namespace MuseServer
{
    /// <summary>
    /// One TCP connection (game protocol or a single HTTP request).
    /// </summary>
    class ClientConnection
    {
        public int Id;
        public TcpClient Tcp;
        public NetworkStream Stream;
        // The logged-in user, null before login.
        public ServerUser User;
        // No more writes.
        public bool Closed;
        // Its user has been logged out and taken out of its rooms.
        public bool Dropped;

        /// <summary>
        /// True while the peer has not closed the socket.
        /// </summary>
        public bool IsAlive()
        {
            if (Closed)
            {
                return false;
            }
            try
            {
                Socket s = Tcp.Client;
                return !(s.Poll(0, SelectMode.SelectRead) && s.Available == 0);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    class ServerUser
    {
        public int Id;
        public string Name;
        public ClientConnection Connection;
        // name -> LitJson.JsonData, kept on the user for all its rooms.
        public Hashtable Variables = new Hashtable();
        // ServerRoom items, in joining order.
        public ArrayList Rooms = new ArrayList();
    }

    class ServerRoom
    {
        public int Id;
        public string Name;
        public int MaxUsers;
        public bool IsGame;
        // name -> LitJson.JsonData.
        public Hashtable Variables = new Hashtable();
        // ServerUser items, in joining order.
        public ArrayList Users = new ArrayList();
        // userId -> player index (game rooms; never reused).
        public Hashtable PlayerIndices = new Hashtable();
        public int NextPlayerIndex = 1;
        // Next free id of this room's MuseEvents id blocks.
        public int NextIdBlock = 1;
    }
}
