/*
 * Compares the version requested by the caller with this program's assembly version using
 * UpdateService.IsNewVersion, and sends the boolean result back through SendResult.
 */
using System;

namespace EvdeZa.Service.Command
{
    public class NeedUpdateCommand : BaseCommand
    {
        public string ToVersion { get; set; }
    }

    public class NeedUpdateCommandHandler : BaseCommandHandler, ICommandHandler<NeedUpdateCommand>
    {
        public void ExecuteCommand(NeedUpdateCommand cmdArgs)
        {
            var version = typeof(Program).Assembly.GetName().Version;
            bool result = UpdateService.Instance.IsNewVersion(cmdArgs.ToVersion, version.ToString());
            SendResult(result);
        }
    }
}
