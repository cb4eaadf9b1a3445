/*
 * Checks how user data is built from the signed-in user, how handlers that subscribe late are
 * raised at once and raised again only on changes, and how UserKey equality and hashing depend on
 * both of its fields.
 */
using MelbeTix;
using Xunit;

public class UserDataTests
{
	[Fact]
	public void TheSignedInUserIsTheLocalUserWithItsFriends()
	{
		MuseUser user = SolraLio.SignIn("friendly");
		user.Friends.Add("pal");
		// PopulateLocalUser copies the signed-in user, along with its friends, into
		// UserData.LocalUser.
		MuseUserData.PopulateLocalUser();

		MuseUserData local = (MuseUserData)UserData.LocalUser;
		Assert.True(local.IsLocalUser);
		Assert.Equal("friendly", local.PersonaName);
		Assert.Equal(user.AvatarUrl, local.AvatarUrl);
		Assert.Equal((ulong)user.Id, local.RawUser.UserId);
		Assert.Equal(new object[] { "pal" }, local.Friends.ToArray());

		MuseUserData.ClearLocalUser();
		Assert.Null(SolraLio.User);
		// After ClearLocalUser there is no signed-in user, and LocalUser has id 0 and is not
		// local.
		Assert.Equal(0UL, UserData.LocalUser.RawUser.UserId);
		Assert.False(UserData.LocalUser.IsLocalUser);
	}

	[Fact]
	public void LateSubscribersAreServedAtOnceAndOnlyChangesAreRaised()
	{
		MuseUserData data = new MuseUserData(new MuseUser(7, "ann", "http://127.0.0.1/a.png"));
		int persona = 0, avatar = 0;
		data.PersonaLoaded += e => persona++;
		data.AvatarUrlLoaded += e => { avatar++; Assert.Same(data, e.User); };
		// Each handler is called once when it subscribes, because the name and avatar are already
		// known.
		Assert.Equal(1, persona);
		Assert.Equal(1, avatar);

		data.PersonaName = "ann";
		data.AvatarUrl = "http://127.0.0.1/b.png";
		// Setting the same name raises nothing, while a new avatar address raises the avatar event
		// a second time.
		Assert.Equal(1, persona);
		Assert.Equal(2, avatar);

		MuseUserData unnamed = new MuseUserData(new UserKey(0, 1));
		unnamed.PersonaLoaded += e => persona++;
		// A user built from a key alone has no name, so subscribing raises nothing.
		Assert.Equal(1, persona);
		// Equality goes by id, so the same id with another name counts as equal.
		Assert.Equal(data, new MuseUserData(new MuseUser(7, "other", null)));
	}

	[Fact]
	public void UserKeysAreEqualByUniverseAndIdAndHashAlike()
	{
		UserKey a = new UserKey(0x1001, 5);
		Assert.Equal(1u, a.ProviderId);
		Assert.Equal(new UserKey(0x1001, 5), a);
		Assert.Equal(new UserKey(0x1001, 5).GetHashCode(), a.GetHashCode());
		Assert.NotEqual(new UserKey(0x1002, 5), a);
		// Shifting the id 5 left by 32 bits must change both equality and the hash, so the upper
		// bits count.
		Assert.NotEqual(new UserKey(0x1001, 5UL << 32), a);
		Assert.NotEqual(new UserKey(0x1001, 5UL << 32).GetHashCode(), a.GetHashCode());
	}
}
