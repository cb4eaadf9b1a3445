/*
 * Holds identity data for users. UserData pairs a UserKey with a persona name and avatar URL and
 * raises load events when either changes. MuseUserData builds one from the signed-in MuseUser and
 * keeps the static LocalUser current. UserKey combines a universe key with a 64-bit user id and
 * supplies value equality and a mixed hash, both of which UserData reuses, so two UserData objects
 * are equal exactly when their keys match. UserDataEvent and UserDataErrorEvent carry the user to
 * handlers, and for errors also a message and an optional exception.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using MelbeTix;
using MelbeTix.Multiplayer;
using MelbeTix.Multiplayer.Unity;
using UnityEngine;

public partial class MuseUserData : UserData {

    /// <summary>
    /// This shared instance is installed as LocalUser whenever there is no signed-in user.
    /// </summary>
    static readonly MuseUserData AnonymousMuseUser = new MuseUserData(new UserKey(0, 0L));

    MuseUser backingUser;

    public MuseUserData(UserKey rawUser) : base(rawUser) {}

    /// <summary>
    /// The signed-in platform user, keyed in the Muse universe by its id.
    /// </summary>
    public MuseUserData(MuseUser user) : base(new UserKey(UserKey.MUSE_UNIVERSE_KEY, (ulong)user.Id)) {
	backingUser = user;
	PersonaName = user.PersonaName;
	AvatarUrl = user.AvatarUrl;
	IsLocalUser = true;
    }

    public ArrayList Friends {
	get {
	    // Only instances built from a MuseUser have a backing user to read.
	    return backingUser.Friends;
	}
    }

    public static void PopulateLocalUser() {
	// SolraLio.User is wrapped when present; otherwise this falls back to ClearLocalUser.
	if (SolraLio.User != null) {
	    UserData.LocalUser = new MuseUserData (SolraLio.User);
	} else {
	    ClearLocalUser ();
	}
    }

    public static void ClearLocalUser() {
	SolraLio.NullUser ();
	// The SolraLio user is cleared first, then LocalUser is pointed at the shared anonymous
	// instance.
	UserData.LocalUser = AnonymousMuseUser;
    }
   
}

public abstract class UserData : IUserData {
    private event PersonaLoadedHandler PersonaEventStorage;
    private event AvatarUrlLoadedHandler AvatarEventStorage;


    private static UserData localUser = null;
    private UserKey rawUser;
    string personaName;
    string avatarUrl;
    bool isLocalUser;

    public UserData(UserKey rawUser) {
      // Names start as null through the setters; since the fields are already null, no events
      // fire.
      this.RawUser = rawUser;
      this.PersonaName = null;
      this.AvatarUrl = null;
    }
    
    public event PersonaLoadedHandler PersonaLoaded{
	add {
	    this.PersonaEventStorage += value;
	    // A handler added after the name is already set is called at once, so late subscribers
	    // still see the load; a null or empty name waits for the setter.
	    if(this.PersonaName != null && PersonaName.Length > 0) {
		UserDataEvent ude = new UserDataEvent(this);
		value(ude);
	    }
	}
	remove {
	    this.PersonaEventStorage -= value;
	}
    }

    public event AvatarUrlLoadedHandler AvatarUrlLoaded{
	add {
	    this.AvatarEventStorage += value;
	    if(this.AvatarUrl != null && AvatarUrl.Length > 0) {
		UserDataEvent ude = new UserDataEvent(this);
		value(ude);
	    }
	}
	remove {
	    this.AvatarEventStorage -= value;
	}
    }

    private event UserLoadFailedHandler LoadFailedStorage;
    public event UserLoadFailedHandler LoadFailed {
	[MethodImpl(MethodImplOptions.Synchronized)]
	    add { LoadFailedStorage = (UserLoadFailedHandler)Delegate.Combine(LoadFailedStorage, value); }
	[MethodImpl(MethodImplOptions.Synchronized)]
	    remove { LoadFailedStorage = (UserLoadFailedHandler)Delegate.Remove(LoadFailedStorage, value); }
    }

    public static UserData LocalUser {
	get{
	    return localUser;
	}
	protected set{
	    localUser = value;
	}
    }

    public UserKey RawUser {
	get{
	    return this.rawUser;
	}
	private set{
	    this.rawUser = value;
	}
    }

    public string PersonaName {
	get{
	    return personaName;
	}
	set {
	    // PersonaLoaded is raised only on a real change; assigning an equal string again does
	    // nothing.
	    if(this.personaName == value) {
		//NOOP
	    } else {
		this.personaName = value;
		ThrowPersonaEvent();
	    }
	}
    }

    public string AvatarUrl {
	get{
	    return avatarUrl;
	}
	set {
	    // This uses the same change check as PersonaName but raises AvatarUrlLoaded.
	    if(this.avatarUrl == value) {
		//NOOP
	    } else {
		this.avatarUrl = value;
		ThrowAvatarEvent();
	    }
	}
    }

    public bool IsLocalUser {
	get{
	    return this.isLocalUser;
	}
	protected set{
	    this.isLocalUser = value;
	}
    }

    protected void ThrowPersonaEvent() {
	if(this.PersonaEventStorage != null) {
	    UserDataEvent ude = new UserDataEvent(this);
	    this.PersonaEventStorage(ude);
	}	
    }

    protected void ThrowAvatarEvent() {
	if(this.AvatarEventStorage != null) {
	    UserDataEvent ude = new UserDataEvent(this);
	    this.AvatarEventStorage(ude);
	}	
    }

    public override int GetHashCode() {
	return this.RawUser.GetHashCode();
    }

    public override bool Equals(object o) {
	// Equality rests only on RawUser, so instances of different subclasses with the same key
	// compare equal.
	return o != null && o is UserData && ((UserData)o).RawUser.Equals(this.RawUser);
    }
}

public class UserDataEvent {
    private UserData user;

    public UserDataEvent(UserData user) {
	this.User = user;
    }

    public UserData User{
	get{
	    return this.user;
	}
	protected set{
	    this.user = value;
	}
    }
}

public class UserDataErrorEvent : UserDataEvent {
    private string message;
    private Exception cause;

    public UserDataErrorEvent(UserData user, string message) : base(user)	{
	this.Message = message;
    }

    /// <summary>
    /// The exception's message is copied into Message, and WasException then reports true.
    /// </summary>
    public UserDataErrorEvent(UserData user, Exception cause) : base(user) {
	this.Cause = cause;
	this.Message = cause.Message;
    }

    public string Message {
	get {
	    return this.message;
	}
	protected set{
	    this.message = value;
	}
    }

    public Exception Cause {
	get {
	    return cause;
	}
	protected set{
	    this.cause = value;
	}
    }

    public bool WasException {
	get {
	    return this.Cause != null;
	}
    }
}

public struct UserKey {
    public const int MUSE_UNIVERSE_KEY = 0;
    public const int STEAM_UNIVERSE_KEY = 1;

    uint universeKey;
    ulong userId;

    public UserKey(uint UniverseKey, ulong UserId) {
	this.UniverseKey = UniverseKey;
	this.UserId = UserId;
    }

    /// <summary>
    /// This mask keeps the low 12 bits of the universe key.
    /// </summary>
    private static uint UNIVERSE_PROVIDER_MASK = 0x0FFF;

    public uint UniverseKey {
	get{
	    return universeKey;
	}
	private set{
	    this.universeKey = value;
	}
    }

    public uint ProviderId {
	get{
	    // For example, a universe key of 0x1001 masks to provider id 0x001, which is 1.
	    return universeKey & UNIVERSE_PROVIDER_MASK;
	}
    }

    public ulong UserId {
	get{
	    return userId;
	}
	private set{
	    this.userId = value;
	}
    }

    public override int GetHashCode() {
	// The 64-bit id is split into high and low 32-bit halves, which are mixed with the universe
	// key through rounds of subtraction, XOR and shifts. Both halves and the universe therefore
	// affect the result, which is the final c cast to int.
	uint a = this.UniverseKey;
	uint b= (uint)(this.UserId >> 32);
	uint c =(uint)this.UserId;
	a -= b; a -= c;
	a ^= (c >> 13);
	b -= c; b -= a;
	b ^= (a << 8);
	c -= a; c -= b;
	c ^= (b >> 13);
	a -= b; a -= c; 
	a ^= (c >> 12);
	b -= c; b -= a; 
	b ^= (a << 16); 
	c -= a; c -= b;
	c ^= (b >> 5);
	a -= b; a -= c;
	a ^= (c >> 3);
	b -= c; b -= a; 
	b ^= (a << 10);
	c -= a; c -= b; 
	c ^= (b >> 15);
	return (int)c;
    }

    public override bool Equals (object o) {
	// Two keys are equal when both the universe key and the user id match.
	return o != null && o is UserKey && ((UserKey)o).UniverseKey == this.UniverseKey && ((UserKey)o).UserId == this.UserId;
    }
}
