/*
 * Asks the server's getNextRoomId.do endpoint for a new room id for a creator, game and level.
 * Parse then reads the reply's result as an int, giving -1 when the request is null or
 * unsuccessful.
 */
using UnityEngine;

namespace MelbeTix.Multiplayer
{
    public class ScoreId
    {
        public static WWW Request(long userId, int gameId, int level)
        {
            MuseRequest req = new MuseRequest("game/getNextRoomId.do");
            req.AddField("creatorId", userId);
            req.AddField("gameId", gameId);
			req.AddField("level", level);
            return req.Send();
        }

        public static int Parse(WWW request)
        {
            MuseResponse response = MuseResponse.Handle(request);
            if (request != null && response != null && response.Success)
            {
                return int.Parse(response.Result.ToString());
            }
            else
            {
                return -1;
            }
        }
    }
}
