/*
 * Certificate settings read from JSON: expiry time and password.
 */
using System;

namespace EvdeZa.Server
{
    public class CertConfig
    {
        public DateTime ExpiredOn { get; set; }
        public string PassWord { get; set; }
    }
}
