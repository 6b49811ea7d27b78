// Stand-in for the maker's infrastructure library (Rundong.Infrastructure), which no package registry serves:
// the logger interface that the program writes through.
namespace Rundong.Infrastructure.Logging
{
    public interface ILogger
    {
        void Error(object message);

        void DebugFormat(string format, params object[] args);
    }
}
