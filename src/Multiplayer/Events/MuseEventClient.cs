using System.Collections;
using System.Collections.Generic;
using System;
using MelbeTix.Util;
using MelbeTix.Multiplayer.Events;

public delegate void PublicRoomVarsUpdate(string[] games, int[] players, int[] spectators, int[] maxes);
public delegate void UserRemovedEvent(int userId, int roomId, int reason);

namespace MelbeTix.Multiplayer.Events
{
public class MuseEventClient
{

	/// <summary>
	/// A value of -1 means no sync reply has arrived yet; EstimatedServerTime returns -1 until one
	/// does.
	/// </summary>
	private static int syncTime = -1;
	private static int timeAtSync;
	
	private SmartFoxClientAPI.SmartFoxClient fox;
	/// <summary>
	/// Milliseconds between server and local time.
	/// </summary>
	/// <value>
	/// The lag.
	/// </value>
	public int Lag = 200;
	
	private Hashtable objectManagers = new Hashtable();
	private ObjectViewPool[] pools = new ObjectViewPool[0];
	
	/// <summary>
	/// Hashtable containing handlers mapped by actionId.
	/// </summary>
	private Hashtable sysHandlers;
	private Hashtable appHandlers;
	
	public PublicRoomVarsUpdate onPublicRoomVarsUpdate;
	public UserRemovedEvent onUserRemoved;
	
	/// <summary>
	/// Defines the event layer where message relates to system operation, like ID requests
	/// </summary>
	internal const string SystemLayer = "sys";
	/// <summary>
	/// Defines the event layer where messages can be ignored by the server
	/// </summary>
	internal const string ApplicationLayer = "app";
	
	/// <summary>
	/// The last constructed client wins; LocalUserId reads only this instance.
	/// </summary>
	private static MuseEventClient instance;
	
	public MuseEventClient(SmartFoxClientAPI.SmartFoxClient client)
	{
		instance = this;
		fox = client;
		sysHandlers = new Hashtable();
		appHandlers = new Hashtable();
		// View updates, their confirmations and timers share the view-update path.
		this.SetSysHandler(SystemEvents.SyncResponseAction, new ServerEventHandler(OnTimeSyncResponse));
		this.SetSysHandler(SystemEvents.AssignIdBlockAction, new ServerEventHandler(OnGiveIdBlock));
		this.SetSysHandler(SystemEvents.UpdateViewAction, new ServerEventHandler(OnUpdateView));
		this.SetSysHandler(SystemEvents.ConfirmUpdateViewAction, new ServerEventHandler(OnUpdateView));
		this.SetSysHandler(SystemEvents.RemoveUserAction, new ServerEventHandler(OnRemoveUser));
		this.SetSysHandler(SystemEvents.TimerAction, new ServerEventHandler(OnUpdateView));
	}
	
	public static int LocalUserId {
		get {
			return instance.userId;
		}
	}
	
	/// <summary>
	/// Gets an event response handler to server events that have an action id.
	/// </summary>
	/// <param name="action">
	/// Type of event.
	/// <see cref="System.Int32"/>
	/// </param>
	/// <param name="handler"></param>
	public void SetAppHandler(int action, ServerEventHandler handler)
	{
		appHandlers[action] = handler;
	}
	
	internal void SetSysHandler(int action, ServerEventHandler handler)
	{
		sysHandlers[action] = handler;
	}
	
	public void Init()
	{
		syncTime = -1;
		timeAtSync = 0;
		// Handlers are static events; call Destroy before dropping this client, or it keeps
		// receiving callbacks.
		SmartFoxClientAPI.SFSEvent.onExtensionResponse += this.OnXtResponse;
		SmartFoxClientAPI.SFSEvent.onLogin += this.OnLogin;
	}
	
	public void Destroy()
	{
		SmartFoxClientAPI.SFSEvent.onExtensionResponse -= OnXtResponse;
		SmartFoxClientAPI.SFSEvent.onLogin -= this.OnLogin;
	}
	
	private void OnLogin(bool success, string name, string errorMessage)
	{
		// Change local user ids to match
		for(int i=0;i<pools.Length;i++)
			pools[i].ChangeLocalUserId(userId, fox.myUserId);
		userId = fox.myUserId;
	}
	
	/// <summary>
	/// Requests the latest game lists for the given games from the server.
	/// </summary>
	public void RequestGameListUpdate(string[] games)
	{
		Hashtable param = new Hashtable();
		param["games"] = games;
		
		try {
			fox.SendXtMessage("MuseEvents", "getPublicRoomVars", param, "json", fox.activeRoomId);
		} catch (Exception e) {
			Log.Error("SendMessage error: {0}", e);
			fox.Disconnect();
		}
	}
	
	internal void OnJoinChannel(SmartFoxClientAPI.Data.Room room)
	{
		// Requests a sync on the first join, since EstimatedServerTime stays -1 until a server
		// reply arrives.
		if (EstimatedServerTime <= 0) 
		{
			this.SyncTime();
		}
		
		// We've alreay joined this room. Odd
		if (objectManagers.Contains(room.GetId())) {
			return;
		}
		else if (room.IsGame()) {
			ObjectViewPool objm = new ObjectViewPool(this, room.GetId());
			objectManagers[room.GetId()] = objm;
			// Rebuilds the array snapshot that UpdateViews and OnLogin iterate, keeping it in step
			// with the table.
			pools = new ObjectViewPool[objectManagers.Count];
			objectManagers.Values.CopyTo(pools, 0);
		}
	}
	
	public ObjectViewPool GetObjects(int roomId)
	{
		return objectManagers[roomId] as ObjectViewPool;
	}
	
	/// <summary>
	/// Removes a user sent by the server. Distrubutes the message to the game context on the receiving end.
	/// </summary>
	internal void SendRemoveUser(int userId, int roomId, int reason)
	{
		MuseEvent RemoveMessage = new MuseEvent(userId, SystemEvents.RemoveUserAction, MuseEvent.Scope.Broadcast);
		RemoveMessage.ValidTime = EstimatedServerTime;
		RemoveMessage.SetInteger(0, reason);
		SendSysEvent(RemoveMessage, roomId);
	}
	
	internal void OnLeaveChannel(int roomId)
	{
		
	}
		
	/// <summary>
	/// Sends a system event with subject 0 and action 1:  time sync
	/// </summary>
	public void SyncTime() {
		MuseEvent msg = new MuseEvent(0, SystemEvents.SyncRequestAction, MuseEvent.Scope.Server);
		msg.ValidTime = EstimatedServerTime;
		this.SendSysEvent(msg, fox.activeRoomId);
	}
	
	public void Ping()
	{
		MuseEvent msg = new MuseEvent(0, SystemEvents.PingAction, MuseEvent.Scope.Server);
		msg.ValidTime = EstimatedServerTime;
		this.SendSysEvent(msg, fox.activeRoomId);
	}

	public void SendEvent(MuseEvent evt, int room)
	{
		// Overwrites any ValidTime the caller set; before a sync this is -1.
		evt.ValidTime = EstimatedServerTime;
		byte[] data = evt.Encode();
		string eventBase64 = Convert.ToBase64String(data);
		this.FoxDebug(evt.ToString());
		try {
			fox.SendXtMessage("MuseEvents", ApplicationLayer, new ArrayList(new string[]{eventBase64}), "str", room);
		} catch (Exception e) {
			Log.Error("SendMessage error: {0}", e);
			fox.Disconnect();
		}
	}
	
	/// <summary>
	/// Sends a system event. Should have either subject set or action set.
	/// </summary>
	internal void SendSysEvent(MuseEvent evt, int room)
	{
		// Keeps a caller-supplied positive time, such as a mirrored view update.
		if (evt.ValidTime <= 0) 
		{
			evt.ValidTime = EstimatedServerTime;
		}
		byte[] data = evt.Encode();
		string eventBase64 = Convert.ToBase64String(data);
		this.FoxDebug(evt.ToString());
		try {
			fox.SendXtMessage("MuseEvents", MuseEventClient.SystemLayer, new ArrayList(new string[]{eventBase64}), "str", room);
		} catch (Exception e) {
			Log.Error("SendMessage error: {0}", e);
			fox.Disconnect();
		}
	}
	
	private void OnXtResponse(object dataObj, string type)
	{
		if (type == "str")
			OnMuseResponse((string)dataObj);
		else if (type == "json")
			OnJsonResponse((LitJson.JsonData)dataObj);
	}
	
	/// <summary>
	/// A JSON response has been returned.
	/// </summary>
	private void OnJsonResponse(LitJson.JsonData response)
	{
		if (response.ContainsKey("action") && response["action"] != null) {
			string action = response["action"].ToString();
			switch(action) {
			case "pubRooms":
				OnPublicRoomsUpdate(response);
				break;
			case "loginResponse":
				OnLoginResponse(response);
				break;
			}
		}
	}
	
	/// <summary>
	/// Fired when a login response is returned. There is minor problem when a singleton user has logged
	/// in as someone else in a mail session. The client must exit the application.
	/// </summary>
	private void OnLoginResponse(LitJson.JsonData response)
	{
		bool success = ((LitJson.IJsonWrapper)response["s"]).GetBoolean();
		int uid = ((LitJson.IJsonWrapper)response["uid"]).GetInt();
		string name = response["name"].ToString();
		string err = response["err"].ToString();
		
		if (success) {
			fox.myUserId = uid;
			fox.myUserName = name;
		}
		
		if (SmartFoxClientAPI.SFSEvent.onLogin != null)
			SmartFoxClientAPI.SFSEvent.onLogin(success, name, err);
	}
	
	/// <summary>
	/// Response is in the form:
	/// layer:roomId:event-1:event-2:event-3...event-n
	/// where layer denotes either sys or app,
	/// roomId is the id of the channel the message comes from,
	/// and event is a base 64 encoding of a MuseEvent.
	/// </summary>
	/// <param name="response">
	/// A <see cref="System.String"/>
	/// </param>
	private void OnMuseResponse(string response)
	{
		try {
			FoxDebug(response);
			// Split on the raw protocol separator; index 0 is the layer, index 1 is the room id,
			// and the rest are events.
			string[] split = response.Split(fox.GetRawProtocolSeparator().ToCharArray());
			
			string layer = split[0];
			int source = int.Parse(split[1]); // Roomid
			
			// Now loop the remaining commands
			for(int i=2;i<split.Length;i++) {
				// A decode failure aborts the whole batch, including the events after it, because
				// the catch is outside the loop.
				MuseEvent evt = MuseEvent.Decode(Convert.FromBase64String(split[i]));
				FoxDebug(evt.ToString());
				ServerEventHandler han = null;
				
				if (layer == MuseEventClient.SystemLayer)
				{
					han = sysHandlers[evt.Action] as ServerEventHandler;
				}
				else if (layer == MuseEventClient.ApplicationLayer)
				{
					han = appHandlers[evt.Action] as ServerEventHandler;
					// App events go to the room's object pool as well as to any action handler.
					ObjectViewPool pool = GetObjects(source);
					if (pool != null) {
						pool.DispatchObjectEvent(evt);
					}
				}
				if (han != null) {
					han(evt, source);
				}
			}
		} catch (Exception e) {
			Log.Error(e.Message);
		}
	}
	
	private void OnTimeSyncResponse(MuseEvent evt, int inRoom)
	{
		 // Field 0 holds the server time in ms; the local time when it arrives is recorded as the
		 // base for later estimates.
		 syncTime = (int)evt.GetInteger(0);
		 timeAtSync = MuseEventClient.Time;
	}
	
	private void OnGiveIdBlock(MuseEvent evt, int inRoom)
	{
		ObjectViewPool pool = objectManagers[inRoom] as ObjectViewPool;
		if (pool != null) {
			pool.OnReceiveIds(evt, inRoom);
		}
	}
	
	private void OnUpdateView(MuseEvent evt, int inRoom)
	{
		ObjectViewPool pool = objectManagers[inRoom] as ObjectViewPool;
		if (pool != null) {
			ObjectView view = pool.GetView(evt.Subject);
			if (view == null) {
				// An unknown subject creates a remote view from the event.
				view = pool.AddRemoteView(evt);
			}
			if (view != null) {
				// A non-null result is sent back to the same room as a system event.
				MuseEvent mirror = view.Update(evt, view.Controller, inRoom);
				if (mirror != null ) {
					SendSysEvent(mirror, inRoom);
				}
			} else {
				Log.Error("No view could be found of "+evt.Subject);
			}
		} else {
			Log.Error("No object manager for "+inRoom);
		}
	}
	
	private void OnRemoveUser(MuseEvent evt, int inRoom)
	{
		int subj = evt.Subject;
		int reason = (int)evt.GetInteger(0);
		if (onUserRemoved != null) {
			onUserRemoved(subj, inRoom, reason);
		}
		
	}
	
	public void UpdateViews()
	{
		// Only here does Time advance, so the estimated server time stays frozen between
		// UpdateViews calls.
		effectiveTime = (int)((DateTime.Now - startTime).Ticks/TimeSpan.TicksPerMillisecond);
		for(int i=0;i<pools.Length;i++) {
			ObjectViewPool manager = pools[i];
			ArrayList msgs = manager.GetChanges();
			for(int j=0;j<msgs.Count;j++) {
				MuseEvent msg = (MuseEvent)msgs[j];
				msg.ValidTime = EstimatedServerTime;
				SendSysEvent(msg, manager.ManagedRoom);
			}
			manager.UpdateTimers();
		}
	}
	
	private static DateTime startTime = DateTime.Now;
	private int userId;
	
	/// <summary>
	/// Number of milliseconds passed since start.
	/// </summary>
	private static int effectiveTime;
	
	
	public static int EstimatedServerTime {
		get {
			// Server time at sync plus local ms since then; for example sync 5000 and 300 ms
			// elapsed give 5300. Lag is not applied.
			if (syncTime > 0)
				return syncTime + (MuseEventClient.Time - timeAtSync);
			return -1;
		}
	}
	
	public static int Time {
		get {
			return effectiveTime;
		}
	}
	
	#region Zone-Room data
	/// <summary>
	/// Called when a game update has arrived
	/// </summary>
	private void OnPublicRoomsUpdate(LitJson.JsonData response)
	{
		LitJson.JsonData games = response["games"];
		
		string[] gameIDs = new string[games.Count];
		int[] gamePlayers = new int[games.Count];
		int[] gameSpectators = new int[games.Count];
		int[] gameMaxes = new int[games.Count];
		
		// Each entry needs "p", "s" and "max" as ints; a missing key throws.
		for(int i=0;i<games.Count;i++) {
			LitJson.JsonData game = games[i];
			gameIDs[i] = game["id"].ToString();
			gamePlayers[i] = ((LitJson.IJsonWrapper)game["p"]).GetInt();
			gameSpectators[i] = ((LitJson.IJsonWrapper)game["s"]).GetInt();
			gameMaxes[i] = ((LitJson.IJsonWrapper)game["max"]).GetInt();
			
			// Only rooms this client knows are handed on, with the player count as the user count.
			SmartFoxClientAPI.Data.Room room = fox.GetRoomByName(gameIDs[i]);
			if (room != null && onPublicRoomVarsUpdate != null) {
				Hashtable vars = PublicVariables(game);
				vars["_uc"] = gamePlayers[i];
				onPublicRoomVarsUpdate(room, vars);
			}
		}
	}
	
	/// <summary>
	/// The game's variables as MuseLobby.SetRoomState reads them: numbers as int, bools, strings.
	/// </summary>
	private static Hashtable PublicVariables(LitJson.JsonData game)
	{
		Hashtable vars = new Hashtable();
		foreach(string key in game.Keys) {
			LitJson.IJsonWrapper val = game[key];
			if (val == null)
				continue;
			else if (val.IsBoolean)
				vars[key] = val.GetBoolean();
			else if (val.IsString)
				vars[key] = val.GetString();
			else if (val.IsInt)
				vars[key] = val.GetInt();
			else if (val.IsDouble)
				vars[key] = (int)val.GetDouble();
		}
		return vars;
	}
	#endregion
	
	#region Debug
	private void FoxDebug(string msg)
	{
		if (fox.debug && SmartFoxClientAPI.SFSEvent.onDebugMessage != null)
			SmartFoxClientAPI.SFSEvent.onDebugMessage(msg);
	}
	#endregion
}
}
