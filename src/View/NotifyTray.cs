/*
 * Builds the system tray icon and its context menu, and exposes some of the menu items and the
 * icon so other code can attach handlers. The auto-start item is the only one handled here: its
 * check state is read from AutoStartup and written back to it on each click. InitializeComponent
 * must run before anything else, because the public properties and the localization step read the
 * controls it creates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using EvdeZa.Util;

namespace EvdeZa.View
{
    public class NotifyTray : Control
    {
        private IContainer components;
        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem menuShowWindow;
        private ToolStripMenuItem menuExit;
        private NotifyIcon notifyIcon1;
        private ToolStripMenuItem menuAutoStart;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem menuNetworkSetting;
        private ToolStripMenuItem menuHelp;
        private ToolStripMenuItem menuAbout;
        private ToolStripMenuItem menuAutoUpdate;

        public NotifyTray()
        {
            // Creates every menu item first. The property assignments and the AutoStartup read
            // below would see nulls if they ran before this.
            this.InitializeComponent();
            MenuExit = this.menuExit;
            MenuShowWindow = this.menuShowWindow;
            MenuAutoUpdate = this.menuAutoUpdate;
            MenuAbout = this.menuAbout;
            NotifyIcon = this.notifyIcon1;
            // The check mark is read only once, at construction, so it shows the startup setting
            // as it was then.
            this.menuAutoStart.Checked = AutoStartup.HasSet();
            this.menuAutoStart.Click += MenuAutoStart_Click;

            // Menu texts are rewritten for the current thread culture. The literal texts set in
            // InitializeComponent are only what shows before this runs.
            LocalizationHelper.SetControlText(nameof(NotifyTray), this.contextMenuStrip1, System.Threading.Thread.CurrentThread.CurrentCulture);

        }

        public NotifyTray(IContainer container) : this()
        {
            container.Add(this);
        }

        public ToolStripMenuItem MenuExit { get; }

        public ToolStripMenuItem MenuShowWindow { get; }
        public ToolStripMenuItem MenuAutoUpdate { get; }

        public ToolStripMenuItem MenuAbout { get; }

        public NotifyIcon NotifyIcon { get; }

        /// <summary>
        /// CheckOnClick makes the item flip its Checked value before Click fires, so the value
        /// passed on is the new state the user just chose.
        /// </summary>
        private void MenuAutoStart_Click(object sender, EventArgs e)
        {
            AutoStartup.Set(this.menuAutoStart.Checked);
        }

        protected override void Dispose(bool disposing)
        {
            // The context menu and the NotifyIcon were created with this container, so disposing
            // it removes the icon from the tray.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(NotifyTray));
            this.contextMenuStrip1 = new ContextMenuStrip(this.components);
            this.menuShowWindow = new ToolStripMenuItem();
            this.menuNetworkSetting = new ToolStripMenuItem();
            this.menuAutoStart = new ToolStripMenuItem();
            this.toolStripSeparator1 = new ToolStripSeparator();
            this.menuHelp = new ToolStripMenuItem();
            this.menuAutoUpdate = new ToolStripMenuItem();
            this.menuAbout = new ToolStripMenuItem();
            this.menuExit = new ToolStripMenuItem();
            this.notifyIcon1 = new NotifyIcon(this.components);
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new ToolStripItem[] {
            this.menuShowWindow,
            this.menuNetworkSetting,
            this.menuAutoStart,
            this.toolStripSeparator1,
            this.menuHelp,
            this.menuExit});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new Size(125, 120);
            // 
            // menuShowWindow
            // 
            this.menuShowWindow.Name = "menuShowWindow";
            this.menuShowWindow.Size = new Size(124, 22);
            this.menuShowWindow.Text = "显示窗口";
            // 
            // menuNetworkSetting
            // 
            this.menuNetworkSetting.Name = "menuNetworkSetting";
            this.menuNetworkSetting.Size = new Size(124, 22);
            this.menuNetworkSetting.Text = "网络设置";
            this.menuNetworkSetting.Visible = false;
            // 
            // menuAutoStart
            // 
            this.menuAutoStart.CheckOnClick = true;
            this.menuAutoStart.Name = "menuAutoStart";
            this.menuAutoStart.Size = new Size(124, 22);
            this.menuAutoStart.Text = "开机启动";
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new Size(121, 6);
            // 
            // menuHelp
            // 
            this.menuHelp.DropDownItems.AddRange(new ToolStripItem[] {
            this.menuAutoUpdate,
            this.menuAbout});
            this.menuHelp.Name = "menuHelp";
            this.menuHelp.Size = new Size(124, 22);
            this.menuHelp.Text = "帮助";
            // 
            // menuAutoUpdate
            // 
            this.menuAutoUpdate.Name = "menuAutoUpdate";
            this.menuAutoUpdate.Size = new Size(100, 22);
            this.menuAutoUpdate.Text = "更新";
            // 
            // menuAbout
            // 
            this.menuAbout.Name = "menuAbout";
            this.menuAbout.Size = new Size(100, 22);
            this.menuAbout.Text = "关于";
            // 
            // menuExit
            // 
            this.menuExit.Name = "menuExit";
            this.menuExit.Size = new Size(124, 22);
            this.menuExit.Text = "退出";
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.ContextMenuStrip = this.contextMenuStrip1;
            this.notifyIcon1.Icon = (Icon)resources.GetObject("notifyIcon1.Icon");
            this.notifyIcon1.Text = "示例云客户端助手";
            this.notifyIcon1.Visible = true;
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
