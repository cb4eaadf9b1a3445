/*
 * Declares a serializable callback signature taking no arguments and returning nothing.
 */
using System;
namespace MelbeTix.Multiplayer
{
    [Serializable]
	public delegate void VoidFunction();
}
