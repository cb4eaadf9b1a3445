/*
 * Mirrors a server game room as a lobby. Owner, key, level and the quick, private and in-game
 * flags are pulled from the Room's variables by ApplyRoomChanges, or from a dictionary by
 * SetRoomState, and pushed back as RoomVariables by GetVariables. The channel, which is also the
 * room name, is "game_" plus the key, as IsLobby checks. New keys come from the clock, and
 * NextLobby builds the follow-on lobby from a key saved by UpdateNextLobby. LobbyRelevanceComparer
 * orders lobbies by when each was last marked.
 */
using System;
using System.Collections;

using SmartFoxClientAPI.Data;
using SmartFoxClientAPI.Util;
using Room = SmartFoxClientAPI.Data.Room;
using MelbeTix.Multiplayer.Events;

using Log = MelbeTix.Util.Log;

namespace MelbeTix.Multiplayer
{
	[Serializable]
	public class MuseLobby
	{
		/// <summary>
		/// Starts a lobby with a key taken from the clock. inGame keeps its field default of true,
		/// so Open stays false; with no room attached, openSlots is also 0.
		/// </summary>
		public MuseLobby(long oid, string oname, int slots)
		{
			ownerName = oname;
			uniqueKey = int.Parse(MuseLobby.Unique());
			channel = "game_" + uniqueKey;
			isNew = true;
			SetDefaultName();
		}

		/// <summary>
		/// Builds a lobby with a known key and level, as NextLobby does, and clears inGame.
		/// </summary>
		public MuseLobby(long oid, string oname, int slots, int key, int level)
		{
			ownerName = oname;
			uniqueKey = key;
			channel = "game_" + uniqueKey;
			isNew = true;
			this.level = level;
			this.inGame = false;
			SetDefaultName();
		}

		public static bool IsLobby(Room room)
		{
			return room.GetName().StartsWith("game_");
		}

		public MuseLobby(Room room)
		{
			this.channel = room.GetName();
			isNew = false;
			InitializeState(room);
		}

		public int openSlots
		{
			get
			{
				if (room == null) return 0;
				return room.GetMaxUsers() - room.GetUserCount();
			}
		}

		public int RoomId
		{
			get { return room != null ? room.GetId() : -1; }
		}

		/// <summary>
		/// Reads a stored RoomVariable's value, or boxed 0 when the name is absent. Writes are
		/// refused for names starting with '_', which this class uses for its own fields. "bgn",
		/// "scr", "t" and "n" have no underscore, so they can be set here, though GetVariables
		/// rewrites them from the fields.
		/// </summary>
		public object this[string field]
		{
			get { return variables.ContainsKey(field) ? ((RoomVariable)variables[field]).GetValue() : 0; }
			set
			{
				if (field[0] != '_')
					SetVariable(field, value);
				else
					Log.Error("MuseLobby: Variable names beginning with '_' are reserved for system use.");
			}
		}

		public bool Open
		{
			get { return openSlots > 0 && !inGame; }
		}

		public void SetDefaultName()
		{
			lobbyName = string.Format("{0}'s Game", ownerName);
		}

		/// <summary>
		/// Marks every tracked name as changed so that ApplyRoomChanges pulls each one from the
		/// room.
		/// </summary>
		public void InitializeState(Room room)
		{
			Hashtable vars = new Hashtable();

			vars[LevelField] = true;
			vars[UniqueKeyField] = true;
			vars[NameField] = true;
			vars[QuickField] = true;
			vars[PrivateField] = true;
			vars[InGameField] = true;
			vars[GameBegunField] = true;
			vars[ScoreIdField] = true;
			vars[TimerField] = true;
			vars[NextLobbyField] = true;
			vars[UserCountField] = true;

			ApplyRoomChanges(room, vars);
		}

		public void ApplyRoomChanges(Room room, Hashtable changed)
		{
			try
			{
				// Only the first room passed in is kept; later calls read values from that stored
				// room, not from the one given.
				if (this.room == null) this.room = room;

				// Each Update helper takes the room's value only when the name is in changed with
				// a non-null entry and the room has that variable. A failed cast jumps to the
				// catch, which leaves every later field unchanged.
				level = UpdateInt(level, LevelField, changed);
				uniqueKey = UpdateInt(uniqueKey, UniqueKeyField, changed);
				ownerName = UpdateString(ownerName, NameField, changed);
				isQuick = UpdateBool(isQuick, QuickField, changed);
				isPrivate = UpdateBool(isPrivate, PrivateField, changed);
				inGame = UpdateBool(inGame, InGameField, changed);
				begun = UpdateBool(begun, GameBegunField, changed);
				scoringId = UpdateInt(scoringId, ScoreIdField, changed);
				nextLobby = UpdateInt(nextLobby, NextLobbyField, changed);

				// The timer travels as whole hundredths: 12.345 becomes 1234 and comes back as
				// 12.34, so even an unchanged timer is cut to two decimals here.
				int newTimer = UpdateInt((int)(timer * 100), TimerField, changed);
				timer = newTimer * 0.01f;

				SetDefaultName();
			}
			catch (Exception e)
			{
				Log.Error("Invalid room data: " + e.Message);
			}
		}

		public void SetRoomState(IDictionary newValues)
		{
			level = (int)GetValue(LevelField, newValues, level);
			uniqueKey = (int)GetValue(UniqueKeyField, newValues, uniqueKey);
			ownerName = (string)GetValue(NameField, newValues, ownerName);
			isQuick = (bool)GetValue(QuickField, newValues, isQuick);
			isPrivate = (bool)GetValue(PrivateField, newValues, isPrivate);
			inGame = (bool)GetValue(InGameField, newValues, inGame);

			// Needs a room attached, because the room's current user count is read as the
			// fallback.
			int userCount = (int)GetValue(UserCountField, newValues, room.GetUserCount());
			room.SetUserCount(userCount);

			SetDefaultName();
		}

		private object GetValue(string key, IDictionary vars, object deflt)
		{
			// If the value's in the dictionary, use it.  Otherwise, stick with the default value we were given.
			if (vars.Contains(key))
			{
				return vars[key];
			}
			else
			{
				return deflt;
			}
		}

		private int UpdateInt(int field, string name, Hashtable changes)
		{
			if (changes.Contains(name) && changes[name] != null && room.GetVariable(name) != null)
			{
				// The variable must hold a boxed double; flooring turns 3.7 into 3.
				return (int)Math.Floor((double)room.GetVariable(name));
			}
			return field;
		}

		private string UpdateString(string field, string name, Hashtable changes)
		{
			if (changes.Contains(name) && changes[name] != null && room.GetVariable(name) != null)
			{
				return (string)room.GetVariable(name);
			}
			return field;
		}

		private bool UpdateBool(bool field, string name, Hashtable changes)
		{
			if (changes.Contains(name) && changes[name] != null && room.GetVariable(name) != null)
			{
				return (bool)room.GetVariable(name);
			}
			return field;
		}

		void SetVariable(string field, object val)
		{
			variables[field] = new RoomVariable(field, val, false, true);
		}

		public void SetRoomVariable(RoomVariable var)
		{
			if (var != null)
			{
				variables[var.GetName()] = var;
			}
		}

		public ArrayList GetVariables()
		{
			SetVariable(NameField, ownerName);
			SetVariable(UniqueKeyField, uniqueKey);
			SetVariable(LevelField, level);
			SetVariable(QuickField, isQuick);
			SetVariable(PrivateField, isPrivate);
			SetVariable(InGameField, inGame);
			SetVariable(GameBegunField, begun);
			SetVariable(TimerField, (int)(timer * 100));
			SetVariable(ScoreIdField, scoringId);
			SetVariable(NextLobbyField, nextLobby);

			// Holds the fields written above plus any custom variables set through the indexer or
			// SetRoomVariable.
			return new ArrayList(variables.Values);
		}
		
		public void UpdateNextLobby()
		{
			nextLobby = int.Parse(MuseLobby.Unique());
		}

		public MuseLobby NextLobby(int slots)
		{
			return new MuseLobby(-1L, ownerName, slots, nextLobby, level);
		}

		private static string Unique()
		{
			// Ticks are 100 ns. Shifting left 16 and then right 32 keeps bits 16 to 47, so the
			// value fits an int for int.Parse and changes once every 65536 ticks, about 6.5 ms.
			long time = System.DateTime.Now.Ticks << 16;
			time >>= 32;

			return time.ToString();
		}

		public void MarkRelevant()
		{
			relevantTime = MuseEventClient.EstimatedServerTime;
		}

		public int GetRelevance()
		{
			return relevantTime;
		}

		public string ownerName;
		public int uniqueKey;
		public int nextLobby;
		public string channel;
		public string lobbyName;
		public bool isNew;
		public bool isQuick;
		public bool isPrivate;
		public int level;
		public bool inGame = true;
		public int scoringId = -1;
		public bool begun;
		public float timer;
		public Room room;
		private int relevantTime;

		private Hashtable variables = new Hashtable();

		private const string NameField = "_lnm";
		private const string UniqueKeyField = "_unq";
		private const string QuickField = "_qk";
		private const string LevelField = "_lvl";
		private const string InGameField = "_in";
		private const string GameBegunField = "bgn";
		private const string PrivateField = "_pvt";
		private const string UserCountField = "_uc";
		private const string ScoreIdField = "scr";
		private const string TimerField = "t";
		private const string NextLobbyField = "n";
		private const byte IN_GAME_BIT = 0;
		private const byte GAME_BEGAN_BIT = 1;
		private const byte QUICK_BIT = 2;
		private const byte PRIVATE_BIT = 3;
	}

	public class LobbyRelevanceComparer : IComparer
	{
		public int Compare(object first, object second)
		{
			if (first == second || first == null || second == null)
				return 0;

			if (!(first is MuseLobby) || !(second is MuseLobby))
			{
				return 0;
			}

			MuseLobby one = (MuseLobby)first;
			MuseLobby two = (MuseLobby)second;
			// The larger relevance sorts first, so the most recently marked lobby leads. Nulls,
			// the same object and non-lobbies compare equal.
			return two.GetRelevance() - one.GetRelevance();
		}
	}
}
