using SabioAPI.GlobalUsings;
using System.Text.Json;
using Comunes;
using FirebirdSql.Data.FirebirdClient;
using SabioAPI.Services.Consola.Estructura;
using SabioAPI.Services.Consola.Estructura.Modelo;
using QuataTia.DTOs.Consola.Estructura;
using QuataTia.DTOs.Playground;

namespace SabioAPI.Services.Playground;

/// <summary>Pone al día la estructura de las bases de demo contra el modelo del sistema (schema.xml).
///
/// Una base queda desactualizada porque la prueba cambia cosas: le hace falta un dato que todavía no
/// iba, y el sistema se cae en vez de resolverlo. Acá se compara la base con el modelo y se aplican las
/// mismas sentencias de ALTER que la Consola, hasta que queden iguales.
///
/// Se hace con el pedido en la mano y no al levantar el Sabio: una base por cada conocimiento sería un
/// calendario de arranque, y casi todas están al día.</summary>
public sealed class PlaygroundEstructura
{
    private readonly SchemaModelLoader _modelo;
    private readonly SchemaPathResolver _rutaModelo;
    private readonly IConfiguration _configuracion;
    private readonly IConfiguracionEmpresasService _empresas;

    public PlaygroundEstructura(SchemaModelLoader modelo, SchemaPathResolver rutaModelo,
        IConfiguration configuracion, IConfiguracionEmpresasService empresas)
    {
        _modelo = modelo;
        _rutaModelo = rutaModelo;
        _configuracion = configuracion;
        _empresas = empresas;
    }

    /// <summary>Si la base todavía refleja el modelo de hoy. Lo que se aplicó la primera vez queda como está;
    /// sólo se rehace cuando el modelo cambió, que es la única manera de que le falte algo.</summary>
    public bool AlDia(string archivo)
    {
        var modelo = FechaModelo();
        // Without a locatable model there is nothing to compare against, so every base counts as
        // up to date instead of being rebuilt.
        if (modelo is null) return true;

        var sello = LeerSello(archivo);
        // Missing or unreadable stamp means not up to date; the comparison is exact against the
        // model file's UTC write time.
        return sello is not null && sello.Modelo == modelo.Value;
    }

    /// <summary>Las diferencias con el modelo y, si se pidió, se aplican. Sin <paramref name="aplicar"/> es
    /// la imagen de lo que falta antes de tocar nada.</summary>
    public async Task<PlaygroundEstructuraDTO> PonerAlDiaAsync(string archivo, bool aplicar,
        PlaygroundTrabajos.Avance? avance, CancellationToken ct, bool recompilarTodo = false)
    {
        // Guard comes first so a client base is never read or altered from here.
        if (!BasesDemo.EsDemo(archivo))
            throw new InvalidOperationException(Path.GetFileName(archivo) +
                " no es una base de demo: la estructura de un cliente se actualiza desde la Consola.");

        var modelo = FechaModelo()
            ?? throw new InvalidOperationException("No encuentro el modelo de la estructura (schema.xml): " +
                                                   "completá Settings:Estructura:SchemaPath.");

        var servidor = PlaygroundRutas.Servidor(_configuracion, _empresas, out var porque)
            ?? throw new InvalidOperationException(porque);

        var nombre = Path.GetFileName(archivo);

        avance?.Paso("Leyendo el modelo de la estructura");
        var origen = _modelo.Cargar();

        avance?.Paso("Leyendo la estructura de " + nombre);
        var destino = await LiveSchemaReader.LeerCadenaAsync(Cadena(servidor, archivo), nombre, ct);

        avance?.Paso("Comparando");
        // Only diff items of EstructuraDiffItemDTO are kept; other entries from the engine are
        // ignored in both counts and application.
        var cambios = SchemaDiffEngine.Comparar(origen, destino, ct).Select(e => e.Item).OfType<EstructuraDiffItemDTO>().ToList();

        var resultado = new PlaygroundEstructuraDTO
        {
            Base = nombre,
            Cambios = cambios.Count,
            Faltan = cambios.Count(i => i.Accion == EstructuraAccion.Crear),
            Difieren = cambios.Count(i => i.Accion == EstructuraAccion.Modificar),
            Muestra = cambios.Take(15).Select(i =>
                $"{i.Categoria} {i.Objeto}: {(i.Accion == EstructuraAccion.Crear ? "falta" : "difiere")}").ToList()
        };

        // A dry run returns before writing the stamp, so it never marks the base as up to date.
        if (!aplicar) return resultado;

        // Se suma a lo que se aplica lo que la base necesita recompilar según los cambios encontrados.
        cambios.AddRange(SchemaDiffEngine.Recompilaciones(destino, cambios, recompilarTodo).ToList());

        // Se aplica en pasadas, avisando el avance cada diez cambios y al terminar.
        var aplicado = await SchemaScriptExecutor.AplicarConPasadasAsync(
            Cadena(servidor, archivo), nombre, cambios,
            (indice, total, pasada) =>
            {
                // Progress is reported every tenth change and on the last one; e.g. 37 of 120 is
                // skipped, 40 of 120 reports 33 percent by integer division, and total 0 sends no
                // percentage.
                if (indice % 10 == 0 || indice == total)
                    avance?.Paso($"Aplicando cambios en {nombre} ({indice} de {total}{(pasada > 1 ? $", pasada {pasada}" : "")})",
                        total == 0 ? null : indice * 100 / total);
            }, ct);

        resultado.Aplicados = aplicado.Aplicados;
        resultado.Fallidos = aplicado.Fallidos.ToList();

        // The stamp is written even when some changes failed, recording the failure count; only a
        // changed model or a deleted stamp triggers another pass.
        GrabarSello(archivo, new Sello(modelo, DateTime.Now, resultado.Cambios, resultado.Fallidos.Count));
        return resultado;
    }

    /// <summary>Pasa el estado de la estructura de un archivo a otro. Al crear una base se pone el de la base
    /// que se sembró en su lugar: ella estaba al día del modelo, así que la copia también lo está y no espera
    /// a que la Consola la retoque.</summary>
    public static void TrasladarSello(string desde, string hacia)
    {
        try
        {
            // Overwrite is allowed so the new base takes the seed's stamp even if an older one is
            // already there.
            if (File.Exists(RutaSello(desde)))
                File.Move(RutaSello(desde), RutaSello(hacia), true);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "Playground: no se pudo pasar el sello de estructura de {Desde}", desde);
        }
    }

    /// <summary>Lo que la Consola le muestra a quien lo aplica o lo consulta.</summary>
    public static string Resumen(PlaygroundEstructuraDTO resultado, bool aplicado)
    {
        // Zero differences gives the same message whether applying or only checking.
        if (resultado.Cambios == 0) return resultado.Base + " ya tenía la estructura al día.";

        return aplicado
            ? $"{resultado.Base}: {resultado.Aplicados} de {resultado.Cambios} cambios aplicados " +
              $"({resultado.Faltan} objetos que faltaban, {resultado.Difieren} que diferían)" +
              (resultado.Fallidos.Count > 0 ? $"; {resultado.Fallidos.Count} no se pudieron aplicar." : ".")
            : $"{resultado.Base}: {resultado.Cambios} diferencias con el modelo " +
              $"({resultado.Faltan} objetos que faltan, {resultado.Difieren} que difieren).";
    }

    /// <summary>Cuándo se modificó el modelo por última vez. Si no coincide con la del sello de la base, le
    /// faltan cambios.</summary>
    private DateTime? FechaModelo()
    {
        var archivo = _rutaModelo.Resolver();
        // Uses UTC so the stamp keeps matching across time zone or daylight saving changes.
        return archivo is null ? null : File.GetLastWriteTimeUtc(archivo);
    }

    // ── El sello: la fecha del modelo que la base ya recibió ───────────────
    // Vive junto a la base y no en la configuración: cada cliente tiene las suyas y la lista se arma sola.
    // Si queda rancio, falta un cambio, y alcanza con borrarlo para recomputar la comparación.

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// ChangeExtension replaces the base's extension, e.g. DEMO.FDB becomes DEMO.estructura.json
    /// next to it.
    /// </summary>
    private static string RutaSello(string archivo) => Path.ChangeExtension(archivo, ".estructura.json");

    private static Sello? LeerSello(string archivo)
    {
        try
        {
            var ruta = RutaSello(archivo);
            // A corrupt stamp is logged and treated like a missing one, which forces a fresh
            // comparison.
            return File.Exists(ruta) ? JsonSerializer.Deserialize<Sello>(File.ReadAllText(ruta)) : null;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "Playground: no se pudo leer el sello de estructura de {Archivo}", archivo);
            return null;
        }
    }

    private static void GrabarSello(string archivo, Sello sello)
    {
        // Failing to write is only logged; the base stays not up to date and will be compared
        // again next time.
        try { File.WriteAllText(RutaSello(archivo), JsonSerializer.Serialize(sello, Json)); }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "Playground: no se pudo grabar el sello de estructura de {Archivo}", archivo);
        }
    }

    private static string Cadena(EmpresaConfig servidor, string archivo) =>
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

    private sealed record Sello(DateTime Modelo, DateTime Fecha, int Cambios, int Fallidos);
}
