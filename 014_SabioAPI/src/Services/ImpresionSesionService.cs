using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.Impresion;

namespace SabioAPI.Services;

public class ImpresionSesionService : ServiceErrorBase, IImpresionSesionService
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IReportesConDbContextService _reportes;
    private readonly ICacheService _cache;
    private readonly ISabioDbContextFactory _dbFactory;
    private readonly ISistemaConfigService _sistemaConfig;
    private readonly IAlcanceCuentaService _alcanceCuenta;
    private const int CacheMinutos = 10;

    public ImpresionSesionService(
        IHttpContextAccessor httpContextAccessor,
        IReportesConDbContextService reportes,
        ICacheService cacheService,
        ISabioDbContextFactory dbFactory,
        ISistemaConfigService sistemaConfig,
        IAlcanceCuentaService alcanceCuenta)
    {
        _httpContextAccessor = httpContextAccessor;
        _reportes = reportes;
        _cache = cacheService;
        _dbFactory = dbFactory;
        _sistemaConfig = sistemaConfig;
        _alcanceCuenta = alcanceCuenta;
    }

    public async Task<(byte[] Contenido, bool DeCache, QuataTia.DTOs.DTOModels.ErrorModelDTO? Error)> ImprimirReporteSesionAsync(
        int nroReporte,
        string formato,
        Dictionary<string, object?>? filtros,
        bool sinCache)
    {
        var alias = AliasDeSesion();
        if (string.IsNullOrEmpty(alias))
        {
            return (Array.Empty<byte>(), false, CreateUnauthorizedError(
                "No hay empresa en la sesión. Volvé a iniciar sesión."));
        }

        if (nroReporte == 0)
        {
            return (Array.Empty<byte>(), false, CreateParameterError(
                "El número de reporte no es válido."));
        }

        var fmt = NormalizarFormato(formato);
        // The copy is case-insensitive, so "cuenta_sesion" sent by the caller lands on the same
        // key and gets overwritten below; the caller's dictionary is never mutated.
        filtros = new Dictionary<string, object?>(
            filtros ?? new Dictionary<string, object?>(),
            StringComparer.OrdinalIgnoreCase);

        // Session values are written after the caller's filters, so a caller can never override
        // them, and they always enter the cache key, so two users of the same company with
        // different account or seller scope get separate entries.
        filtros["CUENTA_SESION"] = _alcanceCuenta.CuentaPropia() ?? 0;
        filtros["VENDEDOR_SESION"] = (int)(_alcanceCuenta.VendedorLogueado() ?? 0);

        var cacheKey = ClaveCache(alias, nroReporte, fmt, filtros);

        // Si no viene marcado "Sin cache", intentar hit rápido antes del lock.
        if (!sinCache)
        {
            var cached = await _cache.GetAsync<byte[]>(cacheKey);
            // An empty cached array is treated as a miss, never as a result.
            if (cached != null && cached.Length > 0)
            {
                return (cached, true, null);
            }
        }

        // Anti–cache-stampede del lado del server: el primer pedido genera y cachea;
        // los siguientes simultáneos (sea "Sin cache" o no) esperan el lock y reutilizan el resultado.
        var sem = Locks.GetOrAdd(cacheKey, _ => new SemaphoreSlim(1, 1));
        // Both the "Sin cache" path and the normal path queue here, so a forced refresh still
        // waits for a generation already running on the same key.
        await sem.WaitAsync();
        try
        {
            // Re-check con lock: si otro hilo generó mientras tanto, reutilizar (no regenerar).
            if (!sinCache)
            {
                // With "Sin cache" this re-check is skipped on purpose: a forced request always
                // regenerates, even if a concurrent one just filled the cache.
                var cached = await _cache.GetAsync<byte[]>(cacheKey);
                if (cached != null && cached.Length > 0)
                {
                    return (cached, true, null);
                }
            }

            byte[] bytes;
            try
            {
                bytes = await _reportes.ImprimirReporte(alias, nroReporte, fmt, filtros);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al generar reporte {Nro} alias {Alias}", nroReporte, alias);
                return (Array.Empty<byte>(), false, CreateGenericError(
                    "No se pudo generar el reporte.", ex, 500));
            }

            // Empty output is reported as not found and is never cached, so the next request tries
            // again instead of reusing an empty file.
            if (bytes == null || bytes.Length == 0)
            {
                return (Array.Empty<byte>(), false, CreateNotFoundError(
                    $"No se pudo generar el reporte {nroReporte} (sin datos o sin diseño FastReport)."));
            }

            // Siempre guardar en caché, también cuando vino "Sin cache"
            // (la próxima impresión "normal" pega directo al cache).
            await _cache.SetAsync(cacheKey, bytes, TimeSpan.FromMinutes(CacheMinutos));

            return (bytes, false, null);
        }
        finally
        {
            // No eliminar la entrada de Locks: borrarla mientras otros hilos esperan
            // en el mismo semáforo violaría el orden y duplicaría trabajo; acá se
            // piden pocas claves distintas (TTL corto de caché); si algún día crece,
            // limpiar en un momento idle o usar cleanup con granularidad de usuario.
            sem.Release();
        }
    }

    // Semáforo por clave de caché para coordinar generaciones simultáneas.
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Locks =
        new(StringComparer.Ordinal);

    public async Task<TablerosSesionResponseDTO> ListarTablerosAsync()
    {
        var alias = AliasDeSesion();
        if (string.IsNullOrEmpty(alias))
        {
            return new TablerosSesionResponseDTO
            {
                Success = false,
                Error = CreateUnauthorizedError(
                    "No hay empresa en la sesión. Volvé a iniciar sesión.")
            };
        }

        try
        {
            using var context = _dbFactory.CreateDbContext(alias);

            var usecases = await context.Usecase
                .AsNoTracking()
                .Where(u => u.Codigo.StartsWith("TABLERO-") &&
                            (u.Esnodo ?? false) == false &&
                            (u.Oculta ?? false) == false)
                .Select(u => new { u.Codigo, u.Label, u.Descri, u.Parame })
                .ToListAsync();

            var permisos = await _sistemaConfig.CheckPermisosAsync(
                alias,
                usecases.Select(u => u.Codigo));

            var items = new List<TableroSesionDTO>();
            foreach (var u in usecases)
            {
                // The permission map is looked up by the normalized code, while the DTO keeps the
                // trimmed original code.
                var codigo = ApiUseCaseAuthorization.NormalizeCodigoUseCase10((u.Codigo ?? "").Trim());
                if (string.IsNullOrEmpty(codigo) ||
                    !permisos.TryGetValue(codigo, out var permitido) ||
                    !permitido)
                {
                    continue;
                }

                items.Add(new TableroSesionDTO
                {
                    Codigo = (u.Codigo ?? "").Trim(),
                    Label = (u.Label ?? "").Trim(),
                    Descri = (u.Descri ?? "").Trim(),
                    Parame = u.Parame ?? "",
                    NroExportacion = NroExportacionDeParame(u.Parame)
                });
            }

            return new TablerosSesionResponseDTO { Success = true, Items = items };
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error al listar tableros alias {Alias}", alias);
            return new TablerosSesionResponseDTO
            {
                Success = false,
                Error = CreateGenericError(
                    "No se pudieron listar los tableros.", ex, 500)
            };
        }
    }

    /// <summary>
    /// El alias (empresa/BD) sale SIEMPRE del claim de la sesión: así un reporte no puede
    /// pedirse fuera de la empresa logueada.
    /// </summary>
    private string AliasDeSesion()
    {
        var principal = _httpContextAccessor.HttpContext?.User;
        // Normalizado a minúsculas: el alias del JWT puede llegar con la caja original de la empresa
        // (ej. "Desa"); el alias entra a la clave de caché, que distingue mayúsculas.
        return principal?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant() ?? "";
    }

    private static string NormalizarFormato(string? formato)
    {
        // Null defaults to "pdf", and any unknown format also falls back to "pdf", so a typo never
        // errors. For example "XLSX " becomes "excel" and "jpeg" becomes "png".
        var f = (formato ?? "pdf").Trim().ToLowerInvariant();
        return f is "excel" or "xlsx" or "png" or "jpg" or "jpeg"
            ? (f == "xlsx" ? "excel" : (f is "jpg" or "jpeg" ? "png" : f))
            : "pdf";
    }

    /// <summary>
    /// Clave de caché: alias + nroReporte + formato + hash de los filtros (ordenados por clave);
    /// el hash acota el tamaño de clave.
    /// </summary>
    private static string ClaveCache(string alias, int nro, string formato, Dictionary<string, object?> filtros)
    {
        var sb = new StringBuilder();
        foreach (var kv in filtros.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
        {
            // The key order is case-insensitive to match the dictionary comparer, so the same
            // filters always hash the same; values go through their ToString, so two values with
            // equal text collide.
            sb.Append(kv.Key).Append('=').Append(kv.Value).Append(';');
        }
        var hash = sb.Length == 0
            ? "default"
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()))).Substring(0, 16);
        return $"reporte:{alias}:{nro}:{formato}:{hash}";
    }

    /// <summary>
    /// Extrae el NroExportacion del Parame ("Parame1=Buenos Aires Rt.3|NroExportacion=32").
    /// </summary>
    private static int NroExportacionDeParame(string? parame)
    {
        if (string.IsNullOrWhiteSpace(parame))
        {
            return 0;
        }

        var expresion = parame;
        // Only the part before the first '|' is scanned as comma-separated pairs, using '=' or
        // ':'. For "Parame1=Buenos Aires Rt.3|NroExportacion=32" nothing matches there, and the
        // fallback search below finds 32.
        var corte = parame.IndexOf('|');
        if (corte >= 0)
        {
            expresion = parame[..corte];
        }

        foreach (var segmento in expresion.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var separador = segmento.IndexOf('=');
            if (separador < 0)
            {
                separador = segmento.IndexOf(':');
            }

            // A separator at position 0 means an empty key, so the segment is skipped.
            if (separador <= 0)
            {
                continue;
            }

            var clave = segmento[..separador].Trim();
            var valorRaw = segmento[(separador + 1)..].Trim();
            if (!clave.Equals("NroExportacion", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var numerico = ParseEnteroInicial(valorRaw);
            // A zero or unparsable value does not stop the search; later segments and the fallback
            // still get a chance.
            if (numerico != 0)
            {
                return numerico;
            }
        }

        // The fallback matches the first occurrence anywhere, ignoring case, including inside a
        // longer word.
        var idx = parame.ToUpperInvariant().IndexOf("NROEXPORTACION", StringComparison.Ordinal);
        if (idx < 0)
        {
            return 0;
        }

        var resto = parame[(idx + "NROEXPORTACION".Length)..].Trim();
        if (resto.StartsWith('=') || resto.StartsWith(':'))
        {
            resto = resto[1..].Trim();
        }

        return ParseEnteroInicial(resto);
    }

    /// <summary>
    /// Parsea el prefijo entero de un string (con signo `-` opcional), ignorando cualquier
    /// separador final (coma, pipe, etc.) o letras pegadas.
    /// Ej: "32," → 32 · "32|foo" → 32 · "-1" → -1 · "abc" → 0 · "" → 0.
    /// </summary>
    private static int ParseEnteroInicial(string texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
        {
            return 0;
        }

        var negativo = texto[0] == '-';
        var i = negativo ? 1 : 0;
        var inicio = i;
        while (i < texto.Length && char.IsDigit(texto[i])) i++;
        if (i == inicio) return 0;
        // TryParse fails on digit runs larger than int, and the result is then 0, not a truncated
        // value.
        if (!int.TryParse(texto.AsSpan(inicio, i - inicio), out var nro)) return 0;
        return negativo ? -nro : nro;
    }
}
