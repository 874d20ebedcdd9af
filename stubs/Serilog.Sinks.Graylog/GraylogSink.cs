// Stand-in for the Graylog sink (Serilog.Sinks.Graylog is not served): writes each event as one GELF
// JSON datagram over UDP. The address comes from the GRAYLOG_HOST setting (this machine by default),
// never from the fixed address in the calling code.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Sinks.Graylog.Core.Helpers;
using Serilog.Sinks.Graylog.Core.Transport;

namespace Serilog.Sinks.Graylog.Core.Transport
{
    public enum TransportType { Udp, Tcp, Http }
}

namespace Serilog.Sinks.Graylog.Core.Helpers
{
    public enum MessageIdGeneratorType { Timestamp, Md5 }
}

namespace Serilog
{
    public static class GraylogSinkExtensions
    {
        public static LoggerConfiguration Graylog(this LoggerSinkConfiguration sinkConfiguration, string hostnameOrAddress, int port,
            TransportType transportType, LogEventLevel minimumLogEventLevel, MessageIdGeneratorType messageIdGeneratorType,
            int shortMessageMaxLength, int stackTraceDepth, string facility, int maxMessageSizeInUdp, string host,
            bool includeMessageTemplate, string messageTemplateFieldName, object gelfConverter, object httpCredentials)
        {
            string destino = Environment.GetEnvironmentVariable("GRAYLOG_HOST") ?? "127.0.0.1";
            // In this stub the transport type, message-id generator, stack-trace depth,
            // message-template options, converter and credentials are ignored, and every event
            // goes out as one UDP datagram, whereas the Graylog sink acts on these settings.
            return sinkConfiguration.Sink(new GraylogSink(destino, port, shortMessageMaxLength, facility, maxMessageSizeInUdp, host), minimumLogEventLevel);
        }
    }

    internal sealed class GraylogSink : ILogEventSink, IDisposable
    {
        private readonly UdpClient udp = new UdpClient();
        private readonly string destino;
        private readonly int port;
        private readonly int shortMessageMaxLength;
        private readonly string facility;
        private readonly int maxMessageSize;
        private readonly string host;

        public GraylogSink(string destino, int port, int shortMessageMaxLength, string facility, int maxMessageSize, string host)
        {
            this.destino = destino;
            this.port = port;
            this.shortMessageMaxLength = shortMessageMaxLength;
            this.facility = facility;
            this.maxMessageSize = maxMessageSize;
            this.host = host ?? Environment.MachineName;
        }

        public void Emit(LogEvent logEvent)
        {
            string mensaje = logEvent.RenderMessage();
            var gelf = new Dictionary<string, object>
            {
                ["version"] = "1.1",
                ["host"] = host,
                ["short_message"] = mensaje.Length > shortMessageMaxLength ? mensaje.Substring(0, shortMessageMaxLength) : mensaje,
                ["full_message"] = logEvent.Exception == null ? mensaje : mensaje + "\n" + logEvent.Exception,
                ["timestamp"] = logEvent.Timestamp.ToUnixTimeMilliseconds() / 1000.0,
                ["level"] = logEvent.Level switch
                {
                    LogEventLevel.Fatal => 2, LogEventLevel.Error => 3, LogEventLevel.Warning => 4,
                    LogEventLevel.Information => 6, _ => 7
                },
                ["_facility"] = facility
            };
            foreach (var propiedad in logEvent.Properties)
                gelf["_" + propiedad.Key] = propiedad.Value.ToString().Trim('"');
            byte[] datos = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(gelf));
            // In this stub an event whose JSON exceeds maxMessageSize is silently dropped, whereas
            // the Graylog sink splits a large UDP message into GELF chunks.
            if (datos.Length > maxMessageSize)
                return;
            try { udp.Send(datos, datos.Length, destino, port); }
            catch (SocketException) { }
        }

        public void Dispose() => udp.Dispose();
    }
}
