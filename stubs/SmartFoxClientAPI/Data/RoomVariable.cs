// Replaces the SmartFoxServer 1.x .NET client API (SmartFoxClientAPI): a room variable to send.
using System;

namespace SmartFoxClientAPI.Data
{
    public class RoomVariable
    {
        string name;
        object value;
        bool isPrivate;
        bool isPersistent;

        public RoomVariable(string name, object value, bool isPrivate, bool isPersistent)
        {
            this.name = name;
            this.value = value;
            this.isPrivate = isPrivate;
            this.isPersistent = isPersistent;
        }

        public string GetName()
        {
            return name;
        }

        public object GetValue()
        {
            return value;
        }
    }
}
