// Stand-in for the maker's infrastructure library (Rundong.Infrastructure), which no package registry serves:
// the exception family and the error level that decides whether the user is told or the log is written.
using System;

namespace Rundong.Infrastructure
{
    public enum ErrorLevelType
    {
        Info = 1,
        Warning = 2,
        Error = 3,
        Fatal = 4
    }

    public class AppException : Exception
    {
        public AppException(string message) : base(message)
        {
        }

        public AppException(string format, params object[] args) : base(string.Format(format, args))
        {
        }

        public virtual ErrorLevelType ErrorLevel => ErrorLevelType.Error;
    }

    public class AppInfoException : AppException
    {
        public AppInfoException(string message) : base(message)
        {
        }

        public AppInfoException(string format, params object[] args) : base(format, args)
        {
        }

        public override ErrorLevelType ErrorLevel => ErrorLevelType.Info;
    }

    public class AppWarningException : AppException
    {
        public AppWarningException(string message) : base(message)
        {
        }

        public AppWarningException(string format, params object[] args) : base(format, args)
        {
        }

        public override ErrorLevelType ErrorLevel => ErrorLevelType.Warning;
    }

    public class AppFatalExceptions : AppException
    {
        public AppFatalExceptions(string message) : base(message)
        {
        }

        public AppFatalExceptions(string format, params object[] args) : base(format, args)
        {
        }

        public override ErrorLevelType ErrorLevel => ErrorLevelType.Fatal;
    }

    public static class ExceptionExtensions
    {
        public static ErrorLevelType GetErrorLevelType(this Exception exception)
        {
            return exception is AppException appException ? appException.ErrorLevel : ErrorLevelType.Error;
        }
    }
}
