/*
 * Declares a callback signature carrying a removed user's id, room and reason code.
 */
using System;
using SmartFoxClientAPI;
using SmartFoxClientAPI.Data;

namespace MelbeTix.Multiplayer.Events
{
    [Serializable]
    public delegate void UserRemovedEvent(int id, int room, int reason);
}
