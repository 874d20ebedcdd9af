/*
 * Builds a cart line for the delivery service article and resolves the ledger account for an
 * automatic-entry line. The freight line reads the article's weight and location, takes its
 * replacement cost from base price data net of the discount, and copies pricing settings from the
 * first cart line. The account lookup tries the voucher's automatic-entry rows first, then the
 * movement type's income and expense accounts. It then adds the chosen code's chart-of-accounts
 * description and type name. Both methods query without change tracking and only read data.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.ComprobantesNoCon;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    public partial class ComprobantesNoContablesService
    {
        private async Task<LineaCarritoConArticuloDTO> ConstruirRenglonFleteServicioTelefonoAsync(
            SabioDbContext.SabioDbContext db,
            EntregaCarritoDTO entrega,
            LineaArticuloDTO primerRenglon)
        {
            var codigo = entrega.ArticuloFlete;

            // FirstAsync throws when no article has this code, so the freight article code must
            // exist.
            var artFlete = await db.Articulos
                .AsNoTracking()
                .Where(a => a.Codigo == codigo)
                .Select(a => new { a.Peso, a.Ubicac })
                .FirstAsync();

            var datosFlete = await _preciosService.ObtenerDatosBasePreciosAsync(db, new List<string> { codigo });

            // If the price data lacks the code, df stays null and the replacement cost falls to 0.
            datosFlete.TryGetValue(codigo, out var df);

            // Example: Cosrep 100 with Bonifi 10 gives 100 × (1 − 0.10) = 90, rounded to four
            // decimals.
            var costoReposicion = Math.Round((df?.Cosrep ?? 0m) * (1 - ((df?.Bonifi ?? 0m) / 100m)), 4);

            // The unit price is the net freight when the first line discriminates VAT, and the
            // gross cost otherwise. The final price and subtotal always use the gross cost, with
            // quantity 1.
            return new LineaCarritoConArticuloDTO
            {
                Articulo = new LineaArticuloDTO
                {
                    CodigoArticulo = codigo,
                    Descripcion = "Servicio de entrega",
                    Peso = artFlete.Peso ?? 0,
                    PrecioUnitario = primerRenglon.DiscriminaIVA
                        ? entrega.NetoFlete
                        : entrega.CostoFlete,
                    PrecioFinal = entrega.CostoFlete,
                    CostoReposicion = costoReposicion,
                    PorcentajeIVA = entrega.AlicuotaFlete,
                    Ubicacion = artFlete.Ubicac,
                    ListaPreciosUsada = primerRenglon.ListaPreciosUsada,
                    DiscriminaIVA = primerRenglon.DiscriminaIVA
                },
                Cantidad = 1,
                Subtotal = entrega.CostoFlete,
                Fecha = DateTime.Now
            };
        }

        private static async Task<(string codigoCta, string descripcion, string tipoDescripcion)?>
            ObtenerCuentaRenglonAutoasientoAsync(
                SabioDbContext.SabioDbContext db,
                string codigoComprobante,
                short tipmov,
                bool esCompras)
        {
            // Purchases filter automatic-entry rows by tax code 1 and sales by tax code 4.
            short codimp = (short)(esCompras ? 1 : 4);
            string? codigoCta = null;

            if (!string.IsNullOrWhiteSpace(codigoComprobante))
            {
                // The row with the lowest Orden for business unit 1 is taken. Its account is kept
                // only if it passes the local plan check.
                var renglonAutoasiento = await db.Autoasiento
                    .AsNoTracking()
                    .Where(a =>
                        a.Compro == codigoComprobante &&
                        a.Unineg == 1 &&
                        a.Codimp == codimp)
                    .OrderBy(a => a.Orden)
                    .Select(a => new { a.Cuenta, a.Orden })
                    .FirstOrDefaultAsync();

                var cuentaAutoasiento = renglonAutoasiento?.Cuenta?.Trim();

                if (EsCuentaImputablePlanLocal(cuentaAutoasiento))
                    codigoCta = cuentaAutoasiento;
            }

            if (string.IsNullOrWhiteSpace(codigoCta))
            {
                var movimiento = await db.Tipomov
                    .AsNoTracking()
                    .Where(t => t.Numero == (int)tipmov)
                    .Select(t => new
                    {
                        Ctaegr = t.Ctaegr,
                        Ctaing = t.Ctaing
                    })
                    .FirstOrDefaultAsync();

                // Sales prefer the income account and purchases the expense account. The other one
                // is the fallback.
                var ctaPrincipal = !esCompras ? movimiento?.Ctaing : movimiento?.Ctaegr;
                var ctaAlterna = !esCompras ? movimiento?.Ctaegr : movimiento?.Ctaing;

                // Accounts that pass the imputable check win. If neither passes, the principal
                // account is still used, then the alternate, without the check.
                codigoCta =
                    (EsCuentaImputablePlanLocal(ctaPrincipal) ? ctaPrincipal?.Trim() : null)
                    ?? (EsCuentaImputablePlanLocal(ctaAlterna) ? ctaAlterna?.Trim() : null)
                    ?? ctaPrincipal?.Trim()
                    ?? ctaAlterna?.Trim();
            }

            // Returns null when neither the automatic-entry rows nor the movement type give an
            // account.
            if (string.IsNullOrWhiteSpace(codigoCta))
                return null;

            var cuentaPlan = await db.Plancuentas
                .AsNoTracking()
                .Join(
                    db.Tipoplancuenta.AsNoTracking(),
                    p => p.Tipcue,
                    tip => tip.Numero,
                    (p, tip) => new { p, tip }
                )
                .Where(x => x.p.Cuenta == codigoCta)
                .Select(x => new
                {
                    Cuenta = x.p.Cuenta,
                    Descri = x.p.Descri,
                    TipoNombre = x.tip.Nombre
                })
                .FirstOrDefaultAsync();

            if (cuentaPlan is not null)
                return (
                    cuentaPlan.Cuenta.Trim(),
                    cuentaPlan.Descri ?? string.Empty,
                    cuentaPlan.TipoNombre ?? string.Empty
                );

            // When the code has no chart entry joined to a plan type, the bare code is returned
            // with an empty description and type.
            return (codigoCta, string.Empty, string.Empty);
        }
    }
}
