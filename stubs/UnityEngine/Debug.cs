// Stand-in for Unity's Debug log and Application.logMessageReceived (the loader copies game logs into
// its own log).
namespace UnityEngine
{
    public enum LogType { Log = 3 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void Emit(string message, LogType type) => logMessageReceived?.Invoke(message, string.Empty, type);
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Emit(message?.ToString(), LogType.Log);
    }
}
