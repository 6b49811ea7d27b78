/*
 * HTTP helpers for file transfer. Download writes a response body to a file. Upload posts a file
 * as a multipart form, with optional extra parts, and returns the response text. The thumbnail
 * helpers find a sibling file by extension and wrap it as a "_thumb" form part.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace EvdeZa.Service
{
    public static class Extensions
    {
        #region 下载

        public static async Task Download(this HttpClient client, string url, string path)
        {
            using (var response = await client.GetAsync(url))
            {
                // The status is checked before the file is created, so a failed request leaves no
                // file behind. On success, an existing file at the path is overwritten.
                response.EnsureSuccessStatusCode();
                using (var file = File.Create(path))
                {
                    await response.Content.CopyToAsync(file);
                }
            }
        }

        #endregion

        #region 上传

        public static async Task<string> Upload(this HttpClient client, string url, string file, CancellationToken token = default, Action<MultipartFormDataContent> addParts = null)
        {
            using (var content = new MultipartFormDataContent())
            using (var stream = File.OpenRead(file))
            {
                // The file goes in under the form field "file" with its bare file name. addParts
                // runs afterwards, so callers can add further fields or a thumbnail part to the
                // same request.
                content.Add(new StreamContent(stream), "file", Path.GetFileName(file));
                addParts?.Invoke(content);
                using (var response = await client.PostAsync(url, content, token))
                {
                    response.EnsureSuccessStatusCode();
                    return await response.Content.ReadAsStringAsync();
                }
            }
        }

        public static HttpContent GetThumbHttpContent(this string filePath, string fileSuffix)
        {
            // The method returns null when the thumbnail file does not exist. Otherwise the opened
            // stream belongs to the returned content and is closed when that content is disposed.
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
                // The MIME type is looked up from the suffix alone. For example, "png" builds
                // "thumb.png", and the part is named "_thumb.png".
                var mappingName = MimeMapping.GetMimeMapping("thumb." + fileSuffix);
                streamContent.Headers.ContentType = new MediaTypeHeaderValue(mappingName);
                return streamContent;
            }
            return null;
        }

        public static string GetThumbFilePath(this string filePath, string suffix)
        {
            // Only the extension is swapped: "C:\a\doc.pdf" with "jpg" gives "C:\a\doc.jpg".
            return Path.ChangeExtension(filePath, suffix);
        }

        #endregion
    }
}
