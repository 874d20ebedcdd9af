/*
 * Decides whether a saved voucher may be annulled, recovered or deleted, and whether the user
 * holds the matching permission. Each public method returns the first error message that applies,
 * or null when the action is allowed. The two data validators first normalise the table name and
 * then route to a branch for accounting movements (MOVCONTABLES) or non-accounting movements
 * (MOVNOCONTABLES). Those branches share the private lookups for applications, cancellation
 * documents, later use of cheques and coupons, and withholdings. All queries are read-only
 * (AsNoTracking), so running these checks never changes the context. The permission check reads
 * only the configuration service and shares no state with the data checks.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioDbContext;
using System.Linq;
using System.Threading.Tasks;

namespace SabioAPI.Services.Comprobantes
{
    /// <summary>
    /// Validaciones previas para anular, recuperar y eliminar un comprobante ya guardado,
    /// y control de permisos del usuario para esas acciones.
    /// </summary>
    internal static class ComprobantesAccionesValidacionHelper
    {
        /// <summary>
        /// Table names are compared after trimming and upper-casing, so callers may pass them in
        /// any case or with padding.
        /// </summary>
        private const string TablaContables = "MOVCONTABLES";
        private const string TablaNoContables = "MOVNOCONTABLES";
        private const string TablaStock = "MOV_ARTICULOS";
        private const string TablaCancelatorios = "CANCELATORIOS";
        // Tipos de comprobante de cobros y de pagos.
        private const short TipCobros = 4;
        private const short TipPagos = 5;
        // Comprobante interno: no se anula ni se recupera.
        private const short TipInternos = 6;

        #region Anular / Recuperar

        /// <summary>
        /// Valida si un comprobante se puede anular (<paramref name="anular"/> = true) o recuperar.
        /// Devuelve el mensaje de error, o null si la acción está permitida.
        /// </summary>
        public static async Task<string> ValidarAnularAsync(SabioDbContext.SabioDbContext db, int asient,
            string tabla, string compro, short tipcom,
            System.Collections.Generic.Dictionary<string, SabioDbContext.ParametrosModel> parametros, bool anular)
        {
            // A null table or code becomes an empty string, so an unknown or missing table falls
            // through to the "not supported" message instead of throwing.
            tabla = tabla?.Trim().ToUpperInvariant() ?? string.Empty;
            compro = compro?.Trim().ToUpperInvariant() ?? string.Empty;

            // Stock y cancelatorios no se anulan ni se recuperan.
            if (tabla == TablaStock || tabla == TablaCancelatorios)
            {
                return "Funcionalidad no disponible para este tipo. Elimínelo si corresponde.";
            }

            if (tabla == TablaNoContables)
            {
                // For non-accounting movements the asient parameter is matched against Numint, not
                // against an accounting entry number.
                return await ValidarAnularNoContableAsync(db, asient, anular, parametros);
            }

            if (tabla == TablaContables)
            {
                return await ValidarAnularContableAsync(db, asient, compro, tipcom, anular, parametros);
            }

            return "Tabla de comprobante no soportada.";
        }

        /// <summary>
        /// Control de anulación / recuperación de un comprobante contable.
        /// </summary>
        private static async Task<string> ValidarAnularContableAsync(SabioDbContext.SabioDbContext db, int asient,
            string compro, short tipcom, bool anular,
            System.Collections.Generic.Dictionary<string, SabioDbContext.ParametrosModel> parametros)
        {
            // The checks below run in a fixed order and the first failure wins, so an internal
            // voucher (tipcom 6) reports a withholding, IVA or CAE problem before the
            // internal-voucher message.
            var mov = await db.Movcontables.AsNoTracking().FirstOrDefaultAsync(m => m.Asient == asient);
            if (mov == null)
                return "Comprobante no encontrado.";

            // Only pagos with the NOELIMPAGO parameter on can be blocked here, and the block
            // applies to both annulling and recovering.
            if (await TieneRetencionesBloqueadasAsync(db, asient, tipcom, parametros))
                return anular
                    ? "No se puede anular el pago, tiene retenciones asociadas."
                    : "No se puede recuperar: retenciones asociadas.";

            // Cobros and pagos skip the balance test below; for them, being applied is detected
            // through Detaplicaciones further down.
            bool esCobroPago = tipcom == TipCobros || tipcom == TipPagos;

            // Un comprobante ya aplicado (saldo distinto del total) no se anula.
            if (anular && mov.Fecanu == null && !esCobroPago && mov.Forpag != 1)
            {
                // Runs only when annulling a voucher that is not yet annulled, is not a
                // cobro/pago, and whose Forpag is not 1. A voucher with Aplica = 1, total 1000 and
                // balance 400 is blocked; with balance 1000 it passes.
                var aplicado = await db.V_Comprobantes_Base.AsNoTracking()
                    .FirstOrDefaultAsync(v => v.Asient == asient && v.Tabla == TablaContables);

                if (aplicado != null && aplicado.Aplica == 1 && aplicado.Saldo != aplicado.Total)
                    return "No se puede anular un comprobante ya aplicado.";
            }

            // Fechas IVA.
            if (parametros.TryGetValue("FECIVA", out var fecIva) &&
                fecIva.Fecha1.HasValue && fecIva.Fecha2.HasValue && mov.Fecanu == null)
            {
                // This IVA-period test runs for both annul and recover, but only while the voucher
                // is not annulled and both FECIVA dates are set.
                var asi = await db.Asientos.AsNoTracking().FirstOrDefaultAsync(a => a.Numero == asient);

                // An entry dated after Fecha2 is always rejected. One dated before Fecha1 is
                // rejected only when Presup is not true; a null Presup counts as false.
                if (asi != null &&
                    ((!(asi.Presup ?? false) && asi.Fecha < fecIva.Fecha1.Value) || (asi.Fecha > fecIva.Fecha2.Value)))
                {
                    return "No se puede anular un comprobante en período de IVA cerrado.";
                }
            }

            // A CAE other than the literal "Pendiente." blocks annulling; an empty or whitespace
            // CAE does not.
            if (anular && mov.Fecanu == null &&
                !string.IsNullOrWhiteSpace(mov.Nrocae) && mov.Nrocae != "Pendiente.")
            {
                return $"No se puede anular porque tiene CAE: {mov.Nrocae}";
            }

            // Un cobro/pago aplicado a otro comprobante no se anula.
            if (anular && esCobroPago)
            {
                // Counts applications where this voucher is the destination; any count above zero
                // blocks annulling the cobro/pago.
                int aplicaciones = await db.Detaplicaciones.AsNoTracking()
                    .CountAsync(d => d.Destin == asient);

                if (aplicaciones > 0)
                    return "No se puede anular porque se encuentra aplicado en otro comprobante.";
            }

            // No se puede recuperar un cobro/pago que está anulado.
            if (!anular && esCobroPago && mov.Fecanu != null)
                return "No se puede recuperar este comprobante.";

            // Comprobante interno: no se anula ni se recupera; si no corresponde, se elimina.
            if (tipcom == TipInternos)
            {
                // Placed after every other check, so internal vouchers always end here unless an
                // earlier rule already returned.
                return "Los comprobantes internos no se anulan ni se recuperan: si no corresponde, eliminalo.";
            }

            return null;
        }

        /// <summary>
        /// Control de anulación de un comprobante no contable (<c>movnocontables</c> + <c>detmovnoconart</c>).
        /// </summary>
        private static async Task<string> ValidarAnularNoContableAsync(SabioDbContext.SabioDbContext db, int asient,
            bool anular, System.Collections.Generic.Dictionary<string, SabioDbContext.ParametrosModel> parametros)
        {
            // When recovering (anular false), only the voucher's existence is checked in this
            // branch; every rule below applies only to annulling.
            var mov = await db.Movnocontables.AsNoTracking()
                .FirstOrDefaultAsync(m => m.Numint == asient);

            if (mov == null)
                return "Comprobante no encontrado.";

            // Same CAE-style rule as the accounting branch, using Nrodes: any value other than
            // empty or "Pendiente." blocks annulling.
            if (anular && mov.Fecanu == null &&
                !string.IsNullOrWhiteSpace(mov.Nrodes) && mov.Nrodes != "Pendiente.")
                return $"No se puede anular porque tiene Nro. AFIP {mov.Nrodes}";

            if (anular && mov.Fecanu == null)
            {
                // Unlike the accounting branch, Aplica = 1 alone blocks here; the balance is not
                // compared with the total.
                var aplicado = await db.V_Comprobantes_Base.AsNoTracking()
                    .FirstOrDefaultAsync(v => v.Asient == asient && v.Tabla == TablaNoContables);

                if (aplicado != null && aplicado.Aplica == 1)
                    return "Tiene comprobantes aplicados, por ello no se puede anular.";

                // Joins the voucher's detail lines (Detmovnoconart with Numero = asient) to
                // Detconxnoconxart and looks for any link with Oricon = 1.
                bool contablesAplicados = await (from cxn in db.Detconxnoconxart
                                                 join d in db.Detmovnoconart on cxn.Numint equals d.Numint
                                                 where d.Numero == asient && cxn.Oricon == 1
                                                 select cxn).AnyAsync();

                if (contablesAplicados)
                    return "Tiene comprobantes contables aplicados, por ello no se puede anular.";
            }
            return null;
        }

        #endregion

        #region Eliminar (validación previa)

        /// <summary>Devuelve el nº (<c>compro</c> + <c>nrocom</c>) del comprobante que tiene aplicado al movcontables indicado, o null si no hay.</summary>
        private static async Task<string> AplicadoPorOtroAsync(SabioDbContext.SabioDbContext db, int asient)
        {
            // Excludes self-applications (Origen = asient). With no ordering, the voucher reported
            // when there are several is whichever row the database returns first.
            var otro = await (from d in db.Detaplicaciones.AsNoTracking()
                              join m in db.Movcontables.AsNoTracking() on d.Origen equals m.Asient
                              where d.Destin == asient && d.Origen != asient
                              select new { m.Compro, m.Nrocom }).FirstOrDefaultAsync();

            // Formats the voucher as "COMPRO NROCOM", trimming each part and then the whole
            // string.
            return otro == null ? null : $"{otro.Compro?.Trim()} {otro.Nrocom?.Trim()}".Trim();
        }

        /// <summary>Devuelve el nº del cancelatorio del que forman parte las aplicaciones del movcontables indicado, o null si no hay.</summary>
        private static async Task<string> CancelatorioDeSusAplicacionesAsync(SabioDbContext.SabioDbContext db, int asient)
        {
            // Matches the voucher's entry against Detcancelatorios.Origen and reports the parent
            // cancellation document found through Numint.
            var canc = await (from dc in db.Detcancelatorios.AsNoTracking()
                              join c in db.Cancelatorios.AsNoTracking() on dc.Numint equals c.Numint
                              where dc.Origen == asient
                              select new { c.Compro, c.Nrocom }).FirstOrDefaultAsync();

            return canc == null ? null : $"{canc.Compro?.Trim()} {canc.Nrocom?.Trim()}".Trim();
        }

        /// <summary>
        /// Validación previa al borrado de un comprobante. Devuelve el mensaje de error, o null si
        /// se puede eliminar. En los contables también se revisa el contra-comprobante de la
        /// sobrefacturación, si lo hay.
        /// </summary>
        public static async Task<string> ValidarEliminarAsync(SabioDbContext.SabioDbContext db, int asient,
            string tabla, string compro, short tipcom,
            System.Collections.Generic.Dictionary<string, SabioDbContext.ParametrosModel> parametros)
        {
            // Only the table name is normalised here. Stock and cancellation documents return null
            // at once, so this method raises no objection to deleting them.
            tabla = tabla?.Trim().ToUpperInvariant() ?? string.Empty;
            System.Linq.IQueryable<int> renglones;

            if (tabla == TablaCancelatorios)
            {
                return null;
            }
            else if (tabla == TablaStock)
            {
                return null;
            }
            else if (tabla == TablaNoContables)
            {
                // Non-accounting branch: a set Nrodes blocks deletion even if the voucher is
                // annulled, because Fecanu is not checked here.
                var mov = await db.Movnocontables.AsNoTracking()
                    .FirstOrDefaultAsync(m => m.Numint == asient);
                if (mov == null)
                    return "Comprobante no encontrado.";

                if (!string.IsNullOrWhiteSpace(mov.Nrodes) && mov.Nrodes != "Pendiente.")
                    return $"No se puede eliminar porque tiene Nro. AFIP: {mov.Nrodes}";

                // renglones stays an unexecuted IQueryable and is embedded as a subquery in the
                // next two queries, so the line ids are never loaded into memory.
                renglones = db.Detmovnoconart.AsNoTracking()
                    .Where(d => d.Numero == asient).Select(d => d.Numint);

                // Looks for a line of another voucher whose Ctrcom points to one of this voucher's
                // lines, meaning another document took those lines.
                bool tomados = await db.Detmovnoconart.AsNoTracking()
                    .AnyAsync(d => renglones.Contains(d.Ctrcom) && d.Numero != asient);
                if (tomados)
                    return "Tiene comprobantes aplicados (otro comprobante tomó sus renglones), por ello no se puede eliminar. Primero eliminá o anulá ese comprobante.";

                // Detconxnoconxart rows with Oricon = 1 for any of these lines mean accounting
                // vouchers were applied to them.
                bool contables = await db.Detconxnoconxart.AsNoTracking()
                    .AnyAsync(c => renglones.Contains(c.Numint) && c.Oricon == 1);
                if (contables)
                    return "Tiene comprobantes contables aplicados, por ello no se puede eliminar. Primero eliminá o anulá la factura.";

                return null;
            }
            else if (tabla == TablaContables)
            {
                // Accounting branch: checks run in order (withholdings, CAE, applied by another
                // voucher, cancellation document, values reused later), then the same subset again
                // for the over-invoicing counter-voucher.
                var mov = await db.Movcontables.AsNoTracking().FirstOrDefaultAsync(m => m.Asient == asient);
                if (mov == null)
                    return "Comprobante no encontrado.";

                if (await TieneRetencionesBloqueadasAsync(db, asient, tipcom, parametros))
                    return "No se puede eliminar: el pago tiene retenciones asociadas.";

                if (!string.IsNullOrWhiteSpace(mov.Nrocae) && mov.Nrocae != "Pendiente.")
                    return $"No se puede eliminar porque tiene CAE: {mov.Nrocae}";

                string aplicadoPor = await AplicadoPorOtroAsync(db, asient);
                if (aplicadoPor != null)
                    return $"No se puede eliminar: el {aplicadoPor} está aplicado a este comprobante. Primero eliminá ese comprobante o borrale las aplicaciones.";

                string cancelatorio = await CancelatorioDeSusAplicacionesAsync(db, asient);
                if (cancelatorio != null)
                    return $"No se puede eliminar: sus aplicaciones forman parte del cancelatorio {cancelatorio}. Eliminá primero el cancelatorio.";

                // Blocks deletion when a cheque or coupon recorded in this entry was moved by a
                // later entry.
                string valorUsado = await ValorUsadoDespuesAsync(db, asient);
                if (valorUsado != null)
                    return $"No se puede eliminar: {valorUsado} ya se usó en otro comprobante después de este. Primero deshacé ese movimiento.";

                // Contra-comprobante de la sobrefacturación.
                int asiSobrefac = await BorradoContableHelper.ContraSobrefacturacionAsync(db, asient);
                var contras = await db.Movcontables.AsNoTracking()
                    .Where(m => asiSobrefac > 0 && m.Asient == asiSobrefac)
                    .Select(m => new { m.Asient, m.Compro, m.Nrocom, m.Nrocae })
                    .ToListAsync();

                // The counter-voucher is checked only for CAE, applications and cancellation
                // documents, not for withholdings or reused values.
                foreach (var contra in contras)
                {
                    string nroContra = $"{contra.Compro?.Trim()} {contra.Nrocom?.Trim()}".Trim();

                    if (!string.IsNullOrWhiteSpace(contra.Nrocae) && contra.Nrocae != "Pendiente.")
                        return $"No se puede eliminar: el contra-comprobante {nroContra} tiene CAE {contra.Nrocae?.Trim()}.";

                    string aplicadoContra = await AplicadoPorOtroAsync(db, contra.Asient);
                    if (aplicadoContra != null)
                        return $"No se puede eliminar: el contra-comprobante {nroContra} tiene aplicado el {aplicadoContra}.";

                    string cancelatorioContra = await CancelatorioDeSusAplicacionesAsync(db, contra.Asient);
                    if (cancelatorioContra != null)
                        return $"No se puede eliminar: las aplicaciones del contra-comprobante {nroContra} forman parte del " +
                               $"cancelatorio {cancelatorioContra}. Eliminá primero el cancelatorio.";
                }

                return null;
            }

            // Reached only when the normalised table matches none of the four known names.
            return "Eliminación no soportada para este tipo de comprobante.";
        }

        /// <summary>
        /// Devuelve la descripción del primer valor (cheque de terceros, cheque propio o cupón de tarjeta)
        /// de este comprobante que se movió en un asiento posterior, o null si no hay.
        /// </summary>
        private static async Task<string> ValorUsadoDespuesAsync(SabioDbContext.SabioDbContext db, int asient)
        {
            // Loads this entry's third-party cheque movements together with the cheque number;
            // each cheque then costs one more query.
            var cheques3 = await (from m in db.Movcheques3.AsNoTracking()
                                  join c in db.Cheques3.AsNoTracking() on m.Numint equals c.Numint
                                  where m.Asient == asient
                                  select new { m.Numint, m.Estado, c.Numero }).ToListAsync();
            foreach (var ch in cheques3)
            {
                // A cheque counts as used later only if a higher entry number moved it to a
                // different state. Received in entry 100 and deposited in entry 120 with another
                // state, it blocks; a later movement in the same state does not.
                bool restante = await db.Movcheques3.AsNoTracking()
                    .AnyAsync(m => m.Numint == ch.Numint && m.Estado != ch.Estado && m.Asient > asient);

                if (restante)
                    return $"el cheque de terceros Nº {ch.Numero}";
            }

            // Own cheques are matched by the Cheque and Numero pair, and any later entry counts,
            // whatever its state.
            var chequespro = await db.Movchequespro.AsNoTracking()
                .Where(m => m.Asient == asient)
                .Select(m => new { m.Cheque, m.Numero })
                .ToListAsync();

            foreach (var p in chequespro)
            {
                bool restante = await db.Movchequespro.AsNoTracking()
                    .AnyAsync(m => m.Cheque == p.Cheque && m.Numero == p.Numero && m.Asient > asient);
                if (restante)
                    return $"el cheque propio Nº {p.Numero}";
            }

            // Distinct coupon ids of this entry. The Count check skips the second query when there
            // are none and keeps an empty list out of the Contains.
            var cupones = await db.Movcupones.AsNoTracking()
                .Where(m => m.Asient == asient).Select(m => m.Numint).Distinct().ToListAsync();
            // Any later entry touching one of these coupons blocks; the message does not name
            // which coupon.
            bool cuponesOtros = cupones.Count > 0 && await db.Movcupones.AsNoTracking()
                .AnyAsync(m => cupones.Contains(m.Numint) && m.Asient > asient);
            if (cuponesOtros) return "un cupón de tarjeta de este comprobante";

            return null;
        }

        /// <summary>
        /// Un pago con retenciones no se toca cuando el parámetro <c>NOELIMPAGO</c> está activo.
        /// </summary>
        private static async Task<bool> TieneRetencionesBloqueadasAsync(SabioDbContext.SabioDbContext db, int asient,
            short tipcom, System.Collections.Generic.Dictionary<string, SabioDbContext.ParametrosModel> parametros)
        {
            // Only pagos can be blocked; every other type returns false without a database query.
            if (tipcom != TipPagos)
                return false;

            // A missing NOELIMPAGO parameter, or a null or false Boole1, disables the block.
            if (!parametros.TryGetValue("NOELIMPAGO", out var noElimPago) || !(noElimPago.Boole1 ?? false))
                return false;

            return await db.Detretenciones.AsNoTracking().AnyAsync(r => r.Asient == asient);
        }

        #endregion

        #region Permisos

        /// <summary>
        /// Valida el permiso del usuario para eliminar, anular o recuperar el comprobante.
        /// Devuelve el mensaje de error, o null si tiene permiso.
        /// </summary>
        public static async Task<string> ValidarPermisoAsync(ISistemaConfigService sistemaConfig, string alias,
            string codigoCompro, bool eliminar, bool anular)
        {
            // Delete takes priority: when eliminar is true, the anular flag is ignored. When both
            // flags are false, the recover permission is checked.
            if (eliminar)
            {
                // Either the general ELIMCOMPRO permission or the per-code one is enough. For code
                // FA the second key is "ELICOM-FA", and it is queried only when the general one is
                // missing. The code is concatenated as given, without trimming.
                if (!await sistemaConfig.TienePermisoAsync(alias, "ELIMCOMPRO") &&
                    !await sistemaConfig.TienePermisoAsync(alias, "ELICOM-" + codigoCompro))
                    return "Sin permiso para eliminar este comprobante.";
                return null;
            }

            if (anular)
            {
                if (!await sistemaConfig.TienePermisoAsync(alias, "ANULARCOMP"))
                    return "Sin permiso para anular.";
                return null;
            }

            if (!await sistemaConfig.TienePermisoAsync(alias, "RECUPECOMP"))
                return "Sin permiso para recuperar.";
            return null;
        }

        #endregion
    }
}
