using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;

namespace EvdeZa.Service
{
    public static class Extensions
    {
        #region 上传
        public static HttpContent GetThumbHttpContent(string filePath, string fileSuffix)
        {
            if (File.Exists(filePath))
            {
                var streamContent = new StreamContent(File.OpenRead(filePath))
                {
                    Headers =
                {
                    ContentDisposition = new ContentDispositionHeaderValue("form-data")
                    {
                        Name = "\"_thumb\"",
                        FileName = "\"_thumb." + fileSuffix + "\""
                    }
                }
                };
                var mappingName = MimeMapping.GetMimeMapping("thumb." + fileSuffix);
                streamContent.Headers.ContentType = new MediaTypeHeaderValue(mappingName);
                return streamContent;
            }
            return null;
        }

        public static string GetThumbFilePath(this string filePath, string suffix)
        {
            return Path.ChangeExtension(filePath, suffix);
        }

        #endregion
    }
}
