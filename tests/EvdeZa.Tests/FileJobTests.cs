/*
 * Drives the running tray program the way a web page would. Each test opens a page connection
 * through ProgramFixture, sends a command such as OpenFile, EditFile, SaveFile, Upload or OpenDrp,
 * and then checks the results: files on disk, upload.json records in the server's data dir, launch
 * logs, and the program's own windows. The program acts on its own threads, so every check waits
 * with SpinWait or ProgramFixture.WaitFor instead of reading once. Helpers find open forms on the
 * GUI thread by their text, answer them by setting DialogResult, and fill the open-file dialog
 * through its non-public fields. Dispose cancels any modal form a failed test left open.
 */
using EvdeZa.Service;
using EvdeZa.Util;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using WebSocketSharp;
using Xunit;

namespace EvdeZa.Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one after another and share the ProgramFixture, which the
    /// constructor receives, so these tests never race each other on the program's windows or
    /// settings.
    /// </summary>
    [Collection("Program")]
    public class FileJobTests : IDisposable
    {
        private readonly ProgramFixture _fixture;

        public FileJobTests(ProgramFixture fixture)
        {
            _fixture = fixture;
            // WorkFile searches this folder with Directory.GetFiles, which throws when the folder
            // does not exist.
            Directory.CreateDirectory(UtilHelper.GetWorkTempPath());
        }

        [Fact]
        public void Login_RefusedKey_ShowsTheServersMessage_AndReleasesTheClient()
        {
            using (var page = _fixture.OpenPage())
            {
                // A refused key must show the server's message and give no reply for this key. The
                // SaveFile that follows must be turned away as not logged in, and the final Login
                // shows the client can still log in afterwards.
                var key = page.SendOnly("Login", new { ProgramFixture.BaseUrl, AuthKey = "stale-key" });
                Assert.NotNull(Shown("登录失败:auth-Key无效或已过期"));
                Assert.Null(page.Reply(key, 1));
                page.SendOnly("SaveFile", new { DownloadUrl = "/Files/sample.txt", SavePath = _fixture.WorkDir, FileName = "a.txt" });
                Assert.Contains("当前客户端未登录或超时!", Answer(Shown("错误："), DialogResult.OK));
                page.Login();
            }
        }

        [Fact]
        public void OpenFile_DownloadsAnImage_ReadOnlyWhileTheViewerHasIt()
        {
            using (var page = _fixture.OpenPage().Login())
            {
                var name = Guid.NewGuid() + ".png";
                page.SendOnly("OpenFile", new { DownloadUrl = "/Files/sample.png", FileName = name });
                string file = null;
                // file is assigned inside the lambda, so after the wait it holds the found path;
                // the wait ends only once the download exists and is read-only.
                Assert.True(SpinWait.SpinUntil(() => (file = WorkFile(name)) != null && File.GetAttributes(file).HasFlag(FileAttributes.ReadOnly), 20000));
                Assert.Equal(File.ReadAllBytes(Path.Combine(_fixture.DataDir, "files", "sample.png")), File.ReadAllBytes(file));
                // The launch log holds the path in quotes, which shows the viewer was started with
                // this exact file as its argument.
                Assert.NotNull(ProgramFixture.WaitFor(() => Read(Path.Combine(ProgramFixture.ViewerDir, "launches.log"))?.Contains($"\"{file}\"") == true ? file : null));
                // Read-only is cleared again once the viewer is done with the file.
                Assert.True(SpinWait.SpinUntil(() => !File.GetAttributes(file).HasFlag(FileAttributes.ReadOnly), 20000));

                // A file that no program could open (a document, under Mono) is left writable.
                name = Guid.NewGuid() + ".txt";
                page.SendOnly("OpenFile", new { DownloadUrl = "/Files/sample.txt", FileName = name });
                Answer(Shown("Access denied"), DialogResult.OK);
                Assert.True(SpinWait.SpinUntil(() => !File.GetAttributes(WorkFile(name)).HasFlag(FileAttributes.ReadOnly), 5000));
            }
        }

        [Fact]
        public void EditFile_EachSaveUploads_AsANewVersionWhenAnsweredYes()
        {
            using (var page = _fixture.OpenPage().Login())
            {
                var name = Guid.NewGuid() + ".png";
                var key = page.SendOnly("EditFile", new { DownloadUrl = "/Files/sample.png", FileName = name, UploadUrl = "/Files/Upload?billId=7", HasVersion = true });
                var file = ProgramFixture.WaitFor(() => Read(Path.Combine(ProgramFixture.ViewerDir, "launches.log"))?.Contains(name) == true ? WorkFile(name) : null);
                Thread.Sleep(1100); // a save is seen by a later write time
                File.AppendAllText(file, "edited");
                // Answering Yes to the new-version question is what makes the stored query carry
                // saveType 2, which is checked below.
                Answer(Shown("保存为新版本?"), DialogResult.Yes);
                // Compared as an exact string, so the key order and casing of the reply are part
                // of what is tested.
                Assert.Equal("{\"Result\":\"save\",\"Success\":true,\"ErrorMessage\":null}", page.Reply(key));
                Assert.NotNull(Shown("上传" + name + "成功！"));
                var stored = Stored(name);
                Assert.Equal("7", (string)stored["Query"]["billId"]);
                Assert.Equal("2", (string)stored["Query"]["saveType"]);
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(_fixture.DataDir, (string)stored["Files"][0]["Path"])));
            }
        }

        [Fact]
        public void SaveFile_WritesIntoANewFolder_AndAFailedDownloadShowsTheErrorBox()
        {
            using (var page = _fixture.OpenPage().Login())
            {
                var dir = Path.Combine(_fixture.WorkDir, "saved", Guid.NewGuid().ToString());
                // dir does not exist yet, and the name is not ASCII, so both folder creation and
                // non-ASCII names are covered.
                page.SendOnly("SaveFile", new { DownloadUrl = "/Files/sample.txt", SavePath = dir, FileName = "样例.txt" });
                Assert.Equal(File.ReadAllText(Path.Combine(_fixture.DataDir, "files", "sample.txt")),
                    ProgramFixture.WaitFor(() => Read(Path.Combine(dir, "样例.txt"))));
                page.SendOnly("SaveFile", new { DownloadUrl = "/Files/missing.txt", SavePath = dir, FileName = "missing.txt" });
                // The server answers 404 for a missing file, and the error box must show that
                // status; no partial file may be left behind.
                Assert.Contains("404", Answer(Shown("错误："), DialogResult.OK));
                Assert.False(File.Exists(Path.Combine(dir, "missing.txt")));
            }
        }

        [Fact]
        public void Upload_TheChosenFile_AfterTheNameQuestion_RepliesTheServersAnswer()
        {
            using (var page = _fixture.OpenPage().Login())
            {
                var file = Path.Combine(_fixture.WorkDir, Guid.NewGuid() + ".txt");
                File.WriteAllText(file, "upload me");
                // The random GUID name does not match FileNameRegex, so the program must ask
                // FileNameTitle before uploading.
                var key = page.SendOnly("Upload", new { UploadUrl = "/Files/Upload?docId=9", Filter = "文本|*.txt|全部|*.*", Title = "选择附件", FileNameRegex = @"^\d+\.txt$", FileNameTitle = "文件名不是编号,继续?" });
                // Choose returns the dialog so that the Filter and Title passed in the command can
                // be checked on it.
                var dialog = Choose(file);
                Assert.Equal("文本|*.txt|全部|*.*", dialog.Filter);
                Assert.Equal("选择附件", dialog.Title);
                Answer(Shown("文件名不是编号,继续?"), DialogResult.Yes);
                var reply = JObject.Parse(page.Reply(key));
                Assert.True((bool)reply["success"]);
                Assert.Equal("9", (string)reply["result"]["Query"]["docId"]);
                Assert.Equal("upload me", File.ReadAllText(Path.Combine(_fixture.DataDir, (string)Stored(Path.GetFileName(file))["Files"][0]["Path"])));
            }
        }

        [Fact]
        public void Upload_ADrawingGoesWithItsThumbnail_OrIsRefused()
        {
            using (var page = _fixture.OpenPage().Login())
            {
                var dwg = Path.Combine(_fixture.WorkDir, Guid.NewGuid() + ".dwg");
                File.WriteAllText(dwg, "drawing");
                var key = page.SendOnly("Upload", new { UploadUrl = "/Files/Upload", Filter = "图纸|*.dwg", Title = "图纸" });
                Choose(dwg);
                // With no .emf beside the .dwg, the box names the expected thumbnail path and the
                // command gets no reply.
                Answer(Shown("未找到对应的缩略图:" + Path.ChangeExtension(dwg, "emf")), DialogResult.OK);
                Assert.Null(page.Reply(key, 1));

                File.WriteAllText(Path.ChangeExtension(dwg, "emf"), "thumbnail");
                key = page.SendOnly("Upload", new { UploadUrl = "/Files/Upload", Filter = "图纸|*.dwg", Title = "图纸" });
                Choose(dwg);
                var parts = JObject.Parse(page.Reply(key))["result"]["Files"];
                // After the .emf is written, the drawing goes as part "file" and its thumbnail as
                // a second part named "_thumb" with the file name "_thumb.emf".
                Assert.Equal(new[] { "file", "_thumb" }, parts.Select(p => (string)p["PartName"]));
                Assert.Equal(new[] { Path.GetFileName(dwg), "_thumb.emf" }, parts.Select(p => (string)p["FileName"]));
            }
        }

        [Fact]
        public void OpenDrp_StartsTheDrpProgramWithTheUser_OrTellsWhereItIsMissing()
        {
            using (var page = _fixture.OpenPage().Login())
            {
                var userId = Guid.NewGuid().ToString();
                page.SendOnly("OpenDrp", new { UserId = userId });
                var line = ProgramFixture.WaitFor(() => Read(Path.Combine(_fixture.DrpDir, "launches.log"))?.Split('\n').FirstOrDefault(l => l.Contains(userId)));
                // A launch-log line is tab-separated: the program started, the quoted user id, and
                // the folder it ran in.
                Assert.Equal(new[] { "hxdrp.exe", $"\"{userId}\"", _fixture.DrpDir }, line.Split('\t').Take(3));

                var drpPath = Settings.Current.DrpAppPath;
                // The program reads the same Settings.Current in this process, so pointing
                // DrpAppPath at a folder without the DRP program triggers the not-found message;
                // finally restores the path for later tests.
                Settings.Current.DrpAppPath = _fixture.WorkDir;
                try
                {
                    page.SendOnly("OpenDrp", new { UserId = userId });
                    Assert.NotNull(Shown("未在:" + _fixture.WorkDir + "找到云销R+程序"));
                }
                finally
                {
                    Settings.Current.DrpAppPath = drpPath;
                }
            }
        }

        [Fact]
        public void UnknownCommand_ShowsABalloon_AndAMessageNotABC_IsLogged()
        {
            using (var page = _fixture.OpenPage())
            using (var socket = new WebSocket($"ws://127.0.0.1:{ProgramFixture.HttpPort}/iERPGenius"))
            {
                page.SendOnly("Fly", new { });
                Assert.NotNull(Shown("不能识别的命名:Fly"));
                var garbage = "garbage-" + Guid.NewGuid();
                socket.Connect();
                socket.Send(garbage);
                // The invalid message is not answered on the socket; the test can only see it in
                // EvdeZa.log in the base directory.
                Assert.NotNull(ProgramFixture.WaitFor(() => Read(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EvdeZa.log"))?.Contains("无效的报文格式:" + garbage) == true ? garbage : null));
            }
        }

        // A failed test may leave a box or dialog open; it would hold up the next tests and the test host's exit.
        public void Dispose()
        {
            Form[] modal = null;
            // Application.OpenForms is read on the GUI thread through OnGui; setting DialogResult
            // through Invoke then ends each modal form's ShowDialog.
            _fixture.OnGui(() => modal = Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToArray());
            foreach (var form in modal)
            {
                form.Invoke((Action)(() => form.DialogResult = DialogResult.Cancel));
            }
        }

        // An open form (box, balloon, notification, dialog) that shows the text.
        private Form Shown(string text)
        {
            return ProgramFixture.WaitFor(() =>
            {
                Form shown = null;
                // Searches every open form on each poll, so this finds boxes, balloons and dialogs
                // alike and returns null until one shows the text.
                _fixture.OnGui(() => shown = Application.OpenForms.Cast<Form>().FirstOrDefault(f => Texts(f).Contains(text)));
                return shown;
            });
        }

        private static string Texts(Control control)
        {
            // A message box keeps its text in the non-public field msgbox_text rather than in a
            // child control, so that field is read by reflection; for other forms Field gives
            // null, which concatenates as empty.
            return control.Text + Field(control, "msgbox_text") + string.Concat(control.Controls.Cast<Control>().Select(Texts));
        }

        private static string Answer(Form box, DialogResult result)
        {
            Assert.NotNull(box);
            string text = null;
            // Runs on the box's own thread. The text is read before DialogResult closes the form,
            // so the caller can still check the text afterwards.
            box.Invoke((Action)(() =>
            {
                text = Texts(box);
                box.DialogResult = result;
            }));
            return text;
        }

        // Picks the file in the open file dialog (under Mono a form of its own) and accepts it.
        private OpenFileDialog Choose(string file)
        {
            var dialog = ProgramFixture.WaitFor(() =>
            {
                OpenFileDialog open = null;
                // The dialog's form keeps the OpenFileDialog in a non-public "owner" field; the
                // first form whose owner is an OpenFileDialog is taken.
                _fixture.OnGui(() => open = Application.OpenForms.Cast<Form>().Select(f => Field(f, "owner")).OfType<OpenFileDialog>().FirstOrDefault());
                return open;
            });
            _fixture.OnGui(() =>
            {
                ((ComboBox)Field(dialog, "fileNameComboBox")).Text = file;
                ((Button)Field(dialog, "openSaveButton")).PerformClick();
            });
            return dialog;
        }

        private static object Field(object target, string name)
        {
            // GetField with DeclaredOnly sees only fields declared on that exact type, and private
            // fields of a base class are not returned through a derived type, so each base type is
            // tried in turn.
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    return field.GetValue(target);
                }
            }
            return null;
        }

        private static string WorkFile(string name)
        {
            // Searches subfolders as well and gives null until the file appears, so it can be
            // polled.
            return Directory.GetFiles(UtilHelper.GetWorkTempPath(), name, SearchOption.AllDirectories).FirstOrDefault();
        }

        private JObject Stored(string fileName)
        {
            // Scans every upload.json under uploads and takes the first one that lists a part with
            // this file name, waiting until such a record exists.
            return ProgramFixture.WaitFor(() => Directory.GetFiles(Path.Combine(_fixture.DataDir, "uploads"), "upload.json", SearchOption.AllDirectories)
                .Select(Read).Where(json => json != null).Select(JObject.Parse)
                .FirstOrDefault(stored => stored["Files"].Any(f => (string)f["FileName"] == fileName)));
        }

        private static string Read(string path)
        {
            try
            {
                // Shared for writing, so that the program's own log writes never fail on it.
                using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (IOException)
            {
                // FileNotFoundException and DirectoryNotFoundException are both IOExceptions, so a
                // file that is missing, or briefly locked, reads as null and polling simply tries
                // again.
                return null;
            }
        }
    }
}
