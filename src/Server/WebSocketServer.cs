/*
 * Runs the local WebSocket endpoint on two loopback servers, plain HTTP on
 * Settings.Current.HttpPort and TLS on Settings.Current.Port, both serving GlobalWebSocketBehavior
 * at the same path. Start fetches and unpacks the certificate zip when it is missing, checks
 * expiry, and refuses to start when a port is taken. Expiry found at start, in the loaded
 * certificate or on the timer deletes the certificate files and restarts, which downloads them
 * again. StateChange is raised after each completed Start and each Stop.
 */
using EvdeZa.Service;
using EvdeZa.View;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using WebSocketSharp.Server;

namespace EvdeZa.Server
{
    public class WebSocketServer
    {
        /// <summary>
        /// Single shared instance; the private constructor keeps it the only one.
        /// </summary>
        public static readonly WebSocketServer Instance = new WebSocketServer();
        private HttpServer _httpServer;
        private HttpServer _httpsServer;
        private const string encryptionPrivateKey = "<encryption-private-key>";
        private string _certFilePath;
        private readonly string _urlPath = "/iERPGenius";
        private WebSocketServer()
        {
            Started = false;
        }
        public bool Started { get; private set; }
        public EventHandler StateChange { get; set; }
        public string CertFilePath
        {
            // Resolved once from the startup folder and the CertFilePath app setting, then cached.
            get => _certFilePath ?? (_certFilePath = Path.Combine(Application.StartupPath, System.Configuration.ConfigurationManager.AppSettings["CertFilePath"]));
        }
        public string CertFilePfxPath => Path.Combine(CertFilePath, "ldycert.pfx");
        public string CertFileCfgPath => Path.Combine(CertFilePath, "ldycert.json");
        public string CertFileZipPath => Path.Combine(CertFilePath, "ldycert.zip");
        private Timer Timer { get; set; }
        /// <summary>
        /// Nulling both servers forces Start to build fresh ones, so the certificate is loaded
        /// again rather than reused.
        /// </summary>
        public void ReStart()
        {
            Stop();
            _httpServer = null;
            _httpsServer = null;
            Start();
        }
        public void Start()
        {
            if (!File.Exists(CertFileZipPath))
            {
                DownLoadCert();
            }
            // Expired settings clear the files, and ReStart runs Start again, which finds no zip
            // and downloads a new one; if that one is also expired, CheckCertExpired throws and
            // the cycle ends.
            if (IsExpired())
            {
                ClearCert();
                ReStart();
                return;
            }
            var port = Settings.Current.HttpPort;
            var httpsPort = Settings.Current.Port;
            // A server is rebuilt only when missing or when its port setting changed. A busy port
            // shows a notice and returns before either server starts, leaving Started false.
            if (_httpServer == null || _httpServer.Port != port)
            {
                if (CheckIfPortInUse(port))
                {
                    var notify = new Notification(string.Format("端口:{0}正在使用！\r\n服务启动失败.", port), null, 2, AnimationMethod.Slide, AnimationDirection.Up);
                    notify.Show();
                    return;
                }
                _httpServer = new HttpServer(IPAddress.Loopback, port, false);
                _httpServer.AddWebSocketService<GlobalWebSocketBehavior>(_urlPath);
            }
            if (_httpsServer == null || _httpsServer.Port != httpsPort)
            {
                if (CheckIfPortInUse(httpsPort))
                {
                    var notify = new Notification(string.Format("端口:{0}正在使用！\r\n服务启动失败.", httpsPort), null, 2, AnimationMethod.Slide, AnimationDirection.Up);
                    notify.Show();
                    return;
                }
                _httpsServer = new HttpServer(IPAddress.Loopback, httpsPort, true);
                var password = new SecureString();
                // The password from the JSON settings is copied into a read-only SecureString to
                // open the pfx.
                foreach (var c in JsonConvert.DeserializeObject<CertConfig>(File.ReadAllText(CertFileCfgPath)).PassWord)
                {
                    password.AppendChar(c);
                }
                password.MakeReadOnly();
                _httpsServer.SslConfiguration.ServerCertificate = new X509Certificate2(CertFilePfxPath, password);
                // The certificate's own end date is checked too, so a pfx that ends before the
                // JSON date also triggers a new download.
                if (_httpsServer.SslConfiguration.ServerCertificate.NotAfter < DateTime.Now)
                {
                    _httpsServer.SslConfiguration.ServerCertificate.Dispose();
                    ClearCert();
                    ReStart();
                    return;
                }
                _httpsServer.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
                _httpsServer.AddWebSocketService<GlobalWebSocketBehavior>(_urlPath);
            }

            _httpServer?.Start();
            _httpsServer?.Start();
            Started = true;
            // 1000*60*60*1 + 1000*60*30 ms is 5,400,000 ms, so this Windows Forms timer rechecks
            // expiry every 90 minutes.
            Timer = new Timer { Interval = 1000 * 60 * 60 * 1 + 1000 * 60 * 30 };
            Timer.Tick += Timer_Tick;
            Timer.Start();
            RaiseEvent();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            if (IsExpired())
            {
                ClearCert();
                ReStart();
            }
        }

        private bool IsExpired()
        {
            return JsonConvert.DeserializeObject<CertConfig>(File.ReadAllText(CertFileCfgPath)).ExpiredOn < DateTime.Now;
        }

        /// <summary>
        /// Looks the session ID up under the path on the HTTP server first, then on the HTTPS one;
        /// returns null when stopped or not found.
        /// </summary>
        public WebSocketSharp.Server.IWebSocketSession GetWebSocketSession(string sessionId)
        {
            if (Started && _httpServer.WebSocketServices.Count > 0)
            {
                if (_httpServer.WebSocketServices.TryGetServiceHost(_urlPath, out WebSocketServiceHost websocket) && websocket.Sessions.TryGetSession(sessionId, out WebSocketSharp.Server.IWebSocketSession session))
                    return session;
            }
            if (Started && _httpsServer.WebSocketServices.Count > 0)
            {
                if (_httpsServer.WebSocketServices.TryGetServiceHost(_urlPath, out WebSocketServiceHost websocket) && websocket.Sessions.TryGetSession(sessionId, out WebSocketSharp.Server.IWebSocketSession session))
                    return session;
            }
            return null;
        }
        public void Stop()
        {
            // Started is cleared first so GetWebSocketSession stops returning sessions while the
            // servers shut down.
            Started = false;
            _httpsServer?.Stop();
            _httpServer?.Stop();
            Timer?.Stop();
            Timer?.Dispose();
            RaiseEvent();
        }

        private void RaiseEvent()
        {
            StateChange?.Invoke(this, EventArgs.Empty);
        }
        private bool CheckIfPortInUse(int port)
        {
            // Mono lists every TCP socket (closed ones in TIME_WAIT too) as a listener, so the port is tried instead.
            try
            {
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                listener.Stop();
                return false;
            }
            catch (SocketException)
            {
                return true;
            }
        }
        /// <summary>
        /// Removes pfx, json and zip; File.Delete treats a missing file as nothing to do.
        /// </summary>
        private void ClearCert()
        {
            File.Delete(CertFilePfxPath);
            File.Delete(CertFileCfgPath);
            File.Delete(CertFileZipPath);
        }
        /// <summary>
        /// Throws in three cases: an empty settings file, JSON that deserializes to null such as
        /// the literal null, or an ExpiredOn before now.
        /// </summary>
        private void CheckCertExpired()
        {
            var jsonStr = File.ReadAllText(CertFileCfgPath);
            if (string.IsNullOrWhiteSpace(jsonStr))
            {
                throw new Exception("证书不存在");
            }
            var cert = JsonConvert.DeserializeObject<CertConfig>(jsonStr);
            if (cert == null)
            {
                throw new Exception("证书验证失败");
            }
            if (cert.ExpiredOn < DateTime.Now)
            {
                throw new Exception("证书已过期，请联系管理员");
            }
        }
        private void DownLoadCert()
        {
            if (!Directory.Exists(CertFilePath))
            {
                Directory.CreateDirectory(CertFilePath);
            }
            // Leftover pfx and json are removed before unpacking, because ExtractToDirectory will
            // not overwrite existing files; an empty zip is then created for the download to
            // overwrite.
            if (!File.Exists(CertFileZipPath))
            {
                if (File.Exists(CertFilePfxPath))
                {
                    ClearCert();
                }
                File.Create(CertFileZipPath).Dispose();
            }
            using (WebClient myWebClient = new WebClient())
            {
                try
                {
                    // The address comes from the CertDownloadAddress app setting, with a built-in
                    // fallback.
                    myWebClient.DownloadFile(System.Configuration.ConfigurationManager.AppSettings["CertDownloadAddress"] ?? "https://updates.example/GeniusUpdater/Cert/ldycert.zip", CertFileZipPath);
                    System.IO.Compression.ZipFile.ExtractToDirectory(CertFileZipPath, CertFilePath);
                }
                catch (Exception)
                {
                    // Any download or unpack failure deletes all three files, so the next Start
                    // downloads afresh, and the failure surfaces as one generic exception.
                    ClearCert();
                    myWebClient.Dispose();
                    throw new Exception("证书下载失败");
                }
                // Runs after a successful unpack, so an unreadable or expired certificate fails
                // Start here.
                CheckCertExpired();
            }
        }
    }
}
