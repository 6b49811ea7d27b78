/*
 * Edit arguments: the open-file arguments plus an upload URL and version flag.
 */
using System.Net.Http;
using EvdeZa.Util;
using Rundong.Infrastructure;

namespace EvdeZa.Service.Command
{
    public class EditFileCommand : OpenFileCommand
    {
        public string UploadUrl { get; set; }

        public bool HasVersion { get; set; }
    }
}
