/*
 * Raises OnSaved when one file is written with new, non-empty content. It watches the file's whole
 * directory and, on each change event, rereads the file's last write time. It fires only when that
 * time has moved past the last one seen.
 */
using System;
using System.IO;

namespace EvdeZa.Service
{
    class FileSaveWatcher : IDisposable
    {
        private readonly FileSystemWatcher _watcher;
        private long _lastWriteTime;

        public FileSaveWatcher(string file)
        {
            FileInfo = new FileInfo(file);
            _lastWriteTime = FileInfo.LastWriteTime.Ticks;

            string path = Path.GetDirectoryName(file);

            // The watcher has no file-name filter, so changes to any file in the folder arrive
            // here. The timestamp comparison filters out the ones that do not concern this file.
            _watcher = new FileSystemWatcher(path);
            _watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.CreationTime;
            _watcher.Changed += Watcher_Changed;

            _watcher.EnableRaisingEvents = true;
        }

        public EventHandler OnSaved { get; set; }

        public FileInfo FileInfo { get; }

        private void Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            if (e.ChangeType == WatcherChangeTypes.Changed)
            {
                FileInfo.Refresh();
                // A zero-length file is skipped, so a save that first truncates the file does not
                // fire. The later write with content, which has a newer time, fires instead.
                if (FileInfo.LastWriteTime.Ticks > _lastWriteTime && FileInfo.Length > 0)
                {
                    _lastWriteTime = FileInfo.LastWriteTime.Ticks;
                    OnSaved?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public void Dispose()
        {
            _watcher?.Dispose();
        }
    }

}
