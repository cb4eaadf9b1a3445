/*
 * Holds one networked object's replicated state in a MuseEvent and keeps other clients in sync
 * through change sets. The controlling client writes fields, and each write is stamped with the
 * estimated server time. GetViewUpdate turns fields changed since the last send into a numbered
 * update, or returns the full state on the first send. A receiver applies it in Update and answers
 * with a ConfirmUpdate, which stops resends; until that arrives, an unconfirmed update is rebuilt
 * from all changed fields after ResendAfter. Controller and lock ids travel as internal fields
 * 0–4, user fields are shifted by FieldOffset, and locally started timers are queued for
 * broadcast.
 */
using System;
using System.Collections;

using MelbeTix.Util;

namespace MelbeTix.Multiplayer.Events
{
    
    [Serializable]
	public partial class ObjectView
	{
		/// <summary>
		/// Period on the estimated server clock after which an unconfirmed update may be rebuilt
		/// and sent again.
		/// </summary>
		internal const int ResendAfter         = 3000;
		internal const int UpdateNumField      = 0;
		internal const int DestroyTimeField    = 1;
		internal const int TypeField           = 2;
		internal const int ControllerField     = 3;
		internal const int LockOwnerField      = 4;
		/// <summary>
		/// User field ids are stored at id + 16 so they never overlap internal fields 0–4; e.g.
		/// SetInteger(2, …) writes state field 18.
		/// </summary>
		internal const int FieldOffset         = 16;
		
		// Drawn from pool on the server. Assigned to clients.
		public int Id;
		public int Room;

		// Standard specifications // reading data
		private int viewType;

		// Object view event handler
		public ObjectViewEvent onUpdateView;
		public ObjectViewEvent onDestroyed;
		public MuseEventFunction onCustomEvent;
		public ControlEvent onLockChange;
		public ControlEvent onControlChange;

		// Used to check version of sync
		private int lastUpdateTime;
		// Used to prevent sending too often
		private int lastSendTime;

		// Controller state
		private int controller;
		// Lock state
		private int lockOwner;

		// Confirmed update
		private int updateNumber;
		/// <summary>
		/// Highest update number acknowledged by a ConfirmUpdate; a value below updateNumber means
		/// the last send is still unconfirmed.
		/// </summary>
		private int lastConfirmedUpdate;

		// Local object view state
		
		// Main state
		private MuseEvent state;
		// When updating, send a change set
		private MuseEvent up;

		// Change times on each field.
		// This is on updates.
		private Hashtable fieldChangeTimes;
		// change time to Flags
		private int flagsChangeTime;

		// Timers
		private TimerPool timers;
		/// <summary>
		/// Timers started locally and not yet handed out by GetNewTimers, which clears it on each
		/// call.
		/// </summary>
		private ArrayList newTimers;

		// New user
		private bool ctrlChange;

		/// <summary>
		/// Send and receive times start at zero, which GetViewUpdate reads as a new object whose
		/// whole state, including type, controller and lock, must go out.
		/// </summary>
		internal ObjectView(int id, int type, int user, int room)
		{
			this.Id = id;

			updateNumber         = 0;
			controller           = user;
			lockOwner            = -1;
			viewType             = type;
			flagsChangeTime      = -1;
			this.Room            = room;

			state             = new MuseEvent(Id, MuseEvent.Update, MuseEvent.Scope.TO_OWNER);
			state.ValidTime   = MuseEventClient.EstimatedServerTime;
			state.SetInteger(TypeField, viewType);

			// Control will always be sent on an object create message.
			state.SetInteger(ControllerField, controller);
			state.SetInteger(LockOwnerField, lockOwner);
			
			fieldChangeTimes  = new Hashtable();
			timers            = new TimerPool();
			newTimers         = new ArrayList();

			up        = new MuseEvent(Id, MuseEvent.Update, MuseEvent.Scope.TO_OWNER);
		}

		/// <summary>
		/// The setter is ignored while another user holds the lock. Setting ctrlChange makes the
		/// pool keep sending this view's update even after the local user gives up control, so the
		/// handover reaches others.
		/// </summary>
		public int Controller {
			set {
				if(!IsLocked || lockOwner == MuseEventClient.LocalUserId)
				{
					controller = value;
					SetInternalInt(ControllerField, controller);
					ctrlChange = true;
				}
			}
			get { return controller; }
		}

		public bool HaveControl         { get { return controller == MuseEventClient.LocalUserId; } }
		public bool IsUncontrolled      { get { return controller == -1; } }
		/// <summary>
		/// A view counts as locked only while the lock owner is also the controller, so a lockOwner
		/// left over after control moved elsewhere reads as unlocked.
		/// </summary>
		public bool IsLocked            { get { return lockOwner >= 0 && lockOwner == controller; } }

		public int LockOwner            { get { return IsLocked ? controller : -1; } }

		public int ViewType             { get { return viewType; } }

		public TimerEvent onTimerStart { get { return timers.onTimerStart; } set { timers.onTimerStart = value; } }
		public TimerEvent onTimerFinish { get { return timers.onTimerFinish; } set { timers.onTimerFinish = value; } }


		internal bool ControlChanged    { get { return ctrlChange; } }

		internal void HandleEvent(MuseEvent evt)
		{
			if(onCustomEvent != null) onCustomEvent(evt);
		}

		/// <summary>
		/// Return any changes 
		/// </summary>
		public MuseEvent GetViewUpdate()
		{
			// Nothing is sent while the last update is unconfirmed, newer than the last receive
			// and less than ResendAfter old; e.g. sent at 1000 and unconfirmed gives null at 2500,
			// and at 4000 the update is rebuilt.
			if(lastSendTime > lastUpdateTime && MuseEventClient.EstimatedServerTime < lastSendTime + ResendAfter
			  && lastConfirmedUpdate < updateNumber ) return null; // previous update pending confirmation.

			// Zero send and receive times mean nothing has gone out or come in yet, so the full
			// state is sent as the create message.
			if(lastSendTime == 0 && lastUpdateTime == 0)
			{
				// Object being added.
				lastSendTime = MuseEventClient.EstimatedServerTime;
				return state;
			} else {

				// The same up object is returned on every call, so a caller must finish with it
				// before asking again.
				up.GetFields().Clear();
				int numFields = 0;
				// A resend of an unconfirmed update takes every changed field, as the lost one held
				// fields changed before the last send.
				int since = lastConfirmedUpdate < updateNumber ? 0 : lastSendTime;

				ArrayList fields = state.GetFields();
				for(int i = 0; i < fields.Count; i++)
				{
					MuseEvent.Field f = (MuseEvent.Field) fields[i];
					if(fieldChangeTimes.Contains(f.id))
					{
						int valid = (int) fieldChangeTimes[f.id];
						// With since = lastSendTime 1000, a field changed at 1000 or 1200 goes
						// out, while one changed at 900 was already sent.
						if(valid >= since)
						{
							numFields += 1;
							up.CopyFieldFrom(f.id, state);
						}
					}
				}
				
				// Flags ride along with any field change. When no field or flag changed since the
				// cutoff, there is nothing new and null is returned.
				if(flagsChangeTime >= since || numFields > 0)
				{
					// There are changes or this is a resend
					numFields += 1;
					up.CopyFlagsFrom(state);
				} else {
					// Client thinks it has changes,
					// but all the changes are good;
					return null;
				}

				// The number goes in field 0 so the receiver can echo it back in its confirmation.
				up.SetInteger(UpdateNumField, ++updateNumber);
				// updateNumber is only incremented with changes.
				
				up.ValidTime = lastSendTime = MuseEventClient.EstimatedServerTime;
			
				return up;
			}
		}

        /// <summary>
        /// Only the controller stamps the destroy time. Recording its change time puts it in the
        /// next update, and receivers fire onDestroyed when that field arrives.
        /// </summary>
        public void MarkDestroyed()
        {
            if (MuseEventClient.LocalUserId == controller)
            {
                state.SetInteger(DestroyTimeField, MuseEventClient.EstimatedServerTime);
                fieldChangeTimes[DestroyTimeField] = MuseEventClient.EstimatedServerTime;
            }
        }

		public void UpdateTimers()
		{
			timers.TriggerEvents(MuseEventClient.EstimatedServerTime);
		}

		/// <summary>
		/// A non-negative lock also makes the lock owner the controller, so IsLocked holds on this
		/// side. Lock is applied before the controller field, so when both fields are present the
		/// controller field wins.
		/// </summary>
		void UpdateControl(MuseEvent update, int sender)
		{
			if(update.Action == MuseEvent.Update)
			{
				if(update.IsField(LockOwnerField))
				{
					int newLock = (int) update.GetInteger(LockOwnerField);
					Lock(newLock);

					if(newLock >= 0) {
						controller = newLock;
						SetInternalInt(ControllerField, controller);
					}


					if(onLockChange != null) onLockChange(this, lockOwner);
				}
				if(update.IsField(ControllerField))
				{
					int newCtrl = (int) update.GetInteger(ControllerField);
					controller = newCtrl;
					SetInternalInt(ControllerField, controller);

					if(onControlChange != null) onControlChange(this, controller);
				}
			}
		}

		public MuseEvent Update(MuseEvent update, int user, int room)
		{
			// Control and lock fields are applied before the subject and room check, and
			// regardless of ValidTime.
			UpdateControl(update, user);
						
			
			if(update.Subject != Id || Room != room) return null;
				

			switch(update.Action)
			{
			case MuseEvent.Update:
				// An update is applied only if it is valid later than the time the last update was
				// received. Older or duplicate updates fall through without a confirmation.
				if(update.ValidTime > lastUpdateTime)
				{
					UpdateFields(update);
					if(onUpdateView != null) onUpdateView(this);
					
					lastUpdateTime = MuseEventClient.EstimatedServerTime;
					// Adopting the sender's number lets this side confirm it and continue the same
					// sequence if it later takes control.
					updateNumber = (int) update.GetInteger(UpdateNumField);

					return Confirm(updateNumber);
				}
				break;
			case MuseEvent.ConfirmUpdate:
				// Any number up to the current one is accepted. Setting lastUpdateTime to now
				// lifts the pending-send block in GetViewUpdate.
				if(update.GetInteger(UpdateNumField) <= updateNumber)
				{
					lastUpdateTime = MuseEventClient.EstimatedServerTime;
					// A control change made after the confirmed send has yet to go out.
					if(!fieldChangeTimes.Contains(ControllerField) || (int) fieldChangeTimes[ControllerField] < lastSendTime)
						ctrlChange = false;
					lastConfirmedUpdate = (int) update.GetInteger(UpdateNumField);
				}
				break;
			case MuseEvent.Timer:
				// Field 0 holds the timer id and field 1 its finish time, as GetNewTimers writes
				// them.
				timers.AddTimer(new Timer((int) update.GetInteger(0), (int) update.GetInteger(1)));
				break;
			}
			return null;
		}
		
		/// <summary>
		/// Received fields and flags are copied without touching fieldChangeTimes or
		/// flagsChangeTime, so received values are not sent back out.
		/// </summary>
		void UpdateFields(MuseEvent update)
		{
			ArrayList fields = update.GetFields();
			for(int i = 0; i < fields.Count; i++)
			{
				state.CopyFieldFrom(((MuseEvent.Field) fields[i]).id, update);
			}
			state.CopyFlagsFrom(update);

			if(update.IsField(DestroyTimeField) && onDestroyed != null) onDestroyed(this);
		}
		
		MuseEvent Confirm(int update)
		{
			MuseEvent confirm = new MuseEvent(Id, MuseEvent.ConfirmUpdate, MuseEvent.Scope.TO_OWNER);
			confirm.SetInteger(UpdateNumField, update);
			return confirm;
		}
		
		/// <summary>
		/// Only the controller can lock; it becomes the lock owner, and the change is queued for
		/// the next update.
		/// </summary>
		public void Lock()
		{
			if(HaveControl) {
				lockOwner = controller;
				SetInternalInt(LockOwnerField, lockOwner);
			} else {
				MelbeTix.Util.Log.Debug("Can't lock "+Id);
			}
		}
		
		/// <summary>
		/// Sets the lock from a received update with no control check.
		/// </summary>
		void Lock(int id)
		{
			lockOwner = id;
			SetInternalInt(LockOwnerField, lockOwner);
		}
		
		public void ReleaseLock()
		{
			if(HaveControl) {
				lockOwner = -1;
				SetInternalInt(LockOwnerField, lockOwner);
			}
		}
		
		/// <summary>
		/// A change time is recorded only when the value differs, so setting the same value again
		/// sends nothing.
		/// </summary>
		void SetInternalInt(int fieldId, int val)
		{
			long i = state.GetInteger(fieldId);
			if(val != i)
			{
				state.SetInteger(fieldId, val);
				fieldChangeTimes[fieldId] = MuseEventClient.EstimatedServerTime;
			}
		}

		int GetInternalInt(int fieldId)
		{
			return (int) state.GetInteger(fieldId);
		}
		
		/// <summary>
		/// Only the controller can write, and an equal value leaves the change time untouched.
		/// </summary>
		public void SetInteger(int fieldId, long val)
		{
			long i = state.GetInteger(fieldId + FieldOffset);
			if(HaveControl && val != i)
			{
				state.SetInteger(fieldId + FieldOffset, val);
				fieldChangeTimes[fieldId + FieldOffset] = MuseEventClient.EstimatedServerTime;
			}
		}
		
		public void SetFloat(int fieldId, float val)
		{
			float f = state.GetFloat(fieldId + FieldOffset);
			// Differences below VectorFloat.Epsilon count as no change and are not sent.
			if(HaveControl && Math.Abs(val - f) >= VectorFloat.Epsilon)
			{
				state.SetFloat(fieldId + FieldOffset, val);
				fieldChangeTimes[fieldId + FieldOffset] = MuseEventClient.EstimatedServerTime;
			}
		}
		
		public void SetVector(int fieldId, VectorFloat val)
		{
			VectorFloat v = state.GetVector(fieldId + FieldOffset);
			if(HaveControl && v != val)
			{
				state.SetVector(fieldId + FieldOffset, val);
				fieldChangeTimes[fieldId + FieldOffset] = MuseEventClient.EstimatedServerTime;
			}
		}
		
		public void SetString(int fieldId, string val)
		{
			string s = state.GetString(fieldId + FieldOffset);
			if(HaveControl && s != val)
			{
				state.SetString(fieldId + FieldOffset, val);
				fieldChangeTimes[fieldId + FieldOffset] = MuseEventClient.EstimatedServerTime;
			}
		}
		
		/// <summary>
		/// Unlike the field setters, any call by the controller marks the flags as changed, even
		/// when the value is the same.
		/// </summary>
		public void SetFlag(byte flagId, bool val)
		{
			if(HaveControl) {
				state.SetFlag(flagId, val);
				flagsChangeTime = MuseEventClient.EstimatedServerTime;
			}
		}
		
		
		public long GetInteger(int field) { return state.GetInteger(field + FieldOffset); }
		public VectorFloat GetVector(int field) { return state.GetVector(field + FieldOffset); }
		public float GetFloat(int field) { return state.GetFloat(field + FieldOffset); }
		public string GetString(int field) { return state.GetString(field + FieldOffset); }
		public bool GetFlag(byte flag) { return state.GetFlag(flag);}
		
		
		/// <summary>
		/// The finish time is absolute on the estimated server clock; e.g. triggersIn 500 at time
		/// 10000 finishes at 10500. The timer is queued for broadcast and also added locally, which
		/// fires onTimerStart at once.
		/// </summary>
		public void StartTimer(int id, int triggersIn)
		{
			Timer t = new Timer(id, MuseEventClient.EstimatedServerTime + triggersIn);
			newTimers.Add(t);
			timers.AddTimer(t);
		}
		
		/// <summary>
		/// Drains the queue into TO_ALL timer events, so each timer is handed out only once.
		/// </summary>
		public MuseEvent[] GetNewTimers()
		{
			MuseEvent[] timers = new MuseEvent[newTimers.Count];
			for(int i = 0; i < newTimers.Count; i ++)
			{
				timers[i] = new MuseEvent(Id, MuseEvent.Timer, MuseEvent.Scope.TO_ALL);
				Timer t = (Timer) newTimers[i];
				timers[i].SetInteger(0, t.id);
				timers[i].SetInteger(1, t.finished);
			}
			newTimers.Clear();
			return timers;
		}
		
		public override string ToString ()
		{
			return string.Format ("ObjectView {0} (type={1} ctrl={2} lock={3}", Id, ViewType, Controller, LockOwner);
		}
	}
}
