/*
 * Declares a callback signature for an error message and its causing exception.
 */
using System;

namespace MelbeTix.Multiplayer
{
	[Serializable]
	public delegate void ErrorEvent(string message, Exception cause);
}
