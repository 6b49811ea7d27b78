/*
 * Base for command handlers. The dispatcher fills in the WebSocket session and session key before
 * running a command, and SendResult sends a non-null result back over that session, tagged with
 * that key.
 */
using EvdeZa.Server;
using EvdeZa.Util;
using Rundong.Infrastructure;
using Rundong.Infrastructure.Logging;

namespace EvdeZa.Service
{
    public abstract class BaseCommandHandler
    {
        private ILogger _logger;
        public WebSocketSharp.Server.IWebSocketSession Session { get; internal set; }
        public ILogger Logger => _logger ?? (_logger = Logging.Factory.Create(GetType()));

        public string SessionKey { get; internal set; }

        public void SendResult(object result)
        {
            Ensure.NotNull(result, nameof(result));
            Session.SendResult(SessionKey, result);
        }
    }
}
