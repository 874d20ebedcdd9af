using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Interfaces;
using SabioAPI.Services.Domain;

namespace SabioAPI.Services.Playground;

public sealed partial class PlaygroundService : ServiceErrorBase, IPlaygroundService
{
    /// <summary>
    /// La revisión de la tienda de la demo: artículos con Vtaweb sin precio, sin foto y,
    /// salvo en una copia, una muestra de la tienda contra el stock de las bodegas. Cada
    /// problema se reporta con <paramref name="hallazgo"/> (gravedad, título, detalle, arreglo).
    /// </summary>
    private async Task RevisarTiendaAsync(SabioDbContext.SabioDbContext db, int enTienda,
        Action<string, string, string, string> hallazgo, bool copia, CancellationToken ct)
    {
        // Above TopeConteo the total is shown as text rather than an exact number.
        var total = enTienda > TopeConteo ? $"más de {TopeConteo}" : enTienda.ToString();

        // Counting stops at 10,001 rows, so very large stores still give a bounded query.
        var sinPrecio = await db.Articulos
            .Where(a => a.Vtaweb == true && (a.Prelis == null || a.Prelis <= 0))
            .Take(10_001)
            .CountAsync(ct);
        if (sinPrecio > 0)
            hallazgo("importante", "tienda sin precio",
                $"{sinPrecio} de {total} artículos de la tienda no tienen precio: el cliente los ve en el catálogo sin poder comprarlos.",
                "ponerles precio con playground_sql (desde el costo y la utilidad, como los demás) o sacarlos de la tienda (VTAWEB = 0); con un Excel de precios del prospecto, proponer_lista_precios por playground_en_demo");

        var sinFoto = await db.Articulos
            .Where(a => a.Vtaweb == true && !db.Img_Art.Any(i => i.Codart == a.Codigo))
            .Take(10_001)
            .CountAsync(ct);
        if (sinFoto > 0)
            hallazgo("menor", "tienda sin foto",
                $"{sinFoto} de {total} artículos de la tienda no tienen foto.",
                ArregloFotos);

        // On a copy only the price and photo findings are reported.
        if (copia) return;

        // una muestra de la tienda, contra el stock físico de las bodegas
        var muestra = await db.Articulos.AsNoTracking()
            .Where(a => a.Vtaweb == true)
            .OrderBy(a => a.Codigo)
            .Select(a => a.Codigo)
            .Take(MuestraStockTienda)
            .ToListAsync(ct);

        // The stock service is resolved from a fresh scope, which is disposed when the method
        // returns, after all chunks have run.
        using var scope = _scopes.CreateScope();
        var stock = scope.ServiceProvider.GetRequiredService<IStockService>();
        var conStock = new HashSet<string>(StringComparer.Ordinal);
        foreach (var lote in muestra.Chunk(LoteStock))
        {
            // Each chunk of at most LoteStock codes is queried separately; results are trimmed
            // before lookup because the sample codes are compared ordinally as read.
            var enLote = await stock.QueryStockFisicoDepositos(db, null, lote.ToList()).ToListAsync(ct);
            foreach (var s in enLote)
                if (s.Cantidad > 0) conStock.Add(s.Codart.Trim());
        }

        // Only codes read back from a depot row with Cantidad above zero count as stocked, so
        // codes with no rows at all are also counted as without stock.
        var sinStock = muestra.Count(c => !conStock.Contains(c));
        if (sinStock > 0)
            hallazgo(sinStock > muestra.Count / 2 ? "importante" : "menor", "tienda sin stock",
                $"{sinStock} de {(muestra.Count < enTienda ? $"los primeros {muestra.Count}" : muestra.Count.ToString())} artículos de la "
                    + "tienda no tienen stock: con el stock a la vista se ven agotados.",
                "sin arreglo automático: ocultar el stock de la tienda (playground_ajustar tienda_stock) o decíselo al usuario");
    }

    /// <summary>
    /// Nombres de cuentas y descripciones de artículos que se repiten (sin contar el sufijo de vuelta
    /// «(2)» que deja el relleno), con hasta <see cref="EjemplosRepetidos"/> ejemplos.
    /// </summary>
    private static async Task RevisarRepetidosAsync(SabioDbContext.SabioDbContext db,
        Action<string, string, string, string> hallazgo, CancellationToken ct)
    {
        var listas = new[]
        {
            ("cuentas", await db.Cuentas.AsNoTracking().Select(c => c.Nombre).ToListAsync(ct)),
            ("artículos", await db.Articulos.AsNoTracking().Select(a => a.Descri).ToListAsync(ct)),
        };
        foreach (var (que, nombres) in listas)
        {
            var repetidos = nombres.Where(n => !string.IsNullOrWhiteSpace(n))
                .GroupBy(n => SufijoRepetido.Replace(n!, "").Trim(), StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1).ToList();
            if (repetidos.Count > 0)
                hallazgo("menor", "nombres repetidos", $"{repetidos.Count} nombres de {que} se repiten, por ejemplo "
                    + string.Join(", ", repetidos.Take(EjemplosRepetidos).Select(g => $"«{g.Key}» ({g.Count()} veces)")) + ".", PulirNombres);
        }
    }

    /// <summary>Revisa que la tienda de la demo tenga con qué entrar: el cliente y, si tiene vendedores, el vendedor de la demo.</summary>
    private static async Task RevisarLoginsAsync(SabioDbContext.SabioDbContext db, Ficha ficha,
        Action<string, string, string, string> hallazgo, CancellationToken ct)
    {
        if (!await db.Cuentas.AnyAsync(c => c.Mail == "demo.cliente@melvaza.test" && c.Numero > 0, ct))
            hallazgo("menor", "acceso del cliente", "La tienda no tiene el cliente de la demo (demo.cliente@melvaza.test): se acomoda al entrar como cliente.", null);
        if (!ficha.TiendaSinVendedores && !await db.Vendedores.AnyAsync(v => v.Mail != null && v.Mail.StartsWith(MailVendedorDemo) && v.Numero > 0, ct))
            hallazgo("menor", "acceso del vendedor", $"La tienda no tiene el vendedor de la demo ({MailVendedorDemo}): se acomoda al entrar como vendedor.", null);
    }
}
