// Stand-in for the Serilog.Sinks.AutoTicket sink (the maker's library, not served). The
// AutoTicket service can't be reached from here, so each ticket is written to Serilog's SelfLog.
using System.Text;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Debugging;
using Serilog.Events;

namespace Serilog.Sinks.AutoTicket;

public sealed class AutoTicketSinkOptions
{
    public string AppName { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public string Environment { get; set; } = "";
    public bool IncludeProperties { get; set; }
}

public static class AutoTicketSinkExtensions
{
    public static LoggerConfiguration AutoTicket(this LoggerSinkConfiguration writeTo, string ingestKey,
        Action<AutoTicketSinkOptions>? configure = null, LogEventLevel restrictedToMinimumLevel = LogEventLevel.Error)
    {
        var options = new AutoTicketSinkOptions();
        configure?.Invoke(options);
        return writeTo.Sink(new AutoTicketSink(options), restrictedToMinimumLevel);
    }
}

internal sealed class AutoTicketSink(AutoTicketSinkOptions options) : ILogEventSink
{
    public void Emit(LogEvent logEvent)
    {
        var ticket = new StringBuilder()
            .Append("AutoTicket ").Append(options.AppName).Append(' ').Append(options.AppVersion)
            .Append(" (").Append(options.Environment).Append(") ").Append(logEvent.Level).Append(": ")
            .Append(logEvent.RenderMessage());
        if (logEvent.Exception is not null) ticket.Append(" | ").Append(logEvent.Exception);
        if (options.IncludeProperties)
            foreach (var p in logEvent.Properties) ticket.Append(" | ").Append(p.Key).Append('=').Append(p.Value);
        SelfLog.WriteLine("{0}", ticket);
    }
}
