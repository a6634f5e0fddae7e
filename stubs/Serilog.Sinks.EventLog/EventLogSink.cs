// Stand-in for the Serilog.Sinks.EventLog package, which is not served here. It holds only the
// extension method that Program calls: on Windows each event, formatted by the output template,
// is written to the Windows event log under the given source; where there is no event log it
// writes nothing.
using System.Diagnostics;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Display;

namespace Serilog;

public static class EventLogLoggerConfigurationExtensions
{
    public static LoggerConfiguration EventLog(this LoggerSinkConfiguration sinkConfiguration, string source,
        bool manageEventSource = false, string outputTemplate = "{Message}{NewLine}{Exception}")
    {
        if (OperatingSystem.IsWindows() && manageEventSource && !System.Diagnostics.EventLog.SourceExists(source))
            System.Diagnostics.EventLog.CreateEventSource(source, "Application");
        return sinkConfiguration.Sink(new EventLogSink(source, new MessageTemplateTextFormatter(outputTemplate)));
    }

    private class EventLogSink(string source, MessageTemplateTextFormatter formatter) : ILogEventSink
    {
        public void Emit(LogEvent logEvent)
        {
            if (!OperatingSystem.IsWindows()) return;
            using var tekst = new StringWriter();
            formatter.Format(logEvent, tekst);
            var tip = logEvent.Level switch
            {
                >= LogEventLevel.Error => EventLogEntryType.Error,
                LogEventLevel.Warning => EventLogEntryType.Warning,
                _ => EventLogEntryType.Information
            };
            System.Diagnostics.EventLog.WriteEntry(source, tekst.ToString(), tip);
        }
    }
}
