/*
 * Sends Microsoft.Extensions.Logging output to Android logcat under one fixed tag, prefixing each
 * line with the short category name; scopes are ignored and nothing needs disposing.
 */
using Microsoft.Extensions.Logging;

namespace Welberio.SuperApp.Maui.Platforms.Android;

public sealed class LogcatLoggerProvider : ILoggerProvider
{
    public const string Tag = "WELBERIO";

    public ILogger CreateLogger(string categoryName) => new LogcatLogger(categoryName);
    public void Dispose() { }

    private sealed class LogcatLogger : ILogger
    {
        private readonly string _category;
        public LogcatLogger(string category)
        {
            // Keeps the text after the last dot, so "A.B.NetScanCollector" becomes
            // "NetScanCollector"; a name without a dot is kept whole.
            var dot = category.LastIndexOf('.');
            _category = dot < 0 ? category : category[(dot + 1)..];
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        /// <summary>
        /// Every level except None passes, so any filtering is left to the logging configuration.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
            Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            var msg = formatter(state, exception);
            // The full exception text, including the stack trace, follows the message on a new
            // line.
            if (exception is not null)
                msg += $"\n{exception}";
            var line = $"[{_category}] {msg}";
            // Error and Critical map to Log.Error, and Debug and Trace map to Log.Debug;
            // Information falls to Log.Info.
            switch (logLevel)
            {
                case LogLevel.Error:
                case LogLevel.Critical:
                    global::Android.Util.Log.Error(Tag, line);
                    break;
                case LogLevel.Warning:
                    global::Android.Util.Log.Warn(Tag, line);
                    break;
                case LogLevel.Debug:
                case LogLevel.Trace:
                    global::Android.Util.Log.Debug(Tag, line);
                    break;
                default:
                    global::Android.Util.Log.Info(Tag, line);
                    break;
            }
        }
    }
}
