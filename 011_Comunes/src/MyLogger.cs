/*
 * Builds a Serilog logger that writes the same line format to the console, a rolling file and a
 * Graylog UDP sink. Every event is tagged with machine, user, OS and FuncionesComunes values. The
 * logger is exposed through a static property.
 */
using System;
using Serilog;
using Serilog.Formatting.Display;
using System.Runtime.InteropServices;
using System.Globalization;

namespace Comunes
{
    public static class MyLogger
    {
        private static Serilog.Core.Logger? logger_;

        public static Serilog.Core.Logger logger
        {
            // Every read of this property builds a new logger and replaces the stored one, and the
            // earlier logger is disposed first.
            get
            {
                var logPath = "";

                // Non-Windows hosts log under PUBLIC_PATH and Windows hosts under LOCAL_PATH, with
                // the same file name in both cases.
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                { logPath = FuncionesComunes.PUBLIC_PATH + @"\logs\QuavoTiaAPYME.txt"; }
                else
                { logPath = FuncionesComunes.LOCAL_PATH + @"\logs\QuavoTiaAPYME.txt"; }

                string template = "{NewLine}{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level}] ({SourceContext}) {Message}{NewLine}{Exception}";
                // The file sink formats with the invariant culture, so timestamps do not follow
                // the machine's regional settings.
                MessageTemplateTextFormatter fmt = new MessageTemplateTextFormatter(template, CultureInfo.InvariantCulture);

                // A logger taken from an earlier read is disposed here, so callers should read the
                // property each time they log rather than keep a reference.
                logger_?.Dispose();
                // The FuncionesComunes values are read when the logger is built, so each read of
                // the property picks up their current values. Events below Information are
                // dropped. Files roll daily, and also when one reaches 1073741824 bytes (1 GiB);
                // only the newest 30 files are kept.
                logger_ = new LoggerConfiguration()
                .MinimumLevel
                    .Information()
                    .Enrich.FromLogContext()
                    .Enrich.WithMachineName()
                    .Enrich.WithEnvironmentUserName()
                    .Enrich.WithEnvironmentName()
                    .Enrich.WithProperty("OperatingSystem", RuntimeInformation.OSDescription)
                    .Enrich.WithProperty("ApplicationDomain", AppDomain.CurrentDomain.FriendlyName)
                    .Enrich.WithProperty("BaseCliente", FuncionesComunes.BaseDeDatosActiva)
                    .Enrich.WithProperty("CodigoCliente", FuncionesComunes.EmpresaActiva)
                    .Enrich.WithProperty("Usuario", FuncionesComunes.UsuarioActivo)
                    .Enrich.WithProperty("Version", FuncionesComunes.Version)
                    .Enrich.WithProperty("StreamActivo", FuncionesComunes.StreamActivo)
                    .WriteTo.Console(outputTemplate: "{NewLine}{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level}] ({SourceContext}) {Message}{NewLine}{Exception}")
                    .WriteTo.File(formatter: fmt, logPath, rollingInterval: RollingInterval.Day, rollOnFileSizeLimit: true, retainedFileCountLimit: 30, fileSizeLimitBytes: 1073741824)
                    .WriteTo
                    .Graylog("192.168.1.110", 12201, Serilog.Sinks.Graylog.Core.Transport.TransportType.Udp, Serilog.Events.LogEventLevel.Information, Serilog.Sinks.Graylog.Core.Helpers.MessageIdGeneratorType.Timestamp, 500, 10, "QuavoTiaAPYME", 8192, null, false, "1-0-0", null, null)
                .CreateLogger();
                return logger_;
            }
        }
    }
}
