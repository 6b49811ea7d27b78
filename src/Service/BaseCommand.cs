namespace EvdeZa.Service
{
    /// <summary>
    /// The arguments of a command that a page sends as JSON.
    /// </summary>
    public abstract class BaseCommand
    {
    }

    public interface ICommandHandler<in T> where T : BaseCommand
    {
        void ExecuteCommand(T cmdArgs);
    }
}
