/*
 * Binds a scene GameObject to a networked ObjectView from MuseRemoteObjectManager and relays that
 * view's updates, custom events and destruction to the object's delegates. Start waits each frame
 * until the manager is initialised. Init then either creates a fresh view for a prefab instance or
 * adds one for a scene object, optionally locking it. Control methods claim, lock and release the
 * view's controller for the local user. Outside a network game the component disables itself in
 * Awake.
 */
using MelbeTix;
using MelbeTix.Multiplayer;
using MelbeTix.Multiplayer.Events;
using UnityEngine;
using System.Collections;

namespace MelbeTix.Multiplayer.Unity {

    public class MuseRemoteObject : MonoBehaviour {
	[HideInInspector] public int remoteType;
	protected int requestedViewId = -1;
	public bool lockOnCreate = false;
	MuseRemoteObjectManager manager;
	ObjectView view;

	public VoidFunction onRemoteUpdate;
	public VoidFunction onRemoteStart;
	public MuseEventFunction onCustomEvent;

	bool destroyed = false;

	public int RemoteType {
	    get {
		return remoteType;
	    }
	}

	void Awake () {
		if (!MuseMultiplayerGame.IsNetworkGame) {
			enabled = false;
		}
	}

	IEnumerator Start () {
		if (manager == null) {
			MuseRemoteObjectManager mgr = MuseRemoteObjectManager.Instance;
			// The manager is read once; this waits one frame at a time until it reports
			// IsInitialized.
			while ((mgr != null) && !mgr.IsInitialized) {
				yield return 0;
			}
			if (mgr != null) {
				Init (mgr);
			} else {
				Debug.LogWarning ("MuseRemoteObject requires a MuseRemoteObjectManager in the scene to function (disabling).");
				enabled = false;
			}
		}
	}

	public ObjectView MyView {
	    get {
		return view;
	    }
	    set {
		view = value;
		requestedViewId = view.Id;
	    }
	}

	public bool IsDestroyed {
	    get {
		return destroyed;
	    }
	}

	public bool IsLocal {
	    get {
		// Having no view, as when offline, counts as local.
		return view == null || view.HaveControl;
	    }
	}

	public bool IsUncontrolled {
	    get {
		return view != null && view.IsUncontrolled;
	    }
	}

	public bool IsLocked {
	    get {
		return view != null && view.IsLocked;
	    }
	}

	public int RequestedViewId {
	    get {
		return requestedViewId;
	    }
	    set {
		// Assignments are ignored once a view is bound, because the bound view's Id then decides
		// the value.
		if (view == null) {
		    requestedViewId = value;
		}
	    }
	}

	public void TakeControl () {
	    if (enabled && view != null ) {
		// Control can be taken from another user only while the view is unlocked, or when nobody
		// controls it.
		if (view.IsUncontrolled || !view.IsLocked) {
		    view.Controller = MuseEventClient.LocalUserId;
		}
	    }
	}

	public void LockControl () {
	    if (enabled && view != null) {
		// Locking requires already holding control or the view being free, so one user cannot lock
		// over another's control.
		if (view.HaveControl || view.IsUncontrolled) {
		    view.Controller = MuseEventClient.LocalUserId;
		    view.Lock ();
		}
	    }
	}

	public void ReleaseControl () {
	    if (enabled && view != null) {
		if (view.HaveControl) {
		    // The lock is released before the controller is cleared to -1.
		    if (view.IsLocked) {
			view.ReleaseLock ();
		    }
		    view.Controller = -1;
		}
	    }
	}

	public void ReleaseLock () {
	    if (enabled && view != null) {
		if (view.HaveControl && view.IsLocked) {
		    view.ReleaseLock ();
		}
	    }
	}

	public void Init (MuseRemoteObjectManager mgr) {
	    if (manager == null) {
		if (mgr.IsRemotePrefab (this)) {
		    view = mgr.CreateView (remoteType);
		    if (lockOnCreate) {
			view.Lock();
		    }
		} else {
		    view = mgr.AddView (remoteType, remoteType);
		}
		Init (mgr, view);
	    }
	}

	public void Init (MuseRemoteObjectManager mgr, ObjectView view) {
	    // Only the first Init binds; later calls are ignored because manager is then set.
	    if (manager == null) {
		manager = mgr;
		this.view = view;
		requestedViewId = view.Id;
		view.onUpdateView += OnViewUpdated;
		view.onDestroyed += OnViewDestroyed;
		view.onCustomEvent += OnCustomEvent;

		if (onRemoteStart != null) {
		    onRemoteStart ();
		}
	    }
	}

	void Reset () {
	    // remoteType is taken from the current clock ticks, shifted right 8 bits, truncated to int
	    // and negated, so each reset gives a new value.
	    remoteType = -(int)(System.DateTime.Now.Ticks >> 8);
	}

	public void SendCustomEvent (MuseEvent evt) {
	    if (MyView != null) {
		// This view's Id is stamped as the event Subject before the event is sent through the
		// current game.
		evt.Subject = MyView.Id;
		MuseMultiplayerGame.Current.SendEvent (evt);
	    }
	}

	void OnCustomEvent (MuseEvent evt) {
	    if (this != null && enabled) {
		if (onCustomEvent != null) {
		    onCustomEvent (evt);
		}
	    }
	}

	void OnViewUpdated (ObjectView view) {
	    if (this != null && enabled) {
		if (onRemoteUpdate != null) {
		    onRemoteUpdate();
		}
	    }
	}

	void OnViewDestroyed (ObjectView view) {
	    if (this != null) {
		// destroyed is set before onRemoteUpdate fires, so listeners can read IsDestroyed; the
		// whole object is then hidden.
		destroyed = true;
		if (onRemoteUpdate != null) {
		    onRemoteUpdate();
		}
		gameObject.SetActiveRecursively (false);
	    }
	}

	public void RemoteDestroy() {
	    if (enabled && view != null) {
		// Destruction started here marks the view for the network and hides this object locally.
		view.MarkDestroyed ();
		destroyed = true;
		gameObject.SetActiveRecursively (false);
	    }
	}
    }
}
