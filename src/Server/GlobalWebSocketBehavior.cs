/*
 * Per-connection WebSocket handler shared by both local servers. Text messages go to
 * CommandManager along with this session, and any exception is shown or logged by its error level.
 */
using EvdeZa.Service;
using EvdeZa.Util.Logging;
using Rundong.Infrastructure;
using Rundong.Infrastructure.Logging;
using System;
using System.Windows.Forms;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace EvdeZa.Server
{
    public class GlobalWebSocketBehavior : WebSocketBehavior
    {
        private readonly ILogger _logger;
        public GlobalWebSocketBehavior()
        {
            _logger = Factory.Create(GetType());
        }
        protected override void OnMessage(MessageEventArgs e)
        {
            // Binary frames are ignored.
            if (e.IsText)
            {
                try
                {
                    CommandManager.Instance.ProcMessage(e.Data, this);
                }
                catch (Exception ex)
                {
                    // Warning-level errors and milder become a balloon tip with the message;
                    // anything more severe is only logged.
                    if (ex.GetErrorLevelType() <= ErrorLevelType.Warning)
                    {
                        Program.MenuViewController.ShowBalloonTip(ex.Message, ToolTipIcon.Info);
                    }
                    else
                    {
                        _logger.Error(ex);
                    }
                }
            }
        }
        protected override void OnOpen()
        {

        }
        protected override void OnClose(CloseEventArgs e)
        {
        }
        /// <summary>
        /// Socket errors are logged, never shown.
        /// </summary>
        protected override void OnError(ErrorEventArgs e)
        {
            _logger.Error(e.Exception);
        }
    }
}
