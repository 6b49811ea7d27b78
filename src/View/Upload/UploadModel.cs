/*
 * Builds one upload-grid row from a file: its name, its extension, a size text such as "1.5 KB"
 * and, for common image extensions, an in-memory thumbnail no larger than 72 pixels on its longer
 * side. It also remembers a companion thumbnail file when UtilHelper.GetThumbSuffix gives a suffix
 * and the derived path exists, and it reopens that file on every ThumbStream read. Status and
 * Progress raise PropertyChanged through Set so that a bound grid redraws, and Uploading and
 * Uploaded move the row through its states.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using EvdeZa.Service;
using EvdeZa.Util;

namespace EvdeZa.View.Upload
{
    /// <summary>
    /// One row of the upload grid.
    /// </summary>
    public class UploadModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Matched against the lowercased extension, so entries must stay lowercase and keep their
        /// dot; ".JPG" matches ".jpg".
        /// </summary>
        private static readonly string[] _imageExts = { ".gif", ".bmp", ".jpg", ".jpeg", ".png" };
        private readonly string _thumbPath;
        private string _status = "待上传";
        private int _progress;

        public UploadModel(FileInfo fileInfo)
        {
            FileInfo = fileInfo;
            FileName = fileInfo.Name;
            FileExt = fileInfo.Extension;
            FileSize = FormatSize(fileInfo.Length);
            if (_imageExts.Contains(FileExt.ToLowerInvariant()))
            {
                Thumb = CreateThumb(fileInfo.FullName);
            }
            var suffix = UtilHelper.GetThumbSuffix(fileInfo.Name);
            // Otherwise _thumbPath stays null, and ThumbStream then gives null.
            if (suffix != null && File.Exists(fileInfo.FullName.GetThumbFilePath(suffix)))
            {
                _thumbPath = fileInfo.FullName.GetThumbFilePath(suffix);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public FileInfo FileInfo { get; }
        public string FileName { get; }
        public string FileExt { get; }
        public string FileSize { get; }
        public Image Thumb { get; }
        public string Description { get; set; } = "";
        public bool IsUploaded { get; private set; }

        /// <summary>
        /// A fresh stream of the .emf beside a drawing on each read, so a retry can send it again; null when there is none.
        /// </summary>
        public Stream ThumbStream => _thumbPath == null ? null : new MemoryStream(File.ReadAllBytes(_thumbPath));

        public string Status
        {
            get => _status;
            set => Set(ref _status, value);
        }

        public int Progress
        {
            get => _progress;
            set => Set(ref _progress, value);
        }

        public void Uploading()
        {
            Status = "上传中";
            Progress = 0;
        }

        public void Uploaded()
        {
            IsUploaded = true;
            Status = "已上传";
            Progress = 100;
        }

        /// <summary>
        /// Raises PropertyChanged on every set, even when the value is unchanged; CallerMemberName
        /// fills in the name of the calling property, such as "Status".
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private static string FormatSize(long length)
        {
            string[] units = { "B", "KB", "MB", "GB" };
            double size = length;
            var i = 0;
            while (size >= 1024 && i < units.Length - 1)
            {
                size /= 1024;
                i++;
            }
            // Example: 1536 bytes divides once to 1.5, giving "1.5 KB"; 1000 bytes stays "1000 B"
            // with no decimals; sizes past 1024 GB stay in GB because the loop stops at the last
            // unit.
            return size.ToString(i == 0 ? "0" : "0.#") + " " + units[i];
        }

        private static Image CreateThumb(string path)
        {
            try
            {
                // The thumbnail is copied into a new Bitmap before the stream and the source image
                // are disposed, because an Image made by FromStream needs its stream to stay open.
                using (var stream = File.OpenRead(path))
                using (var image = Image.FromStream(stream))
                {
                    // Scale never exceeds 1, so small images are not enlarged. 144x36 gives 0.5
                    // and a 72x18 thumbnail, and Math.Max keeps a 1000x1 strip at least 1 pixel
                    // high.
                    var scale = Math.Min(1, 72.0 / Math.Max(image.Width, image.Height));
                    return new Bitmap(image, Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale)));
                }
            }
            catch (Exception)
            {
                // A file that is not a readable image gets no thumbnail.
                return null;
            }
        }
    }
}
