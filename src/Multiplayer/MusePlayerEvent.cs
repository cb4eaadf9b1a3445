/*
 * Declares a serializable callback signature that receives one MusePlayer.
 */
using System;

namespace MelbeTix.Multiplayer
{
    [Serializable]
    public delegate void MusePlayerEvent(MusePlayer player);
}
