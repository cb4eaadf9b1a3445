/// <summary>
/// Describes a user's data: the raw key, persona name, avatar URL and whether this is the local
/// user, with events for a loaded persona, a loaded avatar URL and a failed load.
/// </summary>
public delegate void AvatarUrlLoadedHandler(UserDataEvent ev);

public interface IUserData {
    event PersonaLoadedHandler PersonaLoaded;
    event AvatarUrlLoadedHandler AvatarUrlLoaded;
    event UserLoadFailedHandler LoadFailed;

    UserKey RawUser {
        get;
    }
    string PersonaName {
        get;
    }
    string AvatarUrl {
        get;
    }
    bool IsLocalUser {
        get;
    }
}

public delegate void PersonaLoadedHandler(UserDataEvent ev);
public delegate void UserLoadFailedHandler(UserDataErrorEvent ev);
