using System;
using System.Diagnostics;

namespace Logging
{
    /// <summary>
    /// Logging facade: sends events to the trace listeners that the app's config registers, with
    /// the name of T as the source.
    /// </summary>
    public static class Log<T>
    {
        static readonly string Source = typeof(T).Name;

        public static void LogInfo(string format, params object[] args)
        {
            TraceEvent(TraceEventType.Information, format, args);
        }

        public static void LogError(string format, params object[] args)
        {
            TraceEvent(TraceEventType.Error, format, args);
        }

        /// <summary>
        /// Writes the message and the exception's text as one message event of the given type.
        /// </summary>
        public static void LogException(Exception ex, string message, TraceEventType eventType)
        {
            TraceEvent(eventType, @"{0}: {1}", message, ex);
        }

        /// <summary>
        /// Logs data with a title, in the shape the listeners read under idDataLogWithAnnotation.
        /// </summary>
        public static void DataVerbose(string title, object data)
        {
            Send((listener, cache) => listener.TraceData(cache, Source, TraceEventType.Verbose, TraceListenerBase.idDataLogWithAnnotation, data, title));
        }

        private static void TraceEvent(TraceEventType eventType, string format, params object[] args)
        {
            Send((listener, cache) => listener.TraceEvent(cache, Source, eventType, 0, format, args));
        }

        private static void Send(Action<TraceListener, TraceEventCache> trace)
        {
            var cache = new TraceEventCache();
            lock (Trace.Listeners)
                foreach (TraceListener listener in Trace.Listeners)
                {
                    trace(listener, cache);
                    if (Trace.AutoFlush)
                        listener.Flush();
                }
        }
    }
}
