// Stand-in for the programs the client launches (EvdeZaUpdater.exe, hxdrp.exe, Greenshot's viewer Greenshot.exe),
// copied or renamed to their names: it appends one line (its own exe name, its arguments, its current folder, the
// time) to launches.log in its own folder and exits 0.
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace LaunchRecorder
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var exe = Assembly.GetEntryAssembly().Location;
            var line = string.Join("\t", Path.GetFileName(exe), string.Join(" ", args.Select(a => "\"" + a + "\"")),
                Environment.CurrentDirectory, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(exe), "launches.log"), line + Environment.NewLine);
            return 0;
        }
    }
}
