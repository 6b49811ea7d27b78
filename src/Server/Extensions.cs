/*
 * Sends a command result back over a WebSocket session as text tagged with the caller's session
 * key.
 */
using Rundong.Infrastructure;
using WebSocketSharp.Server;
using Newtonsoft.Json;

namespace EvdeZa.Server
{
    public static class Extensions
    {
        public static void SendResult(this IWebSocketSession session, string sessionKey, object result)
        {
            Ensure.NotNull(result, nameof(result));
            string resultStr;
            if (result is string text)
            {
                resultStr = text;
            }
            else
            {
                resultStr = JsonConvert.SerializeObject(result);
            }
            // The frame is key, colon, payload: key k1 with {ok:true} sends k1:{"ok":true}, while
            // string results go unquoted.
            session.Context.WebSocket.Send(sessionKey + ":" + resultStr);
        }
    }
}
