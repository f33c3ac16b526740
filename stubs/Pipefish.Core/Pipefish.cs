// Stand-in for the Pipefish core library (not served by any registry): the exception, logging and
// JSON helpers that the Secure TCP transport calls.
using System;
using System.IO;
using Newtonsoft.Json;

namespace Pipefish
{
    public class PipefishException : Exception
    {
        public PipefishException(string message) : base(message) { }
        public PipefishException(string message, Exception innerException) : base(message, innerException) { }
    }
}

namespace Pipefish.Diagnostics
{
    public static class Log
    {
        public static bool IsDebugEnabled { get; set; }

        public static void Debug(string message)
        {
            if (IsDebugEnabled) Console.Error.WriteLine("DEBUG " + message);
        }

        public static void DebugFormat(string format, params object[] args)
        {
            if (IsDebugEnabled) Debug(string.Format(format, args));
        }

        public static void Error(Exception error, string message)
        {
            Console.Error.WriteLine("ERROR " + message + (error == null ? "" : Environment.NewLine + error));
        }
    }
}

namespace Pipefish.Util
{
    public static class Json
    {
        static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };

        public static string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value, Settings);
        }

        public static void Serialize(TextWriter writer, object value)
        {
            JsonSerializer.Create(Settings).Serialize(writer, value);
        }

        public static T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, Settings);
        }

        public static T Deserialize<T>(TextReader reader)
        {
            return (T)JsonSerializer.Create(Settings).Deserialize(reader, typeof(T));
        }
    }
}
