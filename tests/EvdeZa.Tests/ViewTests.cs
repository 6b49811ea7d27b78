/*
 * Drives the running program's WinForms views from xUnit tests through the shared ProgramFixture.
 * A page sends commands over the socket, the test finds the window that opens, acts on it on the
 * UI thread, then checks the reply, the stored files or the log. Helpers reach non-public members
 * by reflection: the tray field, the grid's protected event handlers and the message box's text
 * field. Find, Box and Wait poll until a window or condition appears, because posted actions run
 * later on the UI thread. Dispose clears leftover windows after each test.
 */
using EvdeZa.Server;
using EvdeZa.Util;
using EvdeZa.View;
using EvdeZa.Report;
using EvdeZa.View.Upload;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace EvdeZa.Tests
{
    /// <summary>
    /// All classes in the "Program" collection share one running program, and xUnit runs them one
    /// after another, so only one test touches the tray and forms at a time.
    /// </summary>
    [Collection("Program")]
    public class ViewTests : IDisposable
    {
        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Parameters for BatchUpload; the first test expects "b.jpg.txt" to be rejected and
        /// "C.PNG" accepted, so the check goes by the last extension without regard to case.
        /// </summary>
        private static readonly object Batch = new { UploadUrl = "/Files/Upload", AllowFileExt = "jpg|png" };
        private readonly ProgramFixture _fixture;

        public ViewTests(ProgramFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void BatchUpload_AddsAllowedFiles_RemovesCheckedOrAll_AndCancelAsksFirst()
        {
            // Each file lands in a fresh folder under WorkDir, and its content holds its own path,
            // so every file's content differs.
            var files = Files("a.jpg", "b.jpg.txt", "C.PNG");
            using (var page = _fixture.OpenPage().Login())
            {
                // The first request gets no reply while its window is open, so its key is kept and
                // a second BatchUpload is refused at once.
                var key = page.SendOnly("BatchUpload", Batch);
                var form = _fixture.FindForm<UploadForm>();
                Assert.Equal("{\"Success\":false,\"ErrorMessage\":\"一次只能执行一个上传操作\"}", page.Send("BatchUpload", Batch));

                Drop(form, files);
                // The rejected file's full path is named in the warning, and answering OK lets the
                // other two files be added.
                var warning = Box("提示:");
                Assert.Equal("文件名：" + files[1] + ",\r\n只允许上传:jpg|png", BoxText(warning));
                Answer(warning, DialogResult.OK);
                // Drop is posted rather than run directly, so the list is polled until both
                // allowed files appear.
                Wait(() => form.UploadList.Count == 2);
                _fixture.OnGui(() =>
                {
                    Assert.Equal(new[] { "a.jpg", "C.PNG" }, form.UploadList.Select(m => m.FileName));
                    var grid = form.Controls.OfType<DataGridView>().Single();
                    grid.Refresh();
                    // Row -1 is the header row: a click in the middle of column 0's header through
                    // the protected handler checks every row.
                    var cell = grid.GetCellDisplayRectangle(0, -1, false);
                    typeof(DataGridView).GetMethod("OnColumnHeaderMouseClick", Hidden).Invoke(grid, new object[]
                        { new DataGridViewCellMouseEventArgs(0, -1, cell.Width / 2, cell.Height / 2, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)) });
                    Assert.All(grid.Rows.Cast<DataGridViewRow>(), row => Assert.Equal(true, row.Cells[0].Value));
                    // Unchecking C.PNG leaves only a.jpg checked, so btnRemove drops a.jpg and
                    // keeps C.PNG.
                    grid.Rows[1].Cells[0].Value = false;
                    Button(form, "btnRemove").PerformClick();
                    Assert.Equal(new[] { "C.PNG" }, form.UploadList.Select(m => m.FileName));
                    Button(form, "btnRemoveAll").PerformClick();
                    Assert.Empty(form.UploadList);
                });

                // A fresh file that is not uploaded makes closing ask for confirmation.
                Drop(form, files[0]);
                Wait(() => form.UploadList.Count == 1);
                Post(() => Button(form, "btnClose").PerformClick());
                Answer(Box("请确认:"), DialogResult.Cancel);
                // After Cancel the window stays open and the pending BatchUpload still has no
                // reply.
                Assert.Null(page.Reply(key, 1));
                Post(() => Button(form, "btnClose").PerformClick());
                var ask = Box("请确认:");
                Assert.Equal("有文件未上传,是否确定取消?", BoxText(ask));
                Answer(ask, DialogResult.OK);
                // OK on the confirmation ends the request with "true" and disposes the window.
                Assert.Equal("true", page.Reply(key));
                Wait(() => form.IsDisposed);
            }
        }

        [Fact]
        public void BatchUpload_Confirm_UploadsEachFileWithItsFields_RepliesTrueAndCloses()
        {
            var files = Files("a.jpg", "b.png");
            var uploads = Path.Combine(_fixture.DataDir, "uploads");
            // Upload folders that exist beforehand are snapshotted, so Except finds only the
            // folders this test creates.
            var before = Directory.GetDirectories(uploads);
            using (var page = _fixture.OpenPage().Login())
            {
                var key = page.SendOnly("BatchUpload", Batch);
                var form = _fixture.FindForm<UploadForm>();
                Drop(form, files);
                Wait(() => form.UploadList.Count == 2);
                Post(() => Button(form, "btnConfirm").PerformClick());
                Assert.Equal("true", page.Reply(key));
                Wait(() => form.IsDisposed);
                // After confirming, every item carries the uploaded status.
                Assert.All(form.UploadList, m => Assert.Equal("已上传", m.Status));
            }
            var stored = Directory.GetDirectories(uploads).Except(before)
                .Select(dir => JObject.Parse(File.ReadAllText(Path.Combine(dir, "upload.json")))).OrderBy(u => (string)u["Fields"]["FileName"]).ToList();
            // The fields are FileName, FileExt with its dot, and an empty Description, hence the
            // trailing space in "a.jpg .jpg ".
            Assert.Equal(new[] { "a.jpg .jpg ", "b.png .png " }, stored.Select(u => $"{u["Fields"]["FileName"]} {u["Fields"]["FileExt"]} {u["Fields"]["Description"]}"));
            // The stored file path is relative to DataDir, and its content must equal the dropped
            // source file's.
            Assert.Equal(files.Select(File.ReadAllText), stored.Select(u => File.ReadAllText(Path.Combine(_fixture.DataDir, (string)u["Files"][0]["Path"]))));
        }

        [Fact]
        public void Tray_ShowWindow_ReflectsTheServiceStoppingAndStarting()
        {
            Post(() => Item(Tray, "menuShowWindow").PerformClick());
            var window = _fixture.FindForm<MainForm>();
            // The main window's first control shows the service state and ports; reading it on the
            // UI thread gives its current text.
            string State() => Gui(() => window.Controls[0].Text);
            // The wss port is always one above the ws port.
            Assert.Equal($"WebSocket服务: 运行中\r\n\r\nws 端口: {ProgramFixture.HttpPort}\r\nwss 端口: {ProgramFixture.HttpPort + 1}", State());
            try
            {
                _fixture.OnGui(WebSocketServer.Instance.Stop);
                Assert.StartsWith("WebSocket服务: 已停止", State());
            }
            finally
            {
                // Restarting in finally keeps the service running for later tests even when an
                // assert fails.
                _fixture.OnGui(WebSocketServer.Instance.Start);
            }
            Assert.StartsWith("WebSocket服务: 运行中", State());
            _fixture.OnGui(window.Close);
        }

        [Fact]
        public void Tray_AutoStart_TogglesTheSetting_WhichANewTrayReadsBack()
        {
            var was = AutoStartup.HasSet();
            _fixture.OnGui(() => Item(Tray, "menuAutoStart").PerformClick());
            try
            {
                Assert.Equal(!was, AutoStartup.HasSet());
                // A newly built tray reads the setting at construction, so its item's Checked
                // shows the stored value, not the old tray's state.
                _fixture.OnGui(() => Assert.Equal(!was, NewTray(tray => Item(tray, "menuAutoStart").Checked)));
            }
            finally
            {
                // A second click toggles the setting back to its value before the test.
                _fixture.OnGui(() => Item(Tray, "menuAutoStart").PerformClick());
            }
        }

        [Fact]
        public void Tray_About_ShowsNameAndVersion()
        {
            Post(() => Item(Tray, "menuAbout").PerformClick());
            var box = Box("关于");
            Assert.Equal("示例云客户端助手\r\n版本: " + typeof(Program).Assembly.GetName().Version, BoxText(box));
            Answer(box, DialogResult.OK);
        }

        [Fact]
        public void Tray_Update_SaysUpToDate_OrStartsTheUpdaterWithTheNewVersionAndExits()
        {
            var url = "http://127.0.0.1:" + FreePort();
            using (var server = _fixture.StartServer(url, $"--LatestVersion 1.0.0.0 --DataDir \"{Path.Combine(_fixture.WorkDir, "erpdata-latest")}\""))
            using (var page = _fixture.OpenPage())
            {
                try
                {
                    Assert.Equal("{\"Success\":true,\"ErrorMessage\":null}", page.Send("Login", new { BaseUrl = url, ProgramFixture.AuthKey }));
                    Post(() => Item(Tray, "menuAutoUpdate").PerformClick());
                    Balloon("当前已是最新版本");
                }
                finally
                {
                    // Killing it in finally keeps the extra server from outliving the test.
                    server.Kill();
                }
            }
            using (var page = _fixture.OpenPage())
            {
                // Logging back in to the fixture's own server makes the next check find version
                // 1.0.1.0.
                page.Login();
            }

            // The exit count and the launch record together show that the updater started and the
            // program exited.
            var exits = _fixture.Exits;
            var launches = Path.Combine(Application.StartupPath, "launches.log");
            var directory = Environment.CurrentDirectory;
            // The program runs from its own folder, where Mono looks for the updater it starts.
            Environment.CurrentDirectory = Application.StartupPath;
            try
            {
                Post(() => Item(Tray, "menuAutoUpdate").PerformClick());
                Wait(() => _fixture.Exits > exits && File.Exists(launches));
                // The launch record begins with the updater's name and the quoted new version,
                // separated by tabs.
                Assert.StartsWith("EvdeZaUpdater.exe\t\"1.0.1.0\"\t", File.ReadAllText(launches));
            }
            finally
            {
                Environment.CurrentDirectory = directory;
                // The update leaves the log, the updater and an Update folder in the startup
                // folder; removing them keeps later runs clean.
                File.Delete(launches);
                File.Delete(Path.Combine(Application.StartupPath, "EvdeZaUpdater.exe"));
                Directory.Delete(Path.Combine(Application.StartupPath, "Update"), true);
            }
        }

        [Fact]
        public void Tray_Exit_StopsTheServiceAndEndsTheProgram()
        {
            var exits = _fixture.Exits;
            var tray = Tray;
            var states = new List<bool>();
            // Each StateChange records whether the service is started at that moment.
            EventHandler record = (s, e) => states.Add(WebSocketServer.Instance.Started);
            WebSocketServer.Instance.StateChange += record;
            try
            {
                Post(() => Item(tray, "menuExit").PerformClick());
                Wait(() => _fixture.Exits > exits);
            }
            finally
            {
                WebSocketServer.Instance.StateChange -= record;
            }
            // The first recorded change must be a stop, showing Exit stops the service before the
            // program ends.
            Assert.False(states[0]);
            Assert.True(tray.IsDisposed);
        }

        [Fact]
        public void Localization_EnglishTranslatesTheTrayMenuAndTheDesigner_ChineseKeepsTheirTexts()
        {
            // Menu texts are read in a fixed order, so they can be compared with the expected
            // arrays.
            string[] MenuTexts(NotifyTray tray) => new[] { "menuShowWindow", "menuAutoStart", "menuAutoUpdate", "menuAbout", "menuExit" }.Select(name => Item(tray, name).Text).ToArray();
            Assert.Equal(new[] { "显示窗口", "开机启动", "更新", "关于", "退出" }, MenuTexts(Tray));
            using (var page = _fixture.OpenPage().Login())
            {
                Assert.Equal(new[] { "报表设计", "保存", "生成字段" }, DesignerTexts(page));
                var configured = CultureInfo.DefaultThreadCurrentCulture;
                // As the start sets it for config.json's Culture "en".
                CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("en");
                try
                {
                    // The existing tray keeps texts built under the earlier culture, so a new tray
                    // is built to see the English ones.
                    Assert.Equal(new[] { "Show window", "Start with system", "Update", "About", "Exit" }, Gui(() => NewTray(MenuTexts)));
                    // DesignerTexts opens a new designer each call, so it picks up the current
                    // culture.
                    Assert.Equal(new[] { "Report design", "Save", "Add fields" }, DesignerTexts(page));
                }
                finally
                {
                    CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = configured;
                }
            }
        }

        // A refused login's message as a balloon tip is FileJobTests'; any other error of a command's background task is logged.
        [Fact]
        public void CommandError_InTheBackgroundTask_IsLogged()
        {
            // Only log text written after this length is searched, so older errors cannot satisfy
            // the wait.
            var logged = Log().Length;
            using (var page = _fixture.OpenPage())
            {
                // Nothing listens on a free port, so the login's request fails with
                // HttpRequestException in the background task.
                page.SendOnly("Login", new { BaseUrl = "http://127.0.0.1:" + FreePort(), ProgramFixture.AuthKey });
                Wait(() => Log().Substring(logged).Contains("ERROR EvdeZa.Logging System.Net.Http.HttpRequestException"));
                // A working login is restored before the page is disposed.
                page.Login();
            }
        }

        // A failed test may leave a box or the upload window open; it would hold up the next tests.
        public void Dispose()
        {
            // Setting DialogResult on a modal form closes it, which releases any test step waiting
            // on the box.
            _fixture.OnGui(() => Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList().ForEach(box => box.DialogResult = DialogResult.Cancel));
            _fixture.OnGui(() => Application.OpenForms.OfType<UploadForm>().ToList().ForEach(form => form.Close()));
        }

        /// <summary>
        /// The whole log is read on each call; OpenOrCreate makes a missing log read as empty.
        /// </summary>
        private static string Log()
        {
            // Shared for writing, as the program keeps appending.
            using (var reader = new StreamReader(new FileStream(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EvdeZa.log"), FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        private string[] DesignerTexts(Page page)
        {
            // A fixed style id and name are sent; the designer window that opens supplies its
            // caption and two button texts.
            page.SendOnly("PrintDesign", new { ReportStyleId = "a22ee9b6-29e5-4edc-abe1-e5a9449f2124", ReportStyleName = "销售订单" });
            var designer = _fixture.FindForm<PrintDesignForm>();
            return Gui(() =>
            {
                var texts = new[] { designer.Text, Button(designer, "buttonSave").Text, Button(designer, "buttonGenField").Text };
                // The designer is closed on the UI thread, so the next call finds a new window.
                designer.Close();
                return texts;
            });
        }

        /// <summary>
        /// The tray is reached through a private field of the controller that Program holds.
        /// </summary>
        private static NotifyTray Tray => (NotifyTray)typeof(MenuViewController).GetField("_notifyTray", Hidden).GetValue(Program.MenuViewController);

        private static ToolStripMenuItem Item(NotifyTray tray, string name) => Items(tray.NotifyIcon.ContextMenuStrip.Items).First(item => item.Name == name);

        /// <summary>
        /// Depth-first, with each item listed before its sub-items, so names are found at any
        /// depth; items that are not menu items are skipped.
        /// </summary>
        private static IEnumerable<ToolStripMenuItem> Items(ToolStripItemCollection items) => items.OfType<ToolStripMenuItem>().SelectMany(item => Items(item.DropDownItems).Prepend(item));

        /// <summary>
        /// Searches nested controls and takes the first match; no match throws.
        /// </summary>
        private static Button Button(Form form, string name) => (Button)form.Controls.Find(name, true)[0];

        // A tray as a restarted program makes it (on the UI thread).
        private static T NewTray<T>(Func<NotifyTray, T> read)
        {
            using (var tray = new NotifyTray())
            {
                // Hiding the icon keeps a second icon from showing, and the using block disposes
                // the tray after the read.
                tray.NotifyIcon.Visible = false;
                return read(tray);
            }
        }

        // On the UI thread without waiting, for actions that open a modal box.
        private static void Post(Action action) => UtilHelper.GuiContext.Post(_ => action(), null);

        /// <summary>
        /// A true condition maps to "" and a false one to null, so the assert fails when WaitFor
        /// returns null.
        /// </summary>
        private static void Wait(Func<bool> condition) => Assert.NotNull(ProgramFixture.WaitFor(() => condition() ? "" : null));

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port; it is read and released, so nothing listens
            // there afterwards.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private string[] Files(params string[] names)
        {
            var dir = Directory.CreateDirectory(Path.Combine(_fixture.WorkDir, Guid.NewGuid().ToString("N"))).FullName;
            return names.Select(name => Path.Combine(dir, name)).Select(path => { File.WriteAllText(path, "内容 " + path); return path; }).ToArray();
        }

        // Drops files on the upload grid as the explorer does.
        private static void Drop(UploadForm form, params string[] files) => Post(() =>
        {
            var grid = form.Controls.OfType<DataGridView>().Single();
            // OnDragDrop is protected, so it is invoked by reflection with a FileDrop DataObject
            // that holds the paths.
            typeof(DataGridView).GetMethod("OnDragDrop", Hidden).Invoke(grid, new object[]
            {
                new DragEventArgs(new DataObject(DataFormats.FileDrop, files), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy)
            });
        });

        private T Gui<T>(Func<T> func)
        {
            // OnGui returns only after func has run, so result holds its value when read.
            var result = default(T);
            _fixture.OnGui(() => result = func());
            return result;
        }

        /// <summary>
        /// Polls the open forms on the UI thread until one matches.
        /// </summary>
        private Form Find(Func<Form, bool> match) => ProgramFixture.WaitFor(() => Gui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(match)));

        /// <summary>
        /// Message boxes are found by their type name and caption; IsAssignableFrom fails when
        /// nothing was found.
        /// </summary>
        private Form Box(string caption) => Assert.IsAssignableFrom<Form>(Find(f => f.GetType().Name == "MessageBoxForm" && f.Text == caption));

        /// <summary>
        /// The message text is read from the box's private field.
        /// </summary>
        private static string BoxText(Form box) => (string)box.GetType().GetField("msgbox_text", Hidden).GetValue(box);

        /// <summary>
        /// Setting DialogResult closes the modal box with that answer.
        /// </summary>
        private void Answer(Form box, DialogResult result) => _fixture.OnGui(() => box.DialogResult = result);

        /// <summary>
        /// Waits for the balloon with that text and closes it, so it cannot match a later Balloon
        /// call.
        /// </summary>
        private void Balloon(string text) => _fixture.OnGui(Assert.IsAssignableFrom<Form>(Find(f => f.GetType().Name == "BalloonWindow" && f.Text == text)).Close);
    }
}
