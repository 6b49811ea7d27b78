/*
 * Wraps one session's HttpClient with progress reporting. The client is created on first use with
 * a ProgressMessageHandler in front. Percentages are reported for sending when IsUpload is set,
 * otherwise for receiving.
 */
using System;
using System.Net.Http;
using System.Net.Http.Handlers;

namespace EvdeZa.Service
{
    class ProgressHttpClient
    {
        private readonly Progress<int> _progress;
        private HttpClient _httpClient;
        private readonly string _sessionId;
        private int _lastPercent;

        public ProgressHttpClient(string sessionId, bool isUpload = false)
        {
            // Progress<T> captures the synchronisation context of the thread that builds it, so
            // reports are posted there, for example to a form's UI thread.
            _progress = new Progress<int>();
            _sessionId = sessionId;
            IsUpload = isUpload;
        }

        public HttpClient HttpClient
        {
            get
            {
                if (_httpClient == null)
                {
                    _httpClient = CreateClient();
                }
                return _httpClient;
            }
        }

        public Progress<int> Progress => _progress;

        public bool IsUpload { get; }

        private HttpClient CreateClient()
        {
            var handler = new ProgressMessageHandler();
            var result = HttpClientFactory.Instance.GetHttpClient(_sessionId, handler);
            if (IsUpload)
            {
                handler.HttpSendProgress += ProgressHandler_HttpProgress;
            }
            else
            {
                handler.HttpReceiveProgress += ProgressHandler_HttpProgress;
            }
            return result;
        }

        private void ProgressHandler_HttpProgress(object sender, HttpProgressEventArgs e)
        {
            // Only changes are reported: 40, 40, 41 becomes 40 then 41. Because the last value
            // starts at 0, an initial 0 is never reported.
            if (e.ProgressPercentage != _lastPercent)
            {
                ((IProgress<int>)_progress).Report(e.ProgressPercentage);
                _lastPercent = e.ProgressPercentage;
            }
        }
    }
}
