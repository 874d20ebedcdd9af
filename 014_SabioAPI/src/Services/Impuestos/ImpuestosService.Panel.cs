/*
 * Builds the tax dashboard for a date range: company name, tax ID and environment, withheld,
 * perceived and suffered totals, one row per applicable obligation with its due date and status,
 * and counters of pending work. Obligations, presentations, range totals and registry rows are
 * read through the same context, and the rows built here feed the counts and pending list computed
 * after them. Any exception is logged and the panel is still returned, marked unsuccessful, with
 * whatever fields were already filled.
 */
using System.Linq.Expressions;
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Afip;
using QuataTia.DTOs.Impuestos;
using SabioDbContext;

namespace SabioAPI.Services.Impuestos;

public partial class ImpuestosService : ServiceErrorBase, IImpuestosService
{
    public async Task<ImpuestosPanelDTO> PanelAsync(DateTime desde, DateTime hasta, CancellationToken ct)
    {
        ImpuestosPanelDTO panel = new()
        {
            Desde = desde.Date,
            Hasta = hasta.Date
        };

        try
        {
            // One context serves every query below and is disposed when the try block exits.
            await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(Alias);

            var empresa = await db.Empresas.AsNoTracking()
                .Select(e => new { e.Nombre, e.Cuit })
                .FirstOrDefaultAsync(ct);

            // With no company row, the name becomes an empty string and the tax ID stays null.
            panel.Empresa = empresa?.Nombre?.Trim() ?? string.Empty;
            panel.Cuit = empresa?.Cuit?.Trim();
            panel.Ambiente = AfipAmbienteHelper.EsTesting(db) ? "Prueba" : "Real";

            // Obligations in state "NoAplica" are dropped here, so they produce no row and do not
            // count as suggested.
            List<ImpuestosObligacionDTO> obligaciones = (await LeerObligacionesAsync(db, ct)).Where(o => o.Estado != "NoAplica").ToList();
            Dictionary<string, EstadoPresentacion> presentaciones = await LeerPresentacionesAsync(db, ct);
            TotalesRango totales = await TotalesDelRangoAsync(db, desde, hasta, ct);
            // The period comes from the end date only, so presentations and due dates are looked
            // up for that single period even when the range spans several.
            string periodo = Periodo(hasta);

            panel.Retenido = totales.Retenciones.Values.Sum(x => x.Total);
            panel.Percibido = totales.Percepciones.Values.Sum(x => x.Total);
            // The amount to pay is only what was withheld plus what was perceived; suffered
            // withholdings are kept apart.
            panel.AIngresar = panel.Retenido + panel.Percibido;

            // Sums withholding detail totals on vouchers of type 8 whose entry has an accounting
            // movement inside the range that is not annulled; a null total counts as zero.
            panel.Sufrido = await db.Detretenciones.AsNoTracking()
                .Where(d => db.Comprobantes.Any(c => c.Codigo == d.Compro && (int) c.Tipo == 8))
                .Join(
                    db.Movcontables.AsNoTracking().Where(m =>
                        m.Fecanu == null && m.Fecha >= desde.Date && m.Fecha <= hasta.Date),
                    d => d.Asient,
                    m => m.Asient,
                    (d, m) => d.Total ?? 0)
                .SumAsync(ct);

            foreach (ImpuestosObligacionDTO obligacion in obligaciones)
            {
                (int cantidad, decimal importe) = TotalDe(obligacion, totales);
                // With no stored presentation for this period and key, the status is derived
                // without one.
                presentaciones.TryGetValue(ClaveEstado(periodo, obligacion.Clave), out EstadoPresentacion? presentacion);

                // Declaration-type obligations show no quantity or amount, though their status
                // still uses the computed quantity.
                panel.Filas.Add(new ImpuestosObligacionPeriodoDTO
                {
                    Clave = obligacion.Clave,
                    Nombre = obligacion.Nombre,
                    Via = obligacion.Via,
                    PorApi = obligacion.PorApi,
                    Cantidad = obligacion.Tipo == "Declaracion" ? null : cantidad,
                    Importe = obligacion.Tipo == "Declaracion" ? null : importe,
                    Vence = Vencimiento(periodo, obligacion.DiaVence),
                    Estado = EstadoDe(obligacion, cantidad, presentacion),
                });
            }

            // Obligations with no movement do not count toward the total shown.
            panel.Obligaciones = panel.Filas.Count(f => f.Estado != "SinMovimiento");
            panel.Presentadas = panel.Filas.Count(f => f.Estado == "Presentada");
            // Earliest due date among rows still to be presented; null when every row is presented
            // or has no movement.
            panel.VencePrimero = panel.Filas
                .Where(f => f.Estado is not ("Presentada" or "SinMovimiento") && f.Vence.HasValue)
                .Select(f => f.Vence)
                .OrderBy(f => f)
                .FirstOrDefault();

            int sinCertificado = await ContarSinCertificadoAsync(db, obligaciones, desde, hasta, ct);
            int noFiguran = await ContarNoFiguranAsync(db, desde, hasta, ct);
            List<ImpuestosPadronFilaDTO> padrones = await GetPadronFilas(db, ct);
            int vencidos = padrones.Count(p => p.Vencido);
            int sugeridas = obligaciones.Count(o => o.Estado == "Sugerida");

            panel.Contadores = new ImpuestosContadoresDTO
            {
                Presentaciones = panel.Filas.Count(f => f.Estado is not ("Presentada" or "SinMovimiento")),
                RetencionesSinCertificado = sinCertificado,
                ClientesNoFiguran = noFiguran,
                PadronesVencidos = vencidos,
                ObligacionesSugeridas = sugeridas,
            };
            // The pending list is built from the finished panel, so it must come after the rows
            // and counters.
            panel.Pendientes = ArmarPendientes(panel, sinCertificado, noFiguran, padrones, sugeridas);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "ImpuestosService.PanelAsync");
            panel.Success = false;
            panel.Error = CreateGenericError("No se pudo leer el panel de impuestos.", null, TopeProveedores);
        }

        return panel;
    }
}
