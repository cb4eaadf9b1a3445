using System;
using System.Collections;
using SmartFoxClientAPI;
using SmartFoxClientAPI.Data;
using MelbeTix.Util;

namespace MelbeTix.Multiplayer
{
    public class MessageClient
    {
        public const int MAX_HISTORY = 50;
        
        /// <summary>
        /// Rolling history of received messages, oldest first; AddMessage keeps it at MAX_HISTORY
        /// entries at most.
        /// </summary>
        ArrayList messages = new ArrayList();
        /// <summary>
        /// This default client is replaced by the one passed to the constructor, so messages go out
        /// on the caller's connection.
        /// </summary>
        SmartFoxClient fox = new SmartFoxClient();
        
        public MessageClient (SmartFoxClient fox)
        {
            this.fox = fox;
        }

        public int MessageCount {
            get {
                return messages.Count;
            }
        }
        
        public SFSMessage GetMessage (int idx)
        {
            // Out-of-range indices return null instead of throwing, so callers can loop up to a
            // stale MessageCount.
            if (idx >= 0 && idx < messages.Count)
                return messages[idx] as SFSMessage;
            return null;
        }
        
        /// <summary>
        /// Sends the public message.
        /// </summary>
        /// <param name='msg'>
        /// Message.
        /// </param>
        public void SendPublicMessage (string msg)
        {
            fox.SendPublicMessage (msg);
        }
        
        /// <summary>
        /// Sends the private message.
        /// </summary>
        /// <param name='msg'>
        /// Message.
        /// </param>
        /// <param name='user'>
        /// User.
        /// </param>
        public void SendPrivateMessage (string msg, int user)
        {
            fox.SendPrivateMessage (msg, user);
        }
        
        
        /// <summary>
        /// Adds the callbacks.
        /// </summary>
        public void AddCallbacks ()
        {
            // These are static events, so handlers stay attached and this instance stays reachable
            // until RemoveCallbacks is called. Calling AddCallbacks twice stores every message
            // twice.
            SmartFoxClientAPI.SFSEvent.onPrivateMessage += OnPrivateMessage;
            SmartFoxClientAPI.SFSEvent.onPublicMessage += OnPublicMessage;
            SmartFoxClientAPI.SFSEvent.onAdminMessage += OnAdminMessage;
        }

        /// <summary>
        /// Removes the callbacks.
        /// </summary>
        public void RemoveCallbacks ()
        {
            SmartFoxClientAPI.SFSEvent.onPrivateMessage -= OnPrivateMessage;
            SmartFoxClientAPI.SFSEvent.onPublicMessage -= OnPublicMessage;
            SmartFoxClientAPI.SFSEvent.onAdminMessage -= OnAdminMessage;
        }

        /// <summary>
        /// Handles a private message.
        /// </summary>
        /// <param name='msg'>
        /// Message.
        /// </param>
        /// <param name='sender'>
        /// Sender.
        /// </param>
        /// <param name='roomId'>
        /// Room identifier.
        /// </param>
        /// <param name='userId'>
        /// User identifier.
        /// </param>
        void OnPrivateMessage (string msg, User sender, int roomId, int userId)
        {
            // GetRoom may return null for an unknown room id; SFSMessage then shows the place as
            // "Server".
            AddMessage (new SFSMessage (sender, fox.GetRoom (roomId), msg, SFSMessage.MessageType.Private));
        }

        /// <summary>
        /// Handles a public message.
        /// </summary>
        /// <param name='msg'>
        /// Message.
        /// </param>
        /// <param name='sender'>
        /// Sender.
        /// </param>
        /// <param name='roomId'>
        /// Room identifier.
        /// </param>
        void OnPublicMessage (string msg, User sender, int roomId)
        {
            AddMessage (new SFSMessage (sender, fox.GetRoom (roomId), msg, SFSMessage.MessageType.Public));
        }

        /// <summary>
        /// Handles an admin message.
        /// </summary>
        /// <param name='msg'>
        /// Message.
        /// </param>
        void OnAdminMessage (string msg){
            Log.Warn ("Admin: " + msg);
            // Admin messages have no sender or room, so they show as "[ADMIN@Server]".
            AddMessage (new SFSMessage (null, null, msg, SFSMessage.MessageType.Admin));
        }

        /// <summary>
        /// Adds the message.
        /// </summary>
        /// <param name='msg'>
        /// Message.
        /// </param>
        void AddMessage (SFSMessage msg)
        {
            messages.Add (msg);
            // Only one entry is dropped per add, which is enough because the list grows by one at
            // a time. The 51st message evicts the oldest, keeping indices 0..49.
            if (messages.Count > MAX_HISTORY)
                messages.RemoveAt (0);
        }
    }

    /// <summary>
    /// Represents one message emanating from the server
    /// </summary>
    public class SFSMessage
    {
        /// <summary>
        /// Moderator is declared but no handler in MessageClient creates it.
        /// </summary>
        public enum MessageType
        {
            Public,
            Private,
            Admin,
            Moderator
        }

        public MessageType type;
        string sender = "";
        string place = "";
        string message = "";

        public SFSMessage (User sender, Room r, string message, MessageType t)
        {
            // A null sender falls back to the upper-cased type name, so admin lines read
            // "[ADMIN@Server] text".
            this.sender = (sender == null) ? t.ToString ().ToUpper () : sender.GetName ();
            place = (r == null) ? "Server" : r.GetName ();
            type = t;
            this.message = message;
        }

        public override string ToString ()
        {
            // Output looks like "[alice@Lobby] hello".
            return string.Format ("[{0}@{1}] {2}", sender, place, message);
        }
    }
}
