// Replaces the SmartFoxServer 1.x .NET client API (SmartFoxClientAPI): what CreateRoom sends.
using System;
using System.Collections;

namespace SmartFoxClientAPI
{
    public class NewRoomDescriptor
    {
        internal string name;
        internal int maxUsers;
        internal bool isGame;
        internal int maxSpectators;
        // RoomVariable items.
        internal ArrayList variables;

        public NewRoomDescriptor(string name, int maxUsers, bool isGame, int maxSpectators, ArrayList variables)
        {
            this.name = name;
            this.maxUsers = maxUsers;
            this.isGame = isGame;
            this.maxSpectators = maxSpectators;
            this.variables = variables != null ? variables : new ArrayList();
        }
    }
}
