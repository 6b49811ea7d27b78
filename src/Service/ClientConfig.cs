/*
 * Holds one session's HTTP settings: a base address parsed from a non-empty string, which throws
 * if malformed, and its own cookie container.
 */
using System;
using System.Net;
using Rundong.Infrastructure;

namespace EvdeZa.Service
{
    internal class ClientConfig
    {
        public CookieContainer Container { get; set; }

        public Uri BaseUrl { get; set; }

        public ClientConfig(string baseUrl)
        {
            Ensure.NotNullOrEmpty(baseUrl, nameof(baseUrl));

            BaseUrl = new Uri(baseUrl);
            Container = new CookieContainer();
        }
    }
}
