/*
 * Starts the ErpServer process and the program under test once for the whole "Program" collection,
 * and gives tests the means to reach both. The constructor walks up from the test binaries to the
 * folder holding "stubs", rebuilds a fresh work directory, and copies LaunchRecorder in wherever
 * the program launches an external executable. It then starts the server and writes config.json.
 * Only after that does it run Program.Start on a dedicated STA thread, blocking until start-up
 * returns. Tests then run code on that thread through OnGui, poll with WaitFor, and talk to the
 * program through Page, a WebSocket client that pairs each reply with its request by session key.
 */
using EvdeZa.Util;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using System.Threading;
using System.Windows.Forms;
using WebSocketSharp;
using Xunit;

namespace EvdeZa.Tests
{
    /// <summary>
    /// The server stand-in and the program, started once as the README starts them: the program's own start
    /// runs on a UI thread of this process, and pages talk to it over the WebSocket.
    /// </summary>
    public sealed class ProgramFixture : IDisposable
    {
        /// <summary>
        /// BaseUrl is the server's address and the one pages log in with; HttpPort is the program's
        /// plain WebSocket port, and HttpPort + 1 is its secure port (see config.json and
        /// OpenPage).
        /// </summary>
        public const string BaseUrl = "http://127.0.0.1:5097";
        public const int HttpPort = 24687;
        public const string AuthKey = "page-key";
        private readonly Process _server;
        private readonly Thread _ui;
        private readonly string _serverDll;

        public ProgramFixture()
        {
            var repo = AppDomain.CurrentDomain.BaseDirectory;
            // The base directory ends with '/', so trimming it makes GetDirectoryName step up to
            // the parent instead of returning the same folder. If no ancestor holds "stubs",
            // GetDirectoryName ends at null and Path.Combine throws.
            while (!Directory.Exists(Path.Combine(repo, "stubs")))
            {
                repo = Path.GetDirectoryName(repo.TrimEnd('/'));
            }
            WorkDir = Path.Combine(Path.GetTempPath(), "EvdeZa.Tests");
            // Removing the previous run's directory means every upload, backup or certificate a
            // test finds there was written by this run; the copy into DrpDir also needs the empty
            // folder, since it does not overwrite.
            if (Directory.Exists(WorkDir))
            {
                Directory.Delete(WorkDir, true);
            }
            DataDir = Path.Combine(WorkDir, "erpdata");
            DrpDir = Path.Combine(WorkDir, "drp");
            BackupDir = Path.Combine(WorkDir, "backup");
            Directory.CreateDirectory(DrpDir);
            LaunchRecorder = Path.Combine(repo, "stubs", "LaunchRecorder", "bin", "Debug", "net48", "LaunchRecorder.exe");
            // config.json points DrpAppPath at DrpDir, so when the program launches hxdrp.exe it
            // runs this LaunchRecorder copy.
            File.Copy(LaunchRecorder, Path.Combine(DrpDir, "hxdrp.exe"));
            // The image viewer is looked for beside the program, which here is the test host.
            Directory.CreateDirectory(ViewerDir);
            // ViewerDir sits beside the test host, outside WorkDir, so a copy left by an earlier
            // run may still be there; hence the overwrite.
            File.Copy(LaunchRecorder, Path.Combine(ViewerDir, "Greenshot.exe"), true);

            _serverDll = Path.Combine(repo, "stubs", "ErpServer", "bin", "Debug", "net10.0", "ErpServer.dll");
            // StartServer blocks until the server answers, so the program's start meets a live
            // server.
            _server = StartServer(BaseUrl, $"--DataDir \"{DataDir}\"");

            // Written to the current directory before the UI thread starts; Port is the secure
            // WebSocket port, one above HttpPort, as OpenPage expects.
            File.WriteAllText("config.json", JsonConvert.SerializeObject(new
            {
                HttpPort,
                Port = HttpPort + 1,
                DrpAppPath = DrpDir,
                ImageState = 1,
                EnablePrintBackup = true,
                PrintBackupPath = BackupDir
            }));
            // The signal is set only after Program.Start returns, so the constructor waits for
            // start-up to finish; if Program.Start throws, it is never set and the constructor
            // keeps waiting.
            var ready = new ManualResetEventSlim();
            _ui = new Thread(() =>
            {
                Program.Start();
                ready.Set();
                while (true)
                {
                    // Run with no form pumps messages until the program exits its loop. The loop
                    // then rebuilds what that exit discarded: it sets a new MenuViewController
                    // through reflection, captures this thread's context again for OnGui, restarts
                    // the WebSocket server, and counts the exit.
                    Application.Run();
                    // The tray's exit and the update end the program's loop; it starts again for the tests that follow.
                    typeof(Program).GetProperty(nameof(Program.MenuViewController)).SetValue(null, new EvdeZa.View.MenuViewController());
                    UtilHelper.GuiContext = SynchronizationContext.Current;
                    EvdeZa.Server.WebSocketServer.Instance.Start();
                    Exits++;
                }
            });
            // WinForms and the designer and viewer controls need an STA thread; making the thread
            // a background thread keeps this endless loop from holding the test process open.
            _ui.SetApartmentState(ApartmentState.STA);
            _ui.IsBackground = true;
            _ui.Start();
            ready.Wait();
        }

        public string WorkDir { get; }

        /// <summary>
        /// How often the program's loop ended (and the program was started again).
        /// </summary>
        public int Exits { get; private set; }

        public string DataDir { get; }

        public string DrpDir { get; }

        public string BackupDir { get; }

        public string LaunchRecorder { get; }

        public static string ViewerDir => Path.Combine(Application.StartupPath, "Greenshot");

        /// <summary>
        /// Starts the server stand-in at url with its options (e.g. "--DataDir dir --LatestVersion 1.0.0.0") and waits for it.
        /// </summary>
        public Process StartServer(string url, string options)
        {
            // UseShellExecute must be false for output redirection.
            var server = Process.Start(new ProcessStartInfo("dotnet", $"\"{_serverDll}\" --urls {url} {options}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // While nothing listens, the download throws WebException, which becomes null so that
            // WaitFor retries. After 20 seconds the process is returned whether or not it
            // answered.
            WaitFor(() => { try { return new WebClient().DownloadString(url + "/GeniusUpdater/genius.json"); } catch (WebException) { return null; } });
            return server;
        }

        /// <summary>
        /// Runs on the program's UI thread and waits for it.
        /// </summary>
        public void OnGui(Action action)
        {
            Exception error = null;
            // Send runs the action synchronously on the UI thread. Any exception, including a
            // failed assertion, is caught there and thrown again on the caller's thread, so it
            // fails the test.
            UtilHelper.GuiContext.Send(_ => { try { action(); } catch (Exception e) { error = e; } }, null);
            if (error != null)
            {
                throw error;
            }
        }

        public T FindForm<T>() where T : Form
        {
            // OpenForms belongs to the UI thread, so each poll reads it through OnGui; the result
            // is null if no form of type T opens within 20 seconds.
            return WaitFor(() =>
            {
                T form = null;
                OnGui(() => form = Application.OpenForms.OfType<T>().FirstOrDefault());
                return form;
            });
        }

        /// <summary>
        /// Probes at least once and returns the first non-null result. Past the deadline it returns
        /// the last result, which may be null. With the 20-second default and 100 ms naps, that is
        /// about 200 probes.
        /// </summary>
        public static T WaitFor<T>(Func<T> probe, int seconds = 20) where T : class
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (true)
            {
                var result = probe();
                if (result != null || DateTime.Now > until)
                {
                    return result;
                }
                Thread.Sleep(100);
            }
        }

        public Page OpenPage(bool secure = false)
        {
            // The secure page uses wss on HttpPort + 1 (24688); the plain page uses ws on HttpPort
            // (24687). Both use the same path.
            return new Page(secure ? $"wss://127.0.0.1:{HttpPort + 1}/iERPGenius" : $"ws://127.0.0.1:{HttpPort}/iERPGenius");
        }

        public void Dispose()
        {
            // Kills only the server this fixture started; the UI thread, being a background
            // thread, ends with the process. ViewerDir is deleted because it lies outside WorkDir.
            _server.Kill();
            if (Directory.Exists(ViewerDir))
            {
                Directory.Delete(ViewerDir, true);
            }
        }
    }

    /// <summary>
    /// A web page's connection: it sends "Cmd:SessionKey:ArgsJson" and reads "SessionKey:ResultJson".
    /// </summary>
    public sealed class Page : IDisposable
    {
        private readonly WebSocket _socket;
        /// <summary>
        /// Filled from the socket's event thread as messages arrive; Reply takes from it on the
        /// test thread.
        /// </summary>
        private readonly BlockingCollection<string> _messages = new BlockingCollection<string>();
        /// <summary>
        /// Incremented with Interlocked so concurrent sends still get distinct keys k1, k2, and so
        /// on.
        /// </summary>
        private int _key;

        public Page(string url)
        {
            _socket = new WebSocket(url);
            if (url.StartsWith("wss"))
            {
                _socket.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
                // Accepts any server certificate, so the program's own certificate need not chain
                // to a trusted root.
                _socket.SslConfiguration.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            }
            // Subscribed before Connect so no early message is missed.
            _socket.OnMessage += (sender, e) => _messages.Add(e.Data);
            _socket.Connect();
        }

        public string Send(string command, object args, int seconds = 30)
        {
            var key = "k" + Interlocked.Increment(ref _key);
            // The third send of NeedUpdate with ToVersion 99.0, for example, goes out as
            // NeedUpdate:k3:{"ToVersion":"99.0"}.
            _socket.Send(command + ":" + key + ":" + JsonConvert.SerializeObject(args));
            return Reply(key, seconds);
        }

        /// <summary>
        /// Used for commands that open a form and reply later or not at all; the returned key can
        /// still be handed to Reply.
        /// </summary>
        public string SendOnly(string command, object args)
        {
            var key = "k" + Interlocked.Increment(ref _key);
            _socket.Send(command + ":" + key + ":" + JsonConvert.SerializeObject(args));
            return key;
        }

        public string Reply(string key, int seconds = 30)
        {
            // Messages for other keys are taken and dropped. The wait restarts with each message,
            // and null comes back once none arrives for the given seconds. Matching on "k1:" keeps
            // k1 from taking the reply for k10.
            while (_messages.TryTake(out var message, TimeSpan.FromSeconds(seconds)))
            {
                if (message.StartsWith(key + ":"))
                {
                    return message.Substring(key.Length + 1);
                }
            }
            return null;
        }

        public Page Login()
        {
            // Logs the page in with the fixture's BaseUrl and AuthKey and requires the exact
            // success reply; returning this lets a test open and log in a page in one expression.
            Assert.Equal("{\"Success\":true,\"ErrorMessage\":null}", Send("Login", new { BaseUrl = ProgramFixture.BaseUrl, AuthKey = ProgramFixture.AuthKey }));
            return this;
        }

        public void Dispose()
        {
            _socket.Close();
        }
    }

    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture>
    {
    }
}
