/*
 * Keeps one cookie container and base address per WebSocket session id. Each HttpClient it hands
 * out for a session shares the same login cookies. A session's config is created on its first
 * request that supplies a base URL. Later calls need only the id, and ReleaseHttpClient forgets
 * the session. All access to the shared dictionary goes through one lock, since sessions call in
 * from different threads.
 */
using Newtonsoft.Json.Linq;
using Rundong.Infrastructure;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Handlers;
using System.Threading.Tasks;
using WebSocketSharp.Server;

namespace EvdeZa.Service
{
    public class HttpClientFactory
    {
        private readonly Dictionary<string, ClientConfig> _clientConfigs;
        private readonly object _lock = new object();

        public static readonly HttpClientFactory Instance = new HttpClientFactory();

        private HttpClientFactory()
        {
            _clientConfigs = new Dictionary<string, ClientConfig>();
        }

        public HttpClient GetHttpClient(string sessionId, ProgressMessageHandler progressMessageHandler = null, string baseUrl = null)
        {
            Ensure.NotNull(sessionId, nameof(sessionId));

            ClientConfig clientConfig;
            // baseUrl is used only when the session is unknown. For a known session it is ignored,
            // and the stored address is kept.
            if (!TryGetConfig(sessionId, out clientConfig))
            {
                if (string.IsNullOrEmpty(baseUrl))
                {
                    throw new AppWarningException("当前客户端未登录或超时!");
                }
                else
                {
                    lock (_lock)
                    {
                        // Another call for the same session may have added it since the check above.
                        if (!_clientConfigs.TryGetValue(sessionId, out clientConfig))
                        {
                            clientConfig = new ClientConfig(baseUrl);
                            _clientConfigs.Add(sessionId, clientConfig);
                        }
                    }
                }
            }

            // A new handler and client are built on every call. Only the cookie container is
            // shared, which is what carries the login across them.
            HttpMessageHandler httpClientHandler = new HttpClientHandler()
            {
                CookieContainer = clientConfig.Container,
                UseCookies = true
            };
            // When given, the progress handler sits in front of the cookie handler, so requests
            // pass through it and it can report bytes sent and received.
            if (progressMessageHandler != null)
            {
                progressMessageHandler.InnerHandler = httpClientHandler;
                httpClientHandler = progressMessageHandler;
            }
            return new HttpClient(httpClientHandler)
            {
                BaseAddress = clientConfig.BaseUrl,
                DefaultRequestHeaders = { { "X-Requested-With", "XMLHttpRequest" } },
            };
        }

        public string GetBaseUrl(string sessionId)
        {
            var clientConfig = GetConfig(sessionId);
            return clientConfig.BaseUrl.ToString();
        }

        public async Task<string> GetTokenAsync(string sessionId)
        {
            using (var response = await GetHttpClient(sessionId).PostAsync("/Sys/Default/GetAuthKey", null))
            {
                response.EnsureSuccessStatusCode();
                if(response.StatusCode == HttpStatusCode.Found)
                {
                    throw new AppInfoException("网页端已退出登录，请重新登录！");
                }
                var content = await response.Content.ReadAsStringAsync();
                // The token is read from the "result" field of the JSON reply.
                return JToken.Parse(content)["result"].ToString();
            }
        }

        public bool HasLogin(string sessionId)
        {
            ClientConfig clientConfig;
            if(TryGetConfig(sessionId, out clientConfig))
            {
                // A session counts as logged in as soon as its container holds any cookie.
                return clientConfig.Container.Count > 0;
            }
            return false;
        }

        ClientConfig GetConfig(string sessionId)
        {
            ClientConfig clientConfig;
            if (TryGetConfig(sessionId, out clientConfig))
            {
                return clientConfig;
            }
            throw new AppException("当前客户端未登录!");
        }

        internal bool TryGetConfig(string sessionId, out ClientConfig clientConfig)
        {
            lock (_lock)
            {
                return _clientConfigs.TryGetValue(sessionId, out clientConfig);
            }
        }

        internal void AddConfig(string sessionId, ClientConfig clientConfig)
        {
            lock (_lock)
            {
                // Unlike the add in GetHttpClient, this replaces any existing config for the id.
                _clientConfigs[sessionId] = clientConfig;
            }
        }

        public void ReleaseHttpClient(IWebSocketSession session)
        {
            lock (_lock)
            {
                // This drops the session's cookies. A later GetHttpClient for the id without a
                // base URL then throws.
                _clientConfigs.Remove(session.ID);
            }
        }
    }
}
