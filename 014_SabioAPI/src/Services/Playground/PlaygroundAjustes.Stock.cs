/*
 * Switches how the shop catalogues show stock to the client, the seller or both, and returns a
 * sentence describing the outcome. The adjustment checks who and how, gathers the catalogue cases,
 * writes only the flag keys for the chosen sides, and words the reply from how many values
 * changed. When hiding, it first reads the current view so the reply can say how stock will look
 * once shown again.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.SabioIA.Services;
using QuataTia.DTOs.Playground;
using SabioDbContext;

namespace SabioAPI.Services.Playground;

public sealed partial class PlaygroundAjustes
{
    // Cambia en los catálogos de la tienda cómo ven el stock el cliente, el vendedor o los dos:
    // con la cantidad, sólo con el semáforo («con stock / sin stock») o nada. Devuelve el
    // texto que explica cómo quedó.
    private async Task<string> AjustarStockAsync(PlaygroundAjusteDTO c, string alias, CancellationToken ct)
    {
        var valor = Normal(c.Valor ?? "");
        // Any other value counts as showing and is checked further down.
        var oculto = valor is "NO" or "NADA" or "OCULTO";
        var quien = Normal(c.Clave ?? "");
        // With no side given, hiding applies to both and showing applies only to the client.
        if (quien.Length == 0)
        {
            quien = oculto ? "AMBOS" : "CLIENTE";
        }
        var (cliente, vendedor) = quien switch
        {
            "CLIENTE" or "CLIENTES" => (true, false),
            "VENDEDOR" or "VENDEDORES" => (false, true),
            "AMBOS" or "TODOS" => (true, true),
            _ => throw new ArgumentException("`quien`: cliente, vendedor o ambos."),
        };

        var casos = await FormulasQueColgamAsync(alias, FormulasCatalogo, ct);
        if (casos.Count == 0)
        {
            // Failing here stops the method before any parameter is written.
            throw new InvalidOperationException("La demo no tiene el catálogo de la tienda.");
        }

        // "true" = sólo el semáforo, "false" = la cantidad, null = no se muestra nada.
        string? semaforo = oculto ? null : valor switch
        {
            "CANTIDAD" or "NUMERO" or "CANTIDADES" => "false",
            "SEMAFORO" or "HAY" => "true",
            _ => throw new ArgumentException("`valor`: cantidad, semaforo o no."),
        };

        // Only the keys for the chosen sides are written, so the other side keeps its settings.
        // Example: seller with "semaforo" gives VendedorOcultaStock=false, MostrarStock=true and
        // VendedorConSemaforo=true.
        var parame = new Dictionary<string, string>();
        if (cliente)
        {
            parame["ClienteOcultaStock"] = oculto ? "true" : "false";
        }
        if (vendedor)
        {
            parame["VendedorOcultaStock"] = oculto ? "true" : "false";
        }
        // Hiding writes no semaphore keys, so the old ones stay in place for when stock is shown
        // again.
        if (semaforo != null)
        {
            parame["MostrarStock"] = "true";
            if (cliente)
            {
                parame["ClienteConSemaforo"] = semaforo;
            }
            if (vendedor)
            {
                parame["VendedorConSemaforo"] = semaforo;
            }
        }

        // Al ocultarlo se guarda cómo se veía, para contar cómo queda al volver a mostrarlo.
        var antes = semaforo == null ? await VistaStockAsync(alias, casos, ct) : null;
        var cambiados = await ParametrosAsync(alias, casos, parame, ct);

        var sujeto = cliente & vendedor ? "El cliente y el vendedor ven" : cliente ? "El cliente ve" : "El vendedor ve";
        var donde = $"los {casos.Count} catálogo(s) de la tienda";
        // A change count of zero means every value already matched, and the reply says so.
        var previo = cambiados == 0 ? "Ya estaba así: " : "";
        switch (semaforo)
        {
            case "false":
                return $"{previo}{sujeto} la cantidad de stock en {donde}.";
            case "true":
                return $"{previo}{sujeto} sólo «con stock / sin stock», sin el número, en {donde}.";
            default:
                var nadie = cliente & vendedor ? "Ni el cliente ni el vendedor ven" : cliente ? "El cliente no ve" : "El vendedor no ve";
                var oculta = $"{previo}{nadie} nada de stock en la tienda ({donde}) y sus pedidos se graban sin control de stock.";
                // The earlier view was read before the write, so it reports what each side used
                // before hiding.
                var vuelta = antes is { } x
                    ? $" Al volver a mostrarlo queda como estaba: el cliente con {Vista(x.ClienteSemaforo)} y el vendedor con {Vista(x.VendedorSemaforo)} (`tienda_stock` con esos valores para cada uno)."
                    : "";
                return oculta + vuelta;
        }
    }

    // Cómo ven hoy el stock los casos pedidos de la tienda: la vista del primero, con
    // `Parejos` si todos coinciden; null si no hay ninguno.
    private async Task<VistaStock?> VistaStockAsync(string alias, List<string> casos, CancellationToken ct)
    {
        // A context is created for the given alias and disposed when the method ends.
        await using var db = dbFactory.CreateDbContext(alias);
        var parames = await db.Usecase.AsNoTracking()
            .Where(u => casos.Contains(u.Codigo))
            .Select(u => u.Parame)
            .ToListAsync(ct);
        var vistas = parames.Select(p =>
        {
            var parame = ParameParser.Parse(p).UseCaseParams;
            // A missing key takes these defaults, so a case with no stock keys reads as showing
            // the client's semaphore. The final true only fills Parejos until it is recomputed
            // below.
            return new VistaStock(
                Leido("MostrarStock", true),
                Leido("ClienteConSemaforo", true),
                Leido("VendedorConSemaforo", false),
                Leido("ClienteOcultaStock", false),
                Leido("VendedorOcultaStock", false),
                Leido("MostrarResumenFinanciero", false),
                true);

            bool Leido(string clave, bool porOmision)
            {
                foreach (var item in parame)
                {
                    // Keys match regardless of case, and the first value that parses as a bool
                    // wins. A value that does not parse, such as "1", is skipped, and the default
                    // applies.
                    if (string.Equals(item.Key, clave, StringComparison.OrdinalIgnoreCase) && bool.TryParse(item.Value, out var leido))
                    {
                        return leido;
                    }
                }
                return porOmision;
            }
        }).ToList();
        // Every view has Parejos set to true here, so record equality compares only the six read
        // flags. Example: if the third of three cases differs, the result is the first view with
        // Parejos false.
        return vistas.Count != 0 ? vistas[0] with { Parejos = vistas.All(v => v == vistas[0]) } : null;
    }
}
