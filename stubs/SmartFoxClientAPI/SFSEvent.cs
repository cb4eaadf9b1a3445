// Replaces the SmartFoxServer 1.x .NET client API (SmartFoxClientAPI): the event handlers, as static delegate fields.
using System;
using System.Collections;
using SmartFoxClientAPI.Data;

namespace SmartFoxClientAPI
{
    public class SFSEvent
    {
        public delegate void OnConnectionDelegate(bool success, string error);
        public delegate void OnConnectionLostDelegate();
        public delegate void OnLoginDelegate(bool success, string name, string error);
        public delegate void OnLogoutDelegate();
        public delegate void OnRoomListUpdateDelegate(Hashtable rooms);
        public delegate void OnJoinRoomDelegate(Room room);
        public delegate void OnRoomLeftDelegate(int roomId);
        public delegate void OnJoinRoomErrorDelegate(string error);
        public delegate void OnCreateRoomErrorDelegate(string error);
        public delegate void OnRoomAddedDelegate(Room room);
        public delegate void OnRoomDeletedDelegate(Room room);
        public delegate void OnRoomVariablesUpdateDelegate(Room room, Hashtable changedVars);
        public delegate void OnUserEnterRoomDelegate(int roomId, User user);
        public delegate void OnUserLeaveRoomDelegate(int roomId, int userId, string userName);
        public delegate void OnUserVariablesUpdateDelegate(User user, Hashtable changedVars);
        public delegate void OnPublicMessageDelegate(string message, User sender, int roomId);
        public delegate void OnPrivateMessageDelegate(string message, User sender, int roomId, int userId);
        public delegate void OnAdminMessageDelegate(string message);
        public delegate void OnExtensionResponseDelegate(object data, string type);
        public delegate void OnRoundTripResponseDelegate(int elapsed);
        public delegate void OnDebugMessageDelegate(string message);

        public static OnConnectionDelegate onConnection;
        public static OnConnectionLostDelegate onConnectionLost;
        // Raised by the project (MuseEventClient), not by the client.
        public static OnLoginDelegate onLogin;
        public static OnLogoutDelegate onLogout;
        // Hashtable roomId -> Room.
        public static OnRoomListUpdateDelegate onRoomListUpdate;
        public static OnJoinRoomDelegate onJoinRoom;
        public static OnRoomLeftDelegate onRoomLeft;
        public static OnJoinRoomErrorDelegate onJoinRoomError;
        public static OnCreateRoomErrorDelegate onCreateRoomError;
        public static OnRoomAddedDelegate onRoomAdded;
        public static OnRoomDeletedDelegate onRoomDeleted;
        // changedVars: variable name -> true.
        public static OnRoomVariablesUpdateDelegate onRoomVariablesUpdate;
        public static OnUserEnterRoomDelegate onUserEnterRoom;
        public static OnUserLeaveRoomDelegate onUserLeaveRoom;
        public static OnUserVariablesUpdateDelegate onUserVariablesUpdate;
        public static OnPublicMessageDelegate onPublicMessage;
        // userId: the sender's id.
        public static OnPrivateMessageDelegate onPrivateMessage;
        public static OnAdminMessageDelegate onAdminMessage;
        // data: string for "str", LitJson.JsonData for "json".
        public static OnExtensionResponseDelegate onExtensionResponse;
        public static OnRoundTripResponseDelegate onRoundTripResponse;
        public static OnDebugMessageDelegate onDebugMessage;
    }
}
