// Stand-in for NI's Skyline platform library NationalInstruments.Skyline.MessageBus, written for running the User Data service.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using NationalInstruments.Skyline.MessageBus.Errors;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineUtilities.WebServices;

namespace NationalInstruments.Skyline.MessageBus
{
    public sealed class ErrorCode
    {
        private static readonly ConcurrentDictionary<string, ErrorCode> Registry = new ConcurrentDictionary<string, ErrorCode>(StringComparer.Ordinal);

        private ErrorCode(string category, string name, string message, HttpStatusCode httpStatusCode, int code)
        {
            Category = category;
            Name = name;
            Message = message;
            HttpStatusCode = httpStatusCode;
            Code = code;
        }

        public string Category { get; }

        public string Name { get; }

        public string Message { get; }

        public HttpStatusCode HttpStatusCode { get; }

        public int Code { get; }

        public static ErrorCode Register(string category, string name, string message, HttpStatusCode httpStatusCode, int code)
        {
            var errorCode = new ErrorCode(category, name, message, httpStatusCode, code);
            Registry[errorCode.ToString()] = errorCode;
            return errorCode;
        }

        public static ErrorCode Lookup(string name)
        {
            // The library's own codes are registered even when nothing has touched them yet.
            RuntimeHelpers.RunClassConstructor(typeof(SkylineErrorCodes).TypeHandle);
            RuntimeHelpers.RunClassConstructor(typeof(WebServicesErrorCodes).TypeHandle);
            return name != null && Registry.TryGetValue(name, out var errorCode) ? errorCode : null;
        }

        public override string ToString()
        {
            return Category + "." + Name;
        }
    }

    public class Error
    {
        public Error(ErrorCode code) : this(code, new object[0])
        {
        }

        public Error(ErrorCode code, params object[] args)
        {
            Code = code;
            Args = (args ?? new object[0]).Select(a => a?.ToString()).ToList();
            Message = code?.Message;
            if (Message != null && Args.Count > 0)
            {
                try
                {
                    Message = string.Format(CultureInfo.InvariantCulture, Message, args);
                }
                catch (FormatException)
                {
                    Message = code.Message;
                }
            }
        }

        public Error(ErrorCode code, string message, List<string> args)
        {
            Code = code;
            Message = message ?? code?.Message;
            Args = args ?? new List<string>();
        }

        public ErrorCode Code { get; }

        public string Message { get; }

        public List<string> Args { get; }
    }

    public class TracePoint
    {
        public TracePoint(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class SkylineException : Exception
    {
        public SkylineException(string message) : base(message)
        {
        }
    }

    public class TraceLogger : ITraceLogger
    {
        private static readonly object WriteLock = new object();
        private readonly string _serviceName;

        public TraceLogger(string serviceName)
        {
            _serviceName = serviceName;
        }

        public TracePoint MakeTracePoint(string name)
        {
            return new TracePoint(name);
        }

        public void Log(TracePoint point, string message)
        {
            Write(Console.Out, $"[{_serviceName}] [{point?.Name}] {message}");
        }

        public void Error(string format, params object[] args)
        {
            var text = format;
            if (args != null && args.Length > 0)
            {
                try
                {
                    text = string.Format(CultureInfo.InvariantCulture, format, args);
                }
                catch (FormatException)
                {
                }
            }

            Write(Console.Error, $"[{_serviceName}] ERROR {text}");
        }

        private static void Write(System.IO.TextWriter writer, string line)
        {
            lock (WriteLock)
            {
                writer.WriteLine(line);
                writer.Flush();
            }
        }
    }
}

namespace NationalInstruments.Skyline.MessageBus.Interfaces
{
    public interface ITraceLogger
    {
        TracePoint MakeTracePoint(string name);

        void Log(TracePoint point, string message);

        void Error(string format, params object[] args);
    }
}

namespace NationalInstruments.Skyline.MessageBus.Auth
{
    public class AuthPolicy
    {
        public AuthPolicy(AuthStatement[] statements)
        {
            Statements = statements;
        }

        public AuthStatement[] Statements { get; }
    }

    public class AuthStatement
    {
        public AuthStatement(string[] actions, string[] resources, string workspace)
        {
            Actions = actions;
            Resources = resources;
            Workspace = workspace;
        }

        public string[] Actions { get; }

        public string[] Resources { get; }

        public string Workspace { get; }
    }
}

namespace NationalInstruments.Skyline.MessageBus.Errors
{
    public static class SkylineErrorCodes
    {
        public static readonly ErrorCode OneOrMoreErrorsOccurred = ErrorCode.Register(
            "Skyline",
            "OneOrMoreErrorsOccurred",
            "One or more errors occurred.",
            HttpStatusCode.BadRequest,
            -251041);
    }
}
