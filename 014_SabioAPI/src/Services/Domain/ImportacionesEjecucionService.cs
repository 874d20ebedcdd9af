/*
 * Runs imports of uploaded files into the company database named by the caller's Alias claim, and
 * previews them first. Each upload is written to a temp file, then takes one of two paths. Masivo
 * imports are loaded into TEMP by ImportacionesMasivoEf, and Sqlfin then runs on the same open
 * connection. Other imports are turned into mapping plans by ArmarPlanesAsync, and
 * ImportacionesTabla applies them inside one transaction together with audit rows and an optional
 * version record. Large files can be uploaded in parts through ImportacionesSubidas and run with
 * throttled progress callbacks, or tested with a 5000-row cap. Most entry points report failure
 * through Success and Error on the response rather than by throwing.
 */
using SabioAPI.Interfaces;
using SabioAPI.Services.Versiones;
using QuataTia.DTOs.Importaciones;
using QuataTia.DTOs.DTOModels;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using SabioDbContext;
using MyLogger = Comunes.MyLogger;

namespace SabioAPI.Services.Domain;

/// <summary>Ejecución de las importaciones masivas y previsualización de archivos.</summary>
public class ImportacionesEjecucionService
    : ServiceErrorBase,
      IImportacionesEjecucionService
{
    /// <summary>
    /// Builds one context per public call, keyed by the lowercased Alias claim; private helpers
    /// receive that context rather than creating their own.
    /// </summary>
    private readonly ISabioDbContextFactory _dbFactory;
    /// <summary>
    /// Source of the Alias and UserId claims read by TryGetAlias and TryGetUsuariFromJwt; with no
    /// current HttpContext both yield nothing, and public methods answer unauthorized or throw.
    /// </summary>
    private readonly IHttpContextAccessor _contextAccessor;
    /// <summary>
    /// Queues audit rows with AgregarPendientesAsync; they are written by the SaveChangesAsync that
    /// follows, in RegistrarMasivaAsync or inside the mapping transaction.
    /// </summary>
    private readonly IUseCaseEventLogService _useCaseEventLogService;
    /// <summary>
    /// Tells whether version history is available and saves the VersionEnCurso built during a
    /// mapping import.
    /// </summary>
    private readonly IVersionesService _versiones;
    public ImportacionesEjecucionService(
        ISabioDbContextFactory dbFactory,
        IHttpContextAccessor contextAccessor,
        IUseCaseEventLogService useCaseEventLogService,
        IVersionesService versiones
    )
    {
        _dbFactory = dbFactory;
        _contextAccessor = contextAccessor;
        _useCaseEventLogService = useCaseEventLogService;
        _versiones = versiones;
    }

    /// <summary>Campos cuya fórmula pide un valor al usuario (BUSCAFK o PIDEVAL) en los detalles de la importación.</summary>
    public async Task<List<ImportacionCampoADefinirDTO>> ObtenerCamposADefinirAsync(int numero)
    {
        // With no alias there is no company database to open, so the list is empty rather than an
        // error.
        string? alias = TryGetAlias();
        if (string.IsNullOrEmpty(alias))
        {
            return new List<ImportacionCampoADefinirDTO>();
        }

        await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
        // Joins each mapped field to its import detail (Camposimp.Detimp =
        // Detimportaciones.Numero) and keeps only formulas that are exactly BUSCAFK or PIDEVAL,
        // ordered by detail Orden and then field number. Label example: Campdb "CODIGO" in table
        // "ARTICULOS" gives "CODIGO (ARTICULOS)".
        return (await db
                .Camposimp.AsNoTracking()
                .Join(
                    db.Detimportaciones.AsNoTracking(),
                    c => c.Detimp,
                    d => d.Numero,
                    (c, d) => new { c, d }
                )
                .Where(x =>
                    x.d.Numimp == numero
                    && (
                        x.c.Formul == "BUSCAFK"
                        || x.c.Formul == "PIDEVAL"
                    )
                )
                .OrderBy(x => x.d.Orden)
                .ThenBy(x => x.c.Numero)
                .Select(x => new ImportacionCampoADefinirDTO
                {
                    Detimp = x.c.Detimp,
                    Numcam = x.c.Numero,
                    Orden = x.d.Orden ?? 0,
                    Tabla = x.d.Tabla ?? "",
                    Campdb = x.c.Campdb,
                    Campo = x.c.Campo,
                    Formul = x.c.Formul ?? "",
                    Tipdat = x.c.Tipdat,
                    Label = x.c.Campdb + " (" + x.d.Tabla + ")",
                })
                .ToListAsync());
    }

    /// <summary>Valores de Var_Temp del tipo pedido, ordenados por descripción para el desplegable.</summary>
    public async Task<List<ImportacionLookupItemDTO>> ListarVarTempAsync(int tipo)
    {
        string? alias = TryGetAlias();
        // A tipo of zero or less returns an empty list without querying.
        if (string.IsNullOrEmpty(alias) || tipo <= 0)
        {
            return new List<ImportacionLookupItemDTO>();
        }

        await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
        // Codigo carries the Id as text, and a row with no description shows its Id as the name:
        // Id 7 with Descri null gives Codigo "7" and Nombre "7".
        return await db
            .Var_Temp.AsNoTracking()
            .Where(v => v.Tipo == tipo)
            .OrderBy(v => v.Descri)
            .Select(v => new ImportacionLookupItemDTO
            {
                Codigo = v.Id.ToString(),
                Nombre = v.Descri ?? v.Id.ToString(),
            })
            .ToListAsync();
    }

    /// <summary>Columnas del archivo (de la importación masiva) o cabecera + filas.</summary>
    public async Task<ImportacionPreviewResponseDTO> PrevisualizarAsync(
        int numero,
        int numArchivo,
        Stream archivo,
        string nombreArchivo,
        int cantFilas = 20,
        Dictionary<string, string>? pedidos = null,
        string? filtro = null
    )
    {
        ImportacionPreviewResponseDTO response = new();
        string? alias = TryGetAlias();
        if (string.IsNullOrEmpty(alias))
        {
            response.Success = false;
            response.Error = CreateUnauthorizedError();
            return response;
        }

        try
        {
            // The upload is copied to disk first because the readers take a path; the inner
            // finally deletes it on every exit, including the not-found return.
            string path = await GuardarTemporalAsync(archivo, nombreArchivo);
            try
            {
                await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
                ImportacionesModel? imp = await db
                    .Importaciones.AsNoTracking()
                    .FirstOrDefaultAsync(i => i.Numero == numero);
                if (imp is null)
                {
                    response.Success = false;
                    response.Error = CreateNotFoundError("Importación no encontrada.");
                    return response;
                }

                // Non-Masivo imports preview through the column mapping instead of TEMP; a null
                // pedidos becomes an empty dictionary, so the mapping never sees null.
                if (imp.Sistema != (short)ImportacionSistema.Masivo)
                {
                    return await PrevisualizarMapeoAsync(
                        db,
                        numero,
                        numArchivo,
                        path,
                        pedidos ?? new Dictionary<string, string>(),
                        filtro
                    );
                }

                // A template is looked up only for a positive numArchivo; with no template the
                // preview falls back to the raw TEMP-style view.
                ArchivosimpModel? plantilla =
                    numArchivo > 0
                        ? await db
                            .Archivosimp.AsNoTracking()
                            .FirstOrDefaultAsync(a => a.Numero == numArchivo)
                        : null;
                if (plantilla is null)
                {
                    return await PrevisualizarTempAsync(imp, path, cantFilas);
                }

                List<string[]> filas = ImportacionesArchivoReader.LeerFilas(plantilla, path, cantFilas);
                string[] columnas = ImportacionesArchivoReader.LeerCabecera(plantilla);
                // When the template has no header, columns are named from the first row's width: a
                // 3-cell first row gives COL1, COL2, COL3.
                if (columnas.Length == 0 && filas.Count > 0)
                {
                    columnas = Enumerable
                        .Range(1, filas[0].Length)
                        .Select(i => $"COL{i}")
                        .ToArray();
                }

                response.Columnas = columnas.ToList();
                for (int i = 0; i < filas.Count; i++)
                {
                    Dictionary<string, string> valores = new();
                    // Cells are paired with column names up to the shorter of the two lengths, so
                    // extra cells in a long row are dropped and a short row simply has fewer keys.
                    for (int j = 0; j < Math.Min(columnas.Length, filas[i].Length); j++)
                    {
                        valores[columnas[j]] = filas[i][j];
                    }

                    response.Filas.Add(new ImportacionPreviewFilaDTO
                    {
                        Indice = i + 1,
                        Valores = valores,
                    });
                }

                response.FilasLeidas = response.Filas.Count;
                response.Success = true;
                return response;
            }
            finally
            {
                BorrarTemporal(path);
            }
        }
        catch (Exception ex)
        {
            // Any failure, including a read error in the file readers, is logged and returned as a
            // 500 response rather than thrown.
            MyLogger.logger.Error(ex, $"{nameof(ImportacionesEjecucionService)}.{nameof(PrevisualizarAsync)}");
            response.Success = false;
            response.Error = CreateGenericError(
                "Error al previsualizar archivo.",
                ex,
                (int)System.Net.HttpStatusCode.InternalServerError
            );
            return response;
        }
    }

    /// <summary>Ejecuta la importación con el archivo entero: la masiva pasa por TEMP y el script final, las demás por el mapeo de columnas.</summary>
    public async Task<ImportacionEjecutarResponseDTO> EjecutarMasivoAsync(
        int numero,
        Stream archivo,
        string nombreArchivo,
        Dictionary<string, string>? parametros,
        int? varTemp,
        Dictionary<string, string>? pedidos = null,
        int numArchivo = 0,
        string? filtro = null
    )
    {
        ImportacionEjecutarResponseDTO response = new();
        string? alias = TryGetAlias();
        if (string.IsNullOrEmpty(alias))
        {
            response.Success = false;
            response.Error = CreateUnauthorizedError();
            return response;
        }

        try
        {
            await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
            // Loaded with tracking, unlike the preview, so the Ultimp change made later by
            // RegistrarMasivaAsync or by the mapping path is saved by SaveChangesAsync.
            ImportacionesModel? imp = await db.Importaciones.FirstOrDefaultAsync(i =>
                i.Numero == numero
            );
            if (imp is null)
            {
                response.Success = false;
                response.Error = CreateNotFoundError("Importación no encontrada.");
                return response;
            }

            // The file is saved only after the import is found, so a missing import never writes a
            // temp file; the finally below removes it after either path.
            string path = await GuardarTemporalAsync(archivo, nombreArchivo);
            try
            {
                if (imp.Sistema != (short)ImportacionSistema.Masivo)
                {
                    return await EjecutarMapeoAsync(
                        db,
                        imp,
                        path,
                        nombreArchivo,
                        pedidos ?? new Dictionary<string, string>(),
                        parametros,
                        varTemp,
                        numArchivo,
                        filtro
                    );
                }

                // Masivo imports go through TEMP with no progress callback, no row cap and the
                // final script enabled.
                return await EjecutarTempAsync(db, imp, path, nombreArchivo, parametros, varTemp);
            }
            finally
            {
                BorrarTemporal(path);
            }
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, $"{nameof(ImportacionesEjecucionService)}.{nameof(EjecutarMasivoAsync)}");
            response.Success = false;
            response.Error = CreateGenericError(
                ex is InvalidOperationException ? ex.Message : "Error en importación masiva.",
                ex,
                (int)System.Net.HttpStatusCode.InternalServerError
            );
            return response;
        }
    }

    /// <summary>Carga el archivo en TEMP y corre el script final.
    /// avisar reporta el avance durante la carga, ct es el cancelar y tope limita las filas para la prueba.</summary>
    private async Task<ImportacionEjecutarResponseDTO> EjecutarTempAsync(
        SabioDbContext.SabioDbContext db,
        ImportacionesModel imp,
        string path,
        string nombreArchivo,
        Dictionary<string, string>? parametros,
        int? varTemp,
        Func<ImportacionProgresoDTO, Task>? avisar = null,
        CancellationToken ct = default,
        int tope = 0,
        bool correrScript = true,
        bool prueba = false
    )
    {
        // Si el que escucha se fue, se deja de avisar y la importación sigue.
        async Task avisarSiEscucha(ImportacionProgresoDTO progreso)
        {
            // After the first listener failure avisar is set to null, so every later progress call
            // returns here at once.
            if (avisar is null)
            {
                return;
            }

            try
            {
                await avisar(progreso);
            }
            catch (Exception ex)
                when (ex is IOException or OperationCanceledException or ObjectDisposedException)
            {
                // Dropping the delegate keeps a closed client connection from aborting the import;
                // only these three exception types are swallowed, and any other exception from
                // avisar still propagates.
                avisar = null;
            }
        }

        ImportacionEjecutarResponseDTO response = new();

        Stopwatch relojCarga = Stopwatch.StartNew();
        // Starting far in the past makes the first call always report: at 0 ms elapsed, 0 -
        // (long.MinValue / 2) is about 4.6e18, which is at least 500. Halving avoids the overflow
        // that subtracting long.MinValue itself would cause.
        long ultimoAviso = long.MinValue / 2;
        async Task mientras(int filasLeidas, int conError)
        {
            // Throttles load progress to one report every 500 ms; calls in between are dropped, so
            // the counts last reported can lag behind the final ones.
            if (relojCarga.ElapsedMilliseconds - ultimoAviso < 500)
            {
                return;
            }

            ultimoAviso = relojCarga.ElapsedMilliseconds;
            await avisarSiEscucha(new ImportacionProgresoDTO
            {
                Fase = "carga",
                Filas = filasLeidas,
                FilasConError = conError,
                Mensaje = $"Filas importadas {filasLeidas:N0}",
            });
        }

        // La conexión queda abierta hasta el final: TEMP y el script final corren en la misma sesión.
        await db.Database.OpenConnectionAsync(ct);
        try
        {
            // The same DbConnection object is handed to CargarTempAsync and to
            // EjecutarScriptFinalAsync, rather than letting each one open its own.
            DbConnection conexion = db.Database.GetDbConnection();

            await ImportacionesMasivoEf.AsegurarTempAsync(db, ct);

            ImportacionesMasivoEf.CargaTemp carga;
            try
            {
                await avisarSiEscucha(new ImportacionProgresoDTO
                {
                    Fase = "carga",
                    Mensaje = "Importando…",
                });
                // Tiprep is cast to short, with 0 when it is null, and Separa is passed as stored.
                // mientras receives row counts while loading. tope is 0 except in
                // ProbarSubidaAsync, which passes FilasPrueba.
                carga = await ImportacionesMasivoEf.CargarTempAsync(
                    db,
                    conexion,
                    (short)imp.Tiprep.GetValueOrDefault(),
                    path,
                    imp.Separa,
                    mientras,
                    tope,
                    ct
                );
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                response.Success = false;
                response.Error = CreateGenericError(
                    "Se canceló la importación: no se cargó nada y no corrió el script final.",
                    null,
                    (int)System.Net.HttpStatusCode.BadRequest
                );
                return response;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(
                    ex,
                    "Importación masiva {Numero}: no se pudo leer el archivo {Archivo}.",
                    imp.Numero,
                    nombreArchivo
                );
                response.Success = false;
                response.Error = CreateGenericError(
                    "Sin datos para importar.",
                    ex,
                    (int)System.Net.HttpStatusCode.BadRequest
                );
                return response;
            }

            (List<string> columnasTemp, List<ImportacionPreviewFilaDTO> filasTemp) =
                await ImportacionesMasivoEf.LeerTempAsync(db);

            response.Columnas = columnasTemp;
            response.Filas = filasTemp;
            response.FilasProcesadas = carga.Filas;
            response.Errores = carga.FilasConError;
            if (carga.FilasConError > 0)
            {
                MyLogger.logger.Warning(
                    "Importación masiva {Numero}: {Filas} filas no entraron a TEMP. {Error}",
                    imp.Numero,
                    carga.FilasConError,
                    carga.PrimerError
                );
            }

            // If nothing was loaded, or nothing was read back from TEMP, the run stops here with a
            // 400 before the script; the first load error, when there is one, is appended to the
            // message.
            if (carga.Filas <= 0 || filasTemp.Count == 0)
            {
                response.Success = false;
                response.Error = CreateGenericError(
                    "Sin datos para importar."
                        + (carga.PrimerError is not null ? " " + carga.PrimerError : ""),
                    null,
                    (int)System.Net.HttpStatusCode.BadRequest
                );
                return response;
            }

            string operacion = "OK";
            // The script runs only when the caller allows it and Sqlfin is non-empty; otherwise
            // the result is just the TEMP load.
            bool correrElScript = correrScript && !string.IsNullOrEmpty(imp.Sqlfin);
            if (correrElScript)
            {
                // El script puede tardar: mientras corre se avisa cada 15 segundos.
                ImportacionProgresoDTO progresoScript = new()
                {
                    Fase = "script",
                    Filas = carga.Filas,
                    FilasConError = carga.FilasConError,
                    Mensaje = "Script final…",
                };
                await avisarSiEscucha(progresoScript);
                Stopwatch reloj = Stopwatch.StartNew();
                // The script task is started once and then awaited through WhenAny, so progress
                // can be sent while it runs.
                Task<string> script = ImportacionesMasivoEf.EjecutarScriptFinalAsync(
                    conexion,
                    ArmarScript(imp, parametros, varTemp)
                );
                // Each 15 s tick without completion updates the message with the elapsed time,
                // e.g. "Script final… 00:30" after 30 s. The same progress object is reused, so
                // Fase, Filas and FilasConError keep the values set above.
                while (script != await Task.WhenAny(script, Task.Delay(TimeSpan.FromSeconds(15))))
                {
                    progresoScript.Mensaje = $"Script final… {reloj.Elapsed:mm\\:ss}";
                    await avisarSiEscucha(progresoScript);
                }

                // Any result other than "OK" is treated as the script's error text.
                operacion = await script;
                if (operacion != "OK")
                {
                    MyLogger.logger.Error(
                        "Error al ejecutar script de importacion {Numero}: {Resultado}",
                        imp.Numero,
                        operacion
                    );
                }
            }

            // Rows rejected by TEMP are reported in both the error and the success message: 3
            // rejected rows give " 3 filas no entraron a TEMP. " followed by the first error.
            string sufijo =
                carga.FilasConError > 0
                    ? $" {carga.FilasConError} filas no entraron a TEMP. {carga.PrimerError}"
                    : "";
            if (operacion != "OK")
            {
                response.Success = false;
                response.Error = CreateGenericError(
                    "Resultado de la operación: " + operacion + sufijo,
                    null,
                    (int)System.Net.HttpStatusCode.BadRequest
                );
                return response;
            }

            // A real run records the import and updates Ultimp. A test records only when the
            // script ran, and passes null, so the unsaved model is not stamped and the audit row
            // carries no import number.
            if (!prueba)
            {
                await RegistrarMasivaAsync(
                    db,
                    imp,
                    nombreArchivo,
                    carga.Filas,
                    $"Ejecutó la importación masiva {imp.Numero} «{imp.Nombre}» con el archivo {nombreArchivo}. "
                        + $"{carga.Filas} filas cargadas."
                );
            }
            else if (correrElScript)
            {
                await RegistrarMasivaAsync(
                    db,
                    null,
                    nombreArchivo,
                    carga.Filas,
                    $"Probó la importación masiva {imp.Numero} «{imp.Nombre}» desde el asistente con el archivo {nombreArchivo}: "
                        + $"{carga.Filas} filas en TEMP y corrió el script final."
                );
            }

            response.Success = true;
            // With the script, the message is the fixed OK text; without it, the message is the
            // row count, e.g. "1200 filas cargadas en TEMP." followed by any suffix.
            response.Mensaje =
                (
                    correrElScript
                        ? "Resultado de la operación: OK."
                        : $"{carga.Filas} filas cargadas en TEMP."
                )
                + sufijo;
            return response;
        }
        finally
        {
            // Closed on every exit, including the cancellation return and the early 400 returns.
            await db.Database.CloseConnectionAsync();
        }
    }

    // ----- Importación por partes -----

    public ImportacionSubidaDTO IniciarSubida(ImportacionSubidaRequestDTO pedido)
    {
        // Needs both alias and user; if either is missing, InvalidOperationException reaches the
        // caller, because these three methods do not catch.
        return ImportacionesSubidas.Iniciar(AliasObligatorio(), UsuarioObligatorio(), pedido);
    }

    public Task GuardarParteAsync(
        string id,
        int indice,
        Stream cuerpo,
        CancellationToken ct
    )
    {
        // Each call passes the caller's alias and user along with the upload id and part index.
        return ImportacionesSubidas.GuardarParteAsync(
            AliasObligatorio(),
            UsuarioObligatorio(),
            id,
            indice,
            cuerpo,
            ct
        );
    }

    public void BorrarSubida(string id)
    {
        ImportacionesSubidas.Borrar(AliasObligatorio(), UsuarioObligatorio(), id);
    }

    /// <summary>Vista previa de un archivo subido por partes: las primeras filas como quedarían en TEMP.</summary>
    public async Task<ImportacionPreviewResponseDTO> PrevisualizarSubidaAsync(
        int numero,
        ImportacionSubidaEjecutarRequestDTO pedido
    )
    {
        try
        {
            // Only the path from Archivo is used here; the import number is passed along with the
            // upload id.
            string path = ImportacionesSubidas
                .Archivo(AliasObligatorio(), UsuarioObligatorio(), pedido.SubidaId, numero)
                .Item2;

            // AliasObligatorio reads the same claim again to open the context.
            await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(AliasObligatorio());
            ImportacionesModel? imp = await db
                .Importaciones.AsNoTracking()
                .FirstOrDefaultAsync(i => i.Numero == numero);
            if (imp is null)
            {
                return new ImportacionPreviewResponseDTO
                {
                    Success = false,
                    Error = CreateNotFoundError("Importación no encontrada."),
                };
            }

            // Always returns the TEMP-style view, whatever the import's Sistema.
            return await PrevisualizarTempAsync(imp, path, pedido.CantFilas);
        }
        catch (InvalidOperationException ex)
        {
            return new ImportacionPreviewResponseDTO
            {
                Success = false,
                Error = CreateGenericError(
                    ex.Message,
                    null,
                    (int)System.Net.HttpStatusCode.BadRequest
                ),
            };
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, $"{nameof(ImportacionesEjecucionService)}.{nameof(PrevisualizarSubidaAsync)}");
            return new ImportacionPreviewResponseDTO
            {
                Success = false,
                Error = CreateGenericError(
                    "No se pudo leer el archivo.",
                    ex,
                    (int)System.Net.HttpStatusCode.BadRequest
                ),
            };
        }
    }

    /// <summary>Corre el archivo subido por partes y avisa el avance sobre la marcha.</summary>
    public async Task<ImportacionEjecutarResponseDTO> EjecutarSubidaAsync(
        int numero,
        ImportacionSubidaEjecutarRequestDTO pedido,
        Func<ImportacionProgresoDTO, Task> avisar,
        CancellationToken ct
    )
    {
        try
        {
            string alias = AliasObligatorio();
            short usuario = UsuarioObligatorio();
            (ImportacionesSubidas.Subida subida, string path) = ImportacionesSubidas.Archivo(
                alias,
                usuario,
                pedido.SubidaId,
                numero
            );
            await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
            ImportacionesModel? imp = await db.Importaciones.FirstOrDefaultAsync(
                i => i.Numero == numero,
                ct
            );
            if (imp is null)
            {
                return new ImportacionEjecutarResponseDTO
                {
                    Success = false,
                    Error = CreateNotFoundError("Importación no encontrada."),
                };
            }

            // Uploads in parts exist only for Masivo imports; any other import is rejected with a
            // 400 before loading.
            if (imp.Sistema != (short)ImportacionSistema.Masivo)
            {
                return new ImportacionEjecutarResponseDTO
                {
                    Success = false,
                    Error = CreateGenericError(
                        "Sólo las importaciones masivas se suben por partes.",
                        null,
                        (int)System.Net.HttpStatusCode.BadRequest
                    ),
                };
            }

            // Runs with the caller's progress callback and token, no row cap, and the script
            // enabled by default.
            ImportacionEjecutarResponseDTO response = await EjecutarTempAsync(
                db,
                imp,
                path,
                subida.Nombre,
                pedido.Parametros,
                pedido.VarTemp,
                avisar,
                ct
            );
            // The upload is deleted only after a successful run; after a failure it is left in
            // place.
            if (response.Success)
            {
                ImportacionesSubidas.Borrar(alias, usuario, pedido.SubidaId);
            }

            return response;
        }
        catch (InvalidOperationException ex)
        {
            return new ImportacionEjecutarResponseDTO
            {
                Success = false,
                Error = CreateGenericError(
                    ex.Message,
                    null,
                    (int)System.Net.HttpStatusCode.BadRequest
                ),
            };
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, $"{nameof(ImportacionesEjecucionService)}.{nameof(EjecutarSubidaAsync)}");
            return new ImportacionEjecutarResponseDTO
            {
                Success = false,
                Error = CreateGenericError(
                    "Error en importación masiva.",
                    ex,
                    (int)System.Net.HttpStatusCode.InternalServerError
                ),
            };
        }
    }

    /// <summary>Prueba de una importación masiva nueva: sin id, con la cabecera armada en el asistente.
    /// Ejecuta el circuito de EjecutarSubidaAsync - el mismo que corre después al registrarla -
    /// pero sólo con las primeras 5000 filas.</summary>
    public async Task<ImportacionEjecutarResponseDTO> ProbarSubidaAsync(
        ImportacionPruebaRequestDTO pedido,
        Func<ImportacionProgresoDTO, Task> avisar,
        CancellationToken ct
    )
    {
        try
        {
            ImportacionCabeceraDTO cabecera = pedido.Cabecera;

            // La misma validación que el Save() del escritorio: un SQL que no compila no se corre ni en la prueba.
            string? error = ImportacionesAsistService.ValidarComoElEscritorio(
                new ImportacionCabeceraDTO { Sqlfin = cabecera.Sqlfin }
            );
            // Only Sqlfin was copied into the DTO, so only the SQL is checked; an error returns
            // 400 before the upload or the database is touched.
            if (error is not null)
            {
                return new ImportacionEjecutarResponseDTO
                {
                    Success = false,
                    Error = CreateGenericError(
                        error,
                        null,
                        (int)System.Net.HttpStatusCode.BadRequest
                    ),
                };
            }

            string alias = AliasObligatorio();
            short usuario = UsuarioObligatorio();
            (ImportacionesSubidas.Subida subida, string path) = ImportacionesSubidas.Archivo(
                alias,
                usuario,
                pedido.SubidaId,
                cabecera.Numero
            );
            await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);

            // Ni siquiera se guarda: el modelo sólo sigue vivo hasta que termine la prueba.
            ImportacionesModel imp = new()
            {
                Numero = cabecera.Numero,
                Nombre = cabecera.Nombre ?? "",
                Descri = cabecera.Descri ?? "",
                Sistema = (short)ImportacionSistema.Masivo,
                Tiprep = cabecera.Tiprep,
                Separa = cabecera.Separa,
                Sqlfin = cabecera.Sqlfin,
                Tipvar = cabecera.Tipvar,
            };
            // The model built from the wizard header is never added to the context. prueba true
            // keeps RegistrarMasivaAsync from stamping it. Null parametros leaves only the fixed
            // markers of ArmarScript to replace, and FilasPrueba caps the load.
            return await EjecutarTempAsync(
                db,
                imp,
                path,
                subida.Nombre,
                null,
                pedido.VarTemp,
                avisar,
                ct,
                FilasPrueba,
                pedido.CorrerScript,
                prueba: true
            );
        }
        catch (InvalidOperationException ex)
        {
            return new ImportacionEjecutarResponseDTO
            {
                Success = false,
                Error = CreateGenericError(
                    ex.Message,
                    null,
                    (int)System.Net.HttpStatusCode.BadRequest
                ),
            };
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, $"{nameof(ImportacionesEjecucionService)}.{nameof(ProbarSubidaAsync)}");
            return new ImportacionEjecutarResponseDTO
            {
                Success = false,
                Error = CreateGenericError(
                    "Error al probar la importación.",
                    ex,
                    (int)System.Net.HttpStatusCode.InternalServerError
                ),
            };
        }
    }

    /// <summary>Tope de filas que se cargan en una prueba.</summary>
    private const int FilasPrueba = 5000;

    // ----- Helpers -----

    /// <summary>Mismo cuadro que el escritorio: primeras N filas del archivo, sin intentar nada.</summary>
    private static async Task<ImportacionPreviewResponseDTO> PrevisualizarTempAsync(
        ImportacionesModel imp,
        string path,
        int cantFilas
    )
    {
        // A cantFilas of zero or less falls back to 20 rows.
        List<string[]> filas = await ImportacionesMasivoEf.LeerPrimerasAsync(
            (short)imp.Tiprep.GetValueOrDefault(),
            path,
            imp.Separa,
            cantFilas <= 0 ? 20 : cantFilas
        );
        ImportacionPreviewResponseDTO response = new() { Success = true };
        // The width is the longest row, so every row gets the same column list: rows of 3 and 5
        // cells give FILA and COL1 to COL5, and the shorter row has no COL4 or COL5 key.
        int ancho = filas.Count == 0 ? 0 : filas.Max(f => f.Length);
        List<string> columnas = new() { "FILA" };
        columnas.AddRange(Enumerable.Range(1, ancho).Select(i => "COL" + i));
        response.Columnas = columnas;
        for (int i = 0; i < filas.Count; i++)
        {
            // FILA holds the 1-based row position as invariant text, matching Indice.
            Dictionary<string, string> valores = new() { ["FILA"] = (i + 1).ToString(CultureInfo.InvariantCulture) };
            for (int j = 0; j < filas[i].Length; j++)
            {
                valores["COL" + (j + 1)] = filas[i][j];
            }

            response.Filas.Add(
                new ImportacionPreviewFilaDTO { Indice = i + 1, Valores = valores }
            );
        }

        response.FilasLeidas = response.Filas.Count;
        response.Mensaje = filas.Count == 0
            ? "El archivo no tiene filas."
            : "Así van a quedar las primeras filas en TEMP. Al importar se carga completo y corre el script final.";
        return response;
    }

    private string AliasObligatorio()
    {
        // Throws instead of returning null, so the parts-upload methods turn a missing company
        // into a 400 through their InvalidOperationException catch.
        string? alias = TryGetAlias();
        return string.IsNullOrEmpty(alias)
            ? throw new InvalidOperationException("No se identificó la empresa del usuario.")
            : alias;
    }

    private short UsuarioObligatorio()
    {
        // A zero from TryGetUsuariFromJwt means the claim is missing or unparsable, so zero and
        // negative values are both rejected.
        short usuario = TryGetUsuariFromJwt();
        return usuario <= 0
            ? throw new InvalidOperationException("No se identificó el usuario.")
            : usuario;
    }

    /// <summary>Registra el corrimiento de la importación masiva en la auditoría y la fecha de la última importación.</summary>
    private async Task RegistrarMasivaAsync(
        SabioDbContext.SabioDbContext db,
        ImportacionesModel? imp,
        string nombreArchivo,
        int filas,
        string texto
    )
    {
        try
        {
            // imp is null for test runs, which leaves Ultimp untouched and the audit row without
            // an import number.
            if (imp is not null)
            {
                imp.Ultimp = DateTime.Now;
            }

            short usuari = TryGetUsuariFromJwt();
            // With no user the audit row is skipped, but Ultimp is still saved below.
            if (usuari > 0)
            {
                await _useCaseEventLogService.AgregarPendientesAsync(
                    db,
                    usuari,
                    null,
                    [new LogAuditoriaFila(texto + MarcaDeOrigen(), imp?.Numero, null, null, null)]
                );
            }

            // Saves Ultimp and the queued audit row together.
            await db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            // Registration errors are only logged: the data is already loaded and the script has
            // already run, so the caller still gets success.
            MyLogger.logger.Error(
                ex,
                "Importación masiva: corrió pero no se pudo registrar ({Archivo}, {Filas} filas).",
                nombreArchivo,
                filas
            );
        }
    }

    private static void BorrarTemporal(string path)
    {
        try
        {
            // File.Delete does nothing when the file is missing; I/O and access errors are logged
            // as warnings, so cleanup never replaces the import's own result.
            File.Delete(path);
        }
        catch (IOException ex)
        {
            MyLogger.logger.Warning(
                ex,
                "Importaciones: no se pudo borrar el archivo temporal {Path}.",
                path
            );
        }
        catch (UnauthorizedAccessException ex)
        {
            MyLogger.logger.Warning(
                ex,
                "Importaciones: no se pudo borrar el archivo temporal {Path}.",
                path
            );
        }
    }

    // ----- Importación MAPEO -----

    private async Task<ImportacionPreviewResponseDTO> PrevisualizarMapeoAsync(
        SabioDbContext.SabioDbContext db,
        int numero,
        int numArchivo,
        string path,
        Dictionary<string, string> pedidos,
        string? filtro
    )
    {
        ImportacionPreviewResponseDTO response = new();

        (List<ImportacionesMapeo.Plan> planes, ErrorModelDTO? error) planes = await ArmarPlanesAsync(
            db,
            numero,
            numArchivo,
            path,
            pedidos,
            filtro
        );
        // A plan error ends the preview with that error and no rows.
        if (planes.error is not null)
        {
            response.Success = false;
            response.Error = planes.error;
            return response;
        }

        // The four fixed columns come first, followed by each plan's columns in first-seen order
        // without duplicates.
        List<string> columnas = new() { "Fila", "Tabla", "Clave", "Estado" };
        int inserta = 0;
        int actualiza = 0;
        int salta = 0;
        int mostradas = 0;
        foreach (ImportacionesMapeo.Plan mapa in planes.planes)
        {
            foreach (string columna in mapa.Columnas)
            {
                if (!columnas.Contains(columna))
                {
                    columnas.Add(columna);
                }
            }

            response.Advertencias.AddRange(mapa.Advertencias);
            // FilasLeidas counts every row of every plan, not just the rows shown.
            response.FilasLeidas += mapa.Filas.Count;

            // Existing keys are looked up once per plan, only for rows without errors, and not at
            // all when the table is not in the model.
            IEntityType? entidad = ImportacionesTabla.Entidad(db, mapa.Tabla);
            List<string> claves = mapa
                .Filas.Where(f => f.Error is null)
                .Select(f => f.Clave)
                .Distinct()
                .ToList();
            HashSet<string> existentes =
                entidad is null
                    ? new HashSet<string>()
                    : await ImportacionesTabla.ExistentesAsync(db, entidad, claves);
            if (entidad is null)
            {
                response.Advertencias.Add("La tabla " + mapa.Tabla + " no está en el modelo.");
            }

            foreach (ImportacionesMapeo.Fila fila in mapa.Filas)
            {
                bool existe = fila.Error is null && existentes.Contains(fila.Clave);
                string estado = EstadoFila(mapa.Accion, fila.Error, existe, entidad is not null);
                // Rows with an error or an unknown table count as errors. Inserta on a missing key
                // and Actualiza on an existing key are counted as such. Ya está and No está go to
                // salta.
                if (fila.Error is not null || entidad is null)
                {
                    response.ConError++;
                }
                else if (!existe && estado == "Inserta")
                {
                    inserta++;
                }
                else if (existe && estado == "Actualiza")
                {
                    actualiza++;
                }
                else
                {
                    salta++;
                }

                // Only the first 300 rows across all plans are returned, but the counters cover
                // every row.
                if (mostradas < 300)
                {
                    mostradas++;
                    Dictionary<string, string> valores = new()
                    {
                        ["Fila"] = fila.Numero.ToString(CultureInfo.InvariantCulture),
                        ["Tabla"] = mapa.Tabla,
                        ["Clave"] = fila.Clave,
                        ["Estado"] = fila.Error ?? (entidad is null ? "Tabla no disponible" : estado),
                    };
                    foreach (string columna in mapa.Columnas)
                    {
                        // A column missing from a row is shown as empty.
                        valores[columna] = fila.Valores.TryGetValue(columna, out string? v) ? v : "";
                    }

                    response.Filas.Add(new ImportacionPreviewFilaDTO
                    {
                        Indice = fila.Numero,
                        Valores = valores,
                    });
                }
            }
        }

        response.Columnas = columnas;
        // Actualizables and Inexistentes carry the update and insert counts; the message lists all
        // four, e.g. "5 para insertar, 2 para actualizar, 1 que se saltean, 0 con error."
        response.Actualizables = actualiza;
        response.Inexistentes = inserta;
        response.Mensaje =
            $"{inserta} para insertar, {actualiza} para actualizar, "
            + $"{salta} que se saltean, {response.ConError} con error.";
        response.Success = true;
        return response;
    }

    private static string EstadoFila(string accion, string? error, bool existe, bool tablaOk)
    {
        // An error text wins over a missing table; a missing table with no error reads "Tabla no
        // disponible".
        if (!tablaOk || error is not null)
        {
            return error ?? "Tabla no disponible";
        }

        // INSERT never updates, so an existing key shows "Ya está"; INSERT_UPDATE covers both
        // cases; any other action only updates, so a missing key shows "No está".
        return accion switch
        {
            "INSERT" => existe ? "Ya está" : "Inserta",
            "INSERT_UPDATE" => existe ? "Actualiza" : "Inserta",
            _ => existe ? "Actualiza" : "No está",
        };
    }

    private async Task<ImportacionEjecutarResponseDTO> EjecutarMapeoAsync(
        SabioDbContext.SabioDbContext db,
        ImportacionesModel imp,
        string path,
        string nombreArchivo,
        Dictionary<string, string> pedidos,
        Dictionary<string, string>? parametros,
        int? varTemp,
        int numArchivo,
        string? filtro
    )
    {
        ImportacionEjecutarResponseDTO response = new();

        (List<ImportacionesMapeo.Plan> planes, ErrorModelDTO? error) planes = await ArmarPlanesAsync(
            db,
            imp.Numero,
            numArchivo,
            path,
            pedidos,
            filtro
        );
        if (planes.error is not null)
        {
            response.Success = false;
            response.Error = planes.error;
            return response;
        }

        int creados = 0;
        int actualizados = 0;
        int saltados = 0;
        // Error and row totals come from the plans and stay fixed across retries; only the apply
        // counters are reset inside the strategy.
        int errores = planes.planes.Sum(p => p.Filas.Count(f => f.Error is not null));
        int filas = planes.planes.Sum(p => p.Filas.Count);
        bool conHistorial = await _versiones.DisponibleAsync(db);
        // An empty alias is passed to GrabarAsync when the claim is missing.
        string alias = TryGetAlias() ?? "";
        // The file bytes are read once, before the transaction, while the temp file still exists.
        VersionArchivo? archivo = await ArchivoParaVersionAsync(path, nombreArchivo);

        // The execution strategy may run the delegate again after a transient failure, so the
        // transaction, counters and version are all created inside it.
        IExecutionStrategy estrategia = db.Database.CreateExecutionStrategy();
        await estrategia.ExecuteAsync(async () =>
        {
            await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync();
            // Reset so that a retried attempt does not add to the counts of a failed one.
            creados = 0;
            actualizados = 0;
            saltados = 0;

            // A version is built only when history is available, and each attempt starts a fresh
            // one.
            VersionEnCurso? version =
                conHistorial ?
                    NuevaVersion(imp, nombreArchivo, archivo)
                :   null;
            foreach (ImportacionesMapeo.Plan mapa in planes.planes)
            {
                IEntityType? entidad = ImportacionesTabla.Entidad(db, mapa.Tabla);
                // A missing table throws, which disposes the transaction without committing and
                // reaches EjecutarMasivoAsync as an InvalidOperationException with this message.
                if (entidad is null)
                {
                    throw new InvalidOperationException(
                        "La tabla " + mapa.Tabla + " no está en el modelo."
                    );
                }

                (int c, int a, int s) =
                    await ImportacionesTabla.AplicarAsync(db, entidad, mapa, version);
                // Each plan returns created, updated and skipped counts; version goes to
                // AplicarAsync, and its Renglones are read later by CerrarVersion.
                creados += c;
                actualizados += a;
                saltados += s;
            }

            // Unlike the TEMP path, the final script runs here on the context inside the same
            // transaction; a non-OK result throws and rolls back the applied rows.
            if (!string.IsNullOrWhiteSpace(imp.Sqlfin))
            {
                string script = ArmarScript(imp, parametros, varTemp);
                string operacion = await ImportacionesMasivoEf.EjecutarScriptAsync(db, script);
                if (operacion != "OK")
                {
                    throw new InvalidOperationException(operacion);
                }
            }

            imp.Ultimp = DateTime.Now;
            short usuari = TryGetUsuariFromJwt();
            // The user check comes after applying but before commit, so a missing user also rolls
            // everything back.
            if (usuari <= 0)
            {
                throw new InvalidOperationException(
                    "No se identificó el usuario. No se importó."
                );
            }

            // Built from the plans after AplicarAsync has run, within the same transaction.
            List<LogAuditoriaFila> logs = await FilasAuditoriaArticulosAsync(
                    db,
                    planes.planes,
                    imp,
                    nombreArchivo,
                    creados,
                    actualizados,
                    saltados,
                    errores
                );
            await _useCaseEventLogService.AgregarPendientesAsync(
                db,
                usuari,
                null,
                logs
            );

            if (version is not null)
            {
                // The version gets the user and its Tipo before GrabarAsync, whose result becomes
                // response.Version.
                version.Usuario = usuari;
                CerrarVersion(version, planes.planes);
                response.Version = await _versiones.GrabarAsync(alias, db, version);
            }

            // SaveChangesAsync and then CommitAsync make the rows, Ultimp, audit rows and version
            // permanent together.
            await db.SaveChangesAsync();
            await tx.CommitAsync();
        });

        // Success needs at least one created or updated row; if everything was skipped or failed,
        // a parameter error carrying the same summary is returned.
        response.Success = creados + actualizados > 0;
        response.FilasProcesadas = filas;
        response.Creados = creados;
        response.Actualizados = actualizados;
        response.Errores = errores;
        response.Mensaje =
            $"Se procesaron {filas} filas. Se crearon {creados}. Se actualizaron {actualizados}. "
            + $"Se saltearon {saltados}. Fallaron {errores}.";
        if (!response.Success)
        {
            response.Error = CreateParameterError(response.Mensaje);
        }

        return response;
    }

    private async Task<(
        List<ImportacionesMapeo.Plan> planes,
        ErrorModelDTO? error
    )> ArmarPlanesAsync(
        SabioDbContext.SabioDbContext db,
        int numero,
        int numArchivo,
        string path,
        Dictionary<string, string> pedidos,
        string? filtro
    )
    {
        // A numArchivo of 0 takes every detail of the import; otherwise only the details for that
        // file are taken, in Orden.
        List<DetimportacionesModel> detalles = await db
            .Detimportaciones.AsNoTracking()
            .Where(d => d.Numimp == numero && (numArchivo == 0 || d.Numarc == numArchivo))
            .OrderBy(d => d.Orden)
        .ToListAsync();
        // An import with no details returns not-found.
        if (detalles.Count == 0)
        {
            return (
                new List<ImportacionesMapeo.Plan>(),
                CreateNotFoundError("La importación no tiene un archivo asociado.")
            );
        }

        List<ImportacionesMapeo.Plan> planes = new();
        foreach (DetimportacionesModel det in detalles)
        {
            // Every detail reads the same uploaded path, each with its own Archivosimp record
            // passed to ImportacionesMapeo.Armar.
            ArchivosimpModel? arch = await db
                .Archivosimp.AsNoTracking()
                .FirstOrDefaultAsync(a => a.Numero == det.Numarc);
            if (arch is null)
            {
                return (
                    new List<ImportacionesMapeo.Plan>(),
                    CreateNotFoundError("Archivo de importación no encontrado.")
                );
            }

            // Columnas mapeadas a cargar (CAMPOSIMP) y los PRIMERFK que pide alguna fórmula.
            List<CamposimpModel> campos = await db
                .Camposimp.AsNoTracking()
                .Where(c => c.Detimp == det.Numero)
                .OrderBy(c => c.Numero)
                .ToListAsync();
            // A detail without fields stops the whole build, and any plans built so far are
            // discarded.
            if (campos.Count == 0)
            {
                return (
                    new List<ImportacionesMapeo.Plan>(),
                    CreateParameterError("La importación no tiene columnas mapeadas.")
                );
            }

            // Keyed by Campdb ignoring case, so each distinct field is looked up once even when
            // several formulas ask for PRIMERFK.
            Dictionary<string, string> primerFk = new(StringComparer.OrdinalIgnoreCase);
            foreach (
                CamposimpModel c in campos.Where(c =>
                    (c.Formul ?? "").Contains("PRIMERFK", StringComparison.OrdinalIgnoreCase)
                )
            )
            {
                if (!primerFk.ContainsKey(c.Campdb))
                {
                    primerFk[c.Campdb] = await ImportacionesTabla.PrimerFkAsync(
                        db,
                        det.Tabla ?? "",
                        c.Campdb
                    );
                }
            }

            try
            {
                // A field whose Campdb has no PRIMERFK entry gets an empty string from the
                // callback.
                planes.Add(
                    ImportacionesMapeo.Armar(
                        arch,
                        path,
                        det.Tabla ?? "",
                        det.Accion ?? "",
                        campos,
                        pedidos,
                        filtro,
                        campdb => primerFk.TryGetValue(campdb, out string? v) ? v : ""
                    )
                );
            }
            catch (Exception ex)
            {
                // A read or mapping failure in any detail is logged and returns no plans with a
                // 500 error.
                MyLogger.logger.Error(ex, $"{nameof(ImportacionesEjecucionService)}.{nameof(ArmarPlanesAsync)}");
                return (
                    new List<ImportacionesMapeo.Plan>(),
                    CreateGenericError(
                        "No se pudo leer el archivo.",
                        ex,
                        (int)System.Net.HttpStatusCode.InternalServerError
                    )
                );
            }
        }

        return (planes, null);
    }

    /// <summary>Una línea de resumen de la importación y, para ARTICULOS, una línea por cada valor que se escribe,
    /// con el valor que había antes.</summary>
    private static async Task<List<LogAuditoriaFila>> FilasAuditoriaArticulosAsync(
        SabioDbContext.SabioDbContext db,
        List<ImportacionesMapeo.Plan> planes,
        ImportacionesModel imp,
        string nombreArchivo,
        int creados,
        int actualizados,
        int saltados,
        int errores
    )
    {
        // The summary line trims the origin mark, dropping its leading space.
        List<LogAuditoriaFila> logs = new()
        {
            new LogAuditoriaFila(
                $"Ejecutó la importación {imp.Numero} «{imp.Nombre}» con el archivo {nombreArchivo}. "
                    + $"{creados} creados, {actualizados} actualizados, {saltados} salteados, {errores} con error. "
                    + MarcaDeOrigen().Trim(),
                imp.Numero,
                null,
                null,
                null
            ),
        };
        foreach (ImportacionesMapeo.Plan mapa in planes)
        {
            // Per-value lines are written only for ARTICULOS plans, compared ignoring case, and
            // only when the table is in the model.
            if (!string.Equals(mapa.Tabla, "ARTICULOS", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            IEntityType? entidad = ImportacionesTabla.Entidad(db, mapa.Tabla);
            if (entidad is null)
            {
                continue;
            }

            // Rows with an error or an empty key produce no per-value line.
            List<ImportacionesMapeo.Fila> buenas = mapa
                .Filas.Where(f => f.Error is null && f.Clave.Length > 0)
                .ToList();
            HashSet<string> existentes = await ImportacionesTabla.ExistentesAsync(
                db,
                entidad,
                buenas.Select(f => f.Clave).Distinct().ToList()
            );
            List<ImportacionesMapeo.Fila> escribir = new();
            foreach (ImportacionesMapeo.Fila fila in buenas)
            {
                bool existe = existentes.Contains(fila.Clave);
                // Follows the action: INSERT skips existing codes, UPDATE skips missing ones, and
                // INSERT_UPDATE or any other action keeps them all.
                if (mapa.Accion == "INSERT" && existe)
                {
                    continue;
                }

                if (mapa.Accion == "UPDATE" && !existe)
                {
                    continue;
                }

                escribir.Add(fila);
            }

            // Previous values are read in one batched pass for the rows that will be written.
            Dictionary<string, ArticuloPrecio> precios = await LeerArticulosPrecioAsync(
                db,
                escribir.Select(f => f.Clave)
            );
            foreach (ImportacionesMapeo.Fila fila in escribir)
            {
                precios.TryGetValue(fila.Clave, out ArticuloPrecio? previo);
                foreach (KeyValuePair<string, string> valor in fila.Valores)
                {
                    // The key column itself is not logged as a change.
                    if (valor.Key.Equals("CODIGO", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    string antes = TextoPrevio(previo, valor.Key);
                    string token = TokenRev(valor.Key, fila.Clave, previo, valor.Value);
                    // Example: PRELIS for A100 with previous value 1234.5 and new value 1300 gives
                    // "PRELIS A100: había 1.234,5, quedó 1300.", followed by the rev token when
                    // one applies.
                    string texto =
                        $"Ejecutó la importación {imp.Numero}. {valor.Key} {fila.Clave}: había {antes}, quedó {valor.Value}.";
                    if (token.Length > 0)
                    {
                        texto = texto + " " + token;
                    }

                    logs.Add(new LogAuditoriaFila(texto, imp.Numero, fila.Clave, null, null));
                }
            }
        }

        return logs;
    }

    /// <summary>Marca al final del texto de auditoría: si la acción vino del chat o no.</summary>
    private static string MarcaDeOrigen()
    {
        // Compares the current action's origin with a fixed text; both marks start with a space,
        // so they are appended without a separator.
        if (OrigenDeLaAccion.Actual?.Origen == "SELROVIK")
        {
            return " Con Selrovik.";
        }

        return " No es un borrador del chat: no hay pedido de texto.";
    }

    private static VersionEnCurso NuevaVersion(
        ImportacionesModel imp,
        string nombreArchivo,
        VersionArchivo? archivo
    )
    {
        // Title example: number 12, name "Precios" and file "C:\x\lista.csv" give "Importación 12
        // «Precios» · lista.csv". An empty name drops the quoted part and leaves Pedido null, and
        // Origen defaults to IMPORTA.
        string nombre = (imp.Nombre ?? "").Trim();
        VersionEnCurso version = new()
        {
            Titulo =
                $"Importación {imp.Numero}"
                + (nombre.Length > 0 ? " «" + nombre + "»" : "")
                + " · "
                + Path.GetFileName(nombreArchivo),
            Importacion = imp.Numero,
            Pedido = nombre.Length > 0 ? nombre : null,
            Origen = OrigenDeLaAccion.Actual?.Origen ?? "IMPORTA",
        };
        if (archivo is not null)
        {
            version.Archivos.Add(archivo);
        }

        return version;
    }

    private static void CerrarVersion(
        VersionEnCurso version,
        List<ImportacionesMapeo.Plan> planes
    )
    {
        // The version counts as prices only when every renglón is a MODI on ARTICULOS of one of
        // the six price fields; an empty list never counts.
        bool soloPrecios =
            version.Renglones.Count > 0
            && version.Renglones.All(r =>
                r.Tabla == "ARTICULOS"
                && r.Operac == "MODI"
                && r.Campo
                    is "COSREP"
                        or "PRELIS"
                        or "BONIFI"
                        or "PORUTI"
                        or "STRBON"
                        or "STRUTI"
            );
        // Tipo: la tabla con más claves tocadas; si sólo cambiaron precios de artículos, PRECIOS.
        version.Tipo =
            soloPrecios ? "PRECIOS"
            : version
                .Renglones.GroupBy(r => r.Tabla)
                .OrderByDescending(g => g.Select(r => r.Clave).Distinct().Count())
                .Select(g => g.Key)
                .FirstOrDefault()
            ?? (planes.FirstOrDefault()?.Tabla ?? "IMPORTA").ToUpperInvariant();
        // ?? binds tighter than ?:, so the plan fallback for Tipo applies only when there are no
        // renglones. For example, 4 distinct ARTICULOS keys against 2 CLIENTES keys give
        // ARTICULOS, and no renglones with first plan "articulos" also gives ARTICULOS. Price-only
        // versions also get VERPRECIOS.
        if (soloPrecios)
        {
            version.CasoDeUso = "VERPRECIOS";
        }
    }

    private static async Task<VersionArchivo?> ArchivoParaVersionAsync(
        string path,
        string nombreArchivo
    )
    {
        // A missing or empty file means no archive is attached to the version.
        if (!File.Exists(path))
        {
            return null;
        }

        byte[] bytes = await File.ReadAllBytesAsync(path);
        if (bytes.Length == 0)
        {
            return null;
        }

        // The type comes from the extension: only .csv, in any case, is CSV, and any other
        // extension, such as .xlsx or .txt, is labelled EXCEL.
        return new VersionArchivo(
            nombreArchivo,
            Path.GetExtension(nombreArchivo).Equals(".csv", StringComparison.OrdinalIgnoreCase)
                ? "CSV"
                : "EXCEL",
            bytes
        );
    }

    private static async Task<Dictionary<string, ArticuloPrecio>> LeerArticulosPrecioAsync(
        SabioDbContext.SabioDbContext db,
        IEnumerable<string> codigos
    )
    {
        // Ordinal keys match codes exactly as stored.
        Dictionary<string, ArticuloPrecio> precios = new(StringComparer.Ordinal);
        List<string> lista = codigos.Where(c => c.Length > 0).Distinct().ToList();
        // Codes are queried in batches of 300, so 650 codes give queries of 300, 300 and 50. Empty
        // codes and duplicates are dropped first, and codes not found are simply absent from the
        // result.
        for (int desde = 0; desde < lista.Count; desde += 300)
        {
            List<string> lote = lista.Skip(desde).Take(300).ToList();
            List<(
                string Codigo,
                decimal? Cosrep,
                decimal? Prelis,
                decimal? Bonifi,
                decimal? Poruti,
                string? Strbon,
                string? Struti
            )> filas = await db
                .Articulos.AsNoTracking()
                .Where(a => lote.Contains(a.Codigo))
                .Select(a => new ValueTuple<
                    string,
                    decimal?,
                    decimal?,
                    decimal?,
                    decimal?,
                    string?,
                    string?
                >(a.Codigo, a.Cosrep, a.Prelis, a.Bonifi, a.Poruti, a.Strbon, a.Struti))
                .ToListAsync();
            foreach (
                (
                    string Codigo,
                    decimal? Cosrep,
                    decimal? Prelis,
                    decimal? Bonifi,
                    decimal? Poruti,
                    string? Strbon,
                    string? Struti
                ) f in filas
            )
            {
                precios[f.Codigo] = new ArticuloPrecio(
                    f.Cosrep,
                    f.Prelis,
                    f.Bonifi,
                    f.Poruti,
                    f.Strbon,
                    f.Struti
                );
            }
        }

        return precios;
    }

    private static string TextoPrevio(ArticuloPrecio? previo, string campo)
    {
        if (previo is null)
        {
            return "vacío";
        }

        decimal? numero = NumeroPrevio(previo, campo);
        // Numeric fields use es-AR formatting with up to four decimals, so 1234.5 becomes
        // "1.234,5". STRBON and STRUTI show their trimmed text. Null, blank or any other field
        // shows "vacío".
        return numero.HasValue ? numero.Value.ToString("#,0.####", CultureInfo.GetCultureInfo("es-AR")) :
            TextoColumna(previo, campo) is { } texto && !string.IsNullOrWhiteSpace(texto) ? texto.Trim() : "vacío";
    }

    /// <summary>Marca "[rev CAMPO código antes después]" para los campos de precio, con números en formato invariante.
    /// Vacía si el código tiene espacios, el campo no es de precio o no hay ningún número.</summary>
    private static string TokenRev(string campo, string codigo, ArticuloPrecio? previo, string nuevo)
    {
        // A code containing a space gets no token.
        if (codigo.Contains(' '))
        {
            return "";
        }

        if (!EsCampoPrecio(campo))
        {
            return "";
        }

        decimal? viejo = NumeroPrevio(previo, campo);
        // A token needs at least one numeric side, and a missing side prints "-". Previous 10.5
        // and new text read as 12 give "[rev PRELIS A100 10.5 12]"; no previous row gives "[rev
        // PRELIS A100 - 12]".
        bool esNumero = ImportacionesFormula.TryParse(nuevo, out decimal n);
        if (!viejo.HasValue && !esNumero)
        {
            return "";
        }

        string a = viejo.HasValue ? viejo.Value.ToString("0.########", CultureInfo.InvariantCulture) : "-";
        string d = esNumero ? n.ToString("0.########", CultureInfo.InvariantCulture) : "-";
        return $"[rev {campo.ToUpperInvariant()} {codigo} {a} {d}]";
    }

    /// <summary>
    /// STRBON and STRUTI are left out, so text fields never get a token.
    /// </summary>
    private static bool EsCampoPrecio(string campo) =>
        campo.Equals("COSREP", StringComparison.OrdinalIgnoreCase)
        || campo.Equals("PRELIS", StringComparison.OrdinalIgnoreCase)
        || campo.Equals("BONIFI", StringComparison.OrdinalIgnoreCase)
        || campo.Equals("PORUTI", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null when there is no previous row or the field is not numeric, which sends
    /// TextoPrevio to the text columns.
    /// </summary>
    private static decimal? NumeroPrevio(ArticuloPrecio? previo, string campo)
    {
        if (previo is null)
        {
            return null;
        }

        if (campo.Equals("COSREP", StringComparison.OrdinalIgnoreCase)) return previo.Cosrep;
        if (campo.Equals("PRELIS", StringComparison.OrdinalIgnoreCase)) return previo.Prelis;
        if (campo.Equals("BONIFI", StringComparison.OrdinalIgnoreCase)) return previo.Bonifi;
        if (campo.Equals("PORUTI", StringComparison.OrdinalIgnoreCase)) return previo.Poruti;
        return null;
    }

    private static string? TextoColumna(ArticuloPrecio previo, string campo)
    {
        if (campo.Equals("STRBON", StringComparison.OrdinalIgnoreCase)) return previo.Strbon;
        if (campo.Equals("STRUTI", StringComparison.OrdinalIgnoreCase)) return previo.Struti;
        return null;
    }

    /// <summary>
    /// Previous values of the six price-related ARTICULOS columns, as read by
    /// LeerArticulosPrecioAsync.
    /// </summary>
    private sealed record ArticuloPrecio(
        decimal? Cosrep,
        decimal? Prelis,
        decimal? Bonifi,
        decimal? Poruti,
        string? Strbon,
        string? Struti
    );

    /// <summary>Reemplaza los @parámetros del SQL final por los valores del usuario, los datos de la importación y var_temp.</summary>
    private string ArmarScript(
        ImportacionesModel imp,
        Dictionary<string, string>? parametros,
        int? varTemp
    )
    {
        // A null script becomes empty, which makes every replacement below a no-op.
        string sql = imp.Sqlfin ?? "";
        if (parametros is not null)
        {
            // User parameters go first, each one as "@" plus its key, with quoting chosen by
            // ReemplazarParametro; a null value becomes empty text.
            foreach (KeyValuePair<string, string> p in parametros)
            {
                sql = ReemplazarParametro(sql, "@" + p.Key, p.Value ?? "");
            }
        }

        // The fixed markers are inserted raw: numbers as text, name and description with single
        // quotes doubled, an unidentified user as 0, and a missing varTemp as empty text. Matching
        // is ordinal, so "@USUARIO" is not replaced.
        sql = sql.Replace(
            "@usuario",
            TryGetUsuariFromJwt().ToString(),
            StringComparison.Ordinal
        );
        sql = sql.Replace("@imp_numero", imp.Numero.ToString(), StringComparison.Ordinal);
        sql = sql.Replace(
            "@imp_nombre",
            (imp.Nombre ?? "").Replace("'", "''", StringComparison.Ordinal),
            StringComparison.Ordinal
        );
        sql = sql.Replace(
            "@imp_descri",
            (imp.Descri ?? "").Replace("'", "''", StringComparison.Ordinal),
            StringComparison.Ordinal
        );
        sql = sql.Replace(
            "@imp_tipvar",
            imp.Tipvar.GetValueOrDefault().ToString(),
            StringComparison.Ordinal
        );
        sql = sql.Replace("@var_temp", varTemp?.ToString() ?? "", StringComparison.Ordinal);
        return sql;
    }

    /// <summary>Reemplaza la marca por el valor: dentro de comillas va escapado, fuera de comillas
    /// va tal cual si es un número y si no, como texto entre comillas.</summary>
    private static string ReemplazarParametro(string sql, string marca, string valor)
    {
        string escapado = valor.Replace("'", "''", StringComparison.Ordinal);
        // Numbers are recognised with the invariant culture, so "12.5" is a number but "12,5" is
        // treated as text.
        bool esNumero = decimal.TryParse(valor, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
        System.Text.StringBuilder sb = new();
        int desde = 0;
        // Counts quotes from the start of sql up to each marker, and an odd count means the marker
        // sits inside a literal. Quotes inside inserted values are never counted, because only the
        // original sql is scanned.
        int comillas = 0;
        int i;
        while ((i = sql.IndexOf(marca, desde, StringComparison.Ordinal)) >= 0)
        {
            for (int k = desde; k < i; k++)
            {
                if (sql[k] == '\'')
                {
                    comillas++;
                }
            }

            sb.Append(sql, desde, i - desde);
            // With "O'Brien", "a = '@x'" becomes "a = 'O''Brien'" and "a = @x" also becomes "a =
            // 'O''Brien'"; with "12.5", "a = @x" becomes "a = 12.5".
            sb.Append(comillas % 2 == 1 || esNumero ? escapado : "'" + escapado + "'");
            desde = i + marca.Length;
        }

        // Copies the tail after the last marker; when there is no marker at all, the sql comes
        // back unchanged.
        sb.Append(sql, desde, sql.Length - desde);
        return sb.ToString();
    }

    private string? TryGetAlias()
    {
        HttpContext? httpContext = _contextAccessor.HttpContext;

        if (httpContext == null)
            return null;

        ClaimsPrincipal? user = httpContext.User;

        if (user == null)
            return null;

        // Takes the first claim of type "Alias" and lowercases its value, so the context factory
        // always receives lowercase.
        Claim? aliasClaim = user.Claims.FirstOrDefault(c => c.Type == "Alias");

        return aliasClaim?.Value.ToLower();
    }

    private short TryGetUsuariFromJwt()
    {
        HttpContext? httpContext = _contextAccessor.HttpContext;
        string? usuarioClaim = httpContext
            ?.User?.Claims.FirstOrDefault(c => c.Type == "UserId")
            ?.Value;
        // A missing, non-numeric or out-of-range value for short gives 0, which callers treat as
        // no user.
        return !short.TryParse(usuarioClaim, out short usuario) ? (short)0 : usuario;
    }

    /// <summary>Guarda el archivo recibido en una carpeta temporal, con un nombre único.</summary>
    private static async Task<string> GuardarTemporalAsync(Stream stream, string nombre)
    {
        string carpeta = Path.Combine(Path.GetTempPath(), "sabio-importaciones");
        Directory.CreateDirectory(carpeta);
        // The 32-hex-digit GUID prefix keeps concurrent uploads with the same name apart, and
        // GetFileName drops any directory part of the client's name.
        string path = Path.Combine(carpeta, $"{Guid.NewGuid():N}_{Path.GetFileName(nombre)}");
        await using FileStream fs = File.Create(path);
        // Copies from the stream's current position; the caller owns the file and must delete it
        // with BorrarTemporal.
        await stream.CopyToAsync(fs);
        return path;
    }
}
