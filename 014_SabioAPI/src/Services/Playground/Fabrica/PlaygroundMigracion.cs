using SabioAPI.GlobalUsings;
using SabioAPI.Interfaces;
using SabioAPI.Services.Esquema;
using QuataTia.DTOs.Playground;
using System.Data;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SabioAPI.Services.Consola.Estructura;

namespace SabioAPI.Services.Playground.Fabrica;

/* La migración de una base del Playground a Postgres, como proceso largo. */
public sealed partial class PlaygroundMigracion(
    IConfiguration configuracion,
    IConfiguracionEmpresasService empresas,
    IPlaygroundService playground,
    PlaygroundEstructura estructura,
    SchemaPathResolver rutaModelo
) : IProcesoLargo
{
    /* Los parámetros del trabajo. */
    public const string ParamOrigen = "origen";
    public const string ParamArchivo = "archivo";
    public const string ParamDestino = "destino";
    public const string ParamReemplazar = "reemplazar";
    public const string ParamSeguirSinCuadre = "seguir_sin_cuadre";

    private const string PrefijoRecurso = "migracion-postgres/";

    /* De dónde se parte: la base modelo del Postgres de migraciones. */
    public const string BaseModelo = "cli_modelo";

    /* Lo que se escribe en el comentario de la base durante el trabajo. */
    public const string MarcaMigrando = "Sabio: migración en curso";

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    public string Tipo => "migracion";

    /* Los pasos, en el orden en que corren. */
    public IReadOnlyList<(string Id, string Nombre)> Pasos { get; } =
    [
        ("diagnostico", "Diagnóstico previo"),
        ("copia", "Copia de trabajo del origen"),
        ("estructura", "Estructura al día con el modelo"),
        ("esquema", "Base y tablas en Postgres"),
        ("datos", "Datos"),
        ("claves", "Claves, índices y secuencias"),
        ("objetos", "Vistas, rutinas y triggers"),
        ("cuadre", "Cuadre"),
        ("entrega", "Entrega")
    ];

    public async Task EjecutarPasoAsync(string paso, ContextoPaso ctx, CancellationToken ct)
    {
        var c = Contexto(ctx);
        switch (paso)
        {
            case "diagnostico":
                // A database that an earlier run of this job created counts as a requested
                // replacement. Without this, a retried diagnosis would reject the job's own
                // database.
                var diagnostico = await DiagnosticarAsync(c.Alias, c.Archivo, c.Destino, c.Reemplazar
                    || ctx.Dato("pg_creada") != null, ct);
                if (!diagnostico.Puede)
                    throw new InvalidOperationException(string.Join(" ", diagnostico.Problemas));

                Resultado(ctx).TamanoOrigenMb = diagnostico.TamanoMb;

                ctx.Avance($"{diagnostico.Origen} ({diagnostico.TamanoMb:N0} MB) va a {diagnostico.Destino} en {diagnostico.VersionPostgres}", 100);
                break;

            case "copia":
                await CopiaAsync(c, ctx, ct);
                break;

            case "estructura":
                /* La copia de trabajo se pone al día con el modelo; lo que falla se avisa. */
                var al_dia = await estructura.PonerAlDiaAsync(c.Copia, true, null, ct, true);

                Resultado(ctx).Estructura = PlaygroundEstructura.Resumen(al_dia, true);

                foreach (var fallido in al_dia.Fallidos)
                    Avisar(Resultado(ctx), "Estructura: " + fallido);

                ctx.Avance(Resultado(ctx).Estructura, 100);
                break;

            case "esquema":
                await EsquemaAsync(c, ctx, ct);
                break;

            case "datos":
                await ImportarAsync(ctx, c, ct);
                break;

            case "claves":
                await CrearClavesAsync(ctx, c, ct);
                break;

            case "objetos":
                await ObjetosAsync(c, ctx, ct);
                break;

            case "cuadre":
                await CuadreAsync(c, ctx, ct);
                break;

            case "entrega":
                await EntregaAsync(c, ctx, ct);
                break;

            default:
                throw new InvalidOperationException("Paso desconocido: " + paso + ".");
        }
    }

    public async Task DescartarAsync(PlaygroundTrabajoLargoDTO trabajo, IReadOnlyDictionary<string, string> datos, CancellationToken ct)
    {
        var pg = PlaygroundRutas.Config(configuracion).Postgres;

        /* Si la base ya está creada en el Postgres de migraciones, se borra. */
        if (datos.ContainsKey("pg_creada"))
        {
            var destino = trabajo.Parametros.GetValueOrDefault(ParamDestino);

            if (destino != null && PostgresCrudo.NombreValido(destino))
                await new PostgresCrudo(pg, destino).BorrarAsync(ct);
        }

        // Without a server or base folder there is no working copy to clean up, so the Postgres
        // drop above still runs and the rest is skipped.
        var servidor = PlaygroundRutas.Servidor(configuracion, empresas, out _);
        var carpeta = PlaygroundRutas.Carpeta(configuracion, empresas, out _);

        if (servidor == null || carpeta == null)
            return;

        /* La copia de trabajo y lo que se dejó de prueba. */
        var oculta = PlaygroundRutas.Trabajo(carpeta);

        // The working copy may already be gone. BorrarCopiaAsync checks that each file exists
        // before it deletes it.
        await BorrarCopiaAsync(servidor, ArchivoCopia(oculta, trabajo.Id));

        var dejado = Path.Combine(oculta, "migracion_" + trabajo.Id);

        if (Directory.Exists(dejado))
            Directory.Delete(dejado, true);
    }

    /* ─────────────────────────────── Diagnóstico ─────────────────────────── */

    public Task<PlaygroundMigracionDiagnosticoDTO> DiagnosticarAsync(PlaygroundMigracionRequestDTO pedido, CancellationToken ct)
        => DiagnosticarAsync(pedido.Origen, pedido.Archivo, Destino(pedido), pedido.Reemplazar, ct);

    private async Task<PlaygroundMigracionDiagnosticoDTO> DiagnosticarAsync(string? alias, string? archivo, string destino, bool reemplazar, CancellationToken ct)
    {
        var diag = new PlaygroundMigracionDiagnosticoDTO { Success = true, Destino = destino };
        var (origen, nombre, error) = ResolverOrigen(alias, archivo);

        diag.Origen = nombre ?? alias ?? archivo ?? "";

        if (error != null)
            diag.Problemas.Add(error);

        if (origen != null && File.Exists(origen))
            diag.TamanoMb = (int)(new FileInfo(origen).Length / (1024 * 1024));

        if (!PostgresCrudo.NombreValido(destino))
            diag.Problemas.Add($"«{destino}» no sirve como nombre de la base en Postgres: letras minúsculas, números y guiones bajos.");

        /* Sin el modelo no hay con qué comparar la estructura. */
        if (rutaModelo.Resolver() == null)
            diag.Problemas.Add("No encuentro el modelo de la estructura (schema.xml): completá Settings:Estructura:SchemaPath.");

        var pg = PlaygroundRutas.Config(configuracion).Postgres;

        if (string.IsNullOrWhiteSpace(pg.Clave))
        {
            diag.Problemas.Add("Falta la clave del Postgres de migraciones: completá Settings:Playground:Postgres:Clave.");
        }
        else if (PostgresCrudo.NombreValido(destino))
        {
            try
            {
                var crudo = new PostgresCrudo(pg, destino);
                var version = await crudo.VersionAsync(ct);

                // Only the text before " on " in the version string is kept, which drops the build
                // details.
                diag.VersionPostgres = version?.Split(" on ")[0];

                /* Una base con el mismo nombre sólo es un problema si no se pidió reemplazarla. */
                var ya = await crudo.ExisteAsync(ct);

                if (ya && !reemplazar)
                    diag.Problemas.Add($"Ya hay una base {destino} en el Postgres: pedí reemplazarla o elegí otro nombre.");
            }
            catch (Exception ex) when (ex is Npgsql.NpgsqlException or TimeoutException)
            {
                diag.Problemas.Add($"No responde el Postgres de migraciones ({pg.Servidor}:{pg.Puerto}): {ex.Message}");
            }
        }

        /* La copia de trabajo y el .fbk del origen conviven un rato en el disco de las bases. */
        var carpeta = PlaygroundRutas.Carpeta(configuracion, empresas, out _);

        // The check needs room for about three times the source size, for example 3,000 MB for a
        // 1,000 MB base, since the backup and the working copy sit on that disk at the same time.
        // It is skipped when the size is unknown (0) or when HayStack is set.
        if (carpeta != null && diag.TamanoMb > 0 && !PlaygroundRutas.HayStack)
        {
            try
            {
                // Integer division in MB rounds down, so a file under 1 MB gives 0 and the space
                // check is skipped.
                var libre = new DriveInfo(Path.GetPathRoot(carpeta)!).AvailableFreeSpace / (1024 * 1024);

                if (libre < diag.TamanoMb * 3)
                    diag.Problemas.Add($"Hacen falta unos {diag.TamanoMb * 3:N0} MB libres en el disco de las bases y hay {libre:N0} MB.");
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
            {
                diag.Avisos.Add("No se pudo medir el espacio libre del disco de las bases.");
            }
        }

        diag.Puede = diag.Problemas.Count == 0;

        return diag;
    }

    private (string? origen, string? cliente, string? error) ResolverOrigen(string? alias, string? archivo)
    {
        if (!string.IsNullOrWhiteSpace(alias))
        {
            var res = playground.Obtener(alias);

            if (!res.Success || res.Demo == null)
                return (null, null, res.Error?.Detail ?? "No hay una base «" + alias + "» en el Playground.");

            /* Sólo se migran bases de cliente (o el modelo), no demos. */
            if (!PlaygroundTipos.EsDeCliente(res.Demo.Tipo))
                return (null, null, "La migración se hace sobre una base de cliente del Playground (o sobre el modelo), no sobre una demo.");

            if (!res.Demo.Lista)
                return (null, null, "La base no está conectada todavía.");

            /* El archivo se toma de la configuración registrada para el alias. */
            var ruta = empresas.ObtenerConfigPorAlias(alias)?.Database;

            if (!string.IsNullOrEmpty(ruta))
                return (ruta, alias, null);

            return (null, null, "La base «" + alias + "» no está conectada.");
        }

        if (!string.IsNullOrWhiteSpace(archivo))
        {
            var f = archivo.Trim();

            /* Por nombre, sin rutas: lo de afuera de la carpeta de bases no se toca. */
            if (Path.GetFileName(f) != f || !f.EndsWith(".FDB", StringComparison.OrdinalIgnoreCase))
                return (null, null, "El archivo tiene que ser un .FDB de la carpeta de bases del Playground, por su nombre (sin ruta).");

            var carpeta = PlaygroundRutas.Carpeta(configuracion, empresas, out var error);

            if (carpeta == null)
                return (null, null, error);

            var ruta = Path.Combine(carpeta, f);

            if (!File.Exists(ruta))
                return (null, null, $"No está {f} en {carpeta}.");

            return (ruta, Path.GetFileNameWithoutExtension(f), null);
        }

        return (null, null, "Falta qué migrar: el alias de una base del Playground o un archivo de la carpeta de bases.");
    }

    /* El nombre de la base de destino: el pedido o, por defecto, el del origen o archivo. */
    private static string Destino(PlaygroundMigracionRequestDTO pedido)
        => PostgresCrudo.NombrePara(!string.IsNullOrWhiteSpace(pedido.Destino) ? pedido.Destino
            : !string.IsNullOrWhiteSpace(pedido.Origen) ? pedido.Origen!
            : Path.GetFileNameWithoutExtension(pedido.Archivo ?? ""));

    /* ─────────────────────────────── Arranque ────────────────────────────── */

    /* Los parámetros que el trabajo necesita para correr a solas. */
    public static Dictionary<string, string> Parametros(PlaygroundMigracionRequestDTO pedido, PlaygroundMigracionDiagnosticoDTO diagnostico)
    {
        // The destination is taken from the diagnosis, which already normalised the name.
        var parametros = new Dictionary<string, string> { [ParamDestino] = diagnostico.Destino };

        if (!string.IsNullOrWhiteSpace(pedido.Origen))
            parametros[ParamOrigen] = pedido.Origen.Trim();
        else
            parametros[ParamArchivo] = (pedido.Archivo ?? "").Trim();

        if (pedido.Reemplazar)
            parametros[ParamReemplazar] = "1";

        return parametros;
    }

    public static string Titulo(string origen) => "Migración de " + origen + " a Postgres";

    /* Lo que cada paso necesita del trabajo, resuelto otra vez en cada paso. */
    private Datos Contexto(ContextoPaso ctx)
    {
        var trabajo = ctx.Trabajo;
        var alias = trabajo.Parametros.GetValueOrDefault(ParamOrigen);
        var archivo = trabajo.Parametros.GetValueOrDefault(ParamArchivo);

        // Every step resolves this context again from the stored parameters, so a step can run on
        // its own after a restart.
        var destino = trabajo.Parametros.GetValueOrDefault(ParamDestino)
            ?? throw new InvalidOperationException("Falta la base de destino.");

        var (origen, cliente, error) = ResolverOrigen(alias, archivo);

        var servidor = PlaygroundRutas.Servidor(configuracion, empresas, out var problema)
            ?? throw new InvalidOperationException(problema ?? "No hay servidor del Playground.");

        /* El nombre lo da el origen resuelto; sin él, queda el del trabajo. */
        var nombre = cliente ?? trabajo.Origen;

        var carpeta = PlaygroundRutas.Carpeta(configuracion, empresas, out problema)
            ?? throw new InvalidOperationException(problema ?? "No hay carpeta de bases.");

        /* Lo de la migración va en la carpeta de trabajo. */
        var oculta = PlaygroundRutas.Trabajo(carpeta);
        var migracion = Path.Combine(oculta, "migracion_" + trabajo.Id);

        // The folder is created on every step. CreateDirectory does nothing when the folder
        // already exists.
        Directory.CreateDirectory(migracion);

        return new Datos(alias, archivo, nombre, Cliente(alias, nombre), origen, error,
            destino,
            trabajo.Parametros.GetValueOrDefault(ParamReemplazar) == "1",
            servidor,
            PlaygroundRutas.Config(configuracion).Postgres,
            migracion,
            Path.Combine(migracion, "origen.fbk"),
            ArchivoCopia(oculta, trabajo.Id));
    }

    /* El nombre del cliente: el origen que registra el Playground, o si no el nombre dado. */
    private string Cliente(string? alias, string nombre)
    {
        if (!string.IsNullOrWhiteSpace(alias))
        {
            // When Demo.Origen is empty, the client name is the resolved name instead.
            var de_la_base = playground.Obtener(alias).Demo?.Origen;

            if (de_la_base is { Length: > 0 })
                return de_la_base.Trim();
        }

        return nombre;
    }

    /* Quita la copia de trabajo y su estructura, si existen. */
    private async static Task BorrarCopiaAsync(EmpresaConfig servidor, string copia)
    {
        if (File.Exists(copia))
            await PlaygroundFabricaService.BorrarBaseAsync(servidor, copia);

        var json = Path.ChangeExtension(copia, ".estructura.json");

        if (File.Exists(json))
            File.Delete(json);
    }

    private static string ArchivoCopia(string oculta, string id) => Path.Combine(oculta, "CLI_MIGRA_" + id + ".FDB");

    /* El SQL propio del cliente; su nombre se limpia para usarlo como carpeta. */
    public static string RutaAnexo(string cliente)
        => Path.Combine(PlaygroundRutas.Archivos, "migracion", Regex.Replace(cliente.ToUpperInvariant(), "[^A-Z0-9_]+", "_"), "propios.sql");

    private static PlaygroundMigracionResultadoDTO Resultado(ContextoPaso ctx)
    {
        var trabajo = ctx.Trabajo;

        // The result is created lazily and kept on the job, so every step adds to the same object.
        return trabajo.Migracion ??= new PlaygroundMigracionResultadoDTO();
    }

    private static void Avisar(PlaygroundMigracionResultadoDTO resultado, string aviso)
    {
        // Repeated steps would add the same warning more than once, so duplicates are skipped.
        if (!resultado.Avisos.Contains(aviso))
            resultado.Avisos.Add(aviso);
    }

    /* El catálogo que dejó el paso esquema. */
    private static Catalogo LeerCatalogo(ContextoPaso ctx)
        => JsonSerializer.Deserialize<Catalogo>(File.ReadAllText(Path.Combine(ctx.Carpeta, "catalogo.json")), Json)
           ?? throw new InvalidOperationException("No está el catálogo de la copia: repetí el paso «Base y tablas en Postgres».");

    /* Lo propio de la base que dejó el paso esquema. */
    private static Propio LeerPropio(ContextoPaso ctx)
        => JsonSerializer.Deserialize<Propio>(File.ReadAllText(Path.Combine(ctx.Carpeta, "propio.json")), Json)
           ?? throw new InvalidOperationException("No está lo propio de la copia: repetí el paso «Base y tablas en Postgres».");

    /* Los nombres de los objetos del tipo dado que un SQL crea. */
    internal static IEnumerable<string> Creados(string sql, string tipo) =>
        Regex.Matches(sql, @"CREATE\s+(?:OR\s+REPLACE\s+)?" + tipo + @"\s+""?([A-Za-z0-9_$]+)", RegexOptions.IgnoreCase)
            .Select(m => m.Groups[1].Value.ToLowerInvariant());

    /* ─────────────────────────────── Pasos ───────────────────────────────── */

    /* cli_modelo: se crea si falta y se pone al día con el modelo en código y su biblioteca. */
    private static async Task AsegurarModeloAsync(Comunes.Models.PlaygroundPostgresConfig pg, EsquemaPostgres.Modelo modelo, CancellationToken ct)
    {
        var crudo = new PostgresCrudo(pg, BaseModelo);

        if (!await crudo.ExisteAsync(ct))
            await crudo.CrearAsync(ct);

        await using var cn = await crudo.AbrirAsync(ct);
        var r = await PuestaAlDiaPostgres.AplicarAsync(cn, await PuestaAlDiaPostgres.PlanAsync(cn, modelo, ct), ct);
        var fallidos = r.Fallidos.Concat(await PuestaAlDiaPostgres.AplicarBibliotecaAsync(cn, ct)).ToList();

        if (fallidos.Count > 0)
            throw new InvalidOperationException($"{BaseModelo} no quedó al día con el modelo: " + string.Join("; ", fallidos));
    }

    /* Para cargar rápido: los índices que no son de una restricción y las claves foráneas y
       únicas se sacan y quedan anotados para crearlos en el paso claves; los triggers se apagan
       y queda anotado cómo volver a prenderlos. Las claves primarias quedan. */
    private static async Task<Diferido> DiferirAsync(PostgresCrudo pg, CancellationToken ct)
    {
        var d = new Diferido();
        var sql = new StringBuilder();

        foreach (var f in await pg.FilasAsync("SELECT conrelid::regclass::text, conname, pg_get_constraintdef(oid) FROM pg_constraint "
            + "WHERE connamespace = 'public'::regnamespace AND contype IN ('u', 'f') ORDER BY contype DESC", ct))
        {
            d.Restricciones.Add($"ALTER TABLE {f[0]} ADD CONSTRAINT {PostgresCrudo.Id(f[1]!)} {f[2]}");
            sql.AppendLine($"ALTER TABLE {f[0]} DROP CONSTRAINT IF EXISTS {PostgresCrudo.Id(f[1]!)} CASCADE;");
        }

        foreach (var f in await pg.FilasAsync("SELECT indexname, indexdef FROM pg_indexes i WHERE schemaname = 'public' "
            + "AND NOT EXISTS (SELECT 1 FROM pg_constraint c WHERE c.conindid = (quote_ident(i.indexname))::regclass)", ct))
        {
            d.Indices.Add(f[1]!);
            sql.AppendLine($"DROP INDEX IF EXISTS {PostgresCrudo.Id(f[0]!)};");
        }

        foreach (var f in await pg.FilasAsync("SELECT tgrelid::regclass::text, tgname FROM pg_trigger WHERE NOT tgisinternal AND tgenabled <> 'D'", ct))
        {
            d.Triggers.Add($"ALTER TABLE {f[0]} ENABLE TRIGGER {PostgresCrudo.Id(f[1]!)}");
            sql.AppendLine($"ALTER TABLE {f[0]} DISABLE TRIGGER {PostgresCrudo.Id(f[1]!)};");
        }

        if (sql.Length > 0)
            await pg.EjecutarAsync(sql.ToString(), ct);

        return d;
    }

    /* La copia de trabajo del origen: backup y restore. */
    private async Task CopiaAsync(Datos c, ContextoPaso ctx, CancellationToken ct)
    {
        /* El backup se salta si ya se hizo. */
        if (ctx.Dato("fbk") == null)
        {
            if (c.Origen == null)
                throw new InvalidOperationException(c.ErrorOrigen ?? "No se encuentra la base de origen.");

            ctx.Avance("backup del origen (sólo lee la base)", 5);

            // A leftover .fbk without the note comes from a backup that did not finish, so it is
            // removed before writing again.
            if (File.Exists(c.Fbk))
                File.Delete(c.Fbk);

            await PlaygroundFabricaService.RespaldarAsync(c.Servidor, c.Origen, c.Fbk, ct);
            ctx.Anotar("fbk", "1");
            ctx.Bitacora($"Backup del origen: {new FileInfo(c.Fbk).Length / (1024 * 1024):N0} MB.");
        }

        ctx.Avance("restore de la copia de trabajo", 50);

        try
        {
            // The fourth argument is true when a copy is left over from an earlier attempt, so a
            // retry of this step can restore over it.
            await PlaygroundFabricaService.RestaurarAsync(c.Servidor, c.Fbk, c.Copia, File.Exists(c.Copia), false);
        }
        catch (FirebirdSql.Data.FirebirdClient.FbException ex) when (ex.Message.Contains("activate", StringComparison.OrdinalIgnoreCase))
        {
            /* Si un índice no se puede activar, se restaura con los índices inactivos. */
            ctx.Bitacora("El restore no pudo activar un índice (" + ex.Message.ReplaceLineEndings(" ") + "): se restaura con los índices inactivos.");

            // The retry restores over the copy the failed attempt may have left, with the indexes
            // inactive.
            await PlaygroundFabricaService.RestaurarAsync(c.Servidor, c.Fbk, c.Copia, true, true);
        }

        ctx.Avance("copia lista", 100);
    }

    /* El SQL que pone (o, con null, quita) la marca en el comentario de la base. */
    internal static string Marcar(string? marca)
        => "DO $m$ BEGIN EXECUTE format('COMMENT ON DATABASE %I IS %s', current_database(), "
            + (marca == null ? "'NULL'" : $"quote_literal({PostgresCrudo.Literal(marca)})") + "); END $m$;";

    /* La base en Postgres: una copia de cli_modelo más lo propio de la copia de trabajo. */
    private async Task EsquemaAsync(Datos c, ContextoPaso ctx, CancellationToken ct)
    {
        ctx.Avance("leyendo el catálogo de la copia", 5);

        /* El catálogo se lee una sola vez y queda guardado para los pasos de después. */
        var fb = new FirebirdCrudo(c.Servidor, c.Copia);
        // The catalogue is written to the job folder. LeerCatalogo reads it back in later steps,
        // which therefore depend on this step having run.
        var cat = await LeerCatalogoAsync(fb, ct);

        File.WriteAllText(Path.Combine(ctx.Carpeta, "catalogo.json"), JsonSerializer.Serialize(cat, Json));

        var pg = new PostgresCrudo(c.Pg, c.Destino);

        // An existing database is only dropped if this job created it or a replacement was asked
        // for. The check is repeated here because the database may have appeared after the
        // diagnosis.
        if (await pg.ExisteAsync(ct))
        {
            if (ctx.Dato("pg_creada") == null && !c.Reemplazar)
                throw new InvalidOperationException($"Ya hay una base {c.Destino} en el Postgres: pedí reemplazarla.");

            ctx.Avance($"borrando la {c.Destino} anterior", 10);
            await pg.BorrarAsync(ct);
        }

        /* El modelo se deja al día antes de copiarlo. */
        ctx.Avance($"{PlaygroundMigracion.BaseModelo}: al día con el código", 15);
        var modelo = EsquemaPostgres.Armar();

        // The model is brought up to date with the code before it is cloned, so every destination
        // starts from the current schema.
        await AsegurarModeloAsync(c.Pg, modelo, ct);

        ctx.Avance($"copiando {PlaygroundMigracion.BaseModelo} a {c.Destino}", 30);
        await pg.CrearDesdeAsync(PlaygroundMigracion.BaseModelo, ct);

        /* La marca del trabajo queda en la base mientras dura la migración. */
        await pg.EjecutarAsync(Marcar(PlaygroundMigracion.MarcaMigrando), ct);
        // The note is written right after the clone. From then on DescartarAsync knows there is a
        // database of the job to drop.
        ctx.Anotar("pg_creada", "1");

        /* Lo de la base que el modelo no tiene; las tablas vacías que no se pasan sólo se anotan. */
        var resultado = Resultado(ctx);
        var avisos = new List<string>();
        var delModelo = modelo.Tablas.ToDictionary(t => t.Nombre, StringComparer.OrdinalIgnoreCase);
        var propias = new Catalogo();
        var propio = new Propio();
        var sql = new StringBuilder();

        foreach (var tabla in cat.Tablas)
        {
            if (delModelo.TryGetValue(tabla.Nombre, out var del))
            {
                /* De las tablas del modelo, sólo las columnas que el modelo no tiene. */
                var tiene = del.Columnas.Select(x => x.Nombre).ToHashSet(StringComparer.OrdinalIgnoreCase);

                // Computed columns are never added, because they have no stored values to load.
                foreach (var col in tabla.Columnas.Where(x => !x.Calculada && !tiene.Contains(x.Nombre)))
                {
                    var def = DefaultPostgres(col, out _);

                    sql.Append($"ALTER TABLE {PostgresCrudo.Id(tabla.Nombre)} ADD COLUMN {PostgresCrudo.Id(col.Nombre)} {TipoPostgres(col)}")
                        .Append(def == null ? "" : " DEFAULT " + def)
                        .AppendLine(";");

                    propio.Columnas.Add(tabla.Nombre + "." + col.Nombre);
                }

                continue;
            }

            /* Lo que el modelo no trae pasa entero; una tabla retirada se cuenta y, si está
               vacía, sólo se nombra. */
            var filas = SabioDbContext.Esquema.Retirados.Tablas.Contains(tabla.Nombre)
                ? Convert.ToInt64((await fb.ValoresAsync("SELECT COUNT(*) FROM " + FirebirdCrudo.Id(tabla.Nombre), ct)).Single()[0], CultureInfo.InvariantCulture)
                : -1;

            // A retired table with no rows is only named in the log. It is not added to the tables
            // created or loaded.
            if (filas == 0)
            {
                propio.Vacias.Add(tabla.Nombre);
                continue;
            }

            propias.Tablas.Add(tabla);
            propio.Tablas.Add(tabla.Nombre);
        }

        /* Los tipos de las columnas de las tablas del modelo, tal como quedaron en Postgres,
           contra los de la copia. */
        var columnas = await pg.FilasAsync(
            "SELECT c.relname, a.attname, format_type(a.atttypid, a.atttypmod) FROM pg_attribute a "
            + "JOIN pg_class c ON c.oid = a.attrelid WHERE c.relnamespace = 'public'::regnamespace "
            + "AND c.relkind = 'r' AND a.attnum > 0 AND NOT a.attisdropped", ct);
        var actuales = columnas.ToDictionary(f => (tabla: f[0], columna: f[1]), f => f[2]);
        var tipos = new StringBuilder();

        foreach (var tabla in cat.Tablas.Where(t => delModelo.ContainsKey(t.Nombre)))
        {
            foreach (var col in tabla.Columnas.Where(x => !x.Calculada))
            {
                // The catalogue read from pg_attribute gives names in lowercase, so the lookup key
                // is lowered as well. A column the model table does not have in Postgres is
                // skipped here, because it was already added by ADD COLUMN above.
                if (!actuales.TryGetValue((tabla.Nombre.ToLowerInvariant(), col.Nombre.ToLowerInvariant()), out var actual))
                    continue;

                var tipo = TipoPostgres(col);

                /* El mismo tipo, o uno que el del modelo ya abarca: no hay nada que cambiar. */
                if (PuestaAlDiaPostgres.Canonico(tipo) == PuestaAlDiaPostgres.Canonico(actual)
                    || PuestaAlDiaPostgres.Crece(tipo, actual))
                    continue;

                // A type is still taken from the base when the model's type cannot grow into it.
                // The warning only flags the case where neither type covers the other.
                if (!PuestaAlDiaPostgres.Crece(actual, tipo))
                    Avisar(resultado, $"{tabla.Nombre}.{col.Nombre}: en esta base es {tipo} y en el modelo {actual}; queda la de la base.");

                var id = PostgresCrudo.Id(col.Nombre);
                var def = DefaultPostgres(col, out _);

                // The default is dropped first and set again after the TYPE change, because an
                // existing default may not cast to the new type. The USING cast converts the rows
                // that are already there.
                tipos.Append($"ALTER TABLE {PostgresCrudo.Id(tabla.Nombre)} ALTER COLUMN {id} DROP DEFAULT, ALTER COLUMN {id} TYPE {tipo} USING {id}::{tipo}")
                    .Append(def == null ? "" : ", ALTER COLUMN " + id + " SET DEFAULT " + def)
                    .AppendLine(";");

                propio.Columnas.Add($"{tabla.Nombre}.{col.Nombre} ({tipo}, el modelo {actual})");
            }
        }

        /* Antes de cambiar tipos se tiran las vistas; con CASCADE caen también las que dependan. */
        if (tipos.Length > 0)
        {
            // Views are dropped before the type changes because Postgres will not alter the type
            // of a column that a view depends on. Each DROP is inserted at position 0, so all of
            // them run ahead of the ADD COLUMN lines and the type changes in the same batch.
            foreach (var fila in await pg.FilasAsync("SELECT viewname FROM pg_views WHERE schemaname = 'public'", ct))
                sql.Insert(0, "DROP VIEW IF EXISTS " + PostgresCrudo.Id(fila[0]) + " CASCADE;\n");

            sql.Append(tipos);
        }

        ctx.Avance($"lo propio de la base: {propio.Tablas.Count} tablas y {propio.Columnas.Count} columnas", 50);

        /* Las tablas propias se crean junto con los cambios de arriba. */
        sql.Append(CrearTablas(propias, avisos));

        if (sql.Length > 0)
            await pg.EjecutarAsync(sql.ToString(), ct);

        foreach (var aviso in avisos)
            Avisar(resultado, aviso);

        /* Una tabla que el modelo de Postgres no tiene y que está vacía no se pasa: sólo se nombra. */
        if (propio.Vacias.Count > 0)
            ctx.Bitacora("Tablas que el modelo de Postgres no tiene y en esta base están vacías (no se pasan): "
                + string.Join(", ", propio.Vacias) + ".");

        if (propio.Tablas.Count + propio.Columnas.Count > 0)
            ctx.Bitacora($"Lo propio de la base que se pasa: tablas {string.Join(", ", propio.Tablas)}; columnas {string.Join(", ", propio.Columnas)}.");

        /* Triggers y claves se apagan para la carga de datos. */
        ctx.Avance("apagando triggers y claves para cargar", 70);
        // Triggers and keys are turned off before loading. What is returned is kept in
        // propio.json, so later steps can turn them back on.
        var diferido = await DiferirAsync(pg, ct);

        propio.Diferido = diferido;

        /* Lo propio queda guardado para los pasos de después. */
        File.WriteAllText(Path.Combine(ctx.Carpeta, "propio.json"), JsonSerializer.Serialize(propio, Json));

        resultado.BasePostgres = c.Destino;
        // The count is every model table plus the extra tables created here. Empty retired tables
        // are not counted.
        resultado.Tablas = delModelo.Count + propio.Tablas.Count;

        ctx.Avance($"{resultado.Tablas} tablas en {c.Destino} ({delModelo.Count} del modelo, {propio.Tablas.Count} propias)", 100);
    }
}
