/*
 * Declares a callback signature taking an ObjectView, used for update, destroy and add
 * notifications.
 */
using System;

namespace MelbeTix.Multiplayer
{
    [Serializable]
    public delegate void ObjectViewEvent(MelbeTix.Multiplayer.Events.ObjectView view);
}
