using System.Collections.Concurrent;
using System.Text.Json;
using Comunes;

namespace SabioAPI.Services.CRM;

/// <summary>
/// Qué pagos acreditados ya atendió la bandeja de cada tenant.
///
/// Guarda el pago completo por tenant en un archivo y amarra el pago a su
/// venta para no liquidarla dos veces.
/// </summary>
public sealed class MercadoPagoPagosAtendidos
{
    /// <summary>
    /// Cache of each tenant's handled payments keyed by normalized alias; each inner dictionary is
    /// keyed by payment id and is only touched under _lock.
    /// </summary>
    private readonly ConcurrentDictionary<string, Dictionary<string, CrmPagoAcreditado>> _porAlias =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One lock for every tenant, so a load-modify-save never interleaves with another on the same
    /// file.
    /// </summary>
    private readonly object _lock = new();

    public bool Marcar(string alias, CrmPagoAcreditado pago)
    {
        lock (_lock)
        {
            var todos = Cargar(alias);
            // A duplicate payment id leaves the set and the file untouched and returns false, so
            // only the first caller handles that payment.
            if (!todos.TryAdd(pago.Id, pago))
                return false;
            Guardar(alias, todos);
            return true;
        }
    }

    public void Olvidar(string alias, string pago)
    {
        lock (_lock)
        {
            var todos = Cargar(alias);
            if (todos.Remove(pago))
                Guardar(alias, todos);
        }
    }

    /// <summary>
    /// El pago más reciente de una venta. Normalmente es uno solo; si hubo reintentos,
    /// es el que decide.
    /// </summary>
    public CrmPagoAcreditado? DeLaVenta(string alias, int venta)
    {
        // Returns null when the sale has no payment; with retries the latest Fecha wins.
        lock (_lock)
            return Cargar(alias).Values.Where(p => p.Venta == venta).MaxBy(p => p.Fecha);
    }

    /// <summary>
    /// Loads a tenant's file once and keeps it cached; later reads never see edits made to the file
    /// by anything else.
    /// </summary>
    private Dictionary<string, CrmPagoAcreditado> Cargar(string alias) =>
        _porAlias.GetOrAdd(alias.Trim().ToLowerInvariant(), a =>
        {
            try
            {
                var ruta = Ruta(a);
                // A missing or empty-list file counts as no payments handled, so that empty set is
                // cached for the tenant; an unreadable file is not cached and the error propagates.
                if (!File.Exists(ruta))
                    return [];
                return JsonSerializer.Deserialize<List<CrmPagoAcreditado>>(File.ReadAllText(ruta))
                                         ?.DistinctBy(p => p.Id).ToDictionary(p => p.Id)
                    ?? [];
            }
            catch (Exception ex)
            {
                MyLogger.logger.Warning(ex, "[CRM-Cobros] No se pudieron leer los pagos atendidos de {Alias}", a);
                throw;
            }
        });

    private static void Guardar(string alias, Dictionary<string, CrmPagoAcreditado> pagos)
    {
        try
        {
            var ruta = Ruta(alias);
            Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);

            // Escritura atómica: se escribe a un temporal y se reemplaza el archivo.
            File.WriteAllText($"{ruta}.tmp", JsonSerializer.Serialize(pagos.Values.ToList()));
            // Readers see either the old file or the whole new one, never a partial write.
            File.Move($"{ruta}.tmp", ruta, overwrite: true);
        }
        catch (Exception ex)
        {
            // A failed save is only logged: the cache keeps the change, but it is lost on restart.
            MyLogger.logger.Warning(ex, "[CRM-Cobros] No se pudieron guardar los pagos atendidos de {Alias}", alias);
        }
    }

    private static string Ruta(string alias)
    {
        var carpeta = Path.Combine(FuncionesComunes.PUBLIC_PATH, "mercadopago");
        return Path.Combine(carpeta, $"pagos-{alias.Trim().ToLowerInvariant()}.json");
    }
}
