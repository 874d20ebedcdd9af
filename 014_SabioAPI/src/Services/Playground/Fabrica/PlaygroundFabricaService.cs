/*
 * Builds Playground template databases from a client's data and records each one as a .FDB plus a
 * JSON record inside the .playground subfolder. Iniciar resolves the source (an uploaded backup, a
 * company alias on this server, a base file in the bases folder, or an FTP backup) and queues a
 * job through PlaygroundTrabajos. The job runs CorrerAsync: back up or download, restore, and for
 * templates, compact and count rows, then write the record. Progress is shared through _estado,
 * _avance and _pendientes, always under _candado. The static helpers for connection strings,
 * backup, restore, drop and compaction are also used from outside the class.
 */
using Comunes;
using Comunes.Models;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Services;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using QuataTia.DTOs.Playground;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using SabioAPI.GlobalUsings;
using SabioAPI.Interfaces;
using SabioDb = SabioDbContext.SabioDbContext;

namespace SabioAPI.Services.Playground.Fabrica;

/// <summary>
/// Arma las plantillas de Playground a partir de la base de un cliente: una empresa de este
/// servidor, su base en la carpeta de las bases, un backup subido o su backup del FTP.
/// </summary>
public sealed partial class PlaygroundFabricaService : ServiceErrorBase, IPlaygroundFabricaService
{
    /// <summary>
    /// Only stores the injected services and prepares the shared state; nothing touches disk or
    /// Firebird until Iniciar or another method is called.
    /// </summary>
    public PlaygroundFabricaService(Microsoft.Extensions.Configuration.IConfiguration configuracion,
        IConfiguracionEmpresasService empresas,
        PlaygroundTrabajos trabajos,
        PlaygroundEstructura estructura,
        IServiceScopeFactory scopes)
    {
        _configuracion = configuracion;
        _empresas = empresas;
        _trabajos = trabajos;
        _estructura = estructura;
        _scopes = scopes;
        _candado = new object();
        _estado = new PlaygroundFabricaEstadoDTO();
        _pendientes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Shared options for every JSON record this class writes, indented so the record files can be
    /// read by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Process-wide cache for VocabularioDelProductoAsync: the word set and the UTC time until
    /// which it is still valid. It starts at DateTime.MinValue, so the first call always rebuilds
    /// it.
    /// </summary>
    private static (DateTime Hasta, HashSet<string> Palabras) _vocabulario = (DateTime.MinValue, new HashSet<string>());

    /// <summary>
    /// Subfolder of the bases folder that holds every client template, its copies and their JSON
    /// records.
    /// </summary>
    public const string CarpetaClientes = ".playground";
    /// <summary>
    /// File prefix for working copies. BorrarCopiaGuardadaAsync also uses it to find their records
    /// with the pattern COPIA_*.json.
    /// </summary>
    private const string PrefijoCopia = "COPIA_";
    /// <summary>
    /// Model id prefix for templates. For example, source ACME gives the model cli_acme, while a
    /// working copy of it gives copia_acme.
    /// </summary>
    public const string PrefijoModelo = "cli_";

    private Microsoft.Extensions.Configuration.IConfiguration _configuracion;
    private IConfiguracionEmpresasService _empresas;
    private PlaygroundTrabajos _trabajos;
    private PlaygroundEstructura _estructura;
    private IServiceScopeFactory _scopes;
    public const string PrefijoModeloCopia = "copia_";

    /// <summary>
    /// A single lock guards _estado, _pendientes and the status snapshots. Every read or write of
    /// those fields outside the constructor goes through it.
    /// </summary>
    private readonly object _candado;
    /// <summary>
    /// Status of the most recent run. CorrerAsync mutates it and Estado hands out copies of it.
    /// </summary>
    private PlaygroundFabricaEstadoDTO _estado;
    /// <summary>
    /// Progress sink of the run in progress. CorrerAsync sets it at the start and clears it in its
    /// finally block; Paso and the restore percentage report through it.
    /// </summary>
    private PlaygroundTrabajos.Avance _avance;

    // Lo que está en cola o armándose ahora mismo.
    private readonly HashSet<string> _pendientes;

    /// <summary>
    /// Returns a copy taken under the lock, so callers never hold the object that the running job
    /// keeps changing.
    /// </summary>
    public PlaygroundFabricaEstadoDTO Estado()
    {
        lock (_candado)
        {
            return Copia(_estado);
        }
    }

    /// <summary>
    /// Arranca el armado de una plantilla sin esperar: lo encola y devuelve el estado. El origen es
    /// una empresa de este servidor, su base en la carpeta de las bases, un backup subido o, si no,
    /// su backup del FTP. Dos armados del mismo origen no se pisan: el segundo recibe el aviso.
    /// </summary>
    public PlaygroundFabricaEstadoDTO Iniciar(string origen, string perfil, string creador, int numeroUsuario,
        string archivo = null, Func<string, Task<string>> alTerminar = null, bool copiaDeTrabajo = false,
        bool paraCortar = false, bool paraInvestigar = false)
    {
        // The normalized name is the key for everything: the queue guard, the .FDB and .fbk file
        // names, and the model id. A source that normalizes to fewer than two characters is
        // rejected.
        var nombre = NombreArchivo(origen);
        if (nombre.Length < 2) return Fallo("Falta el cliente de origen (su alias en este servidor o su carpeta del FTP).");

        // The bases folder and the Firebird server that hosts the templates are both required.
        // Either one missing returns its own error message as a failed status instead of throwing.
        var carpeta = PlaygroundRutas.Carpeta(_configuracion, _empresas, out var errorCarpeta);
        if (carpeta is null) return Fallo(errorCarpeta);
        var servidor = PlaygroundRutas.Servidor(_configuracion, _empresas, out var errorServidor);
        if (servidor is null) return Fallo(errorServidor);

        // Si vino un backup subido, el origen es ese archivo y no la base del alias.
        var config = archivo is null ? _empresas.ObtenerConfigPorAlias(origen.Trim()) ?? _empresas.ObtenerConfigPorAlias(LimpiezaBaseCliente.SinTildes(origen.Trim())) : null;
        // With no uploaded file, the alias is tried first as typed and then through SinTildes.
        // Only when neither matches does a base file in the bases folder get wrapped as a local
        // source.
        var local = config;
        // Sin empresa de ese alias, su base en la carpeta de las bases.
        var base_ =
            archivo is null && local is null ? BaseLocal(carpeta, origen) : null;

        // A base found in the folder has no company entry, so it borrows the template server's
        // connection and points Database at the file.
        if (base_ is not null)
            local = new EmpresaConfig { Alias = nombre.ToLowerInvariant(),
                                        Server = servidor.Server, Port = servidor.Port, User = servidor.User,
                                        Pass = servidor.Pass, Database = base_ };

        // The FTP client is built even when it won't be used, because its Configurado flag decides
        // whether an unknown alias can still be served from FTP.
        var ftp = new FtpBackups(PlaygroundRutas.Config(_configuracion));

        // no hay empresa del mismo nombre y el FTP no está configurado: avisa y sale.
        if (archivo is null && local is null && !ftp.Configurado)
            return Fallo($"«{origen}» no es una empresa de este servidor y no hay FTP de backups configurado (Settings:Playground:Ftp…). Se puede subir su backup (.zip o .fbk) desde la pantalla Playground.");
        // An uploaded file must still exist when the request arrives; otherwise the job would fail
        // later inside the restore.
        if (archivo is not null && !File.Exists(archivo)) return Fallo("No encuentro el backup subido.");

        // El id se completa después de encolar: la función del trabajo lo necesita para su estado.
        string id = null;
        // This label is only the job's description. The checks run in order, so paraCortar wins
        // over paraInvestigar and that wins over copiaDeTrabajo. Without any of them, the presence
        // of alTerminar decides between a recipe and a demo.
        var paso = paraCortar ? $"Base de {origen.Trim()} para el corte"
            : paraInvestigar ? $"Copia de {origen.Trim()} para investigar"
            : copiaDeTrabajo ? $"Copia de trabajo de {origen.Trim()}"
            : alTerminar is null ? $"Receta desde {origen.Trim()}" : $"Demo desde la base de un cliente";
        // Add returns false when the same normalized name is already queued or running. That turns
        // a second request for the same client into a warning instead of a second job writing the
        // same files.
        lock (_candado)
        {
            if (!_pendientes.Add(nombre))
                return Fallo($"La base de {origen.Trim()} ya está en cola o armándose. Esperá a que termine.");
        }
        // The lambda captures id by reference and reads it only when the job body runs, which is
        // why id is assigned after Encolar returns.
        var trabajo = _trabajos.Encolar(
            "plantilla", paso, null,
            creador, numeroUsuario,
            async (avance, cancelar) =>
            {
                // The job replaces _estado with a fresh running status when it actually starts, so
                // Estado reflects the job being processed rather than the last one queued.
                lock (_candado) _estado = new PlaygroundFabricaEstadoDTO { Corriendo = true, Origen = origen.Trim(), Creador = creador, Inicio = DateTime.Now, Paso = "Arrancando", Trabajo = id };
                (string Avisos, string Modelo) terminado;
                try
                {
                    // Working copies, cut bases and investigation bases are all built as copies
                    // (COPIA_ prefix, no compaction). Only a plain template gets cleaned and
                    // counted.
                    terminado = await CorrerAsync(origen.Trim(), perfil?.Trim(), nombre, carpeta, servidor, local,
                        ftp, archivo, creador, copiaDeTrabajo || paraCortar || paraInvestigar, paraCortar,
                        paraInvestigar, avance, cancelar);
                }
                finally { lock (_candado) _pendientes.Remove(nombre); }
                // The pending mark is released in the finally block above, whether CorrerAsync
                // succeeded or threw. The same client can therefore be queued again before
                // alTerminar finishes.
                var (avisos, modelo) = terminado;
                // Without a follow-up, the job's result text is just the run's messages.
                if (alTerminar is null) return avisos;
                // The follow-up receives the model id and its text is appended to the run's
                // messages, separated by a space.
                try { return $"{avisos} {await alTerminar(modelo)}"; }
                finally
                {   // una copia de trabajo no se guarda: terminada la corrida, se borra.
                    // For a working copy, the copy and its records are dropped whether alTerminar
                    // succeeded or threw.
                    if (copiaDeTrabajo) await BorrarCopiaGuardadaAsync(servidor, carpeta, modelo);
                }
            });
        id = trabajo.Id;
        // These two conditions are exact opposites. When the running status belongs to this same
        // source, it gets the job id and the live status is returned. Otherwise the caller gets a
        // standalone "En cola" status.
        lock (_candado)
        {
            // ya está corriendo: se le anota el trabajo
            if (_estado.Corriendo && MismoOrigen(_estado.Origen, origen)) _estado.Trabajo = trabajo.Id;
            // no: respuesta propia, en cola
            if (!_estado.Corriendo || !MismoOrigen(_estado.Origen, origen))
                return new PlaygroundFabricaEstadoDTO
                {
                    Corriendo = true,
                    Origen = origen.Trim(),
                    Creador = creador,
                    Paso = "En cola",
                    Trabajo = trabajo.Id,
                    Inicio = DateTime.Now
                };
        }
        // Reached only when the running status belongs to this source; it returns a locked copy of
        // it.
        return Estado();
    }

    /// <summary>
    /// La corrida que encola <see cref="Iniciar"/>: toma el backup del origen (la base del alias,
    /// un backup subido o el del FTP), lo restaura como CLI_ (o COPIA_, si es una copia de trabajo)
    /// en .playground, lo limpia y compacta, y escribe al lado su ficha (.json). Devuelve los avisos
    /// y el id del modelo que quedó.
    /// </summary>
    private async Task<(string Avisos, string Modelo)> CorrerAsync(string origen, string perfil, string nombre,
        string carpeta, EmpresaConfig servidor, EmpresaConfig local, FtpBackups ftp, string archivo, string creador,
        bool copia, bool paraCortar, bool paraInvestigar, PlaygroundTrabajos.Avance avance, CancellationToken ct)
    {
        // The progress sink is kept in a field so that Paso and the restore percentage callback
        // can report without receiving it as a parameter.
        _avance = avance;
        var avisos = new List<string>();
        var residuos = new List<string>();
        var clientes = Path.Combine(carpeta, CarpetaClientes);
        Directory.CreateDirectory(clientes);
        // The prefix and the name produce both the file and the model id. For example, a copy of
        // ACME becomes COPIA_ACME.FDB with model copia_acme. The intermediate backup is ACME.fbk
        // in the same folder.
        var archivoBase = (copia ? PrefijoCopia : FirebirdCrudo.Prefijo) + nombre + ".FDB";
        var destino = Path.Combine(clientes, archivoBase);
        var temporal = Path.Combine(clientes, nombre + ".fbk");
        var modelo = (copia ? PrefijoModeloCopia : PrefijoModelo) + nombre.ToLowerInvariant();
        string fuente;
        try
        {
            // La base anterior del mismo cliente se reemplaza.
            if (copia && File.Exists(destino))
            {
                // An existing copy is dropped outright through Firebird after clearing pooled
                // connections. Anything else goes through BorrarBaseAsync, which drops only files
                // whose names start with CLI_.
                FbConnection.ClearAllPools();
                await Task.Run(() => FbConnection.DropDatabase(Cadena(servidor, destino)), ct);
            }
            else await BorrarBaseAsync(servidor, destino);

            // Restore percentages from LecturaConAvance go only to the job's progress sink; the
            // shared _estado keeps just the step text.
            void Porcentaje(int p) => _avance?.Paso("Restaurando el backup", p);
            if (archivo is not null)
            {
                fuente = "el backup subido " + Path.GetFileName(archivo);
                Paso("Restaurando el backup");
                // Uploads ending in .zip or .gz are restored as a stream, with a fallback to
                // decompressing first. Any other upload is treated as a plain .fbk and restored
                // straight from the file.
                if (Comprimido(archivo)) await RestaurarComprimidoAsync(servidor, archivo, destino, temporal, Paso, Porcentaje);
                else await RestaurarAsync(servidor, archivo, destino, false);
            }
            else if (local is not null)
            {
                fuente = $"la base de {origen}";
                Paso($"Backup de la base de {origen}");
                // En el mismo servidor el backup lo escribe su Firebird; si no, viaja por la red.
                if (Normalizar(local.Server) == Normalizar(servidor.Server)) await RespaldarAsync(local, local.Database, temporal, ct);
                else await RespaldarPorRedAsync(local, temporal, ct);
                Paso("Restaurando el backup");
                await RestaurarAsync(servidor, temporal, destino, false);
            }
            else
            {
                // With no local source, the FTP folder for the source is searched for a zip.
                // Finding none aborts the run through the catch block below.
                var tarea = FtpBackups.Tarea(origen);
                var zip = await ftp.ElegirZipAsync(tarea, ct)
                          ?? throw new InvalidOperationException($"No hay backups de «{origen}» en el FTP (BACKUP-{tarea}).");
                fuente = $"{zip} del FTP";
                var bajado = Path.Combine(clientes, zip);
                Paso($"Bajando {zip} del FTP");
                await ftp.BajarAsync(tarea, zip, bajado, _ => { }, ct);
                Paso("Restaurando el backup");
                // The downloaded zip is deleted even if the restore fails. If deleting it fails,
                // its path is listed as a leftover instead of hiding the restore error.
                try { await RestaurarComprimidoAsync(servidor, bajado, destino, temporal, Paso, Porcentaje); }
                finally { Borrar(bajado, residuos); }
            }
            // The intermediate .fbk is removed once the restore has worked. Paths that could not
            // be deleted end up in the status as leftovers.
            Borrar(temporal, residuos);

            // Archivo is stored relative to the bases folder, for example
            // .playground/CLI_ACME.FDB. Plantillas and BorrarCopiaGuardadaAsync later join it back
            // onto the folder.
            var plantilla = new PlaygroundPlantillaClienteDTO
            {
                Id = modelo, Archivo = Path.Combine(CarpetaClientes, archivoBase), Copia = copia, Creada = DateTime.Now,
                Perfil = perfil ?? "", Origen = origen, Ficha = FichasClientes.Buscar(origen)?.Folder,
                Resumen = $"Armada desde {fuente} el {DateTime.Now:dd/MM/yyyy}."
            };
            // Una copia de trabajo queda como vino; la plantilla se limpia, se compacta y se cuenta.
            if (!copia)
            {
                Paso("Limpiando y compactando la base");
                // Only a template is compacted and counted: articles, accounting movements, and
                // distinct article codes that have images. ConFoto is stored as invariant text.
                await CompactarAsync(servidor, destino, ct);
                var crudo = new FirebirdCrudo(servidor, destino);
                plantilla.Articulos = (int)await crudo.NumeroAsync("SELECT COUNT(*) FROM ARTICULOS", ct);
                plantilla.Comprobantes = (int)await crudo.NumeroAsync("SELECT COUNT(*) FROM MOVCONTABLES", ct);
                plantilla.ConFoto = (await crudo.NumeroAsync("SELECT COUNT(DISTINCT CODART) FROM IMG_ART", ct)).ToString(CultureInfo.InvariantCulture);
            }
            // The record sits next to the .FDB with the same name and a .json extension, so
            // Plantillas can pair the two.
            File.WriteAllText(Path.Combine(carpeta, Path.ChangeExtension(plantilla.Archivo, ".json")), JsonSerializer.Serialize(plantilla, Json));
            lock (_candado) _estado.Modelo = modelo;
            // Terminar marks the status finished before the summary is inserted. Because it stores
            // the same list object, the status ends up showing the summary too.
            Terminar(true, null, residuos, avisos);
            avisos.Insert(0, copia ? $"Quedó la copia de {origen} (modelo {modelo})." : $"Quedó la plantilla de {origen} (modelo {modelo}).");
            return (string.Join(" ", avisos), modelo);
        }
        catch (Exception e)
        {
            // On failure the intermediate .fbk is still removed and the status records the
            // exception message. The exception is then rethrown so the queued job is also seen as
            // failed.
            Borrar(temporal, residuos);
            Terminar(false, e.Message, residuos, avisos);
            throw;
        }
        finally { _avance = null; }
    }

    /// <summary>
    /// Compacta una base: un backup que barre las versiones viejas de las filas y un restore encima.
    /// También lo usa el corte.
    /// </summary>
    internal static async Task CompactarAsync(EmpresaConfig servidor, string archivo, CancellationToken ct)
    {
        // The compaction backup sits next to the base as name.compactar.fbk, and the finally block
        // deletes it whether or not the restore worked.
        var fbk = Path.ChangeExtension(archivo, ".compactar.fbk");
        try
        {
            // Unlike RespaldarAsync, this backup does not set NoGarbageCollect, so old record
            // versions are collected while reading. Restoring the result over the original with
            // Replace leaves the base without them.
            var backup = new FbBackup(Cadena(servidor, archivo)) { Options = FbBackupFlags.IgnoreLimbo };
            backup.BackupFiles.Add(new FbBackupFile(fbk, null));
            await backup.ExecuteAsync(ct);
            FbConnection.ClearAllPools();
            // Pools are cleared first so no pooled connection keeps the base busy while it is
            // replaced.
            await RestaurarAsync(servidor, fbk, archivo, true);
        }
        finally { if (File.Exists(fbk)) File.Delete(fbk); }
    }

    /// <summary>
    /// Deletes without throwing on I/O or permission errors. The path goes into residuos so the
    /// status can report files left behind; any other exception still propagates.
    /// </summary>
    private static void Borrar(string archivo, List<string> residuos)
    {
        try { if (File.Exists(archivo)) File.Delete(archivo); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { residuos.Add(archivo); }
    }

    /// <summary>
    /// El archivo de una empresa en la carpeta de las bases y que no es demo.
    /// </summary>
    public static string BaseLocal(string carpeta, string origen)
    {
        // A source whose normalized name is one character or empty, a missing file, or a file that
        // BasesDemo marks as a demo all yield null. For example, source "acme sur" looks for
        // ACME_SUR.FDB in the folder.
        var ruta = Path.Combine(carpeta, NombreArchivo(origen) + ".FDB");
        if (NombreArchivo(origen).Length <= 1 || !File.Exists(ruta) || BasesDemo.EsDemo(ruta)) return null;
        return ruta;
    }

    /// <summary>
    /// Answers with the same normalized key and case-insensitive set that Iniciar uses, so "Acme
    /// Sur" and "ACME_SUR" are pending together.
    /// </summary>
    public bool Pendiente(string origen)
    {
        lock (_candado) return _pendientes.Contains(NombreArchivo(origen));
    }

    /// <summary>
    /// La plantilla que salió de la base de este cliente, si la hay: la más nueva que no sea copia.
    /// </summary>
    public PlaygroundPlantillaClienteDTO PlantillaDe(string origen)
    {
        // sin ruta no se sabe dónde están las plantillas: nada está pisado.
        var carpeta = PlaygroundRutas.Carpeta(_configuracion, _empresas, out _);
        // A template matches if its recorded source or its FTP folder normalizes to the same name.
        // Copies are excluded, and the newest by creation date wins.
        return carpeta is null ? null :
            Plantillas(carpeta)
                .Where(p => !p.Copia && (MismoOrigen(p.Origen, origen) || MismoOrigen(p.Ficha, origen)))
                .OrderByDescending(p => p.Creada).FirstOrDefault();
    }

    /// <summary>
    /// Cambia el nombre de la plantilla: reescribe su ficha y nada más.
    /// </summary>
    public string Renombrar(string modelo, string perfil)
    {
        // The new name must have at least four characters after trimming. Success returns null;
        // every failure returns the message to show.
        if (string.IsNullOrWhiteSpace(perfil) || perfil.Trim().Length < 4)
            return "Falta el nombre: el tipo de negocio que representa.";
        var carpeta = PlaygroundRutas.Carpeta(_configuracion, _empresas, out var error);
        if (carpeta is null) return error;
        // Ids are compared case-insensitively against the trimmed argument. A null model matches
        // nothing, so it gets the "no template" message.
        var plantilla = Plantillas(carpeta).FirstOrDefault(x =>
            string.Equals(x.Id, modelo?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (plantilla is null) return $"No hay una plantilla {modelo}.";
        plantilla.Perfil = perfil.Trim();
        File.WriteAllText(Path.Combine(carpeta, Path.ChangeExtension(plantilla.Archivo, ".json")),
            JsonSerializer.Serialize(plantilla, Json));
        return null;
    }

    /// <summary>
    /// Si el origen nombrado no existe —ni como empresa de este servidor ni como carpeta del FTP de
    /// backups—, devuelve el aviso; si no, null. Se pregunta ANTES de meter al cliente a la cola.
    /// </summary>
    public async Task<string> OrigenInexistenteAsync(string origen, CancellationToken ct)
    {
        // Null means "go ahead". An empty source, a known alias (as typed or through SinTildes) or
        // a base file in the folder all pass without asking the FTP.
        var o = (origen ?? "").Trim();
        if (o.Length == 0) return null;
        if (_empresas.ObtenerConfigPorAlias(o) is not null) return null;
        if (_empresas.ObtenerConfigPorAlias(LimpiezaBaseCliente.SinTildes(o)) is not null) return null;

        var carpeta = PlaygroundRutas.Carpeta(_configuracion, _empresas, out _);
        if (carpeta is not null && BaseLocal(carpeta, o) is not null) return null;

        var ftp = new FtpBackups(PlaygroundRutas.Config(_configuracion));
        // Without FTP there is no way to prove the source doesn't exist, so the check lets it
        // through and leaves any failure to the job.
        if (!ftp.Configurado) return null;

        var tarea = FtpBackups.Tarea(o);
        try
        {
            // A missing FTP folder produces the message, with up to ten similar folder names when
            // the FTP returns any.
            if (await ftp.ExisteAsync(tarea, ct)) return null;
            var parecidas = await ftp.ParecidasAsync(o, ct);
            return $"«{o}» no es una empresa de este servidor ni una carpeta del FTP (no hay BACKUP-{tarea})." +
                   (parecidas.Count > 0 ? " Carpetas parecidas: " + string.Join(", ", parecidas.Take(10)) + "." : "") +
                   " Una base limpia sale de un solo cliente: si nombró más de uno o no está claro cuál, preguntale.";
        }
        catch (Exception e)
        {
            // el FTP caído no tiene que frenar a la persona: el job lo reportará igual.
            MyLogger.logger.Warning(e, "Playground: no se pudo revisar el FTP para «{Origen}»", o);
            // Any error from the FTP, cancellation included, is logged and treated as "exists".
            return null;
        }
    }

    /// <summary>
    /// Cuánto va a tardar el armado para este cliente y desde dónde se arma. Lee lo local
    /// (archivo, base del alias o base de la carpeta) y, para el backup del FTP, el tamaño de
    /// lo que tendría que bajar. No dispara nada.
    /// </summary>
    public async Task<EstimacionFabrica> EstimarAsync(string origen, string archivo, bool copiaDeTrabajo,
        CancellationToken ct)
    {
        // Sources are tried in the same order as Iniciar: uploaded file, alias, base file in the
        // folder, FTP. Only the first one found sets the size, source text and growth factor.
        var o = (origen ?? "").Trim();

        long? bytes = null;
        // Compressed sources are assumed to grow to four times their size once restored. Plain
        // files keep factor one.
        var expande = 1d;
        double minutosBajada = 0;
        string baseViva = null;
        string fuente;
        if (archivo is not null)
        {
            bytes = Largo(archivo);
            // Unlike Comprimido, this only looks at the extension. A missing or unreadable upload
            // leaves bytes null, and the estimate falls back to the generic range.
            if (archivo.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                || archivo.EndsWith(".gz", StringComparison.OrdinalIgnoreCase)) expande = 4;
            fuente = "el backup subido";
        }
        else
        {
            var local = _empresas.ObtenerConfigPorAlias(o)
                ?? _empresas.ObtenerConfigPorAlias(LimpiezaBaseCliente.SinTildes(o));
            if (local is not null)
            {
                // Reads the size of the live base file. If the path is not visible from this host,
                // Largo returns null and the range falls back to the generic one.
                bytes = Largo(local.Database);
                fuente = $"la base de {o} en este servidor";
                baseViva = o;   // el backup vivo de la base va a hacer cargar su Firebird
            }
            else
            {
                var carpeta = PlaygroundRutas.Carpeta(_configuracion, _empresas, out _);
                var desdeCarpeta = carpeta is null ? null : BaseLocal(carpeta, o);
                if (desdeCarpeta is not null)
                {
                    bytes = Largo(desdeCarpeta);
                    fuente = $"la base {Path.GetFileName(desdeCarpeta)} de la carpeta de las bases";
                }
                else
                {
                    fuente = "un backup del FTP";
                    var ftp = new FtpBackups(PlaygroundRutas.Config(_configuracion));
                    if (ftp.Configurado)
                    {
                        try
                        {
                            var empresa = FtpBackups.Tarea(o);
                            var zip = await ftp.ElegirZipAsync(empresa, ct);
                            if (zip is not null)
                            {
                                fuente = $"{zip} del FTP";
                                bytes = await ftp.TamanoAsync(empresa, zip, ct);
                                expande = 4;
                                // Download time assumes 20 MiB per second. For example, a 600 MiB
                                // zip adds 30 seconds (0.5 minutes).
                                minutosBajada = bytes.GetValueOrDefault() / (20.0 * 1024 * 1024) / 60;
                            }
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception e)
                        {
                            MyLogger.logger.Warning(e, "Playground: no se pudo medir el backup de «{Origen}» en el FTP", o);
                        }
                    }
                }
            }
        }

        string cuantoTarda;
        if (bytes.HasValue)
        {
            // Worked example: a 256 MiB zip with growth four counts as 1 GiB. A template gives 3 +
            // 1 × 6 = 9 minutes plus the download, and the message says "unos 6 a 14 minutos". A
            // working copy costs 1.5 minutes per GiB instead of 6.
            var gigas = bytes.GetValueOrDefault() * expande / (1024d * 1024 * 1024);
            var minutos = 3 + gigas * (copiaDeTrabajo ? 1.5 : 6) + minutosBajada;
            // The lower bound is 70 % of the estimate rounded, never under 3. The upper bound is
            // 150 % rounded up, never under 5. The size is printed with the es-AR decimal comma,
            // for example 1,5 GB.
            cuantoTarda = $"unos {Math.Max(3, (int)Math.Round(minutos * 0.7))} a {Math.Max(5, (int)Math.Ceiling(minutos * 1.5))} minutos " +
                          $"(la base ronda {gigas.ToString("0.#", CultureInfo.GetCultureInfo("es-AR"))} GB)";
        }
        else
        {
            cuantoTarda = "de 5 a 60 minutos (no sé cuánto pesa la base)";
        }

        // The wording only depends on PlaygroundRutas.HayStack and on whether the source is a live
        // base on this server. It does not look at the actual queue.
        var como = "Mientras dura, el Firebird de las demos trabaja cerca del 100 % de CPU y disco (restaurar, limpiar y compactar)" +
                   (PlaygroundRutas.HayStack
                       ? ": es un Firebird aparte, los clientes no lo sienten"
                       : ": es el mismo de sysamos y de las empresas de este servidor, que lo sienten") +
                   (baseViva is not null ? ". Antes, el backup de la base viva de " + baseViva + " carga su Firebird unos minutos (sólo lee)" : "") +
                   ". Va de a una por servidor: si hay otra, espera en cola.";
        return new EstimacionFabrica($"Armar la base de {o}{(copiaDeTrabajo ? " (copia de trabajo)" : "")} desde {fuente}", cuantoTarda, como);
    }

    /// <summary>
    /// Returns the size in bytes, or null for an empty path, a missing file, or an I/O or
    /// permission error. Callers treat null as an unknown size.
    /// </summary>
    private static long? Largo(string ruta)
    {
        try { return string.IsNullOrWhiteSpace(ruta) || !File.Exists(ruta) ? null : new FileInfo(ruta).Length; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Devuelve las coincidencias con «texto» para autocompletar la búsqueda de un
    /// cliente: las empresas de este servidor que no son demo y las carpetas del FTP.
    /// </summary>
    public async Task<List<string>> BuscarEnFtpAsync(string texto, CancellationToken ct)
    {
        // An empty text matches every entry, both in the local list and in the FTP search.
        var t = (texto ?? "").Trim();
        // Each child of Settings:Empresas counts as a company whose key is its alias. It matches
        // when the key or its Nombre contains the text, ignoring case, and its Database is not a
        // demo.
        var locales = _configuracion.GetSection("Settings:Empresas").GetChildren()
            .Where(e => !BasesDemo.EsDemo(e["Database"]) &&
                        (t.Length == 0 || e.Key.Contains(t, StringComparison.OrdinalIgnoreCase) ||
                         (e["Nombre"] ?? "").Contains(t, StringComparison.OrdinalIgnoreCase)))
            .Select(e => e.Key + " (en este servidor)")
            .ToList();
        var ftp = new FtpBackups(PlaygroundRutas.Config(_configuracion));
        // FTP folders are searched only when FTP is configured. An exception from the search
        // propagates to the caller.
        var remotas = ftp.Configurado
            ? (await ftp.BuscarCarpetasAsync(t, ct)).Select(c => c + " (FTP)").ToList()
            : new List<string>();
        // Local entries come first. Each entry carries a suffix saying where it was found.
        return [.. locales, .. remotas];
    }

    /// <summary>
    /// Todas las plantillas que hay en la carpeta. Sólo las que tengan su archivo .FDB al lado:
    /// una ficha sola (.json) es una plantilla rota y no sirve de nada ofrecerla.
    /// </summary>
    public static List<PlaygroundPlantillaClienteDTO> Plantillas(string carpeta)
    {
        // A missing .playground folder means no templates, not an error.
        var clientes = Path.Combine(carpeta, CarpetaClientes);
        if (!Directory.Exists(clientes)) return new List<PlaygroundPlantillaClienteDTO>();
        var plantillas = new List<PlaygroundPlantillaClienteDTO>();
        // Records named *.estructura.json sit in the same folder but are not template records, so
        // they are skipped.
        foreach (var ficha in Directory.GetFiles(clientes, "*.json")
                     .Where(f => !f.EndsWith(".estructura.json", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                var plantilla = JsonSerializer.Deserialize<PlaygroundPlantillaClienteDTO>(File.ReadAllText(ficha));
                // A record is offered only if its Archivo, joined to the bases folder, still
                // exists. Unreadable or invalid records are logged and skipped.
                if (plantilla is not null && File.Exists(Path.Combine(carpeta, plantilla.Archivo)))
                    plantillas.Add(plantilla);
            }
            catch (Exception e)
            {
                MyLogger.logger.Warning(e, "Playground: no se pudo leer la ficha de plantilla {Ficha}", ficha);
            }
        }
        // The result is ordered by the key PerfilPlantilla.De computes for each template.
        return plantillas.OrderBy(p => PerfilPlantilla.De(p)).ToList();
    }

    /// <summary>
    /// Every Firebird operation in this class builds its connection from here. Pooling is off, so
    /// each operation opens and closes its own attachment instead of leaving one in a pool.
    /// </summary>
    internal static string Cadena(EmpresaConfig servidor, string archivo) =>
        new FbConnectionStringBuilder
        {
            DataSource = servidor.Server,
            Port = servidor.Port,
            UserID = servidor.User,
            Password = servidor.Pass,
            Database = archivo,
            Charset = "ISO8859_1",
            Pooling = false
        }.ToString();

    internal static async Task RespaldarAsync(EmpresaConfig servidor, string baseDatos, string fbk, CancellationToken ct)
    {
        // NoGarbageCollect keeps the backup from sweeping old record versions in the client's live
        // base; the cleanup happens later on the copy, in CompactarAsync. IgnoreLimbo skips
        // transactions left in limbo.
        var backup = new FbBackup(Cadena(servidor, baseDatos))
        {
            Verbose = true,
            Options = FbBackupFlags.IgnoreLimbo | FbBackupFlags.NoGarbageCollect
        };
        backup.BackupFiles.Add(new FbBackupFile(fbk, null));
        // The verbose output gets an empty handler, so nothing is logged.
        backup.ServiceOutput += (_, _) => { };
        await backup.ExecuteAsync(ct);
    }

    /// <summary>
    /// Used when the source base lives on another server. The backup travels through the client
    /// connection and is written to the local .fbk, which the await using closes when the call
    /// ends.
    /// </summary>
    private static async Task RespaldarPorRedAsync(EmpresaConfig origen, string fbk, CancellationToken ct)
    {
        await using var salida = File.Create(fbk);
        // The connection goes to the source's own server and database. The server options match
        // RespaldarAsync.
        var backup = new FbStreamingBackup(Cadena(origen, origen.Database))
        {
            OutputStream = salida,
            Options = FbBackupFlags.IgnoreLimbo | FbBackupFlags.NoGarbageCollect
        };
        await backup.ExecuteAsync(ct);
    }

    /// <summary>
    /// Only the extension decides. A .zip with no .fbk inside fails later, in AbrirComprimido.
    /// </summary>
    private static bool Comprimido(string archivo) =>
        archivo.EndsWith(".gz", StringComparison.OrdinalIgnoreCase) ||
        archivo.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Two strategies. First it streams the decompressed backup straight into a restore, with no
    /// copy on disk. If Firebird rejects that, it drops the partial base, decompresses to
    /// descomprimido and restores from that file.
    /// </summary>
    private async Task RestaurarComprimidoAsync(EmpresaConfig servidor, string comprimido, string destino,
        string descomprimido, Action<string> paso, Action<int> avance)
    {
        try
        {
            // The returned stream is what gets restored. For a zip, dueño is the archive that owns
            // the underlying file and is disposed by the using block; for gzip it is null.
            await using var entrada = AbrirComprimido(comprimido, avance, out var dueño);
            using (dueño)
            {
                var restore = new FbStreamingRestore(Cadena(servidor, destino))
                {
                    InputStream = entrada,
                    Verbose = true,
                    Options = FbRestoreFlags.Create
                };
                restore.ServiceOutput += (_, _) => { };
                // The restore is not cancellable through the job token, so a cancelled job still
                // waits for it to finish.
                await restore.ExecuteAsync(CancellationToken.None);
            }
            return;
        }
        catch (FbException e)
        {
            // Only Firebird errors trigger the fallback. Anything else, such as a zip with no .fbk
            // inside, propagates to the run.
            MyLogger.logger.Warning(e, "Playground: el restore directo de {Archivo} no anduvo; se descomprime primero",
                Path.GetFileName(comprimido));
        }

        // The failed streaming restore may have left a partial base. BorrarBaseAsync removes it
        // only when its name starts with CLI_.
        await BorrarBaseAsync(servidor, destino);
        paso("Descomprimiendo el backup");
        // A zip is extracted with FtpBackups.Descomprimir; anything else is decompressed as gzip
        // with the framework's GZipStream.
        if (comprimido.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            FtpBackups.Descomprimir(comprimido, descomprimido);
        }
        else
        {
            await using var gz = new GZipStream(File.OpenRead(comprimido), CompressionMode.Decompress);
            await using var salida = File.Create(descomprimido);
            await gz.CopyToAsync(salida);
        }
        paso("Restaurando el backup");
        // The extracted file stays at descomprimido. In CorrerAsync that path is the temporary
        // .fbk, which is deleted afterwards.
        await RestaurarAsync(servidor, descomprimido, destino, false, false);
    }

    /// <summary>
    /// The progress wrapper reads the compressed file, so percentages measure compressed bytes
    /// consumed rather than restored data.
    /// </summary>
    private static Stream AbrirComprimido(string comprimido, Action<int> avance, out IDisposable dueño)
    {
        var lectura = new LecturaConAvance(File.OpenRead(comprimido), avance);
        // Anything that isn't a .zip is read as gzip, and the GZipStream takes ownership of the
        // wrapper when disposed.
        if (!comprimido.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            dueño = null;
            return new GZipStream(lectura, CompressionMode.Decompress);
        }
        // The archive is opened for reading over the wrapper. Its disposal, through dueño, closes
        // the file after the restore.
        var zip = new ZipArchive(lectura, ZipArchiveMode.Read);
        dueño = zip;
        // The first entry whose name ends in .fbk is used, and any other entry is ignored.
        var fbk = zip.Entries.FirstOrDefault(e => e.FullName.EndsWith(".fbk", StringComparison.OrdinalIgnoreCase))
                  ?? throw new InvalidOperationException(Path.GetFileName(comprimido) + " no tiene un .FBK adentro.");
        return fbk.Open();
    }

    /// <summary>
    /// Create expects the destination not to exist, which is why callers drop it first. Replace,
    /// used by CompactarAsync, overwrites it. Optional inactive indexes are passed through to
    /// Firebird.
    /// </summary>
    internal static async Task RestaurarAsync(EmpresaConfig servidor, string fbk, string destino, bool reemplazar,
        bool indicesInactivos = false)
    {
        // Flags combine so that, for example, reemplazar false with indicesInactivos true gives
        // Create | DeactivateIndexes.
        var restore = new FbRestore(Cadena(servidor, destino))
        {
            Verbose = true,
            Options = (reemplazar ? FbRestoreFlags.Replace : FbRestoreFlags.Create) |
                      (indicesInactivos ? FbRestoreFlags.DeactivateIndexes : 0)
        };
        restore.BackupFiles.Add(new FbBackupFile(fbk, null));
        restore.ServiceOutput += (_, _) => { };
        await restore.ExecuteAsync(CancellationToken.None);
    }

    /// <summary>
    /// Drops a base through Firebird, but only files named CLI_…; any other name, or a missing
    /// file, is left untouched.
    /// </summary>
    internal static async Task BorrarBaseAsync(EmpresaConfig servidor, string archivo)
    {
        if (!Path.GetFileName(archivo).StartsWith("CLI_", StringComparison.OrdinalIgnoreCase) || !File.Exists(archivo))
            return;
        // Up to five attempts. After an "in use" error on attempts one to four, other connections
        // are closed and it waits 3, 6, 9 and then 12 seconds. The fifth error, or any other
        // error, propagates.
        for (var intento = 1; ; intento++)
        {
            FbConnection.ClearAllPools();
            try
            {
                await Task.Run(() => FbConnection.DropDatabase(Cadena(servidor, archivo)));
                break;
            }
            catch (FbException e) when (intento < 5 && e.Message.Contains("in use", StringComparison.OrdinalIgnoreCase))
            {
                // The number of connections closed is logged only when at least one was cut.
                var cortadas = await new FirebirdCrudo(servidor, archivo).CerrarOtrasConexionesAsync(CancellationToken.None);
                if (cortadas > 0)
                    MyLogger.logger.Warning("Playground: la copia {Archivo} estaba en uso; se cortaron {Cortadas} conexiones colgadas",
                        archivo, cortadas);
                await Task.Delay(TimeSpan.FromSeconds(3L * intento));
            }
        }
    }

    /// <summary>
    /// Renames a base file in place. It returns false, without touching anything, when the
    /// destination already exists or the source is missing.
    /// </summary>
    internal static bool MoverBase(string desde, string hasta)
    {
        // Pooled connections are cleared before the move so none of them holds the file open.
        if (File.Exists(hasta) || !File.Exists(desde)) return false;
        try
        {
            FbConnection.ClearAllPools();
            File.Move(desde, hasta);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // I/O and permission errors return false after logging.
            MyLogger.logger.Warning(e, "Playground: no se pudo mover {Desde} a {Hasta}; se copia con backup y restore", desde, hasta);
            return false;
        }
    }

    /// <summary>
    /// Updates the shared step text under the lock and reports the same step, without a percentage,
    /// to the current job's progress.
    /// </summary>
    private void Paso(string paso)
    {
        lock (_candado) _estado.Paso = paso;
        _avance?.Paso(paso, null);
    }

    /// <summary>
    /// Closes the shared status of a run. It stores the lists themselves rather than copies, and
    /// the step text depends only on success.
    /// </summary>
    private void Terminar(bool exito, string error, List<string> residuos, List<string> avisos)
    {
        lock (_candado)
        {
            _estado.Corriendo = false;
            _estado.Fin = DateTime.Now;
            _estado.Exito = exito;
            _estado.Error = error;
            _estado.Residuos = residuos;
            _estado.Avisos = avisos;
            _estado.Paso = exito ? "Plantilla lista" : "No se pudo armar";
        }
    }

    /// <summary>
    /// Builds a failure reply that keeps the source, step and running flag of the current run, so a
    /// rejected request still shows what is in progress.
    /// </summary>
    private PlaygroundFabricaEstadoDTO Fallo(string error) =>
        new() { Error = error, Origen = _estado.Origen, Paso = _estado.Paso, Corriendo = _estado.Corriendo };

    /// <summary>
    /// Copies field by field, with new lists for leftovers and messages, so the snapshot doesn't
    /// change when the run keeps writing to _estado.
    /// </summary>
    private static PlaygroundFabricaEstadoDTO Copia(PlaygroundFabricaEstadoDTO e) =>
        new()
        {
            Corriendo = e.Corriendo,
            Origen = e.Origen,
            Paso = e.Paso,
            Creador = e.Creador,
            Inicio = e.Inicio,
            Fin = e.Fin,
            Exito = e.Exito,
            Error = e.Error,
            Modelo = e.Modelo,
            Trabajo = e.Trabajo,
            Residuos = e.Residuos.ToList(),
            Avisos = e.Avisos.ToList()
        };

    /// <summary>
    /// Collects the words in the menu descriptions of every catalog template file that exists, for
    /// use as a vocabulary. The result is cached for six hours and shared by every instance.
    /// </summary>
    private static async Task<HashSet<string>> VocabularioDelProductoAsync(EmpresaConfig servidor, string carpeta,
        CancellationToken ct)
    {
        // Within the six hours the cached set is returned as is, whichever server and folder are
        // passed.
        if (_vocabulario.Hasta > DateTime.UtcNow) return _vocabulario.Palabras;
        var palabras = new HashSet<string>(StringComparer.Ordinal);
        foreach (var plantilla in PlaygroundCatalogo.Modelos
                     .Select(m => Path.Combine(carpeta, m.Plantilla))
                     .Distinct()
                     .Where(File.Exists))
        {
            try
            {
                // Each template file is opened with its own EF context over a pooling-free
                // connection, and only the descriptions are read, without tracking.
                var opciones = new DbContextOptionsBuilder<SabioDb>().UseFirebird(Cadena(servidor, plantilla)).Options;
                await using var db = new SabioDb(opciones);
                var descripciones = await db.Usecase.AsNoTracking().Select(u => u.Descri).ToListAsync(ct);
                foreach (var descripcion in descripciones)
                {
                    // A description is split on every run of characters that are neither letters
                    // nor digits. For example, "Alta de clientes" yields Alta and clientes; "de"
                    // is dropped for having fewer than four characters. Each word goes through
                    // SinTildes and is upper-cased.
                    foreach (var palabra in Regex.Split(descripcion ?? "", @"[^\p{L}\p{N}]+").Where(p => p.Length >= 4))
                        palabras.Add(LimpiezaBaseCliente.SinTildes(palabra).ToUpperInvariant());
                }
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                MyLogger.logger.Warning(e, "Playground: no se pudo leer el menú de la plantilla {Plantilla}", Path.GetFileName(plantilla));
            }
        }
        // A template that fails is logged and skipped, so the cache can be built from fewer files
        // than the catalog. Cancellation is not caught and leaves the previous cache in place.
        _vocabulario = (DateTime.UtcNow.AddHours(6), palabras);
        return palabras;
    }

    /// <summary>
    /// Upper-cases the text, turns every character outside A–Z, 0–9 and _ into _, and trims
    /// underscores at both ends. For example, "Acme-Sur SA." becomes ACME_SUR_SA.
    /// </summary>
    public static string NombreArchivo(string origen) =>
        Regex.Replace(LimpiezaBaseCliente.SinTildes((origen ?? "").Trim()).ToUpperInvariant(), "[^A-Z0-9_]", "_").Trim('_');

    /// <summary>
    /// Two sources are the same if their normalized names match. A name that normalizes to empty
    /// never matches, so two nulls are not equal.
    /// </summary>
    private static bool MismoOrigen(string a, string b)
    {
        var nombre = NombreArchivo(a ?? "");
        return !string.IsNullOrEmpty(nombre) && nombre == NombreArchivo(b ?? "");
    }

    /// <summary>
    /// Deletes the working copy whose record has this model id and the Copia flag: its .FDB through
    /// Firebird, its .json record and its .estructura.json.
    /// </summary>
    private async Task BorrarCopiaGuardadaAsync(EmpresaConfig servidor, string carpeta, string modelo)
    {
        var clientes = Path.Combine(carpeta, CarpetaClientes);
        // Only COPIA_*.json records are read; records of other prefixes are never deleted here.
        var fichas = Directory.Exists(clientes) ? Directory.GetFiles(clientes, PrefijoCopia + "*.json") : Array.Empty<string>();
        PlaygroundPlantillaClienteDTO copia = null;
        foreach (var ficha in fichas.Where(f => !f.EndsWith(".estructura.json", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                copia = JsonSerializer.Deserialize<PlaygroundPlantillaClienteDTO>(File.ReadAllText(ficha));
            }
            catch (Exception e) when (e is IOException or JsonException)
            {
                MyLogger.logger.Warning(e, "Playground: no se pudo leer la ficha de la copia {Ficha}", ficha);
            }
            // copia is reset after each record that doesn't match, so finishing the loop without a
            // match leaves it null and the method returns without deleting anything.
            if (copia is not null && copia.Copia && string.Equals(copia.Id, modelo, StringComparison.OrdinalIgnoreCase))
                break;
            copia = null;
        }
        if (copia is null) return;

        // Archivo is relative to the bases folder, as CorrerAsync wrote it. For example,
        // .playground/COPIA_ACME.FDB gives COPIA_ACME.json and COPIA_ACME.estructura.json.
        var fdb = Path.Combine(carpeta, copia.Archivo);
        try
        {
            if (File.Exists(fdb))
            {
                FbConnection.ClearAllPools();
                await Task.Run(() => FbConnection.DropDatabase(Cadena(servidor, fdb)));
            }
            foreach (var ruta in new[] { Path.ChangeExtension(fdb, ".json"), Path.ChangeExtension(fdb, ".estructura.json") })
            {
                if (File.Exists(ruta)) File.Delete(ruta);
            }
        }
        catch (Exception e)
        {
            // Failures are only logged, so a copy that can't be deleted doesn't change the job's
            // result.
            MyLogger.logger.Warning(e, "Playground: no se pudo borrar la copia de trabajo guardada {Archivo}", copia.Archivo);
        }
    }

    private static string Normalizar(string servidor)
    {
        var nombre = (servidor ?? "").Trim().ToLowerInvariant();
        // When the trimmed name is empty, the first branch returns before servidor.Trim runs, so a
        // null name ends as "localhost".
        return nombre is "" or "127.0.0.1" or "::1" ? "localhost" : servidor.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Lee un archivo y avisa el porcentaje leído, de a dos puntos.
    /// </summary>
    private sealed class LecturaConAvance : Stream
    {
        /// <summary>
        /// The wrapped file. This stream takes ownership of it and disposes it in Dispose.
        /// </summary>
        private readonly FileStream _archivo;
        private readonly Action<int> _alAvanzar;
        /// <summary>
        /// Last reported percentage. It starts at -1, so the first read always reports.
        /// </summary>
        private int _ultimo;

        public LecturaConAvance(FileStream archivo, Action<int> avance)
        {
            _archivo = archivo;
            _alAvanzar = avance;
            _ultimo = -1;
        }

        public override bool CanRead => true;
        public override bool CanSeek => _archivo.CanSeek;
        public override bool CanWrite => false;
        public override long Length => _archivo.Length;

        public override long Position
        {
            get => _archivo.Position;
            set => _archivo.Position = value;
        }

        public override void Flush() { }

        public override long Seek(long offset, SeekOrigin origin) => _archivo.Seek(offset, origin);

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        /// <summary>
        /// Every read, synchronous or asynchronous, passes the byte count through Avisar, which
        /// reports progress and returns it unchanged.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) =>
            Avisar(_archivo.Read(buffer, offset, count));

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) =>
            Avisar(await _archivo.ReadAsync(buffer, ct));

        private int Avisar(int leidos)
        {
            // The position is turned into a whole percentage and rounded down to an even number.
            // For example, 37 % reports as 36, and an empty file reports 100. The callback fires
            // only when that number changes.
            var porcentaje = _archivo.Length == 0 ? 100 : (int)(_archivo.Position * 100 / _archivo.Length) / 2 * 2;
            if (porcentaje != _ultimo)
            {
                _ultimo = porcentaje;
                _alAvanzar(porcentaje);
            }
            return leidos;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _archivo.Dispose();
            base.Dispose(disposing);
        }
    }
}
