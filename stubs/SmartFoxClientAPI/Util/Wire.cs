// Replaces the SmartFoxServer 1.x .NET client API (SmartFoxClientAPI): wire helpers shared with the game server stand-in.
using System;
using System.Collections;
using System.IO;
using System.Text;
using LitJson;

namespace SmartFoxClientAPI.Util
{
    /// <summary>
    /// The wire format: one JSON object per line (UTF-8, ended by '\n').
    /// </summary>
    public static class Wire
    {
        static readonly Encoding utf8 = new UTF8Encoding(false);

        /// <summary>
        /// Converts a value to JSON: null, string, bool, numbers, IDictionary (object),
        /// any other IEnumerable (array, e.g. string[] or ArrayList); anything else as its text.
        /// </summary>
        public static JsonData ToJson(object value)
        {
            if (value == null)
            {
                return null;
            }
            if (value is JsonData)
            {
                return (JsonData)value;
            }
            if (value is string)
            {
                return new JsonData((string)value);
            }
            if (value is bool)
            {
                return new JsonData((bool)value);
            }
            if (value is int || value is short || value is byte || value is sbyte || value is ushort)
            {
                return new JsonData(Convert.ToInt32(value));
            }
            if (value is long || value is uint || value is ulong)
            {
                return new JsonData(Convert.ToInt64(value));
            }
            if (value is double || value is float || value is decimal)
            {
                return new JsonData(Convert.ToDouble(value));
            }
            if (value is IDictionary)
            {
                JsonData obj = NewObject();
                foreach (DictionaryEntry entry in (IDictionary)value)
                {
                    obj[entry.Key.ToString()] = ToJson(entry.Value);
                }
                return obj;
            }
            if (value is IEnumerable)
            {
                JsonData arr = NewArray();
                foreach (object item in (IEnumerable)value)
                {
                    arr.Add(ToJson(item));
                }
                return arr;
            }
            return new JsonData(value.ToString());
        }

        /// <summary>
        /// Converts JSON back to plain values: null, string, bool, int, long, double,
        /// ArrayList (array) or Hashtable (object).
        /// </summary>
        public static object ToValue(JsonData data)
        {
            if (data == null)
            {
                return null;
            }
            if (data.IsString)
            {
                return (string)data;
            }
            if (data.IsBoolean)
            {
                return (bool)data;
            }
            if (data.IsInt)
            {
                return (int)data;
            }
            if (data.IsLong)
            {
                return (long)data;
            }
            if (data.IsDouble)
            {
                return (double)data;
            }
            if (data.IsArray)
            {
                ArrayList list = new ArrayList();
                for (int i = 0; i < data.Count; i++)
                {
                    list.Add(ToValue(data[i]));
                }
                return list;
            }
            if (data.IsObject)
            {
                Hashtable table = new Hashtable();
                foreach (string key in data.Keys)
                {
                    table[key] = ToValue(data[key]);
                }
                return table;
            }
            return null;
        }

        public static JsonData NewObject()
        {
            JsonData obj = new JsonData();
            obj.SetJsonType(JsonType.Object);
            return obj;
        }

        public static JsonData NewArray()
        {
            JsonData arr = new JsonData();
            arr.SetJsonType(JsonType.Array);
            return arr;
        }

        /// <summary>
        /// Parses one line; null when it is not a JSON object.
        /// </summary>
        public static JsonData Parse(string line)
        {
            try
            {
                JsonData data = JsonMapper.ToObject(line);
                return (data != null && data.IsObject) ? data : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes one message as a line.
        /// </summary>
        public static void WriteLine(Stream stream, JsonData message)
        {
            byte[] bytes = utf8.GetBytes(message.ToJson() + "\n");
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        /// <summary>
        /// A member of a message, or null when absent.
        /// </summary>
        public static JsonData Get(JsonData message, string key)
        {
            if (message == null || !message.IsObject || !message.ContainsKey(key))
            {
                return null;
            }
            return message[key];
        }

        public static string GetString(JsonData message, string key)
        {
            JsonData data = Get(message, key);
            return data == null ? null : (data.IsString ? (string)data : data.ToString());
        }

        public static int GetInt(JsonData message, string key, int fallback)
        {
            JsonData data = Get(message, key);
            if (data == null)
            {
                return fallback;
            }
            if (data.IsInt)
            {
                return (int)data;
            }
            if (data.IsLong)
            {
                return (int)(long)data;
            }
            if (data.IsDouble)
            {
                return (int)(double)data;
            }
            int parsed;
            if (data.IsString && int.TryParse((string)data, out parsed))
            {
                return parsed;
            }
            return fallback;
        }

        public static bool GetBool(JsonData message, string key)
        {
            JsonData data = Get(message, key);
            return data != null && data.IsBoolean && (bool)data;
        }
    }
}
