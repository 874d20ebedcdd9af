using System.Text.Json;
using Comunes;
using QuataTia.DTOs.Docs;

namespace SabioAPI.Services.Docs;

/// <summary>
/// Arma la copia publicada de la documentación: el índice y el cuerpo de lo publicado, para lectores.
/// Todo se escribe a una carpeta nueva que vive al lado y solamente al final se le da el nombre de la
/// de verdad, para que nadie lea a medias. Los documentos de una empresa se arman uno por empresa y
/// son lo de todos más lo suyo.
/// </summary>
public sealed class DocsPublicador
{
    private readonly DocsAlmacen _almacen;
    private readonly SemaphoreSlim _candado = new(1, 1);

    /// <summary>La hora de la siguiente programación que ya conoce. Entre una y otra, asegurar al día no hace nada.</summary>
    private DateTime? _proximaProgramada;

    /// <summary>Si ya se armó desde que arrancó.</summary>
    private bool _armadoAlArrancar;

    public DocsPublicador(DocsAlmacen almacen)
    {
        _almacen = almacen;
    }

    /// <summary>
    /// Los nombres de archivo que referencian entradas o bloques privados y ninguna entrada de todos.
    /// </summary>
    public IReadOnlySet<string> ArchivosPrivados { get; private set; } = new HashSet<string>();

    /// <summary>
    /// Arma si todavía no se armó desde que arrancó o si ya llegó la hora de alguna programada.
    /// </summary>
    public async Task AsegurarAlDiaAsync(CancellationToken ct = default)
    {
        // Uses local time, like the Programada comparisons below; a failed build leaves both
        // fields unchanged so the next call retries.
        if (_armadoAlArrancar && (_proximaProgramada is null || _proximaProgramada > DateTime.Now))
        {
            return;
        }
        await PublicarAsync(ct);
    }

    /// <summary>Arma todo y cambia la copia publicada de una vez. Devuelve cuántas entradas hay publicadas.</summary>
    public async Task<int> PublicarAsync(CancellationToken ct = default)
    {
        await _candado.WaitAsync(ct);
        try
        {
            DateTime ahora = DateTime.Now;
            List<DocsEntradaDTO> entradas = await _almacen.TodasAsync(ct);
            // las programadas cuya hora ya pasó se publican antes de armar.
            foreach (DocsEntradaDTO e in entradas.Where(e => e.Estado == "programada" && e.Programada <= ahora))
            {
                e.Estado = "publicada";
                // An entry that already had a publication date keeps it.
                e.Publicada ??= e.Programada;
                e.Programada = null;
                await _almacen.GuardarAsync(e, ct);
            }
            List<DocsEntradaDTO> publicadas = entradas
                .Where(e => e.Estado == "publicada" && DocsRutas.SlugValido(e.Slug))
                .GroupBy(e => (e.Tipo, e.Slug))
                .Select(g => g.OrderByDescending(e => e.Actualizada).First())
                .OrderByDescending(e => e.Destacada).ThenByDescending(e => e.Publicada ?? e.Actualizada)
                .ToList();
            List<DocsEntradaDTO> publicas = publicadas.Where(e => e.Empresas.Count == 0).ToList();
            string raiz = DocsRutas.Publicado;
            string nueva = Path.Combine(DocsRutas.Raiz, $"publicado-{ahora:yyyyMMddHHmmssfff}");
            // The public copy gets only entries with no companies and writes a file for each.
            await EscribirAsync(nueva, ahora, publicas, e => DocsPrivado.ParaTodos(e.Cuerpo), _ => true, ct);
            // el documento para una sesión: lo de todos y las entradas marcadas con «*», sin los bloques de ninguna empresa.
            string carpetaConSesion = Path.Combine(nueva, "privado", DocsPrivado.CarpetaConSesion);
            DateTime ahoraConSesion = ahora;
            // The signed-in copy adds the "*" entries to the public ones but only writes files for
            // the "*" entries.
            List<DocsEntradaDTO> conSesion = publicadas.Where(e => e.Empresas.Count == 0 || SinReemplazar(e)).ToList();
            await EscribirAsync(carpetaConSesion, ahoraConSesion, conSesion, e => DocsPrivado.ParaTodos(e.Cuerpo), SinReemplazar, ct);
            List<string> destinos = publicadas
                .SelectMany(e => e.Empresas is { Count: > 0 } ? (IEnumerable<string>)e.Empresas : DocsPrivado.EmpresasDeLosBloques(e.Cuerpo))
                .Where(DocsPrivado.AliasValido).Distinct().ToList();
            foreach (string alias in destinos)
            {
                List<DocsEntradaDTO> propias = publicadas.Where(e => e.Empresas.Count == 0 || e.Empresas.Contains(alias) || SinReemplazar(e)).ToList();
                await EscribirAsync(Path.Combine(nueva, "privado", alias), ahora, propias, e => DocsPrivado.ParaEmpresa(e.Cuerpo, alias),
                    e => e.Empresas.Count > 0 || DocsPrivado.EmpresasDeLosBloques(e.Cuerpo).Contains(alias), ct);
            }
            HashSet<string> deTodos = publicas.SelectMany(e => DocsPrivado.Archivos(DocsPrivado.ParaTodos(e.Cuerpo)).Append(Nombre(e.Portada))).ToHashSet();
            // Built from every stored entry, not just published ones; a name also used by any
            // public entry, cover included, is left out.
            ArchivosPrivados = entradas.SelectMany(e => e.Empresas.Count > 0
                    ? DocsPrivado.Archivos(e.Cuerpo).Append(Nombre(e.Portada))
                    : DocsPrivado.Archivos(e.Cuerpo).Except(DocsPrivado.Archivos(DocsPrivado.ParaTodos(e.Cuerpo))))
                .Where(n => n.Length > 0 && !deTodos.Contains(n)).ToHashSet();
            string viejo = raiz + "-viejo";
            if (Directory.Exists(viejo))
            {
                Directory.Delete(viejo, recursive: true);
            }
            if (Directory.Exists(raiz))
            {
                // The old copy is set aside before the new one takes its name; between the two
                // moves no published folder exists.
                Directory.Move(raiz, viejo);
            }
            Directory.Move(nueva, raiz);
            if (Directory.Exists(viejo))
            {
                Directory.Delete(viejo, recursive: true);
            }
            // Min over an empty sequence of nullable dates is null, which lets AsegurarAlDiaAsync
            // return until the next explicit build.
            _proximaProgramada = entradas.Where(e => e.Estado == "programada" && e.Programada > ahora).Select(e => e.Programada).Min();
            _armadoAlArrancar = true;
            return publicadas.Count;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MyLogger.logger.Error(ex, "Docs: no se pudo armar la copia pública");
            throw;
        }
        finally
        {
            _candado.Release();
        }
    }

    public static string ArchivoEntrada(string tipo, string slug)
    {
        return tipo + "--" + slug + ".json";
    }

    private static async Task EscribirAsync(string carpeta, DateTime ahora, List<DocsEntradaDTO> entradas, Func<DocsEntradaDTO, string> cuerpo, Func<DocsEntradaDTO, bool> conArchivo, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.Combine(carpeta, "entradas"));
        DocsIndiceDTO indice = new()
        {
            Generado = ahora,
            Entradas = []
        };
        foreach (DocsEntradaDTO e in entradas)
        {
            string texto = cuerpo(e);
            indice.Entradas.Add(Publica<DocsPublicaDTO>(e, texto));
            if (conArchivo(e))
            {
                DocsPublicaCompletaDTO completa = Publica<DocsPublicaCompletaDTO>(e, texto);
                completa.Cuerpo = texto;
                await File.WriteAllTextAsync(Path.Combine(carpeta, "entradas", ArchivoEntrada(e.Tipo, e.Slug)), JsonSerializer.Serialize(completa, DocsAlmacen.Json), ct);
            }
        }
        await File.WriteAllTextAsync(Path.Combine(carpeta, "indice.json"), JsonSerializer.Serialize(indice, DocsAlmacen.Json), ct);
    }

    private static string Nombre(string ruta)
    {
        // Only covers stored as "archivos/<name>" count; anything else yields an empty name,
        // filtered out above.
        return ruta is { Length: > 9 } && ruta.StartsWith("archivos/", StringComparison.Ordinal) ? ruta[9..] : string.Empty;
    }

    private static T Publica<T>(DocsEntradaDTO e, string cuerpo) where T : DocsPublicaDTO, new()
    {
        return new T
        {
            Tipo = e.Tipo,
            Clase = e.Tipo == "novedad" ? e.Clase : null,
            Titulo = e.Titulo,
            Slug = e.Slug,
            Resumen = e.Resumen,
            Modulos = e.Modulos,
            Pantallas = e.Pantallas,
            Fecha = e.Publicada ?? e.Actualizada,
            Destacada = e.Destacada,
            Orden = e.Orden,
            Portada = e.Portada,
            Texto = DocsTexto.Plano(cuerpo, 700),
            Privada = e.Empresas.Count > 0,
            Producto = e.Producto
        };
    }

    internal static bool SinReemplazar(DocsEntradaDTO e)
    {
        // «*» entre las empresas: la entrada se enseña a cualquier sesión.
        return e.Empresas.Contains(DocsPrivado.ConSesion);
    }
}
