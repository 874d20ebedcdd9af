using System.Text;
using Comunes;
using Microsoft.AspNetCore.StaticFiles;
using SabioAPI.Services.Configuration;

namespace SabioAPI.Services.Docs;

/// <summary>
/// Sirve la copia publicada de la ayuda (la que arma <see cref="DocsPublicador"/>): el índice, las entradas y
/// sus archivos. Lo de una empresa es su carpeta (lo de todos más lo suyo) con los archivos privados firmados.
/// Un servidor que no es el central y no tiene publicado algo se lo pide al central y guarda la copia en
/// <see cref="DocsRutas.CacheCentral"/>, para servirla si el central no contesta.
/// </summary>
public sealed class DocsPublicoService : IDocsPublicoService
{
    /// <summary>El encabezado con que un pedido reenviado al central se distingue de uno directo.</summary>
    public const string EncabezadoReenvio = "X-Sabio-Ayuda-Reenvio";

    private const string TipoJson = "application/json; charset=utf-8";

    private static readonly FileExtensionContentTypeProvider Tipos = new();

    private readonly DocsPublicador publicador;
    private readonly ConfiguracionRemotaCentral central;
    private readonly IConfiguration configuration;
    private readonly IHttpClientFactory httpClients;

    public DocsPublicoService(DocsPublicador publicador, ConfiguracionRemotaCentral central,
        IConfiguration configuration, IHttpClientFactory httpClients)
    {
        this.publicador = publicador;
        this.central = central;
        this.configuration = configuration;
        this.httpClients = httpClients;
    }

    /// <inheritdoc />
    public bool EsCentral => ConfiguracionRemotaCentral.EsCentral(configuration);

    /// <summary>El content type de un archivo por su extensión; el de bytes sueltos si no la conoce.</summary>
    public static string TipoArchivo(string nombre) =>
        Tipos.TryGetContentType(nombre, out string? tipo) ? tipo : "application/octet-stream";

    /// <inheritdoc />
    public async Task<DocsArchivoPublico> IndiceAsync(CancellationToken ct = default)
    {
        await publicador.AsegurarAlDiaAsync(ct);
        return await PublicadoAsync("indice.json", "public/docs/indice", ct);
    }

    /// <inheritdoc />
    public async Task<DocsArchivoPublico> EntradaAsync(string tipo, string slug, CancellationToken ct = default)
    {
        if (!DocsRutas.SlugValido(tipo) || !DocsRutas.SlugValido(slug)) { return null; }
        await publicador.AsegurarAlDiaAsync(ct);
        return await PublicadoAsync(Path.Combine("entradas", DocsPublicador.ArchivoEntrada(tipo, slug)),
            $"public/docs/entradas/{Uri.EscapeDataString(tipo)}/{Uri.EscapeDataString(slug)}", ct);
    }

    /// <summary>
    /// Un archivo subido. Uno que sólo nombran entradas o bloques privados se da nada más con su firma
    /// (la del archivo o la del estudio); null si no está en este servidor o la firma no lo abre.
    /// </summary>
    public async Task<DocsArchivoPublico> ArchivoAsync(string nombre, string? firma = null, CancellationToken ct = default)
    {
        if (!DocsRutas.NombreArchivoValido(nombre)) { return null; }
        await publicador.AsegurarAlDiaAsync(ct);
        if (publicador.ArchivosPrivados.Contains(nombre) && !DocsFirmas.Abre(nombre, firma)) { return null; }

        string ruta = Path.Combine(DocsRutas.Archivos, nombre);
        return File.Exists(ruta) ? new DocsArchivoPublico(TipoArchivo(nombre), ruta) : null;
    }

    /// <summary>
    /// Pide el archivo al central con el rango y la firma que trajo el pedido; null si el nombre no vale o el
    /// central no contesta.
    /// </summary>
    public async Task<HttpResponseMessage> ReenviarArchivoAsync(string nombre, string firma, string rango, CancellationToken ct = default)
    {
        if (!DocsRutas.NombreArchivoValido(nombre)) { return null; }

        string ruta = $"public/docs/archivos/{nombre}" + (string.IsNullOrEmpty(firma) ? "" : "?f=" + Uri.EscapeDataString(firma));
        using var pedido = PedidoAlCentral(ruta);
        if (!string.IsNullOrEmpty(rango)) { pedido.Headers.TryAddWithoutValidation("Range", rango); }
        try
        {
            return await httpClients.CreateClient().SendAsync(pedido, HttpCompletionOption.ResponseHeadersRead, ct);
        }
        catch (HttpRequestException ex)
        {
            MyLogger.logger.Warning(ex, "Docs: el central no contestó por {Archivo}", nombre);
            return null;
        }
    }

    /// <inheritdoc />
    public async Task<DocsArchivoPublico> IndiceDeAsync(string alias, CancellationToken ct = default)
    {
        await publicador.AsegurarAlDiaAsync(ct);
        string? ruta = DeEmpresa(alias, "indice.json");
        return ruta is null ? await IndiceAsync(ct) : await FirmadoAsync(ruta, ct);
    }

    /// <inheritdoc />
    public async Task<DocsArchivoPublico> EntradaDeAsync(string alias, string tipo, string slug, CancellationToken ct = default)
    {
        if (!DocsRutas.SlugValido(tipo) || !DocsRutas.SlugValido(slug)) { return null; }
        await publicador.AsegurarAlDiaAsync(ct);
        string? ruta = DeEmpresa(alias, Path.Combine("entradas", DocsPublicador.ArchivoEntrada(tipo, slug)));
        return ruta is null ? await EntradaAsync(tipo, slug, ct) : await FirmadoAsync(ruta, ct);
    }

    /// <summary>
    /// El archivo en la carpeta de la empresa y, si no, en la de cualquier sesión (lo de todos y lo marcado
    /// con «*»); null si no está en ninguna, y entonces va lo de todos.
    /// </summary>
    private static string? DeEmpresa(string alias, string relativa)
    {
        string privado = Path.Combine(DocsRutas.Publicado, "privado");
        string propio = (alias ?? string.Empty).Trim().ToLowerInvariant();
        if (DocsPrivado.AliasValido(propio) && File.Exists(Path.Combine(privado, propio, relativa)))
        {
            return Path.Combine(privado, propio, relativa);
        }
        string conSesion = Path.Combine(privado, DocsPrivado.CarpetaConSesion, relativa);
        return File.Exists(conSesion) ? conSesion : null;
    }

    /// <summary>Lo de una empresa va de memoria: cada archivo privado que nombra lleva su firma.</summary>
    private async Task<DocsArchivoPublico> FirmadoAsync(string ruta, CancellationToken ct)
    {
        string texto = await File.ReadAllTextAsync(ruta, ct);
        string firmado = DocsPrivado.ConFirmas(texto,
            nombre => publicador.ArchivosPrivados.Contains(nombre) ? DocsFirmas.DeArchivo(nombre) : null);
        return new DocsArchivoPublico(TipoJson, Contenido: Encoding.UTF8.GetBytes(firmado));
    }

    /// <summary>
    /// Lo publicado en este servidor; si no lo tiene y no es el central, lo del central (guardado en la caché,
    /// que se sirve si el central no contesta).
    /// </summary>
    private async Task<DocsArchivoPublico> PublicadoAsync(string relativa, string rutaCentral, CancellationToken ct)
    {
        string local = Path.Combine(DocsRutas.Publicado, relativa);
        if (File.Exists(local)) { return new DocsArchivoPublico(TipoJson, local); }
        if (EsCentral) { return null; }

        string copia = Path.Combine(DocsRutas.CacheCentral, relativa);
        try
        {
            using var pedido = PedidoAlCentral(rutaCentral);
            using var respuesta = await httpClients.CreateClient().SendAsync(pedido, ct);
            if (respuesta.StatusCode == System.Net.HttpStatusCode.NotFound) { return null; }
            respuesta.EnsureSuccessStatusCode();
            byte[] contenido = await respuesta.Content.ReadAsByteArrayAsync(ct);
            Directory.CreateDirectory(Path.GetDirectoryName(copia)!);
            await File.WriteAllBytesAsync(copia, contenido, ct);
            return new DocsArchivoPublico(TipoJson, Contenido: contenido);
        }
        catch (HttpRequestException ex)
        {
            MyLogger.logger.Warning(ex, "Docs: el central no contestó por {Ruta}", rutaCentral);
            return File.Exists(copia) ? new DocsArchivoPublico(TipoJson, copia) : null;
        }
    }

    /// <summary>Un pedido al central marcado como reenviado, para que el central no lo vuelva a reenviar.</summary>
    private HttpRequestMessage PedidoAlCentral(string ruta)
    {
        var pedido = new HttpRequestMessage(HttpMethod.Get, central.UrlCentral + "/" + ruta);
        pedido.Headers.Add(EncabezadoReenvio, "1");
        return pedido;
    }
}
