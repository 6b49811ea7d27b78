/*
 * Starts the external hxdrp.exe from the configured DrpAppPath, passing the user id. If the
 * executable is not in that folder, it only shows a notification asking for configuration.
 */
using EvdeZa.Util;
using EvdeZa.View;
using System;
using System.Diagnostics;
using System.IO;

namespace EvdeZa.Service.Command
{
    public class OpenDrpCommand : BaseCommand
    {
        public Guid UserId { get; set; }
    }

    public class OpenDrpCommandHandler : BaseCommandHandler, ICommandHandler<OpenDrpCommand>
    {
        public void ExecuteCommand(OpenDrpCommand cmdArgs)
        {
            var exe = Path.Combine(Settings.Current.DrpAppPath, "hxdrp.exe");
            if (!File.Exists(exe))
            {
                UtilHelper.RunOnGui(() =>
                {
                    return new Notification("未在:" + Settings.Current.DrpAppPath + "找到云销R+程序,请先进行配置!", null, 2, AnimationMethod.Slide, AnimationDirection.Up);
                });
                return;
            }
            // The user id Guid is the only command-line argument. The working directory is set to
            // the program's own folder rather than this process's folder.
            Process.Start(new ProcessStartInfo(exe, cmdArgs.UserId.ToString())
            {
                WorkingDirectory = Settings.Current.DrpAppPath
            });
        }
    }
}
