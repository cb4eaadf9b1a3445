/*
 * Declares a callback signature taking one MuseEvent; ObjectView uses it for custom events.
 */
using MelbeTix.Multiplayer.Events;
using System;

namespace MelbeTix.Multiplayer
{
    [Serializable]
    public delegate void MuseEventFunction(MuseEvent evt);
}
