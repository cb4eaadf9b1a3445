/*
 * Integer action codes for system messages: sync, ping, user removal, timers, control request,
 * release and handover, view update and confirmation, and id block request and assignment.
 */
namespace MelbeTix.Multiplayer.Events
{
	internal class SystemEvents
	{
		public const int SyncRequestAction = 1;
		public const int SyncResponseAction = 2;
		public const int PingAction = 3;
		public const int RemoveUserAction = 4;
		public const int TimerAction = 5;
		public const int RequestControlAction = 11;
		public const int ReleaseControlAction = 12;
		public const int GiveControlAction = 13;
		public const int UpdateViewAction = 14;
		public const int ConfirmUpdateViewAction = 15;
		public const int RequestIdsAction = 16;
		public const int AssignIdBlockAction = 17;
		
		
	}
}
