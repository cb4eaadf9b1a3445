/*
 * Wraps a SmartFox User together with a table of per-player values kept under short string names:
 * ready, started, has-level, icon URL, an integer id, ping and score. Typed properties read that
 * table and fall back to a default when a name is missing. SetUserState swaps the whole table for
 * the user's variables. LoadIcon is a coroutine that downloads the icon texture, and the two
 * sorters order players by seat number or by score.
 */
using System.Collections;
using SmartFoxClientAPI.Data;
using UnityEngine;

namespace MelbeTix.Multiplayer
{
	[System.Serializable]
	public class MusePlayer
	{
		public enum KickReason
		{
			None,
			Host,
			Full,
			Timeout
		}

		public const string ScoreField = "score";

		public const string StartedField = "_b";

		public const string HasLevelField = "_l";

		public const string IconField = "_i";

		public const string ReadyField = "_r";

		public const string MuseIdField = "_muid";

		public const string PingField = "ping";

		public MusePlayer(User user)
		{
			this.user = user;
			fields = new Hashtable();
			Ready = false;
			Started = false;
			playerKey = "player_" + user.GetId();
		}

		public User User
		{
			get { return user; }
			set { user = value; }
		}

		public string UserName
		{
			get { return user.GetName(); }
		}

		public int UserId
		{
			get { return user.GetId(); }
		}

		public bool HasLevel
		{
			get
			{
				return fields.Contains(HasLevelField) && ((bool)fields[HasLevelField]);
			}
			set
			{
				fields[HasLevelField] = value;
			}
		}

		public bool Ready
		{
			get
			{
				return fields.Contains(ReadyField) && ((bool)fields[ReadyField]);
			}
			set
			{
				fields[ReadyField] = value;
			}
		}

		public bool Started
		{
			get { return fields.Contains(StartedField) ? (bool)fields[StartedField] : false; }
			set { fields[StartedField] = value; }
		}

		public long MuseUserId
		{
			get
			{
				if (fields.Contains(MuseIdField))
				{
					// The id is stored as an int: the setter truncates the long, and a value of
					// any other boxed type fails the unboxing here.
					return (int)fields[MuseIdField];
				}
				else
				{
					return -1;
				}
			}
			set
			{
				fields[MuseIdField] = (int)value;
			}
		}

		public int Ping
		{
			get
			{
				if (fields.Contains(PingField))
				{
					return (int)fields[PingField];
				}
				else
				{
					return 0;
				}
			}
			set { fields[PingField] = value; }
		}

		public object this[string field]
		{
			// Missing names read as boxed 0, which lets ScorePlayerSorter treat an unscored player
			// as 0.
			get { return fields.ContainsKey(field) ? fields[field] : 0; }
			set { fields[field] = value; }
		}

		public string IconUrl
		{
			get
			{
				string url = fields[IconField] as string;
				return url == null ? string.Empty : url;
			}
			set { fields[IconField] = value; }
		}

		public Hashtable Fields
		{
			get { return fields; }
		}

		public void SetUserState(User user)
		{
			// Only the same user id, or a player with no user yet, is accepted. The local table is
			// then replaced by the user's variables, so values set here earlier no longer count.
			if (this.user == null || this.user.GetId() == user.GetId())
			{
				this.user = user;
				fields = user.GetVariables();
			}
			else
			{
				Debug.LogError("Tried to overwrite one user with another!");
			}
		}

		public IEnumerator LoadIcon()
		{
			if (IconUrl != string.Empty)
			{
				WWW request = new WWW(IconUrl);
				yield return request;

				if (request.error == null)
				{
					// The old texture is destroyed before it is replaced, and the new one is kept
					// across level loads. On a download error the old icon stays.
					if (icon != null)
						GameObject.DestroyImmediate(icon);

					icon = request.texture;
					GameObject.DontDestroyOnLoad(icon);
				}
			}
		}

		public string PlayerKey
		{
			get { return playerKey; }
		}

		public void ClearVars()
		{
			fields.Clear();
		}

		public void RemoveField(string field)
		{
			fields.Remove(field);
		}

		public override string ToString()
		{
			return string.Format("{{ Player {0} {1}({2}) Ready:{3} }}", playerNumber, user.GetName(), user.GetId(), Ready);
		}

		public Texture2D icon = null;


		public int playerNumber = -1;

		User user;

		Hashtable fields;

		string playerKey;

		const byte READY_BIT = 0;
		const byte STARTED_BIT = 1;
		const byte HAS_LEVEL_BIT = 2;
	}

	public class LobbyPlayerSorter : IComparer
	{
		public int Compare(object one, object two)
		{
			MusePlayer pOne = (MusePlayer)one;
			MusePlayer pTwo = (MusePlayer)two;

			// Sorts by ascending seat number, so an unassigned player (-1) comes first.
			return pOne.playerNumber - pTwo.playerNumber;
		}
	}

	public class ScorePlayerSorter : IComparer
	{
		public int Compare(object one, object two)
		{
			MusePlayer pOne = (MusePlayer)one;
			MusePlayer pTwo = (MusePlayer)two;

			// Sorts the highest score first; scores must be boxed ints.
			return (int)pTwo[MusePlayer.ScoreField] - (int)pOne[MusePlayer.ScoreField];
		}
	}
}
