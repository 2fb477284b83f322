// Stands in for the host framework's API: logging (Log, TraceSource, listeners, ConsoleTraceListener).
using System.Diagnostics;
using OpenTap.Diagnostic;

namespace OpenTap.Diagnostic
{
    /// <summary>One logged message.</summary>
    public struct Event
    {
        /// <summary>
        /// Events here carry no timestamp, which the real Event also holds.
        /// </summary>
        public Event(int eventType, string message, string source)
        {
            EventType = eventType; Message = message; Source = source;
        }
        public int EventType { get; set; }
        public string Message { get; set; }
        public string Source { get; set; }
    }

    public interface ILogListener
    {
        void EventsLogged(IEnumerable<Event> events);
        void Flush();
    }
}

namespace OpenTap
{
    public enum LogEventType { Error = 10, Warning = 20, Information = 30, Debug = 40 }

    /// <summary>A named log source; write to it with the Log extension methods.</summary>
    public class TraceSource
    {
        internal TraceSource(string name) => Name = name;
        public string Name { get; }

        /// <summary>
        /// Listeners get each event at once on the calling thread here, while the real log queues
        /// events and delivers them in batches.
        /// </summary>
        internal void Write(LogEventType type, string message) =>
            Session.Current.Dispatch(new Event((int)type, message, Name));
    }

    public static class Log
    {
        public static TraceSource CreateSource(string name) => new(name);

        public static void AddListener(ILogListener listener) => Session.Current.AddListener(listener);
        public static void RemoveListener(ILogListener listener) => Session.Current.RemoveListener(listener);
        public static IEnumerable<ILogListener> GetListeners() => Session.Current.GetListeners();
        public static void Flush()
        {
            foreach (var listener in GetListeners()) listener.Flush();
        }

        static string Format(string message, object[] args) => args.Length == 0 ? message : string.Format(message, args);
        static string Format(Stopwatch timer, string message, object[] args) => $"{Format(message, args)} [{timer.Elapsed.TotalMilliseconds:0} ms]";

        public static void Debug(this TraceSource source, string message, params object[] args) => source.Write(LogEventType.Debug, Format(message, args));
        public static void Info(this TraceSource source, string message, params object[] args) => source.Write(LogEventType.Information, Format(message, args));
        public static void Warning(this TraceSource source, string message, params object[] args) => source.Write(LogEventType.Warning, Format(message, args));
        public static void Error(this TraceSource source, string message, params object[] args) => source.Write(LogEventType.Error, Format(message, args));

        public static void Debug(this TraceSource source, Stopwatch timer, string message, params object[] args) => source.Write(LogEventType.Debug, Format(timer, message, args));
        public static void Info(this TraceSource source, Stopwatch timer, string message, params object[] args) => source.Write(LogEventType.Information, Format(timer, message, args));
        public static void Warning(this TraceSource source, Stopwatch timer, string message, params object[] args) => source.Write(LogEventType.Warning, Format(timer, message, args));

        public static void Debug(this TraceSource source, Exception exception) => source.Write(LogEventType.Debug, exception.ToString());
    }

    /// <summary>Base class for listeners that handle the logged events.</summary>
    public abstract class TraceListener : ILogListener
    {
        public virtual void TraceEvents(IEnumerable<Event> events)
        {
            foreach (var e in events) TraceEvent(e.Source, (LogEventType)e.EventType, 0, e.Message);
        }

        public virtual void TraceEvent(string source, LogEventType eventType, int id, string message) { }

        public virtual void Flush() { }

        void ILogListener.EventsLogged(IEnumerable<Event> events) => TraceEvents(events);
    }

    /// <summary>Writes log messages but Debug ones to the console.</summary>
    public class ConsoleTraceListener : TraceListener
    {
        public override void TraceEvent(string source, LogEventType eventType, int id, string message)
        {
            // Debug messages are always dropped here; the real console listener shows them when
            // made verbose.
            if (eventType == LogEventType.Debug) return;
            var text = eventType switch
            {
                LogEventType.Error => "Error: " + message,
                LogEventType.Warning => "Warning: " + message,
                _ => message,
            };
            lock (this) Console.WriteLine(text);
        }

        public override void Flush() => Console.Out.Flush();
    }
}
