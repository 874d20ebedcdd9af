/*
 * Backs up one company database, chosen by the job's Alias, once per day and uploads it to FTP as
 * a zip named after the weekday, with the API's appsettings files beside it. EjecutarAsync fixes
 * "today" in Argentina time and first asks the FTP whether today's zip is already there. If it is
 * not, RespaldarYSubirAsync dumps the database into a temporary folder (Firebird through the
 * streaming backup service, PostgreSQL through pg_dump), zips it, uploads it and then removes the
 * folder. Any failure other than cancellation is logged, and the job retries every 15 minutes
 * until it succeeds or the Argentine date changes. Every FTP call goes through Pedido, which
 * builds the full URL from FtpPath.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using Comunes.Models;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Services;
using SabioAPI.GlobalUsings;

namespace SabioAPI.Services.ScheduledJobs
{
    /// <summary>
    /// El job "Backup": respalda la base del Alias y la sube al FTP en BACKUP-{TAREA}/{TAREA}_{Día}.zip, como el
    /// Servicio de Backup del escritorio, con la configuración de la API en BACKUP-{TAREA}/conf. Cada horario es
    /// desde cuándo lo intenta: si no pudo, reintenta hasta que el backup del día queda en el FTP.
    /// </summary>
    public sealed class BackupNocturnoJob : IScheduledJob
    {
        /// <summary>
        /// Wait between attempts; with a fixed day, a job starting at 02:00 gets at most about 88
        /// further tries before midnight.
        /// </summary>
        private static readonly TimeSpan EntreIntentos = TimeSpan.FromMinutes(15);

        /// <summary>
        /// Indexed by DayOfWeek, where Sunday is 0, so the order must stay Sunday first; the zip
        /// name repeats every seven days.
        /// </summary>
        private static readonly string[] Dias = ["Domingo", "Lunes", "Martes", "Miercoles", "Jueves", "Viernes", "Sabado"];

        private readonly IConfiguracionEmpresasService _empresas;

        public BackupNocturnoJob(IConfiguracionEmpresasService empresas)
        {
            _empresas = empresas;
        }

        public string Nombre => "Backup";

        public async Task EjecutarAsync(ScheduledJobItemConfig config, CancellationToken cancellationToken)
        {
            // Without both values there is nothing to back up or nowhere to send it, so the job
            // only logs and does no retries.
            if (string.IsNullOrWhiteSpace(config.Alias) || string.IsNullOrWhiteSpace(config.FtpHost))
            {
                MyLogger.logger.Warning("Backup: falta el Alias o el FTP en Settings:ScheduledJobs:Jobs:Backup");
                return;
            }

            // Example: Alias " emp1 " on a Wednesday gives tarea "EMP1" and zip
            // "EMP1_Miercoles.zip".
            string tarea = config.Alias.Trim().ToUpperInvariant();
            // Taken once, so every retry targets the same date and zip name even if the clock
            // passes midnight during an attempt.
            DateTime hoy = HoyArgentina();
            string zip = $"{tarea}_{Dias[(int)hoy.DayOfWeek]}.zip";
            while (true)
            {
                try
                {
                    // Checked on every attempt, so a run that already uploaded the zip (this one
                    // or an earlier one) ends the job without dumping the database again.
                    if (await SubidoHoyAsync(config, tarea, zip, hoy, cancellationToken))
                        return;
                    await RespaldarYSubirAsync(config, tarea, zip, cancellationToken);
                    MyLogger.logger.Information("Backup: {Alias} quedó en el FTP como BACKUP-{Tarea}/{Zip}", config.Alias, tarea, zip);
                    return;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    MyLogger.logger.Error(ex, "Backup: no se pudo respaldar {Alias}; se reintenta en {Minutos} minutos", config.Alias, EntreIntentos.TotalMinutes);
                }

                // Se reintenta mientras sea el mismo día: el de mañana es otro backup.
                await Task.Delay(EntreIntentos, cancellationToken);
                // Task.Delay throws on cancellation, so this check only runs after a full wait.
                if (HoyArgentina() != hoy)
                    return;
            }
        }

        /// <summary>
        /// The order is dump, zip, then upload the zip before the configuration files. If a
        /// configuration upload fails, the next attempt's SubidoHoyAsync already finds today's zip
        /// and ends the job.
        /// </summary>
        private async Task RespaldarYSubirAsync(ScheduledJobItemConfig config, string tarea, string zip, CancellationToken ct)
        {
            EmpresaConfig empresa = _empresas.ObtenerConfigPorAlias(config.Alias.Trim());
            // A new Guid per attempt keeps retries and concurrent jobs from sharing or deleting
            // each other's files.
            string carpeta = Path.Combine(Path.GetTempPath(), $"backup-{tarea}-{Guid.NewGuid():N}");
            Directory.CreateDirectory(carpeta);
            try
            {
                // The extension follows the engine: "EMP1.backup" for PostgreSQL and "EMP1.fbk"
                // for Firebird. It also becomes the name of the single entry inside the zip.
                string respaldo = Path.Combine(carpeta, empresa.EsPostgres ? $"{tarea}.backup" : $"{tarea}.fbk");
                if (empresa.EsPostgres)
                    await RespaldarPostgresAsync(empresa, respaldo, ct);
                else
                    await RespaldarFirebirdAsync(empresa, respaldo, ct);

                string archivoZip = Path.Combine(carpeta, zip);
                using (ZipArchive archivo = ZipFile.Open(archivoZip, ZipArchiveMode.Create))
                    archivo.CreateEntryFromFile(respaldo, Path.GetFileName(respaldo), CompressionLevel.Optimal);

                string destino = $"BACKUP-{tarea}";
                await CrearCarpetaAsync(config, destino);
                await SubirAsync(config, $"{destino}/{zip}", archivoZip, ct);

                // La configuración de la API, al lado del backup.
                await CrearCarpetaAsync(config, $"{destino}/conf");
                // Only the top-level appsettings*.json files of the running application's folder
                // are copied, such as appsettings.json and appsettings.Production.json.
                foreach (string json in Directory.GetFiles(AppContext.BaseDirectory, "appsettings*.json"))
                    await SubirAsync(config, $"{destino}/conf/{Path.GetFileName(json)}", json, ct);
            }
            finally
            {
                // The delete runs even when the dump or an upload failed, and an IOException here
                // is ignored so the original error reaches the retry loop.
                try { Directory.Delete(carpeta, true); } catch (IOException) { }
            }
        }

        private static async Task RespaldarFirebirdAsync(EmpresaConfig empresa, string archivo, CancellationToken ct)
        {
            // Pooling is off so the service connection is not left in a pool after the backup.
            string cadena = new FbConnectionStringBuilder
            {
                DataSource = empresa.Server,
                Port = empresa.Port,
                UserID = empresa.User,
                Password = empresa.Pass,
                Database = empresa.Database,
                Pooling = false
            }.ToString();

            await using FileStream salida = File.Create(archivo);
            // FbStreamingBackup streams the backup into the local file. IgnoreLimbo tells the
            // backup to skip limbo transactions instead of failing on them.
            var backup = new FbStreamingBackup(cadena)
            {
                OutputStream = salida,
                Options = FbBackupFlags.IgnoreLimbo
            };
            await backup.ExecuteAsync(ct);
        }

        private static async Task RespaldarPostgresAsync(EmpresaConfig empresa, string archivo, CancellationToken ct)
        {
            // pg_dump must be on the PATH. The password goes through PGPASSWORD so it never
            // appears in the argument list.
            var inicio = new ProcessStartInfo("pg_dump")
            {
                RedirectStandardError = true,
                UseShellExecute = false
            };
            // ArgumentList quotes each value separately, so spaces in the server, user or file
            // path do not split arguments. "-F c" selects pg_dump's custom archive format.
            foreach (string arg in new[] { "-h", empresa.Server, "-p", empresa.Port.ToString(), "-U", empresa.User, "-F", "c", "-f", archivo, empresa.Database })
                inicio.ArgumentList.Add(arg);
            inicio.Environment["PGPASSWORD"] = empresa.Pass;

            using Process proceso = Process.Start(inicio) ?? throw new InvalidOperationException("No se pudo iniciar pg_dump.");
            // stderr is read to the end before waiting for exit, so a full stderr buffer cannot
            // block the process.
            string errores = await proceso.StandardError.ReadToEndAsync(ct);
            await proceso.WaitForExitAsync(ct);
            if (proceso.ExitCode != 0)
                throw new InvalidOperationException($"pg_dump terminó con {proceso.ExitCode}: {errores}");
        }

        /// <summary>Si el zip del día ya está en el FTP con fecha de hoy.</summary>
        private static async Task<bool> SubidoHoyAsync(ScheduledJobItemConfig config, string tarea, string zip, DateTime hoy, CancellationToken ct)
        {
            // Asks the FTP server for the file's modification time only, without downloading it.
            FtpWebRequest pedido = Pedido(config, $"BACKUP-{tarea}/{zip}", WebRequestMethods.Ftp.GetDateTimestamp);
            try
            {
                using var respuesta = (FtpWebResponse)await pedido.GetResponseAsync().WaitAsync(ct);
                // LastModified is moved to UTC and then to Argentine time, so last week's file
                // with the same weekday name does not count as today's.
                return ArgentinaDe(respuesta.LastModified.ToUniversalTime()).Date == hoy;
            }
            catch (WebException ex) when (ex.Response is FtpWebResponse r && r.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable)
            {
                return false;
            }
        }

        /// <summary>
        /// The server's "file unavailable" reply to MKD is taken as the folder already existing, so
        /// this can run before every upload.
        /// </summary>
        private static async Task CrearCarpetaAsync(ScheduledJobItemConfig config, string carpeta)
        {
            try
            {
                using var respuesta = (FtpWebResponse)await Pedido(config, carpeta, WebRequestMethods.Ftp.MakeDirectory).GetResponseAsync();
            }
            catch (WebException ex) when (ex.Response is FtpWebResponse r && r.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable)
            {
                // La carpeta ya estaba.
            }
        }

        private static async Task SubirAsync(ScheduledJobItemConfig config, string ruta, string archivo, CancellationToken ct)
        {
            FtpWebRequest pedido = Pedido(config, ruta, WebRequestMethods.Ftp.UploadFile);
            // The request stream has to be closed before GetResponseAsync, because closing it ends
            // the transfer and the response then reports the upload's result.
            await using (Stream destino = await pedido.GetRequestStreamAsync())
            await using (FileStream origen = File.OpenRead(archivo))
                await origen.CopyToAsync(destino, ct);
            using var respuesta = (FtpWebResponse)await pedido.GetResponseAsync();
        }

        private static FtpWebRequest Pedido(ScheduledJobItemConfig config, string ruta, string metodo)
        {
            // Example: FtpPath "/backups/" gives "backups/BACKUP-EMP1/EMP1_Lunes.zip", while a
            // null or "/" path leaves the path relative to the FTP root.
            string baseRemota = (config.FtpPath ?? "/").Trim().Trim('/');
            string camino = baseRemota.Length == 0 ? ruta : $"{baseRemota}/{ruta}";
#pragma warning disable SYSLIB0014 // FtpWebRequest: el FTP de los backups es el mismo que lee la fábrica de demos
            var pedido = (FtpWebRequest)WebRequest.Create($"ftp://{config.FtpHost.Trim()}:{config.FtpPort}/{camino}");
#pragma warning restore SYSLIB0014
            pedido.Method = metodo;
            pedido.Credentials = new NetworkCredential(config.FtpUser, config.FtpPassword);
            // Binary mode keeps the zip and JSON bytes unchanged in transit.
            pedido.UseBinary = true;
            return pedido;
        }

        private static DateTime HoyArgentina() => ArgentinaDe(DateTime.UtcNow).Date;

        /// <summary>La hora de Argentina: el huso por su código IANA o el de Windows; si no está ninguno, UTC-3 fijo.</summary>
        private static DateTime ArgentinaDe(DateTime utc)
        {
            // IANA ids are found on Linux and the Windows id on Windows, so whichever the host
            // knows is used.
            foreach (string id in new[] { "America/Argentina/Buenos_Aires", "Argentina Standard Time" })
            {
                try { return TimeZoneInfo.ConvertTimeFromUtc(utc, TimeZoneInfo.FindSystemTimeZoneById(id)); }
                catch (TimeZoneNotFoundException) { }
            }
            // Used only when neither zone exists on the host; it ignores any daylight-saving rule.
            return utc.AddHours(-3);
        }
    }
}
