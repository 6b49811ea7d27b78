/*
 * Shows whether the WebSocket server runs and which ports it uses. The form subscribes to the
 * server's StateChange when it is built and redraws its label on each change, moving to the UI
 * thread first when needed. It unsubscribes on FormClosed, so the server stops calling a closed
 * form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EvdeZa.Server;
using EvdeZa.Service;
using EvdeZa.Util;

namespace EvdeZa.View
{
    /// <summary>
    /// The program's window: whether the WebSocket service runs and on which ports.
    /// </summary>
    public class MainForm : Form
    {
        private Label lblState;

        public MainForm()
        {
            InitializeComponent();
            WebSocketServer.Instance.StateChange += Server_StateChange;
            ShowState();
        }

        private void Server_StateChange(object sender, EventArgs e)
        {
            // The event can be raised from the server's threads, so a disposed form is skipped and
            // the update is marshalled to the UI thread.
            if (!IsDisposed)
            {
                this.InvokeIfRequired(ShowState);
            }
        }

        private void ShowState()
        {
            // The ws port shown is HttpPort and the wss port is Port.
            this.lblState.Text = string.Format("WebSocket服务: {0}\r\n\r\nws 端口: {1}\r\nwss 端口: {2}",
                WebSocketServer.Instance.Started ? "运行中" : "已停止", Settings.Current.HttpPort, Settings.Current.Port);
        }

        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            WebSocketServer.Instance.StateChange -= Server_StateChange;
        }

        private void InitializeComponent()
        {
            this.lblState = new Label();
            this.SuspendLayout();
            // 
            // lblState
            // 
            this.lblState.Dock = DockStyle.Fill;
            this.lblState.Name = "lblState";
            this.lblState.Padding = new Padding(20, 0, 0, 0);
            this.lblState.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // MainForm
            // 
            this.ClientSize = new Size(300, 130);
            this.Controls.Add(this.lblState);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "示例云客户端助手";
            this.FormClosed += new FormClosedEventHandler(this.MainForm_FormClosed);
            this.ResumeLayout(false);
        }
    }
}
