using System.Net.Http;
using System.Text;
using Comunes;

namespace SabioAPI.Services.Afip;

/// <summary>
/// Lo que dice el registro público de una CUIT. <c>Figura</c> en falso significa
/// que el padrón no la trae como proveedor de empresas mineras.
/// </summary>
public sealed record RegistroMineroResultado(bool Figura, bool Activo, string? Estado, string? FechaAlta);

/// <summary>
/// Baja una vez por día el CSV del RG 5333 (registro fiscal de actividades mineras)
/// y deja en memoria las filas de proveedores de empresas mineras. Si no se puede
/// bajar, la consulta devuelve null y quien llama decide.
/// </summary>
public sealed class RegistroMineroService : ServiceErrorBase, IRegistroMineroService
{
    private readonly IHttpClientFactory httpClientFactory;

    private const string Url = "https://servicioscf.afip.gob.ar/publico/RG5333/Archivos/Registro_Fiscal_de_Actividades_Mineras.csv";
    private const string SeccionProveedores = "PROVEEDORES DE EMPRESAS MINERAS";
    private static readonly SemaphoreSlim Candado = new(1, 1);

    private static Dictionary<long, RegistroMineroResultado>? _porCuit;
    private static DateTime _bajadoEl;

    public RegistroMineroService(IHttpClientFactory httpClientFactory)
    {
        this.httpClientFactory = httpClientFactory;
    }

    public async Task<RegistroMineroResultado?> ConsultarAsync(long cuit, CancellationToken ct = default)
    {
        var registro = await RegistroDeHoyAsync(ct);
        if (registro is null) return null;
        // A CUIT missing from a list that did download counts as not listed, which differs from
        // null, where the registry could not be checked.
        return registro.TryGetValue(cuit, out var hallada) ? hallada : new RegistroMineroResultado(false, false, null, null);
    }

    private async Task<Dictionary<long, RegistroMineroResultado>?> RegistroDeHoyAsync(CancellationToken ct)
    {
        // Fast path without the lock: the cache is reused only while the download date matches the
        // local date, so the first call after midnight triggers a new download.
        if (_porCuit is not null && _bajadoEl.Date == DateTime.Today) return _porCuit;

        await Candado.WaitAsync(ct);
        try
        {
            // Checked again inside the lock, so calls that waited behind a download reuse its
            // result instead of downloading again.
            if (_porCuit is not null && _bajadoEl.Date == DateTime.Today) return _porCuit;

            try
            {
                _porCuit = await BajarAsync(ct);
                // Set only after a successful download, so a failure keeps the old date and the
                // next call tries again.
                _bajadoEl = DateTime.Now;
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // Una caída de ARCA no corta la consulta: queda anotado y se
                // devuelve lo que haya en memoria.
                MyLogger.logger.Warning(ex, "No se pudo bajar el registro público RG 5333 de ARCA");
            }

            // After a failed download this returns the previous day's data if any, or null if
            // nothing was ever downloaded.
            return _porCuit;
        }
        finally
        {
            Candado.Release();
        }
    }

    private async Task<Dictionary<long, RegistroMineroResultado>> BajarAsync(CancellationToken ct)
    {
        var http = httpClientFactory.CreateClient();
        // Two minutes because the whole file is read in one call.
        http.Timeout = TimeSpan.FromMinutes(2);

        using var pedido = new HttpRequestMessage(HttpMethod.Get, Url);
        pedido.Headers.UserAgent.ParseAdd("MelvaZa/1.0");

        using var respuesta = await http.SendAsync(pedido, HttpCompletionOption.ResponseHeadersRead, ct);
        respuesta.EnsureSuccessStatusCode();

        var porCuit = new Dictionary<long, RegistroMineroResultado>();

        await using var stream = await respuesta.Content.ReadAsStreamAsync(ct);
        // El archivo del padrón viene en Latin1, no en UTF-8.
        using var lector = new StreamReader(stream, Encoding.Latin1);

        while (await lector.ReadLineAsync(ct) is { } linea)
        {
            var col = linea.Split(';');
            if (col.Length < 4) continue;
            // Rows whose first column is not a plain digit string, such as the header, are
            // skipped; NumberStyles.None rejects signs, spaces and separators.
            if (!long.TryParse(col[0].Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var cuit)) continue;
            // Only rows whose third column names the supplier section are kept; other sections of
            // the same file are ignored.
            if (!col[2].ToUpperInvariant().Contains(SeccionProveedores, StringComparison.Ordinal)) continue;

            var estado = col[3].Trim().ToUpperInvariant();
            var activo = estado == "ACTIVO";

            // Una CUIT trae más de una fila (baja anterior + alta vigente). Si ya
            // quedó una activa, una fila posterior no la pisa.
            if (porCuit.TryGetValue(cuit, out var previa) && previa.Activo) continue;

            // An inactive row is stored but may be replaced by a later row; the start date is kept
            // only for active rows that have a fifth column.
            porCuit[cuit] = new RegistroMineroResultado(
                Figura: true,
                Activo: activo,
                Estado: estado,
                FechaAlta: activo && col.Length > 4 ? NullSiVacio(col[4].Trim()) : null);
        }

        return porCuit;
    }

    private static string? NullSiVacio(string? s) => string.IsNullOrEmpty(s) ? null : s;
}
