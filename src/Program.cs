/*
 * Starts the program's UI thread and keeps it running. Main turns on visual styles and calls
 * Start, then runs a message loop with no main form. Start routes UI-thread exceptions to one
 * handler and loads the settings. It applies their culture to this thread and to threads created
 * later, then builds the menu controller and keeps the UI synchronization context. Finally it maps
 * command names to handler types before starting the WebSocket server, so every command is
 * registered before any client can send one.
 */
using EvdeZa.Server;
using EvdeZa.Service;
using EvdeZa.Service.Command;
using EvdeZa.Service.Command.Report;
using EvdeZa.Util;
using EvdeZa.View;
using System;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace EvdeZa
{
    public static class Program
    {
        public static MenuViewController MenuViewController { get; private set; }

        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Start();
            // With no form passed, the loop does not end when a window closes; it runs until
            // Application.Exit is called.
            Application.Run();
        }

        /// <summary>
        /// Everything the program does before its message loop, on the UI thread.
        /// </summary>
        public static void Start()
        {
            // This must run before any window is created, since WinForms refuses to change the
            // mode afterwards; Main therefore calls Start before Application.Run.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (sender, e) => UtilHelper.HandleException(e.Exception);

            var settings = Settings.Load();
            // Every thread's, since forms are also created from the WebSocket's threads.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo(settings.Culture);
            // The default cultures only reach threads that are created later, and this thread
            // already exists, so it is set separately.
            Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = CultureInfo.DefaultThreadCurrentCulture;

            MenuViewController = new MenuViewController();
            // This is read on the UI thread after the menu controller is built. WinForms installs
            // its context on a thread when the first control there is created.
            UtilHelper.GuiContext = SynchronizationContext.Current;

            // Each string is the command name a client sends; the type given with it handles that
            // command.
            var commands = CommandManager.Instance;
            commands.RegisterCommandArgs("Login", typeof(LoginCommandHandler));
            commands.RegisterCommandArgs("NeedUpdate", typeof(NeedUpdateCommandHandler));
            commands.RegisterCommandArgs("OpenFile", typeof(OpenFileCommandHandler));
            commands.RegisterCommandArgs("EditFile", typeof(EditFileCommandHandler));
            commands.RegisterCommandArgs("SaveFile", typeof(SaveFileCommandHandler));
            commands.RegisterCommandArgs("Upload", typeof(UploadCommandHandler));
            commands.RegisterCommandArgs("BatchUpload", typeof(BatchUploadCommandHandler));
            commands.RegisterCommandArgs("OpenDrp", typeof(OpenDrpCommandHandler));
            commands.RegisterCommandArgs("PrintBill", typeof(PrintBillCommandHandler));
            commands.RegisterCommandArgs("PrintList", typeof(PrintListCommandHandler));
            commands.RegisterCommandArgs("PrintDesign", typeof(PrintDesignCommandHandler));
            commands.RegisterCommandArgs("Export", typeof(ExportCommandHandler));
            commands.RegisterCommandArgs("ExportThumb", typeof(ExportThumbCommandHandler));
            commands.RegisterCommandArgs("PrintBillToPdf", typeof(PrintBillToPdfCommandHandler));
            commands.RegisterCommandArgs("TagMaterialDownloadFile", typeof(TagMaterialDownloadFileCommandHandler));

            // A server that fails to start is only reported; the message loop still runs.
            try
            {
                WebSocketServer.Instance.Start();
            }
            catch (Exception ex)
            {
                UtilHelper.HandleException(ex);
            }
        }
    }
}
