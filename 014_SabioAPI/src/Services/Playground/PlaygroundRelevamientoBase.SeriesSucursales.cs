/*
 * Applies two survey answers to the client database chosen by alias: whether the client works with
 * serial numbers or lots, and how many branches it has. The serials path reads the NROSSERIES
 * parameter and refuses to switch it off while serials are stored. When the flag must change, it
 * goes through a propose step and then an apply step on the configuration service, and, when
 * switching on, stock-moving sales documents are then set to ask for serials. The branches path
 * adds the missing branches, then one warehouse for each, and finally calls VerDepositosAsync.
 * Outcomes are written to r.Hechos or r.Fallas.
 */
using System.Linq.Expressions;
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;
using SabioAPI.Interfaces;

namespace SabioAPI.Services.Playground;

public sealed partial class PlaygroundRelevamientoBase
{
    private async Task AplicarSeriesAsync(string alias, bool usa, IReadOnlyDictionary<string, string> ventas, string operador, Resultado r, CancellationToken ct)
    {
        await using var db = dbFactory.CreateDbContext(alias);

        var parametro = await db.Parametros.AsNoTracking()
            .Where(p => p.Codigo == "NROSSERIES")
            .Select(p => new { p.Boole1 })
            .FirstOrDefaultAsync(ct);
        bool existe = parametro != null;
        // A missing parameter row and a null Boole1 both count as off.
        bool prendido = existe && parametro!.Boole1.GetValueOrDefault();

        if (!usa && !prendido)
        {
            r.Hechos.Add("Números de serie y lotes: ya estaban apagados (NROSSERIES).");
            return;
        }

        if (!usa)
        {
            // Only switching off is blocked by stored serials; switching on has no such check.
            int cargados = await db.Seriales.CountAsync(ct);
            if (cargados > 0)
            {
                r.Fallas.Add($"números de serie y lotes: la base ya tiene {cargados} cargados; con datos no se apagan");
                return;
            }
        }

        if (prendido != usa)
        {
            var sesion = new ConfiguracionWriteSesion(SesionBorrador, TurnoPropuesta, operador);
            configuracion.LimpiarBorrador(alias, sesion);

            // When the row is missing it is created with a description ("alta"); otherwise only
            // Boole1 is edited.
            var propuesta = await configuracion.ProponerParametroAsync(alias, new ParametroPedidoDTO
            {
                Codigo = "NROSSERIES",
                Accion = existe ? "editar" : "alta",
                Descri = existe ? null : "Números de serie",
                Valores = new ParametroGeneralDTO { Codigo = "NROSSERIES", Boole1 = usa },
                ParaQue = $"Relevamiento: el cliente {(usa ? "trabaja" : "no trabaja")} con números de serie o lotes."
            }, sesion, ct);
            if (!propuesta.Ok)
            {
                r.Fallas.Add("números de serie y lotes: " + propuesta.Mensaje);
                return;
            }

            var aplicado = await configuracion.AplicarAsync(alias, sesion with { TurnId = TurnoAplicar }, ct);
            // An apply failure whose message NadaPendiente accepts does not stop the flow.
            if (!aplicado.Ok && !NadaPendiente(aplicado.Mensaje))
            {
                r.Fallas.Add("números de serie y lotes: " + aplicado.Mensaje);
                return;
            }
        }

        if (!usa)
        {
            r.Hechos.Add("Números de serie y lotes apagados (NROSSERIES).");
            return;
        }

        var comprobantes = await VentasQueMuevenStockAsync(alias, ventas, ct);
        // A null result skips the summary; an empty list means every document already asked for
        // serials, which adds "ya estaban así" to the message.
        var cambiados = await ComportamientosAsync(alias, comprobantes, [ComporSeries], Array.Empty<string>(), "números de serie y lotes", operador, r, ct);
        if (cambiados != null)
        {
            r.Hechos.Add(comprobantes.Count != 0
                ? $"Números de serie y lotes prendidos (NROSSERIES): los piden los {comprobantes.Count} comprobantes que mueven stock "
                  + $"({string.Join(", ", comprobantes)}{(cambiados.Count == 0 ? "; ya estaban así" : string.Empty)})."
                : "Números de serie y lotes prendidos (NROSSERIES). La base no tiene comprobantes que muevan stock donde pedirlos.");
        }
    }

    private async Task AplicarSucursalesAsync(string alias, int cantidad, IReadOnlyDictionary<string, string> ventas, string operador, Resultado r, CancellationToken ct)
    {
        await using var db = dbFactory.CreateDbContext(alias);

        var sucursales = await db.Sucursales.AsNoTracking()
            .OrderBy(s => s.Numero)
            .Select(s => new { s.Numero, s.Nombre })
            .ToListAsync(ct);
        // A base that already has at least the requested number is left unchanged, so branches are
        // never removed.
        if (sucursales.Count >= cantidad)
        {
            r.Hechos.Add($"Sucursales: la base ya tiene {sucursales.Count}.");
            return;
        }

        var depositos = await db.Depositos.AsNoTracking().OrderBy(d => d.Numero).ToListAsync(ct);
        // Null when there are no warehouses, and then new warehouses get null currency and cost
        // center.
        var modelo = depositos.FirstOrDefault();
        // Names are trimmed and compared ignoring case, so an existing "sucursal 4" blocks the
        // generated "Sucursal 4".
        var nombres = sucursales.Select(s => (s.Nombre ?? string.Empty).Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // New numbers continue after the highest, not after the count. Example: branches 1, 2 and
        // 5 with cantidad 5 give "Sucursal 4" as 6 and "Sucursal 5" as 7.
        int numero = sucursales.Count == 0 ? 1 : sucursales.Max(s => s.Numero) + 1;
        int numeroDeposito = depositos.Count != 0 ? depositos.Max(d => d.Numero) + 1 : 1;

        var nuevas = new List<(short Numero, string Nombre)>();
        // Name suffixes start at count plus one and skip taken names; the i < 1000 bound can leave
        // fewer branches than requested.
        for (int i = sucursales.Count + 1; nuevas.Count < cantidad - sucursales.Count && i < 1000; i++)
        {
            string nombre = $"Sucursal {i}";
            if (nombres.Add(nombre))
            {
                db.Sucursales.Add(new SucursalesModel { Numero = (short)numero, Nombre = nombre });
                nuevas.Add(((short)numero++, nombre));
            }
        }
        // Branches are saved before the warehouses that point to them through Numsuc.
        await db.SaveChangesAsync(ct);

        foreach (var (sucursal, nombre) in nuevas)
        {
            db.Depositos.Add(new DepositosModel
            {
                Numero = (short)numeroDeposito++,
                Nombre = "Depósito " + nombre,
                Numsuc = sucursal,
                Moneda = modelo?.Moneda,
                Cencos = modelo?.Cencos
            });
        }
        await db.SaveChangesAsync(ct);

        r.Hechos.Add($"Sucursales: {nuevas.Count} nueva(s) ({string.Join(", ", nuevas.Select(n => n.Nombre))}), cada una con su depósito; quedan {cantidad}. "
            + "Los nombres son provisorios: se cambian en Sucursales y en Depósitos.");

        // Runs only after both saves have completed.
        await VerDepositosAsync(alias, ventas, operador, r, ct);
    }
}
