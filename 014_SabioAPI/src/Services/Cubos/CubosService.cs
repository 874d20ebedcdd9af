/*
 * Keeps the configuration of OLAP cubes in the parameters table as two rows per cube. The cube row
 * (code CUBO-NNNNN) holds the name and the SQL. A separate meta row (CMETA plus the same suffix)
 * holds JSON with the description, columns, period, default design, template and earlier SQL
 * versions. Every admin operation first passes ContextoAdminAsync, which turns away shortcut
 * access and checks the CUBOSABM permission. Saving validates the name, runs CuboSql.Revisar and
 * has the engine prepare the SQL, then writes both rows in one transaction. After that it clears
 * the parameters cache, clears the cube's data cache if the SQL changed, audits, and reloads the
 * detail.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Extensions;
using SabioAPI.Interfaces;
using SabioDbContext;
using QuataTia.DTOs.Cubos;
using QuataTia.DTOs.DTOModels;
using SabioAPI.Services.Agenda.Automatizaciones;
using SabioAPI.Services.WhatsApp;

namespace SabioAPI.Services.Cubos;

public sealed partial class CubosService : ServiceErrorBase, ICubosService
{
    /// <summary>
    /// Prefix of the meta row's code; CodigoMeta joins it to the numeric suffix of the cube code.
    /// </summary>
    private const string PrefijoMeta = "CMETA";
    private const string PermisoAbm = "CUBOSABM";
    private const string DescripcionPermisoAbm = "Cubos OLAP: configurar cubos (SQL, columnas y plantillas)";
    /// <summary>
    /// Upper limit for a cube name; also used to cut the meta row's Descri.
    /// </summary>
    private const int MaxDescri = 40;
    /// <summary>
    /// Applied with Take after the newest entry is inserted at index 0, so the oldest versions are
    /// the ones dropped.
    /// </summary>
    private const int MaxVersiones = 10;       // versiones anteriores del SQL que se conservan
    private const string MsgAccesoDirectoAbm =
        "Desde un acceso directo no se configuran cubos. Entrá por Cubos OLAP en el menú.";
    private const int MaxFilasPrueba = 500;
    private const int SegundosPrueba = 120;
    private const string FormatoArchivo = "sabio-cubo";
    private const string MsgSoloSuDiseno =
        "Este acceso directo abre un solo diseño. Para ver otros diseños, entrá por Cubos OLAP en el menú.";
    private const string MsgSoloSuCubo =
        "Este acceso directo abre un solo cubo. Para ver otros cubos, entrá por Cubos OLAP en el menú.";
    private const string MsgCargando =
        "Los datos del cubo todavía se están leyendo. Esperá a que termine la carga y probá de nuevo.";
    private const string MsgAvisarAdmin =
        "Si vuelve a pasar, avisale al administrador del sistema: el detalle quedó registrado.";
    private const string PrefijoCubo = "CUBO-";
    private const string FormularioCubos = "frmCubosOLAP";
    private const int MaxFilasCubo = 3000000;
    private const int MaxFilasPivot = 60000;
    private const int MaxCeldasPivot = 750000;
    private const int MaxNombre = 80;
    private const int MaxRenglonesDetalle = 5000;
    private const string MsgSigueLeyendo =
        "Los datos del cubo para ese período se siguen leyendo (pasaron dos minutos y medio). La lectura sigue sola: probá de nuevo en un rato y sale enseguida.";
    private const string PrefijoEnvio = "CMAIL";
    private const string PermisoEnvios = "CUBOSMAIL";
    private const string DescripcionPermisoEnvios = "Cubos OLAP: programar envíos por mail";
    private const int MaxBytesAdjunto = 9 * 1024 * 1024;

    /// <summary>
    /// Every method creates and disposes its own DbContext for the company alias in use.
    /// </summary>
    private ISabioDbContextFactory contextFactory;
    private IHttpContextAccessor httpContextAccessor;
    private ISistemaConfigService sistemaConfig;
    /// <summary>
    /// Cached cube data, dropped per cube in GuardarCubo when the SQL changes.
    /// </summary>
    private CuboDatosCache datosCache;
    private IServiceScopeFactory scopeFactory;
    private ICrmWebPushService webPush;
    private IUseCaseEventLogService eventLog;
    private IAutomatizacionEnvio automatizacionEnvio;

    /// <summary>
    /// Permiso de acceso al ABM de cubos (código, descripción) — fuente única
    /// para darlo de alta y para avisarle al administrador cuál otorgarle a
    /// quien configura los cubos.
    /// </summary>
    public static (string Codigo, string Descri) PermisoDeConfiguracion => (PermisoAbm, DescripcionPermisoAbm);

    /// <summary>"CUBO-00004" → "CMETA00004": la meta vive en su propia fila, fuera de la del cubo.</summary>
    private static string CodigoMeta(string codigoCubo)
    {
        // The code is trimmed first, then the prefix is stripped case-insensitively. A code
        // without the prefix keeps its whole text as suffix: " cubo-00004 " gives "CMETA00004",
        // and "X1" gives "CMETAX1".
        var sufijo = codigoCubo.Trim();
        if (sufijo.StartsWith(PrefijoCubo, StringComparison.OrdinalIgnoreCase))
            sufijo = sufijo[PrefijoCubo.Length..];
        return $"{PrefijoMeta}{sufijo}";
    }

    private async Task<CuboConfigDTO?> MetaAsync(string alias, string codigo)
    {
        var parametros = await sistemaConfig.GetParametrosAsync(alias);
        // Returns null when there is no meta row, and also when its Memo1 is blank or not valid
        // JSON (see LeerMeta).
        return parametros.TryGetValue(CodigoMeta(codigo), out var fila) ? LeerMeta(fila.Memo1) : null;
    }

    private async Task<CuboEsquema> EsquemaAsync(string alias, string codigo, CuboDatos datos)
    {
        var meta = await MetaAsync(alias, codigo);
        // Passes null columns when the cube has no readable meta.
        return CuboEsquema.Desde(datos, meta?.Columnas);
    }

    private static CuboConfigDTO? LeerMeta(string? json)
    {
        // Blank JSON means no meta and is not logged. A JsonException is logged as a warning and
        // treated the same way, so a damaged meta does not stop the cube from opening. Other
        // exceptions propagate.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<CuboConfigDTO>(json, JsonMeta); }
        catch (JsonException ex)
        {
            MyLogger.logger.Warning(ex, "Cubos OLAP: la configuración web de un cubo no se pudo leer; se ignora");
            return null;
        }
    }

    /// <summary>Solo la meta: el código, el nombre y el SQL viven en la fila del cubo.</summary>
    private static string EscribirMeta(CuboConfigDTO cfg) => JsonSerializer.Serialize(new CuboConfigDTO
    {
        Descripcion = cfg.Descripcion,
        Columnas = cfg.Columnas,
        Periodo = cfg.Periodo,
        DisenoPorDefecto = cfg.DisenoPorDefecto,
        Plantilla = cfg.Plantilla,
        Historial = cfg.Historial,
        Modificado = cfg.Modificado,
        ModificadoPor = cfg.ModificadoPor,
    }, JsonMeta);

    /// <summary>
    /// El ABM (SQL, columnas, plantillas, probar) está detrás de su propio
    /// permiso (CUBOSABM, creado al primer uso).
    /// </summary>
    private async Task<bool> PuedeConfigurarAsync(string alias)
    {
        // Runs before the check on every call, so the permission is created the first time any
        // admin operation is attempted.
        await sistemaConfig.EnsureApiPermisoUsecaseExistsAsync(alias, PermisoAbm, DescripcionPermisoAbm);
        return await sistemaConfig.TienePermisoAsync(alias, PermisoAbm);
    }

    /// <summary>
    /// Contexto para una operación del ABM. Desde un acceso directo no hay ABM,
    /// y hace falta el permiso de configurar cubos.
    /// </summary>
    private async Task<(Contexto? Ctx, ErrorModelDTO? Error)> ContextoAdminAsync()
    {
        var (ctx, error) = await ResolverContextoAsync();
        if (ctx == null) return (null, error);
        // Checked before the permission, so a shortcut user gets the shortcut message even if they
        // hold CUBOSABM.
        if (ctx.NroVista != null)
            return (null, CreateUnauthorizedError(MsgAccesoDirectoAbm));
        if (!await PuedeConfigurarAsync(ctx.Alias))
            return (null, CreateUnauthorizedError(
                "No tenés permiso para configurar cubos. Pedíselo al administrador (permiso «Cubos OLAP: configurar cubos»)."));
        return (ctx, null);
    }

    /// <summary>
    /// Normalizes, folds every whitespace run into one space, trims and lowercases, so two SQL
    /// texts that differ only in spacing or letter case give the same key.
    /// </summary>
    private static string ClaveSql(string? sql) =>
        Regex.Replace(CuboSql.Normalizar(sql ?? string.Empty), @"\s+", " ").Trim().ToLowerInvariant();

    /// <summary>Un cubo con sus columnas y diseños para editar en pantalla.</summary>
    public async Task<CuboAdminDetalleDTO> ObtenerCuboAdminAsync(string codigo)
    {
        var dto = new CuboAdminDetalleDTO();
        try
        {
            var (ctx, error) = await ContextoAdminAsync();
            // Errors are returned inside the DTO instead of thrown. Unexpected exceptions below
            // are logged with Registrar and turned into a generic error.
            if (ctx == null) return Fallar(dto, error!);
            return await DetalleAdminAsync(ctx.Alias, codigo, dto);
        }
        catch (Exception ex)
        {
            Registrar(ex, "configurar cubos", "abrir el cubo " + codigo);
            return Fallar(dto, CreateGenericError(
                $"No se pudo abrir el cubo {codigo}. {MsgAvisarAdmin}", ex, MaxFilasPrueba));
        }
    }

    /// <summary>
    /// Guarda un cubo: corrige el SQL (CuboSql.Revisar), verifica que Firebird
    /// lo acepte y escribe la fila (nombre+SQL) y la meta
    /// (descripción/columnas/periodo/plantilla) en una transacción. Crear
    /// genera el próximo código CUBO-NNNNN; editar conserva el código y guarda
    /// versiones anteriores del SQL.
    /// </summary>
    public async Task<CuboAdminDetalleDTO> GuardarCuboAsync(CuboGuardarRequestDTO request)
    {
        // A null request becomes an empty config, which then fails the name check.
        var cfg = request?.Cubo ?? new CuboConfigDTO();
        var dto = new CuboAdminDetalleDTO();
        try
        {
            var (ctx, error) = await ContextoAdminAsync();
            if (ctx == null) return Fallar(dto, error!);

            var nombre = (cfg.Nombre ?? string.Empty).Trim();
            // The name is trimmed before both checks, so surrounding spaces don't count toward the
            // 40-character limit.
            if (nombre.Length == 0)
                return Fallar(dto, CreateParameterError("Poné un nombre para el cubo: es lo que se ve al elegirlo."));
            if (nombre.Length > MaxDescri)
                return Fallar(dto, CreateParameterError($"El nombre puede tener hasta {MaxDescri} caracteres (el escritorio no guarda más)."));

            var sql = (cfg.Sql ?? string.Empty).Trim();
            // Only the first Error-level finding is reported; findings of any other level do not
            // block saving.
            var errorSql = CuboSql.Revisar(sql).FirstOrDefault(r => r.Nivel == CuboRevisionNivel.Error);
            if (errorSql != null)
                return Fallar(dto, CreateParameterError(
                    errorSql.Corregible ? errorSql.Mensaje + " Tocá «Corregir» y guardá de nuevo." : errorSql.Mensaje));

            // Firebird decide si acepta la consulta completa.
            var errorMotor = await CompilarAsync(ctx.Alias, sql);
            // The engine's own message is appended so the user sees why it was rejected.
            if (errorMotor != null)
                return Fallar(dto, CreateParameterError(
                    "Firebird no acepta el SQL, así que no se guardó. Probalo para ver el detalle: " + errorMotor));

            // A blank code means create; anything else edits that existing cube.
            var nuevo = string.IsNullOrWhiteSpace(cfg.Codigo);
            var usuario = NombreUsuarioActual();
            using var db = contextFactory.CreateDbContext(ctx.Alias);
            // The transaction runs inside the execution strategy, so a retry repeats the whole
            // block, including reloading the cube rows.
            var strategy = db.Database.CreateExecutionStrategy();
            var (codigo, cambioSql) = await strategy.ExecuteAsync(async () =>
            {
                await using var tx = await db.Database.BeginTransactionAsync();
                // All cube rows are loaded inside the transaction. They serve the duplicate-name
                // check, the next number and the row to edit.
                var cubos = await db.Parametros.Where(p => p.Codigo.StartsWith(PrefijoCubo)).ToListAsync();

                var codigoActual = nuevo ? null : cfg.Codigo.Trim();
                // Names are compared trimmed and case-insensitively, leaving out the cube being
                // edited; for a new cube codigoActual is null, so every row is compared. The outer
                // catch turns this ArgumentException into a parameter error.
                if (cubos.Any(p => !string.Equals(p.Codigo.Trim(), codigoActual, StringComparison.OrdinalIgnoreCase)
                                   && string.Equals((p.Descri ?? string.Empty).Trim(), nombre, StringComparison.OrdinalIgnoreCase)))
                    throw new ArgumentException($"Ya hay un cubo que se llama «{nombre}». Elegí otro nombre para no confundirlos.");

                string? sqlAnterior = null;
                string? nombreAnterior = null;
                ParametrosModel fila;
                if (nuevo)
                {
                    // Next number is the highest numeric suffix plus one, with a non-numeric
                    // suffix counting as 0. CUBO-00003 and CUBO-00007 give 8, so CUBO-00008; no
                    // cubes give CUBO-00001.
                    var siguiente = cubos
                        .Select(p => p.Codigo.Trim())
                        .Select(x => int.TryParse(x[PrefijoCubo.Length..], out var n) ? n : 0)
                        .DefaultIfEmpty(0).Max() + 1;
                    // The 00000 format holds five digits, so numbers past 99999 are refused.
                    if (siguiente > 99999)
                        throw new ArgumentException("No quedan códigos libres para cubos (CUBO-99999).");
                    // Empres comes from an existing cube row, else the smallest Empres in the
                    // whole table, else 1 when the table is empty.
                    var empres = cubos.Select(p => (short?)p.Empres).FirstOrDefault()
                                 ?? await db.Parametros.Select(p => (short?)p.Empres).MinAsync() ?? 1;
                    fila = new ParametrosModel { Empres = empres, Codigo = $"{PrefijoCubo}{siguiente:00000}" };
                    db.Parametros.Add(fila);
                }
                else
                {
                    // A missing row throws InvalidOperationException, which the outer catch
                    // reports as not found. The old SQL and name are captured before being
                    // overwritten so they can go into the history.
                    fila = cubos.FirstOrDefault(p => string.Equals(p.Codigo.Trim(), codigoActual, StringComparison.OrdinalIgnoreCase))
                           ?? throw new InvalidOperationException($"El cubo {codigoActual} ya no existe: puede que otro usuario lo haya eliminado.");
                    sqlAnterior = fila.Memo1;
                    nombreAnterior = fila.Descri;
                }

                fila.Descri = nombre;
                fila.Memo1 = sql;

                // Meta: historial al día (el SQL anterior a este cambio).
                var codigoFinal = fila.Codigo.Trim();
                var codigoMeta = CodigoMeta(codigoFinal);
                // The meta row is matched by exact code, while cube rows are compared trimmed.
                var filaMeta = await db.Parametros.FirstOrDefaultAsync(p => p.Codigo == codigoMeta);
                var previa = LeerMeta(filaMeta?.Memo1);
                var historial = (previa?.Historial ?? new List<CuboVersionDTO>()).ToList();
                // A version is added only on edit and only when the trimmed old SQL differs
                // ordinally from the new one, so a name-only change adds nothing. Its date and
                // user are those of the previous save, with "now" and "(antes de la web)" when no
                // meta existed.
                var cambio = !nuevo && !string.Equals((sqlAnterior ?? string.Empty).Trim(), sql, StringComparison.Ordinal);
                if (cambio)
                    historial.Insert(0, new CuboVersionDTO
                    {
                        Fecha = previa?.Modificado ?? DateTime.Now,
                        Usuario = previa?.ModificadoPor ?? "(antes de la web)",
                        Nombre = (nombreAnterior ?? string.Empty).Trim(),
                        Sql = sqlAnterior ?? string.Empty,
                    });

                // disenosBorrados holds the numbers of the designs this cube currently has in
                // Detcubos; it is empty for a new cube.
                var disenosBorrados = nuevo
                    ? new List<int>()
                    : await db.Detcubos.Where(d => d.Cubo == codigoFinal).Select(d => d.Numero).ToListAsync();
                // The description is trimmed and cut to 500 characters. An undefined period falls
                // back to SinSugerencia. The default design survives only if it is one of the
                // cube's designs. The request's template is taken only on create; an edit keeps
                // the stored one.
                var cfgGuardada = new CuboConfigDTO
                {
                    Descripcion = string.IsNullOrWhiteSpace(cfg.Descripcion)
                        ? null
                        : Recortar(cfg.Descripcion.Trim(), 500),
                    Columnas = ColumnasLimpias(cfg.Columnas, previa?.Columnas),
                    Periodo = Enum.IsDefined(cfg.Periodo) ? cfg.Periodo : CuboPeriodoSugerido.SinSugerencia,
                    DisenoPorDefecto = cfg.DisenoPorDefecto is { } def && disenosBorrados.Contains(def)
                        ? def
                        : null,
                    Plantilla = nuevo ? cfg.Plantilla : previa?.Plantilla,
                    Historial = historial.Take(MaxVersiones).ToList(),
                    Modificado = DateTime.Now,
                    ModificadoPor = usuario,
                };
                // A cube without meta gets a new row under the same Empres as the cube row.
                if (filaMeta == null)
                {
                    filaMeta = new ParametrosModel { Empres = fila.Empres, Codigo = codigoMeta };
                    db.Parametros.Add(filaMeta);
                }
                filaMeta.Descri = Recortar("Cubo web " + codigoFinal, MaxDescri);
                filaMeta.Memo1 = EscribirMeta(cfgGuardada);

                // Both rows are written by one SaveChanges and committed together, so a failure
                // leaves neither changed.
                await db.SaveChangesAsync();
                await tx.CommitAsync();
                return (codigoFinal, cambio);
            });

            // Runs only after the commit, so the next read of parameters sees the new rows.
            await sistemaConfig.InvalidateParametrosCacheAsync(ctx.Alias);
            if (cambioSql)
                // Los datos del SQL anterior no sirven para el SQL nuevo.
                datosCache.InvalidarCubo(ctx.Alias, codigo);
            // The audit text says whether the cube was created or modified, and notes a SQL
            // change.
            await AuditarAsync(ctx.Alias,
                $"Cubos OLAP: {(nuevo ? "creó" : "modificó")} el cubo «{nombre}» ({codigo})" +
                $"{(cambioSql ? " y cambió su SQL" : string.Empty)}.", null, codigo);
            // Reloads from the database so the response shows what was actually stored.
            return await DetalleAdminAsync(ctx.Alias, codigo, dto);
        }
        catch (ArgumentException vx) { return Fallar(dto, CreateParameterError(vx.Message)); }
        catch (InvalidOperationException vx) { return Fallar(dto, CreateNotFoundError(vx.Message)); }
        catch (Exception ex)
        {
            // The log names the code, or "nuevo", and the requested name.
            Registrar(ex, "configurar cubos", $"guardar el cubo {(string.IsNullOrWhiteSpace(cfg.Codigo) ? "nuevo" : cfg.Codigo)} «{cfg.Nombre}»");
            return Fallar(dto, CreateGenericError(
                "No se pudo guardar el cubo; no se cambió nada. Probá de nuevo. " + MsgAvisarAdmin, ex, MaxFilasPrueba));
        }
    }

    /// <summary>
    /// Firebird (o Postgres) prepara el SQL sin traer filas, en una transacción de solo lectura que
    /// se deshace: null si lo acepta, si no el mensaje del motor.
    /// </summary>
    private async Task<string?> CompilarAsync(string alias, string sql)
    {
        using var db = contextFactory.CreateDbContext(alias);
        var conexion = db.Database.GetDbConnection();
        // The connection is opened only if the context has not opened it already.
        if (conexion.State != System.Data.ConnectionState.Open) await conexion.OpenAsync();
        await using var tx = SqlConsultaHelper.AbrirLecturaSola(conexion);
        try
        {
            // Both date parameters get today's date; with SchemaOnly the query is only prepared,
            // so their values don't affect which rows would come back.
            await using var cmd = CuboDatos.Comando(conexion, tx, CuboSql.Normalizar(sql), DateTime.Today, DateTime.Today);
            await using var lector = await cmd.ExecuteReaderAsync(System.Data.CommandBehavior.SchemaOnly);
            return null;
        }
        catch (System.Data.Common.DbException ex)
        {
            // Only database errors become a message for the user; other exceptions reach the
            // caller.
            return ObtenerMensajeUsuario(ex);
        }
        finally
        {
            // Rolled back with CancellationToken.None so the cleanup still runs if the request was
            // cancelled.
            if (tx != null) await tx.RollbackAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// La configuración de columnas a guardar: sin columnas en blanco ni repetidas (vale la primera),
    /// recortada; si una columna cambió de nombre, el nombre anterior pasa a Anteriores para que los
    /// diseños guardados con él sigan encontrándola.
    /// </summary>
    private static List<CuboColumnaConfigDTO> ColumnasLimpias(IReadOnlyList<CuboColumnaConfigDTO>? nuevas, IReadOnlyList<CuboColumnaConfigDTO>? previas)
    {
        // Previous columns keyed by trimmed name, ignoring case; the first entry wins for a
        // repeated name.
        var antes = (previas ?? [])
            .Where(c => !string.IsNullOrWhiteSpace(c?.Columna))
            .GroupBy(c => c.Columna.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Blank entries are dropped and repeats grouped ignoring case. Each group keeps its first
        // entry, stored under the trimmed group key.
        return (nuevas ?? [])
            .Where(c => !string.IsNullOrWhiteSpace(c?.Columna))
            .GroupBy(c => c.Columna.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                var c = g.First();
                var nombre = (c.Nombre ?? string.Empty).Trim();
                var anteriores = (c.Anteriores ?? []).ToList();
                // For a renamed column, the previous name and its own earlier names are added.
                // Renaming "Ventas" to "Importe" gives Anteriores ["Ventas"]. Renaming it back
                // then gives ["Importe"], because the current name is filtered out below.
                if (antes.TryGetValue(g.Key, out var previa))
                {
                    anteriores.AddRange(previa.Anteriores ?? []);
                    anteriores.Add(previa.Nombre);
                }
                return new CuboColumnaConfigDTO
                {
                    Columna = g.Key,
                    Nombre = nombre,
                    Descripcion = (c.Descripcion ?? string.Empty).Trim(),
                    Agregado = c.Agregado,
                    Formato = c.Formato,
                    Rol = c.Rol,
                    Anteriores = anteriores
                        .Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim())
                        .Where(n => !n.Equals(nombre, StringComparison.OrdinalIgnoreCase))
                        .Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                };
            })
            .ToList();
    }
}
