// Stands in for the game platform's account service: the signed-in platform user.
using System.Collections;

namespace MelbeTix
{
	public class MuseUser
	{
		public long Id;
		public string PersonaName;
		public string AvatarUrl;
		public ArrayList Friends = new ArrayList();

		public MuseUser(long id, string personaName, string avatarUrl)
		{
			Id = id;
			PersonaName = personaName;
			AvatarUrl = avatarUrl;
		}
	}
}
