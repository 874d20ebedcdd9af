/*
 * Works out which sale vouchers of a database move stock, and sets the store's purchase so that it
 * produces an order to approve, recording each outcome in the Resultado lists. The first method
 * reads vouchers flagged Afestk and keeps those whose trimmed code is a value in the sales map.
 * The second method sends every option not starting with «Un pedido» to pending. If any option
 * does start with it, the method reads the store's use-case parameters and the vouchers they
 * generate before deciding whether an adjustment is needed.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using QuataTia;
using QuataTia.DTOs;
using QuataTia.DTOs.Playground;
using SabioDbContext;
using SabioAPI.Services.Playground;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace SabioAPI.Services.Playground;

public sealed partial class PlaygroundRelevamientoBase
{
    // Códigos (en mayúsculas y ordenados) de los comprobantes que mueven stock y que son de
    // venta según el mapa de ventas de la base.
    private async Task<List<string>> VentasQueMuevenStockAsync(string alias, IReadOnlyDictionary<string, string> ventas, CancellationToken ct)
    {
        await using var db = dbFactory.CreateDbContext(alias);
        var comprobantes = await db.Comprobantes.AsNoTracking()
            .Where(c => c.Afestk)
            .Select(c => new { c.Codigo, c.Tipo, c.Presup })
            .ToListAsync(ct);
        // The set ignores case, so a map value "ped" matches a stored code "PED " once that code
        // is trimmed in the next step.
        var deVentas = ventas.Values.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return comprobantes
            .Where(c => deVentas.Contains(c.Codigo.Trim()))
            .Select(c => c.Codigo.Trim().ToUpperInvariant())
            .OrderBy(c => c, StringComparer.Ordinal)
            .ToList();
    }

    // Deja la compra de la tienda generando un pedido para aprobar. Las opciones que no son
    // «Un pedido…» quedan como pendientes; si la tienda ya genera sólo comprobantes no
    // contables no se toca nada.
    private async Task AjustarPedidoTiendaAsync(string alias, List<string> ramas, List<string> opciones, IReadOnlyDictionary<string, string> ventas, Resultado r, CancellationToken ct)
    {
        var pendiente = false;
        // For example, options ["Un pedido para aprobar", "Factura"] add "b2b.pedido: Factura" to
        // Pendientes, so b2b.pedido is never marked applied at the end.
        foreach (var o in opciones.Where(o => !o.StartsWith("Un pedido", StringComparison.OrdinalIgnoreCase)))
        {
            r.Pendientes.Add("b2b.pedido: " + o);
            pendiente = true;
        }

        if (opciones.Any(o => o.StartsWith("Un pedido", StringComparison.OrdinalIgnoreCase)))
        {
            await using var db = dbFactory.CreateDbContext(alias);
            var parames = await db.Usecase.AsNoTracking()
                .Where(u => ramas.Contains(u.Rama))
                .Select(u => u.Parame)
                .ToListAsync(ct);
            // The voucher codes come from the Parame values of the use-case rows of the given
            // branches; the next query compares them with Codigo as stored, without trimming.
            var genera = ComprobantesDeLaTienda(parames);
            var comprobantes = await db.Comprobantes.AsNoTracking()
                .Where(c => genera.Contains(c.Codigo))
                .Select(c => new { c.Codigo, c.Tabla })
                .ToListAsync(ct);
            var actuales = comprobantes
                .Select(c => (Codigo: c.Codigo.Trim().ToUpperInvariant(), NoContable: string.Equals(c.Tabla?.Trim(), TablaNoContable, StringComparison.OrdinalIgnoreCase)))
                .ToList();

            // The Count guard is needed because All is true on an empty list; with no matching
            // vouchers the code moves on to the adjustment instead of reporting it as already set.
            if (actuales.Count > 0 && actuales.All(t => t.NoContable))
            {
                r.Hechos.Add("Tienda: la compra genera " + string.Join(" / ", actuales.Select(t => t.Codigo)) + ", un pedido para aprobar (ya estaba así).");
            }
            else if (!ventas.TryGetValue("PED", out var pedido))
            {
                r.Pendientes.Add("b2b.pedido: la base no tiene un pedido de venta para la tienda");
                pendiente = true;
            }
            else if (!await AjustarAsync(alias, new PlaygroundAjusteDTO { Tipo = "tienda_pedido", Codigo = pedido }, "pedido de la tienda", r, ct))
            {
                // A failed adjustment returns before b2b.pedido can be added to Aplicadas.
                return;
            }
        }

        // b2b.pedido counts as applied only when no option and no missing order left something
        // pending.
        if (!pendiente) r.Aplicadas.Add("b2b.pedido");
    }
}
