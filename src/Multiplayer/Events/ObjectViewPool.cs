/*
 * Tracks the object views of one room and hands out view ids from blocks the server assigns. The
 * pool asks for a block on construction and again when few ids remain. OnReceiveIds installs a
 * block, and CreateObject returns null until one has arrived. AddRemoteView adds views received
 * from others. GetChanges gathers updates and new timers from locally controlled views, and
 * UpdateTimers fires due timers.
 */
using System;
using System.Collections;

using MelbeTix.Util;

namespace MelbeTix.Multiplayer.Events
{
	public class ObjectViewPool
	{
		MuseEventClient client;
		public int IdBlockSize = 200;
		public int IdRequestThreshold = 10;
		public ObjectViewEvent onAddRemoteView;
		
		private int managedRoom;
		private int nextId = -1;
		// Below nextId until the server's first block arrives, so no id is given out before it.
		private int lastBlockId = -2;
		/// <summary>
		/// Map from id to view. viewArray is a snapshot copy, rebuilt on each add and used for
		/// iteration.
		/// </summary>
		private Hashtable views;
		private ObjectView[] viewArray = new ObjectView[0];

		public ObjectViewPool(MuseEventClient xt, int roomId)
		{
			client = xt;
			views = new Hashtable();
			managedRoom = roomId;
			
			RequestIdBlock(IdBlockSize);
		}
		
		public int ManagedRoom { get { return managedRoom; } }
		public MuseEventClient Muse { get { return client; } }
		
		public void Init()
		{
			RequestIdBlock(this.IdBlockSize);
		}
		
		internal void OnReceiveIds(MuseEvent evt, int room)
		{
			if(room == managedRoom)
			{
				int blockStart = (int) evt.GetInteger(0);
				int blockSize = (int)evt.GetInteger(1);
				// A new block replaces the current one, so ids left over from the previous block
				// are not used.
				nextId = blockStart;
				lastBlockId = nextId + blockSize - 1;
			}
			Log.Debug("Took ids "+nextId+" to "+lastBlockId);
		}
		
		void RequestIdBlock(int blocksize)
		{
			MuseEvent idRequest = new MuseEvent(0, MuseEvent.RequestIds, MuseEvent.Scope.TO_SERVER);
			idRequest.SetInteger(0, blocksize);
			
			client.SendSysEvent(idRequest, managedRoom);
		}
		
		public ObjectView CreateObject(int owner, int type)
		{
			if(lastBlockId >= nextId)
			{
				ObjectView view = new ObjectView(nextId, type, owner, managedRoom);
				nextId ++;
				AddView(view);
				// With block 100–299, creating id 289 leaves nextId at 290, and 299 < 300 triggers
				// a request. Each further create requests again until the new block arrives.
				if(lastBlockId < nextId + IdRequestThreshold)
				{
					RequestIdBlock(IdBlockSize);
				}
				return view;
			} else {
				// no ids available
				return null;
			}
		}

		public void DispatchObjectEvent(MuseEvent e)
		{
			ObjectView view = GetView(e.Subject);
			if (view != null) {
				view.HandleEvent(e);
			}
		}

		public ObjectView CreateObject(int type)
		{
			int owner = MuseEventClient.LocalUserId;
			return CreateObject(owner, type);
		}
		
		void AddView(ObjectView view)
		{
			// An existing id is overwritten, and the snapshot array is rebuilt in full.
			views[view.Id] = view;
			
			viewArray = new ObjectView[views.Count];
			views.Values.CopyTo(viewArray, 0);
		}
		
		public ObjectView GetView(int id)
		{
			return views.Contains(id) ? views[id] as ObjectView : null;
		}
		
		public bool IsView(int id)
		{
			return views.Contains(id);
		}
		
		public ObjectView AddRemoteView(MuseEvent evt)
		{
			if(evt.Action == MuseEvent.Update)
			{
				Log.Debug(evt.FieldsToString());
				// A missing controller field leaves the remote view uncontrolled (-1).
				int ctrl = -1;
				if(evt.IsField(ObjectView.ControllerField))
					ctrl = (int) evt.GetInteger(ObjectView.ControllerField);
				int type = (int) evt.GetInteger(ObjectView.TypeField);
				return AddRemoteView(evt.Subject, type, ctrl);
			} else {
				Log.Debug(evt + " isn't a view update");
				return null;
			}
		}
		
		public ObjectView AddRemoteView(int id, int type, int controller)
		{
			Log.Debug("Add remote view: "+id);
			// A known id returns the existing view without firing onAddRemoteView.
			if(!IsView(id))
			{
				ObjectView view = new ObjectView(id, type, controller, managedRoom);
				AddView(view);
				if(onAddRemoteView != null) onAddRemoteView(view);
				return view;
			} else {
				return GetView(id);
			}
		}
		
		public ArrayList GetChanges()
		{
			ArrayList chg = new ArrayList();
			for(int i = 0; i < viewArray.Length; i ++ )
			{
				ObjectView v = viewArray[i];
				// Views whose control changed are included too, so giving up control is still
				// sent.
				if(v.Controller == MuseEventClient.LocalUserId
					|| v.ControlChanged)
				{
					MuseEvent update = v.GetViewUpdate();
					if(update != null) chg.Add(update);
					
					MuseEvent[] timers = v.GetNewTimers();
					chg.AddRange(timers);
				}
			}
			return chg;
		}

		public void UpdateTimers()
		{
			for(int i = 0; i < viewArray.Length; i ++ )
			{
				ObjectView v = viewArray[i];
				v.UpdateTimers();
			}
		}

		public void ChangeLocalUserId(int from, int to)
		{
			// Views controlled by the old id release their lock and become uncontrolled, and a
			// negative old id changes nothing. ReleaseLock only acts while LocalUserId equals the
			// view's controller.
			if(from >= 0)
			{
				// existing player, release its control
				for(int i = 0; i < viewArray.Length; i ++)
				{
					ObjectView v = viewArray[i];
					if(v.Controller == from)
					{
						v.ReleaseLock();
						v.Controller = -1;
					}
					Log.Warn("new controller {0}", v.Controller);
				}
			}
		}
	}
}
