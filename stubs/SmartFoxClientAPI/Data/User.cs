// Replaces the SmartFoxServer 1.x .NET client API (SmartFoxClientAPI): a user as the client knows it.
using System;
using System.Collections;

namespace SmartFoxClientAPI.Data
{
    public class User
    {
        int id;
        string name;
        int playerIndex = -1;
        // Updated in place: callers may hold this very table.
        Hashtable variables = new Hashtable();

        public User(int id, string name)
        {
            this.id = id;
            this.name = name;
        }

        public int GetId()
        {
            return id;
        }

        public string GetName()
        {
            return name;
        }

        public Hashtable GetVariables()
        {
            return variables;
        }

        public object GetVariable(string varName)
        {
            return variables[varName];
        }

        /// <summary>
        /// Player index in the game room this user was last listed in (1 up), -1 if none.
        /// </summary>
        public int GetPlayerIndex()
        {
            return playerIndex;
        }

        internal void SetPlayerIndex(int index)
        {
            playerIndex = index;
        }

        internal void SetName(string newName)
        {
            if (!string.IsNullOrEmpty(newName))
            {
                name = newName;
            }
        }
    }
}
