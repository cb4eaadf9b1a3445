/*
 * Declares a serializable callback signature that receives one MuseLobby.
 */
using System;

namespace MelbeTix.Multiplayer
{
    [Serializable]
    public delegate void MuseLobbyEvent(MuseLobby lobby);
}
