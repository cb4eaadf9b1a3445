/*
 * Declares a callback signature taking an object view and an integer user id.
 */
using System;

using MelbeTix.Multiplayer.Events;

namespace MelbeTix.Multiplayer
{
    [Serializable]
	public delegate void ControlEvent(ObjectView view, int control);
}
