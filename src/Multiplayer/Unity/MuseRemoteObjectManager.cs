using MelbeTix.Multiplayer.Events;
using UnityEngine;

namespace MelbeTix.Multiplayer.Unity {

    /// <summary>
    /// The scene's registry of remote objects over the game room's view pool: views for spawned
    /// prefab instances and for scene objects, and instances for the views other clients create.
    /// </summary>
    public class MuseRemoteObjectManager : MonoBehaviour {
	/// <summary>
	/// Prefabs with a MuseRemoteObject; other clients spawn them by their remoteType.
	/// </summary>
	public GameObject[] remotePrefabs = new GameObject[0];

	static MuseRemoteObjectManager instance;
	ObjectViewPool pool;
	bool initialized = false;

	public static MuseRemoteObjectManager Instance {
	    get {
		return instance;
	    }
	}

	public bool IsInitialized {
	    get {
		return initialized;
	    }
	}

	void Awake () {
	    instance = this;
	}

	public void Init (ObjectViewPool pool) {
	    // Offline the pool is null and remote objects stay disabled.
	    this.pool = pool;
	    if (pool != null) {
		pool.onAddRemoteView = OnAddRemoteView;
	    }
	    initialized = true;
	}

	public ObjectView CreateView (int type) {
	    return pool.CreateObject (type);
	}

	public ObjectView AddView (int id, int type) {
	    return pool.AddRemoteView (id, type, -1);
	}

	public bool IsRemotePrefab (MuseRemoteObject obj) {
	    return GetPrefab (obj.RemoteType) != null;
	}

	GameObject GetPrefab (int type) {
	    foreach (GameObject prefab in remotePrefabs) {
		MuseRemoteObject remote = prefab.GetComponent (typeof (MuseRemoteObject)) as MuseRemoteObject;
		if (remote != null && remote.RemoteType == type) {
		    return prefab;
		}
	    }
	    return null;
	}

	void OnAddRemoteView (ObjectView view) {
	    GameObject prefab = GetPrefab (view.ViewType);
	    if (prefab != null) {
		GameObject obj = Instantiate (prefab) as GameObject;
		MuseRemoteObject remote = obj.GetComponent (typeof (MuseRemoteObject)) as MuseRemoteObject;
		remote.Init (this, view);
	    }
	}
    }
}
