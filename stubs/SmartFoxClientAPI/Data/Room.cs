// Replaces the SmartFoxServer 1.x .NET client API (SmartFoxClientAPI): a room as the client knows it.
using System;
using System.Collections;

namespace SmartFoxClientAPI.Data
{
    /// <summary>
    /// One object per room, updated in place by the client.
    /// </summary>
    public class Room
    {
        int id;
        string name;
        int maxUsers;
        bool isGame;
        int userCount;
        Hashtable variables = new Hashtable();
        // userId -> User, filled only while the client is in the room.
        Hashtable users = new Hashtable();
        // userId -> player index (game rooms).
        Hashtable playerIndices = new Hashtable();
        int myPlayerIndex = -1;
        internal bool joined;

        public Room(int id, string name, int maxUsers, bool isGame)
        {
            this.id = id;
            this.name = name;
            this.maxUsers = maxUsers;
            this.isGame = isGame;
        }

        public int GetId()
        {
            return id;
        }

        public string GetName()
        {
            return name;
        }

        public object GetVariable(string varName)
        {
            return variables[varName];
        }

        public Hashtable GetVariables()
        {
            return variables;
        }

        public int GetUserCount()
        {
            return userCount;
        }

        public void SetUserCount(int count)
        {
            userCount = count;
        }

        public int GetMaxUsers()
        {
            return maxUsers;
        }

        public bool IsGame()
        {
            return isGame;
        }

        /// <summary>
        /// The local user's player index here (1 up); -1 when not in this game room.
        /// </summary>
        public int GetMyPlayerIndex()
        {
            return myPlayerIndex;
        }

        public Hashtable GetUserList()
        {
            return users;
        }

        internal void SetInfo(string newName, int newMaxUsers, bool newIsGame)
        {
            name = newName;
            maxUsers = newMaxUsers;
            isGame = newIsGame;
        }

        internal void SetMyPlayerIndex(int index)
        {
            myPlayerIndex = index;
        }

        internal void AddUser(User user, int playerIndex)
        {
            users[user.GetId()] = user;
            playerIndices[user.GetId()] = playerIndex;
            userCount = users.Count;
        }

        internal void RemoveUser(int userId)
        {
            users.Remove(userId);
            playerIndices.Remove(userId);
            userCount = users.Count;
        }

        /// <summary>
        /// Forgets the users once the client is out of the room.
        /// </summary>
        internal void ClearUsers()
        {
            users.Clear();
            playerIndices.Clear();
            myPlayerIndex = -1;
            joined = false;
        }
    }
}
