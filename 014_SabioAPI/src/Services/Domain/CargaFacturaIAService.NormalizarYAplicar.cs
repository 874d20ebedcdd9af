/*
 * Turns an AI reading of a supplier delivery note into a preview. It loads the supplier's pending
 * purchase-order rules and lines, reconciles the read quantities against them and, when something
 * matches, asks the non-accounting vouchers service to build draft lines from those order lines.
 * Each failure adds a warning and returns the preview early instead of throwing. A separate helper
 * rewrites the reading's voucher code, letter and normalized number from the tax-type table.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using QuataTia;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    ///   Normaliza la lectura de IA, concilia cantidades y arma el preview de preparación.
    /// </summary>
    public sealed partial class CargaFacturaIAService : ServiceErrorBase, ICargaFacturaIAService
    {
        public async Task<CargaFacturaPreviewDTO> NormalizarYAplicarAsync(
            SabioDbContext.SabioDbContext db,
            string? alias,
            CargaFacturaLecturaDTO lectura,
            CancellationToken ct,
            int? origenNumero,
            Dictionary<int, decimal> consumido)
        {
            var (reglas, lineas) = await ConsultarPendientesConLineasAsync(
                db, alias, lectura.CodigoComprobante, lectura.CuentaProveedor, ct).ConfigureAwait(false);
            // The reconciliation works on the rules only. The loaded lines are kept aside so the
            // matched ones can be sent on to build the draft.
            var conciliacion = ConciliarConOrigenes(lectura, reglas, origenNumero, consumido, true);

            var preview = new CargaFacturaPreviewDTO
            {
                Lectura = lectura,
                Imputaciones = conciliacion.Aplicadas,
                Advertencias = lectura.Advertencias.Distinct().ToList(),
                Conciliacion = conciliacion.Conciliacion,
                PendientesSinFacturar = conciliacion.Pendientes,
            };

            // With nothing applied, the message depends on whether the rules report a balance. The
            // preview goes back without a DraftRemito.
            if (conciliacion.Aplicadas.Count == 0)
            {
                preview.Advertencias.Add(reglas.HaySaldo ?
                    "No encontré los artículos del remito en las órdenes de compra pendientes del proveedor: cargalo a mano en NoCon."
                    : "El proveedor no tiene órdenes de compra pendientes: el remito se carga a mano en NoCon.");
                return preview;
            }

            var porRenglon = conciliacion.Aplicadas.GroupBy(a => a.NumintOrigen)
                .ToDictionary(g => g.Key, g => g.Sum(a => a.Cantidad));
            var lineasOc = lineas.Where(l => porRenglon.ContainsKey(l.Numint)).ToList();
            // This sets Aplica on the same line objects the query returned.
            foreach (var l in lineasOc) l.Aplica = porRenglon[l.Numint];
            // The vouchers service is resolved from the service provider on each call rather than
            // injected.
            var comercial = _servicios.GetRequiredService<IComprobantesNoContablesService>();
            var precarga = await comercial.AplicarReglasAsync(new AplicarReglasRequest
            {
                CodigoComprobante = lectura.CodigoComprobante,
                NroCuenta = lectura.CuentaProveedor,
                Lineas = lineasOc,
            }).ConfigureAwait(false);
            // A failed call or an empty line list both stop here. The service's error text is
            // appended only when it is not blank.
            if (!precarga.Success || precarga.Lineas.Count == 0)
            {
                preview.Advertencias.Add(
                    "No se pudieron armar las líneas del remito desde la orden de compra"
                    + (string.IsNullOrWhiteSpace(precarga.Error) ? "." : ": " + precarga.Error)
                    + " Cargalo a mano en NoCon.");
                return preview;
            }

            // Falls back to today when no issue date was read. Uses warehouse 1 when the precharge
            // gives zero or less, and 0 for missing transport, driver or vehicle. The manual
            // number is copied only when a voucher number was read.
            preview.DraftRemito = new NoConDraftSnapshot
            {
                CodigoComprobante = lectura.CodigoComprobante,
                CuentaSeleccionada = lectura.CuentaProveedor,
                Fecha = lectura.FechaEmision ?? DateTime.Today,
                NrocomManual = lectura.Numero > 0 ? lectura.NroComprobanteManual : string.Empty,
                DepositoSeleccionado = precarga.Deposito > 0 ? precarga.Deposito : (short)1,
                VendedorSeleccionado = precarga.Vendedor,
                NroDespacho = precarga.NroDespacho ?? string.Empty,
                StrdesGeneral = precarga.StrdesGeneral ?? string.Empty,
                PordesGeneral = precarga.DescuentoGeneralPorcentaje,
                Obsolmedornes = (precarga.ObsolmedornPrefijo ?? string.Empty).Trim(),
                TransporteSeleccionado = precarga.Transporte ?? 0,
                ChoferSeleccionado = precarga.Chofer ?? 0,
                VehiculoSeleccionado = precarga.Vehiculo ?? 0,
                Lineas = precarga.Lineas,
                OrigenIa = true,
            };
            // The draft is still returned; rows that are missing from the order or over its
            // balance only raise a warning.
            if (conciliacion.Conciliacion.Any(c => c.Estado is "no_en_origen" or "excede_saldo"))
                preview.Advertencias.Add("Hay renglones del remito que no están en la orden de compra (o pasan del saldo): agregalos a mano en NoCon.");
            return preview;
        }

        private static async Task NormalizarTipoComprobanteAsync(
            CargaFacturaLecturaDTO lectura,
            SabioDbContext.SabioDbContext db,
            CancellationToken ct)
        {
            // A tax type of zero or less skips the lookup and leaves the reading unchanged. Only
            // vouchers with Tipo 2 are joined, and the first match is taken.
            if (lectura.TipoAfip > 0)
            {
                var iva = await db.Tbl_Compro_Iva.AsNoTracking()
                    .Where(t => t.Codigo == lectura.TipoAfip)
                    .Join(db.Comprobantes.AsNoTracking(), t => t.Codcom, c => c.Codigo,
                        (t, c) => new { t, c })
                    .Where(x => x.c.Tipo == 2)
                    .Select(x => new { x.t.Codcom, x.t.Letra })
                    .FirstOrDefaultAsync(ct);
                if (iva != null)
                {
                    // A null code keeps the current one; either way the result is trimmed.
                    lectura.CodigoComprobante = (iva.Codcom ?? lectura.CodigoComprobante).Trim();
                    if (!string.IsNullOrWhiteSpace(iva.Letra))
                        lectura.Letra = iva.Letra.Trim();
                    // Rebuilt only when the lookup matched. For example, point of sale 3, number
                    // 1234 and letter "A" give "000300001234A".
                    lectura.NrocomNormalizado = $"{lectura.PuntoVenta:0000}{lectura.Numero:00000000}{lectura.Letra}";
                }
            }
        }
    }
}
