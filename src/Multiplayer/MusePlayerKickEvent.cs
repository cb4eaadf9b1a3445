/*
 * Declares a callback signature for a kicked player and the reason given.
 */
using System;

namespace MelbeTix.Multiplayer
{
    [Serializable]
    public delegate void MusePlayerKickEvent(MusePlayer player, MusePlayer.KickReason kickedFor);
}
