/*
 * Forwards Serilog events into the in-memory DebugLogCollector so they appear in the debug log
 * view. Each event's template is rendered with its properties and stored either as an error entry
 * carrying the exception text or as a plain entry at a mapped level.
 */
using Serilog.Core;
using Serilog.Events;
using System;

namespace BrireVo.Client.Services
{
    /// <summary>
    /// Custom Serilog sink that sends logs to the DebugLogCollector
    /// </summary>
    public class DebugLogSink : ILogEventSink
    {
        private readonly DebugLogCollector _debugLogCollector;

        public DebugLogSink(DebugLogCollector debugLogCollector)
        {
            _debugLogCollector = debugLogCollector;
        }

        public void Emit(LogEvent logEvent)
        {
            try
            {
                // Convert Serilog log level to DebugLogLevel
                var debugLevel = logEvent.Level switch
                {
                    LogEventLevel.Verbose => DebugLogLevel.Debug,
                    LogEventLevel.Debug => DebugLogLevel.Debug,
                    LogEventLevel.Information => DebugLogLevel.Info,
                    LogEventLevel.Warning => DebugLogLevel.Warning,
                    LogEventLevel.Error => DebugLogLevel.Error,
                    LogEventLevel.Fatal => DebugLogLevel.Error,
                    _ => DebugLogLevel.Info
                };

                // Render substitutes property values into the template, so "Retry {Count}" with
                // Count = 3 becomes "Retry 3".
                var message = logEvent.MessageTemplate.Render(logEvent.Properties);

                // When an exception is attached, the mapped level is dropped because AddException
                // always records Error, so a Warning event with an exception shows as Error.
                if (logEvent.Exception != null)
                {
                    _debugLogCollector.AddException(message, logEvent.Exception);
                }
                else
                {
                    _debugLogCollector.AddLog(message, debugLevel);
                }
            }
            catch
            {
                // Silently ignore errors in sink to prevent cascading failures
            }
        }
    }
}
