/*
 * Holds one multiplayer event and converts it to and from a compact big-endian byte layout. The
 * event is a subject id, an action id, a scope, a valid time, a 64-bit flag set and a list of
 * typed fields keyed by integer id. The Set and Get methods edit and read the field list, and each
 * Set method, property setter and copy or remove call marks the event dirty. Encode writes the
 * header, flags and fields, patches the total length into the header and caches the bytes until
 * the next change. Decode reads the same layout back, rebuilding fields through the Set methods,
 * and the nested Field subclasses each write their own value in network order.
 */
using System.IO;
using System;
using System.Collections;
using System.Net;
using System.Text;
using MelbeTix.Util;

namespace MelbeTix.Multiplayer.Events
{
	/// <summary>
	/// Event that contains fields
	/// </summary>
	public partial class MuseEvent
	{
		/// <summary>
		/// Written as the first two bytes of every encoding; Decode throws when the value it reads
		/// differs.
		/// </summary>
		private const short ProtocolVersion = 1;
		
		/// <summary>
		/// UTF-8 without a byte order mark that throws on invalid bytes, used for string values and
		/// by every reader and writer here.
		/// </summary>
		private static Encoding stringEncoding = new UTF8Encoding(false, true);
		/// <summary>
		/// One buffer shared by every event through the parameterless Encode; each encoding
		/// truncates it first and copies the result out with ToArray, so the next call can reuse
		/// it.
		/// </summary>
		private static MemoryStream encodeBuffer = new MemoryStream(2048);
		
		/// <summary>
		/// Protocol version
		/// </summary>
		private short version;
		/// <summary>
		/// Length in bytes
		/// </summary>
		private short length;
		/// <summary>
		/// Message scope
		/// </summary>
		private Scope eventScope;
		
		/// <summary>
		/// Bytes of the last Encode or of the array given to Decode, returned as they are while
		/// dirty is false.
		/// </summary>
		private byte[] data = new byte[0];
		private bool dirty;
		private int subjectId;
		private int actionId;
		private int validTime;
		/// <summary>
		/// Bit set of up to 64 flags, indexed by SetFlag and GetFlag and written as one
		/// variable-length integer.
		/// </summary>
		private long flags;
		
		
		/// <summary>
		/// Field objects in the order they were added, which is also their order on the wire.
		/// </summary>
		private ArrayList fields = new ArrayList();

		/// <summary>
		/// Action ids of the object view events, as SystemEvents numbers them.
		/// </summary>
		public const int Update = SystemEvents.UpdateViewAction;
		public const int ConfirmUpdate = SystemEvents.ConfirmUpdateViewAction;
		public const int Timer = SystemEvents.TimerAction;
		public const int RequestIds = SystemEvents.RequestIdsAction;

		public MuseEvent(int subject, int action):this(subject, action, Scope.Broadcast)
		{
			
		}
		
		public MuseEvent(int subject, int action, Scope scope)
		{
			version = ProtocolVersion;
			length = 0;
			subjectId = subject;
			actionId= action;
			eventScope = scope;
			// data starts as an empty array rather than null, so only this flag makes the first
			// Encode build the bytes.
			dirty = true;
			flags = 0;
			fields = new ArrayList();
		}
		
		/// <summary>
		/// Constructor to clone a event.
		/// </summary>
		public MuseEvent(MuseEvent other)
		{
			version = other.version;
			length = other.length;
			dirty = other.dirty;
			// The cached array is shared, but Encode builds a new array instead of writing into
			// the old one, so re-encoding either event leaves the other's bytes as they were.
			data = other.data;
			subjectId = other.subjectId;
			actionId = other.actionId;
			validTime = other.validTime;
			eventScope = other.eventScope;
			flags = other.flags;
			// The list and its field objects are copied, so a later Set on either event leaves the
			// other as it was.
			fields = new ArrayList(other.fields);
			for(int i=0;i<fields.Count;i++)
				fields[i] = ((Field)fields[i]).Clone();
		}
		
		/// <summary>
		/// Message invokation being sent
		/// </summary>
		public int Action
		{
			// Every setter marks the event dirty so the next Encode rebuilds the cached bytes.
			set{
				dirty = true;
				this.actionId = value;
			}
			get{
				return actionId;
			}
		}
		
		/// <summary>
		/// Subject of the message. Should be some indicator of type and ID
		/// </summary>
		public int Subject 
		{
			set {
				dirty = true;
				this.subjectId = value;
			}
			get {
				return this.subjectId;
			}
		}
		
		/// <summary>
		/// Get or sets the validity time at the first received server, or the local
		/// time if this is used for local messages.
		/// Is usually adjusted respect to server time.
		/// </summary>
		public int ValidTime {
			get {
				return validTime;
			}
			set {
				dirty = true;
				this.validTime = value;
			}
		}
		
		/// <summary>
		/// Sets a integer field on the event
		/// </summary>
		/// <param name="fieldId"></param>
		/// <param name="valu"></param>
		public void SetInteger(int fieldId, long valu)
		{
			dirty = true;
			// Only fields of the same type match, so a field with this id but another type stays
			// and a second one is appended; GetField returns the first match, so a getter may then
			// find the other type and return its default.
			for(int i=0;i<fields.Count;i++)
				if (fields[i] is IntField) {
					IntField intField = (IntField)fields[i];
					if (intField.id == fieldId) {
						// Changed in place, so an event holding the same object through
						// CopyFieldFrom sees the new value too.
						intField.data = valu;
						return;
					}
			}
			fields.Add(new IntField(fieldId, valu));
		}
		
		/// <summary>
		/// Sets a float field on the event
		/// </summary>
		public void SetFloat(int fieldId, float valu)
		{
			dirty = true;
			for(int i=0;i<fields.Count;i++)
				if (fields[i] is FloatField) {
					FloatField floatField = (FloatField)fields[i];
					if (floatField.id == fieldId) {
						floatField.data = valu;
						return;
					}
			}
			fields.Add(new FloatField(fieldId, valu));
		}
		
		/// <summary>
		/// Sets a vector field on the event
		/// </summary>
		public void SetVector(int fieldId, MelbeTix.Util.VectorFloat valu)
		{
			dirty = true;
			for(int i=0;i<fields.Count;i++)
				if (fields[i] is VectorField) {
					VectorField vectorField = (VectorField)fields[i];
					if (vectorField.id == fieldId) {
						vectorField.data = valu;
						return;
					}
			}
			fields.Add(new VectorField(fieldId, valu));
		}
		
		/// <summary>
		/// Sets a string field on the event
		/// </summary>
		public void SetString(int fieldId, string valu)
		{
			dirty = true;
			for(int i=0;i<fields.Count;i++)
				if (fields[i] is StringField) {
					StringField sf = (StringField)fields[i];
					if (sf.id == fieldId) {
						sf.data = valu;
						return;
					}
				}
			fields.Add(new StringField(fieldId, valu));
		}
		
		public void SetFlag(byte flag, bool valu)
		{
			dirty = true;
			// The flag is a bit index: flag 3 gives mask 8. A shift on a long uses only the low
			// six bits of its count, so 64 acts as 0.
			long mask = ((long)1)<<flag;
			if (valu) {
				flags |= mask;
			} else {
				flags &= ~mask;
			}
		}
		
		public bool IsField(int id)
		{
			// Matches the id whatever the field's type.
			for(int i=0;i<fields.Count;i++) {
				Field fld = (Field)fields[i];
				if (fld.id == id) {
					return true;
				}
			}
			return false;
		}
		
		internal ArrayList GetFields()
		{
			return fields;
		}
		
		internal void CopyFieldFrom(int fieldId, MuseEvent other)
		{
			RemoveField(fieldId);
			// The other event's Field object itself is added, not a clone, so both events then
			// hold the same instance; it goes to the end of the list, which moves its place on the
			// wire.
			fields.Add(other.GetField(fieldId));
			this.dirty = true;
		}
		
		internal void CopyFlagsFrom(MuseEvent other)
		{
			// Replaces the whole flag set instead of merging bits.
			flags = other.flags;
			this.dirty = true;
		}
		
		internal void RemoveField(int id)
		{
			int fieldIndex = -1;
			for(int i=0;i<fields.Count;i++) {
				// With no break, the last field with this id is the one removed, and only that
				// one.
				if (((Field)fields[i]).id == id) {
					fieldIndex = i;
				}
			}
			if (fieldIndex >= 0) {
				fields.RemoveAt(fieldIndex);
			}
			// Marked dirty even when no field had this id.
			dirty = true;
		}
		
		internal Field GetField(int id)
		{
			for(int i=0;i<fields.Count;i++) {
				Field fld = (Field)fields[i];
				if (fld.id == id) {
					return fld;
				}
			}
			return null;
		}

		
		#region Get
		public long GetInteger(int fieldId)
		{
			Field field = GetField(fieldId);
			// Returns 0 both when the id is missing and when the first field with that id has
			// another type.
			if (field is IntField) {
				return ((IntField)field).data;
			}
			return 0;
		}
		
		public VectorFloat GetVector(int fieldId)
		{
			Field field = GetField(fieldId);
			if (field is VectorField) {
				return ((VectorField)field).data;
			}
			return new VectorFloat(0,0,0);
		}
		
		public float GetFloat(int fieldId)
		{
			Field field = GetField(fieldId);
			if (field is FloatField) {
				return ((FloatField)field).data;
			}
			return 0;
		}
		
		public string GetString(int fieldId)
		{
			Field field = GetField(fieldId);
			if (field is StringField) {
				return ((StringField)field).data;
			}
			return String.Empty;
		}
		
		public bool GetFlag(byte flag)
		{
			return (flags & (((long)1)<<flag)) != 0;
		}
		
		public override string ToString()
		{
			// For example, subject 5, action 7, broadcast, valid time 1200 and one int field 3 set
			// to 42 gives "[MuseEvent(1): 5 7 Broadcast @1200 (3 => 42)]".
			return string.Format("[MuseEvent({0}): {1} {2} {3} @{4} ({5})]", version, subjectId, actionId, eventScope, validTime, FieldsOneLine());
		}
		
		public string FieldsOneLine()
		{
			return FieldsJoined(", ");
		}
		
		public string FieldsToString()
		{
			return FieldsJoined(Environment.NewLine);
		}
		
		private string FieldsJoined(string separator)
		{
			string[] lines = new string[fields.Count];
			for(int i=0;i<fields.Count;i++)
				lines[i] = fields[i].ToString();
			return string.Join(separator, lines);
		}
		#endregion
		
		#region Encode

		public byte[] Encode()
		{
			return Encode(MuseEvent.encodeBuffer);
		}
		
		public byte[] Encode(MemoryStream buffer)
		{
			// Without a change, the cached array is returned and the buffer is left untouched.
			if (dirty || data == null) {
				// The writer is not disposed, since disposing it would close the buffer it wraps.
				BinaryWriter writer = new BinaryWriter(buffer, stringEncoding);
				// Truncating a MemoryStream to zero also moves its position back to the start, so
				// writing begins at offset 0.
				buffer.SetLength(0);
				// The fixed header is version 2 bytes, length 2, subject 4, action 4, scope 1 and
				// valid time 4, all big-endian: 17 bytes, followed by the flags and the field
				// count as variable-length integers.
				WriteInt(writer, version);
				long lengthPosition = buffer.Position;				
				WriteInt(writer, length); // Leave 2 bytes in the end as placeholder
				WriteInt(writer, subjectId);
				WriteInt(writer, actionId);
				writer.Write((byte)eventScope);
				WriteInt(writer, validTime);
				VariableLengthInt.Write(writer,flags);
				VariableLengthInt.Write(writer, fields.Count);
				for(int i=0;i<fields.Count;i++) {
					Field fld = (Field)fields[i];
					fld.WriteHeader(writer);
					fld.WriteData(writer);
				}
				// ToArray copies only the written bytes, so length counts the whole message, its
				// own header included.
				data = buffer.ToArray();
				length = (short)(data.Length);
				// The high byte first, as WriteInt puts every short on the wire.
				data[lengthPosition++] = (byte)(length>>8);
				data[lengthPosition++] = (byte)(length);
				dirty = false;
			}
			return data;
		}
		#endregion
		
		#region Decode

		public static MuseEvent Decode(byte[] data)
		{
			MuseEvent ev = Decode(new MemoryStream(data));
			// The Set calls made while decoding leave the event dirty; clearing the flag and
			// keeping the received array makes Encode return exactly those bytes until the event
			// changes.
			ev.dirty = false;
			ev.data = data;
			return ev;
		}
		
		public static MuseEvent Decode(Stream data)
		{
			BinaryReader reader = new BinaryReader(data, MuseEvent.stringEncoding);
			short vrsn = ReadInt16(reader);
			if (vrsn != ProtocolVersion) {
				throw new Exception(string.Format("Event protocol version ({0}) doesn't match system version ({1})", vrsn, ProtocolVersion));
			}
			short len = ReadInt16(reader);
			int sub = ReadInt32(reader);
			int act = ReadInt32(reader);
			Scope scope = (Scope)(byte)reader.Read();
			// Fields are then added with the same Set methods that callers use.
			MuseEvent msg = new MuseEvent(sub, act, scope);
			msg.length = len;
			msg.validTime = ReadInt32(reader);
			msg.flags = VariableLengthInt.Read(reader);
			// Each field is its id as a variable-length integer, a type byte, then a value whose
			// size depends on the type.
			int numFields = (int)VariableLengthInt.Read(reader);
			for(int i=0;i<numFields;i++) {
				int fieldId = (int)VariableLengthInt.Read(reader);
				FieldType fieldType = (FieldType)reader.ReadByte();
				switch(fieldType) {
					case FieldType.Vint: {
						long valu = VariableLengthInt.Read(reader);
						// A repeated id of the same type overwrites the earlier value, so the last
						// one read wins.
						msg.SetInteger(fieldId, valu);
					}
					break;
					case FieldType.Float: {
						byte[] floatBytes = reader.ReadBytes(4);
						msg.SetFloat(fieldId, BytesToFloat(floatBytes, 0));
					}
					break;
					case FieldType.Bytes:
					break;
					case FieldType.String: {
						// A 2-byte big-endian byte count, then that many UTF-8 bytes, as
						// StringField.WriteData writes them.
						short strLen = ReadInt16(reader);
						byte[] strBytes = reader.ReadBytes(strLen);
						string strVal = stringEncoding.GetString(strBytes);
						msg.SetString(fieldId, strVal);
						break;
					}
					case FieldType.Vector: {
						// x, y and z as three big-endian floats, 12 bytes in all.
						byte[] vecData = reader.ReadBytes(12);
						VectorFloat vf = new VectorFloat(BytesToFloat(vecData, 0), BytesToFloat(vecData, 4), BytesToFloat(vecData, 8));
						msg.SetVector(fieldId, vf);
						break;
					}
				}
			}
			return msg;
		}
		
		/// <summary>
		/// Written as the byte after each field id; Decode chooses how to read the value from it.
		/// </summary>
		internal enum FieldType:byte
		{
			Undefined = 0,
			Bytes = 1,
			Float = 2,
			Vint = 3,
			String = 4,
			Vector = 5
		}
		
		/// <summary>
		/// Written as one byte after the action id. The upper-case names are aliases with the same
		/// values, so neither ToString nor the wire can tell TO_ALL from TO_OWNER.
		/// </summary>
		public enum Scope:byte
		{
			Server = 0,
			Broadcast = 1,
			TO_SERVER = Server,
			// Broadcast in the room; the owner takes the confirmation.
			TO_ALL = Broadcast,
			TO_OWNER = Broadcast
		}
		
		internal abstract class Field {
			public Field()
			{
				// -1 marks a field with no id; each subclass shown uses the id constructor
				// instead.
				this.id = -1;
			}
			
			public Field(int i)
			{
				this.id = i;
			}
			
			public int id;
			public FieldType type;
			
			/// <summary>
			/// Writes type, length and id of field.
			/// </summary>
			public void WriteHeader(BinaryWriter writer)
			{
				// Only the id and the type byte are written here; where a value needs a length,
				// the subclass's WriteData writes it.
				VariableLengthInt.Write(writer, id);
				writer.Write((byte)type);
			}
			
			public abstract void WriteData(BinaryWriter writer);
			
			public Field Clone()
			{
				// A shallow copy: id, type and the subclass's data field are copied member by
				// member.
				return (Field)MemberwiseClone();
			}
		}
		
		internal class IntField:Field
		{
			public long data;
			
			public IntField(int id, long val):base(id)
			{
				this.data = val;
				type = FieldType.Vint;
			}
			
			public override void WriteData(BinaryWriter writer)
			{
				VariableLengthInt.Write(writer, data);
			}
			public override string ToString()
			{
				return id+" => "+data;
			}
		}
		
		internal class VectorField:Field
		{

			
			public VectorFloat data;
			
			public VectorField(int id, VectorFloat val):base(id)
			{
				this.data = val;
				type = FieldType.Vector;
			}
			
			public override void WriteData(BinaryWriter writer)
			{
				// Each component as 4 big-endian bytes, read back in the same order by Decode.
				writer.Write(FloatToBytes(data.x));
				writer.Write(FloatToBytes(data.y));
				writer.Write(FloatToBytes(data.z));
			}
			
			public override string ToString()
			{
				return id+" => "+data;
			}
		}
		
		internal class FloatField:Field
		{
			public float data;
			
			public FloatField(int id, float val):base(id)
			{
				this.data = val;
				type = FieldType.Float;
			}
			
			public override void WriteData(BinaryWriter writer)
			{
				writer.Write(FloatToBytes(data));
			}
			
			public override string ToString()
			{
				return id+" => "+data;
			}
		}
		
		internal class StringField:Field
		{
			public string data;
			
			public StringField(int id, string val):base(id)
			{
				this.data = val;
				type = FieldType.String;
			}
			
			public override void WriteData(BinaryWriter writer)
			{
				// The prefix counts encoded bytes, not characters, since UTF-8 may use several
				// bytes for one character.
				WriteInt(writer, (short)(stringEncoding.GetByteCount(data)));
				writer.Write(stringEncoding.GetBytes(data));
			}
			
			public override string ToString()
			{
				return id+" => "+data;
			}
		}
		
		#endregion
		
		#region Byte utils	
		
		private static byte[] FloatToBytes(float f)
		{
			// On a little-endian host 1.0f gives bytes 00 00 80 3F; the int swapped to network
			// order is rewritten low byte first, giving 3F 80 00 00, big-endian.
			byte[] data = BitConverter.GetBytes(f);
			int net = IPAddress.HostToNetworkOrder(BitConverter.ToInt32(data, 0));
			data[3] = (byte)((net>>24)&0xFF);
			data[2] = (byte)((net>>16)&0xFF);
			data[1] = (byte)((net>>8)&0xFF);
			data[0] = (byte)(net&0xFF);
			return data;
		}
		
		private static float BytesToFloat(byte[] data, int position)
		{
			int	x = BitConverter.ToInt32(data, position);
			int y = IPAddress.NetworkToHostOrder(x);
			// Reassigning the parameter replaces only the local reference, so the caller's array
			// keeps its bytes.
			data = BitConverter.GetBytes(y);
			return BitConverter.ToSingle(data, 0);
		}
		
		private static void WriteInt(BinaryWriter writer, int val)
		{
			// The overload is chosen by the argument's static type: a short writes 2 bytes, an int
			// 4, a long 8, so a cast to short at a call site changes the size on the wire.
			writer.Write(IPAddress.HostToNetworkOrder(val));
		}
		
		private static void WriteInt(BinaryWriter writer, long val)
		{
			writer.Write(IPAddress.HostToNetworkOrder(val));
		}
		
		private static void WriteInt(BinaryWriter writer, short val)
		{
			writer.Write(IPAddress.HostToNetworkOrder(val));
		}
		
		private static short ReadInt16(BinaryReader reader)
		{
			return IPAddress.NetworkToHostOrder(reader.ReadInt16());
		}
		
		private static int ReadInt32(BinaryReader reader)
		{
			return IPAddress.NetworkToHostOrder(reader.ReadInt32());
		}
		
		private static long ReadInt64(BinaryReader reader)
		{
			return IPAddress.NetworkToHostOrder(reader.ReadInt64());
		}
		#endregion
	}
}
