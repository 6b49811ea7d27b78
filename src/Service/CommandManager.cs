/*
 * Routes incoming WebSocket text messages to command handlers. At startup, RegisterCommandArgs
 * maps each command name to a handler type and reads its argument type from the ICommandHandler<T>
 * interface. ProcMessage splits a message into command, session key and JSON arguments. It then
 * calls the generic RunCommand through reflection for that argument type. RunCommand deserialises
 * the arguments, creates a new handler for every message, attaches the session and key, and
 * executes it.
 */
using Newtonsoft.Json;
using Rundong.Infrastructure;
using System;
using System.Collections.Generic;
using System.Reflection;
using WebSocketSharp.Server;

namespace EvdeZa.Service
{
    public class CommandManager
    {
        private readonly Dictionary<string, HandlerTuple> _cmdTypes;
        public static readonly CommandManager Instance = new CommandManager();
        /// <summary>
        /// The open generic RunCommand is looked up once. ProcMessage closes it over each command's
        /// argument type, so one dispatcher serves every argument type.
        /// </summary>
        private static readonly MethodInfo _runMethod = typeof(CommandManager).GetMethod(nameof(RunCommand), BindingFlags.NonPublic | BindingFlags.Static);

        private CommandManager()
        {
            _cmdTypes = new Dictionary<string, HandlerTuple>();
        }

        public void RegisterCommandArgs(string cmd, Type handlerType)
        {
            Ensure.NotNullOrEmpty(cmd, nameof(cmd));
            Ensure.NotNull(handlerType, nameof(handlerType));

            // The lookup is by the interface's metadata name, so the handler must implement
            // ICommandHandler<T>. Registering the same command twice throws from Dictionary.Add.
            var interfaceType = handlerType.GetInterface("ICommandHandler`1");
            if (interfaceType == null)
            {
                throw new AppFatalExceptions("The type:{0} is not implementation inheritance ICommandHandler.", handlerType.Name);
            }

            var argType = interfaceType.GetGenericArguments()[0];
            _cmdTypes.Add(cmd, new HandlerTuple { ArgsType = argType, HandlerType = handlerType });
        }

        public void ProcMessage(string data, IWebSocketSession session)
        {
            var payload = GetPayload(data);
            if (payload == null)
            {
                throw new AppFatalExceptions("无效的报文格式:{0}", data);
            }
            if (_cmdTypes.TryGetValue(payload.Cmd, out var handlerTuple))
            {
                var method = _runMethod.MakeGenericMethod(handlerTuple.ArgsType);
                // Because the call goes through reflection, an exception thrown by the handler
                // reaches the caller wrapped in a TargetInvocationException.
                method.Invoke(null, new object[] { payload, handlerTuple.HandlerType, session });
            }
            else
            {
                throw new AppInfoException("不能识别的命名:{0},请更新小助手版本", payload.Cmd);
            }
        }

        private static PayLoad GetPayload(string data)
        {
            // The message is split at its first two colons only, so the JSON may contain colons.
            // For example, "open:abc:{\"a\":1}" gives cmd "open", key "abc" and args {"a":1}. The
            // command must be at least two characters long: "o:abc:x" returns null. The key may be
            // empty: "ab::x" gives key "".
            var indexOfSplit = data.IndexOf(":", StringComparison.Ordinal);
            var lastIndexOf = indexOfSplit > 1 ? data.IndexOf(":", indexOfSplit+1, StringComparison.Ordinal) : 0;
            if (lastIndexOf > 1)
            {
                var cmd = data.Substring(0, indexOfSplit);
                var sessionKey = data.Substring(indexOfSplit + 1, lastIndexOf - indexOfSplit - 1);
                var args = data.Substring(lastIndexOf + 1);
                return new PayLoad {  Cmd = cmd, Args = args, SessionKey = sessionKey };
            }
            return null;
        }

        private static void RunCommand<T>(PayLoad payLoad, Type handlerType, IWebSocketSession session) where T : BaseCommand
        {
            Ensure.NotNullOrEmpty(payLoad.Args, "Args");
            var cmdArgs = JsonConvert.DeserializeObject<T>(payLoad.Args);

            // The handler needs a public parameterless constructor. A fresh instance is used per
            // message, so handlers carry no state between commands.
            var handler = (ICommandHandler<T>)Activator.CreateInstance(handlerType);
            if (handler is BaseCommandHandler baseCommandHandler)
            {
                baseCommandHandler.Session = session;
                baseCommandHandler.SessionKey = payLoad.SessionKey;
            }

            handler.ExecuteCommand(cmdArgs);
        }

        private class HandlerTuple
        {
            public Type ArgsType { get; set; }
            public Type HandlerType { get; set; }
        }

        private class PayLoad
        {
            public string Cmd { get; set; }
            public string Args { get; set; }
            public string SessionKey { get; set; }
        }
    }
}
