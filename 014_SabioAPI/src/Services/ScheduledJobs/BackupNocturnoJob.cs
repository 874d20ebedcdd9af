using System.IO.Compression;
using System.Net;
using Comunes;
using Comunes.Models;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Services;
using SabioAPI.GlobalUsings;

namespace SabioAPI.Services.ScheduledJobs
{
    /// <summary>
    /// El job "Backup", como el Servicio de Backup del escritorio: respalda la base del Alias y la sube al FTP
    /// del job en <c>BACKUP-{TAREA}/{TAREA}_{Día}.zip</c> (un zip por día de la semana, con el .FBK adentro), con
    /// la configuración de la API en <c>BACKUP-{TAREA}/conf</c>. Cada horario marca desde cuándo lo intenta: si no
    /// pudo, reintenta hasta que el backup del día queda en el FTP (o se termina el día).
    /// </summary>
    public sealed class BackupNocturnoJob : IScheduledJob
    {
        private static readonly TimeSpan EntreIntentos = TimeSpan.FromMinutes(10);

        /// <summary>El día en el nombre del zip, sin tildes, en el orden de DayOfWeek (domingo = 0).</summary>
        private static readonly string[] Dias = ["Domingo", "Lunes", "Martes", "Miercoles", "Jueves", "Viernes", "Sabado"];

        /// <summary>Los archivos de configuración de la API que van a la carpeta conf.</summary>
        private static readonly string[] Configuracion = ["appsettings.json", "sabioai-appsettings.json"];

        private readonly IConfiguracionEmpresasService _empresas;

        public BackupNocturnoJob(IConfiguracionEmpresasService empresas)
        {
            _empresas = empresas;
        }

        public string Nombre => "Backup";

        public async Task EjecutarAsync(ScheduledJobItemConfig config, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(config.Alias) || string.IsNullOrWhiteSpace(config.FtpHost))
            {
                MyLogger.logger.Warning("Backup: el job necesita Alias y FtpHost");
                return;
            }
            EmpresaConfig empresa = _empresas.ObtenerConfigPorAlias(config.Alias);
            if (empresa == null || empresa.EsPostgres)
            {
                MyLogger.logger.Warning("Backup: {Alias} no es una base Firebird configurada", config.Alias);
                return;
            }

            // La carpeta del FTP es la tarea: el alias en mayúsculas.
            string tarea = config.Alias.Trim().ToUpperInvariant();
            DateTime hoy = ScheduledJobsWorker.AhoraArgentina(DateTime.UtcNow).Date;
            string zip = $"{tarea}_{Dias[(int)hoy.DayOfWeek]}.zip";
            var ftp = new Ftp(config);

            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // El zip de este día de la semana ya se subió hoy: no hay nada que hacer.
                    if (await ftp.FechaAsync($"BACKUP-{tarea}/{zip}") is { } subido && subido.Date >= hoy)
                        return;

                    await RespaldarYSubirAsync(empresa, ftp, tarea, zip, cancellationToken);
                    MyLogger.logger.Warning("Backup: la base de {Alias} quedó en el FTP como BACKUP-{Tarea}/{Zip}", config.Alias, tarea, zip);
                    return;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    MyLogger.logger.Error(ex, "Backup: no se pudo respaldar {Alias}; se reintenta en {Minutos} minutos", config.Alias, EntreIntentos.TotalMinutes);
                }

                // Pasado el día, el backup de hoy ya no se busca: lo intenta el horario de mañana.
                if (ScheduledJobsWorker.AhoraArgentina(DateTime.UtcNow).Date != hoy) return;
                await Task.Delay(EntreIntentos, cancellationToken);
            }
        }

        private static async Task RespaldarYSubirAsync(EmpresaConfig empresa, Ftp ftp, string tarea, string zip, CancellationToken ct)
        {
            string carpeta = Directory.CreateTempSubdirectory("sabio-backup-").FullName;
            try
            {
                // El backup viaja por el servicio de Firebird a un archivo local, esté donde esté el servidor.
                string fbk = Path.Combine(carpeta, tarea + ".FBK");
                await using (var salida = File.Create(fbk))
                {
                    var backup = new FbStreamingBackup
                    {
                        ConnectionString = new FbConnectionStringBuilder
                        {
                            DataSource = empresa.Server,
                            Port = empresa.Port,
                            UserID = empresa.User,
                            Password = empresa.Pass,
                            Database = empresa.Database,
                            Charset = "ISO8859_1",
                            Pooling = false
                        }.ToString(),
                        OutputStream = salida,
                    };
                    await backup.ExecuteAsync(ct);
                }

                string rutaZip = Path.Combine(carpeta, zip);
                using (var archivo = ZipFile.Open(rutaZip, ZipArchiveMode.Create))
                    archivo.CreateEntryFromFile(fbk, Path.GetFileName(fbk), CompressionLevel.Optimal);

                await ftp.CrearCarpetaAsync($"BACKUP-{tarea}");
                await ftp.CrearCarpetaAsync($"BACKUP-{tarea}/conf");
                // Se sube con otro nombre y se renombra: el zip del día aparece entero o no aparece.
                await ftp.SubirAsync(rutaZip, $"BACKUP-{tarea}/{zip}.subiendo", ct);
                await ftp.BorrarAsync($"BACKUP-{tarea}/{zip}"); // el de la semana pasada
                await ftp.RenombrarAsync($"BACKUP-{tarea}/{zip}.subiendo", zip);

                foreach (string conf in Configuracion)
                {
                    string ruta = Path.Combine(FuncionesComunes.PUBLIC_PATH, conf);
                    if (File.Exists(ruta))
                        await ftp.SubirAsync(ruta, $"BACKUP-{tarea}/conf/{conf}", ct);
                }
            }
            finally
            {
                try { Directory.Delete(carpeta, recursive: true); } catch (IOException) { }
            }
        }

        /// <summary>Lo poco de FTP que usa el job, sobre el host, usuario y carpeta del job.</summary>
        private sealed class Ftp(ScheduledJobItemConfig config)
        {
            private string Url(string ruta)
            {
                string carpeta = (config.FtpPath ?? string.Empty).Trim('/');
                return $"ftp://{config.FtpHost.Trim()}:{config.FtpPort}/" + (carpeta.Length == 0 ? ruta : carpeta + "/" + ruta);
            }

#pragma warning disable SYSLIB0014 // FtpWebRequest: el FTP plano de los backups
            private FtpWebRequest Pedido(string ruta, string metodo)
            {
                var pedido = (FtpWebRequest)WebRequest.Create(Url(ruta));
                pedido.Method = metodo;
                pedido.Credentials = new NetworkCredential(config.FtpUser, config.FtpPassword);
                pedido.UseBinary = true;
                pedido.UsePassive = true;
                return pedido;
            }
#pragma warning restore SYSLIB0014

            /// <summary>La fecha del archivo en el FTP, o null si no está.</summary>
            public async Task<DateTime?> FechaAsync(string ruta)
            {
                try
                {
                    using var respuesta = (FtpWebResponse)await Pedido(ruta, WebRequestMethods.Ftp.GetDateTimestamp).GetResponseAsync();
                    return respuesta.LastModified;
                }
                catch (WebException ex) when (ex.Response is FtpWebResponse { StatusCode: FtpStatusCode.ActionNotTakenFileUnavailable })
                {
                    return null;
                }
            }

            public async Task CrearCarpetaAsync(string ruta)
            {
                try
                {
                    using var _ = await Pedido(ruta, WebRequestMethods.Ftp.MakeDirectory).GetResponseAsync();
                }
                catch (WebException ex) when (ex.Response is FtpWebResponse { StatusCode: FtpStatusCode.ActionNotTakenFileUnavailable })
                {
                    // Ya existe.
                }
            }

            public async Task SubirAsync(string local, string ruta, CancellationToken ct)
            {
                var pedido = Pedido(ruta, WebRequestMethods.Ftp.UploadFile);
                await using (var destino = await pedido.GetRequestStreamAsync())
                await using (var origen = File.OpenRead(local))
                    await origen.CopyToAsync(destino, ct);
                using var _ = await pedido.GetResponseAsync();
            }

            public async Task BorrarAsync(string ruta)
            {
                try
                {
                    using var _ = await Pedido(ruta, WebRequestMethods.Ftp.DeleteFile).GetResponseAsync();
                }
                catch (WebException ex) when (ex.Response is FtpWebResponse { StatusCode: FtpStatusCode.ActionNotTakenFileUnavailable })
                {
                    // No estaba.
                }
            }

            public async Task RenombrarAsync(string ruta, string nuevoNombre)
            {
                var pedido = Pedido(ruta, WebRequestMethods.Ftp.Rename);
                pedido.RenameTo = nuevoNombre;
                using var _ = await pedido.GetResponseAsync();
            }
        }
    }
}
