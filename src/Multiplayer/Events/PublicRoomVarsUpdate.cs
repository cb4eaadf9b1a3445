/*
 * Declares a callback signature for a SmartFox room and its variable dictionary.
 */
using System.Collections;
using SmartFoxClientAPI.Data;

namespace MelbeTix.Multiplayer.Events
{
    public delegate void PublicRoomVarsUpdate(Room room, IDictionary variables);
}
