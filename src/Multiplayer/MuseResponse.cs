using UnityEngine;

namespace MelbeTix.Multiplayer
{
    /// <summary>
    /// The web server's JSON reply: {success, result}.
    /// </summary>
    public class MuseResponse
    {
        public bool Success;
        public object Result;

        /// <summary>
        /// Null for a missing or failed request.
        /// </summary>
        public static MuseResponse Handle(WWW request)
        {
            if (request == null || !request.isDone || request.error != null)
                return null;
            LitJson.JsonData reply = LitJson.JsonMapper.ToObject(request.text);
            MuseResponse response = new MuseResponse();
            response.Success = (bool)reply["success"];
            response.Result = reply["result"];
            return response;
        }
    }
}
