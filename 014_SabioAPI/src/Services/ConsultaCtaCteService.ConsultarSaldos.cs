using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.Cuentas;
using QuataTia;
using SabioDbContext;

namespace SabioAPI.Services;

// Saldos de las cuentas corrientes de clientes/proveedores, en moneda local o
// convertidos a la moneda opcional con la cotización de cada fecha. Junto al saldo
// se informa el vencimiento más antiguo de los renglones pendientes y los datos de
// cada cuenta.
public partial class ConsultaCtaCteService : ServiceErrorBase, IConsultaCtaCteService
{
    public async Task<ConsultaCtaCteResponseDTO> ConsultarSaldosAsync(SabioDbContext.SabioDbContext db, ConsultaCtaCteFiltrosDTO filtros)
    {
        var query = Movimientos(db, filtros, EsRoot());

        var totales = new Dictionary<int, decimal>();
        var totalesConv = new Dictionary<int, decimal>();
        // In local currency both dictionaries get the same sum, so later code can always read the
        // converted one.
        if (!filtros.EnMonedaOpcional)
        {
            // Suma directa por cuenta corriente.
            (await query
                .GroupBy(m => m.Ctacte)
                .Select(g => new { Ctacte = g.Key, Total = g.Sum(m => m.Total ?? 0m) })
                .ToListAsync()).ForEach(r => totales[r.Ctacte] = totalesConv[r.Ctacte] = r.Total);
        }
        else
        {
            // En moneda opcional: cada grupo se pasa a la opcional con la cotización de
            // su fecha, o con su propia tasa si ya está en esa moneda.
            var moneda = MonedaOpcional(filtros);
            // Grouping by currency, rate and date gives one rate lookup per group instead of one
            // per movement.
            var cabeceras = await query.GroupBy(m => new { m.Ctacte, m.Moneda, m.Tasa, m.Fecha })
                .Select(g => new { g.Key.Ctacte, g.Key.Moneda, g.Key.Tasa, g.Key.Fecha, Total = g.Sum(m => m.Total ?? 0m) })
                .ToListAsync();

            var tabla = await TablaCotizaciones.CargarAsync(db, moneda);
            foreach (var c in cabeceras)
            {
                var (tasa, fecha) = (c.Tasa, c.Fecha);
                var cotizacion = moneda != c.Moneda ? tabla.PTasa(moneda, c.Moneda, fecha) : tasa ?? 0m;
                // The local-currency sum is kept apart from the converted one because the balance
                // filter uses it.
                totales[c.Ctacte] = totales.GetValueOrDefault(c.Ctacte) + c.Total;
                // Totals are divided by the rate, so a rate of 200 turns 1000 into 5. A rate of
                // zero, including a same-currency group with no rate, leaves the total unconverted
                // rather than dividing by zero.
                totalesConv[c.Ctacte] = totalesConv.GetValueOrDefault(c.Ctacte) + (cotizacion != 0 ? c.Total / cotizacion : c.Total);
            }
        }

        // The balance filter looks at the local-currency total even when the optional currency is
        // shown. Accounts come out in ascending account number order.
        var cuentas = totales.Keys.Where(c => !HayFiltrosDeSaldo(filtros) || CumpleFiltrosDeSaldo(filtros, totales[c])).OrderBy(c => c).ToList();

        // Vencimiento más antiguo de los renglones de CxC/CxP que siguen pendientes.
        var pendientes = SaldosCtaCte.Pendientes(db);
        var desde = await query
            .Where(m => m.Tipo == 1 || m.Tipo == 2)
            .Join(pendientes, m => m.Asient, s => s.Asient, (m, s) => m)
            .GroupBy(m => m.Ctacte)
            .Select(g => new { Ctacte = g.Key, Fecven = g.Min(m => m.Fecven) })
            .ToDictionaryAsync(x => x.Ctacte, x => x.Fecven);

        // Datos de las cuentas.
        var datos = await DatosDeCuentasAsync(db, cuentas);

        var response = new ConsultaCtaCteResponseDTO { VerSaldos = true };
        foreach (var ctacte in cuentas)
        {
            // An account with no data still appears, with empty text fields.
            datos.TryGetValue(ctacte, out var dc);
            response.Saldos.Add(new ConsultaCtaCteSaldoDTO
            {
                CtaCte = ctacte,
                Nombre = dc?.Nombre ?? "",
                Cuit = dc?.Cuit ?? "",
                TipoCuenta = dc?.TipoCuenta ?? "",
                Telefono = Telefono(dc?.Telefo, dc?.Movil),
                Localidad = dc?.Localidad ?? "",
                Representante = dc?.Representante ?? "",
                Categoria = dc?.Categoria ?? "",
                Desde = desde.GetValueOrDefault(ctacte),
                Saldo = Math.Round(totalesConv[ctacte], 2)
            });
        }

        response.Cantidad = response.Saldos.Count;
        // The grand total adds the already rounded balances, so it matches the sum of the rows
        // shown.
        response.SaldoTotal = response.Saldos.Sum(s => s.Saldo);
        return response;
    }
}
