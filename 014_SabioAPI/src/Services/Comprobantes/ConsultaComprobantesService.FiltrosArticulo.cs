using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;
using SabioAPI.Interfaces;
using SabioAPI.Services.Liquidaciones;
using SabioDbContext;

namespace SabioAPI.Services.Comprobantes
{
    public partial class ConsultaComprobantesService : IConsultaComprobantesService
    {
        /// <summary>
        /// Keeps the vouchers with an item line of the article (EXISTS over the accounting and
        /// non-accounting item lines); an empty article leaves the query as is.
        /// </summary>
        private static IQueryable<V_Comprobantes_BaseModel> AplicarFiltroArticulo(
            SabioDbContext.SabioDbContext db, IQueryable<V_Comprobantes_BaseModel> q, string? articulo)
        {
            if (string.IsNullOrWhiteSpace(articulo)) return q;
            var art = articulo.Trim();
            return q.Where(v => db.Detmovcontables.Any(d => d.Asient == v.Asient && d.Codart == art)
                             || db.Detmovnoconart.Any(d => d.Numero == v.Asient && d.Codart == art));
        }

        /// <summary>
        /// Keeps the vouchers with an item line of the dispatch number; an empty number leaves the
        /// query as is.
        /// </summary>
        private static IQueryable<V_Comprobantes_BaseModel> AplicarFiltroNumDespacho(
            SabioDbContext.SabioDbContext db, IQueryable<V_Comprobantes_BaseModel> q, string? numDespacho)
        {
            if (string.IsNullOrWhiteSpace(numDespacho)) return q;
            var nro = numDespacho.Trim();
            return q.Where(v => db.Detmovcontables.Any(d => d.Asient == v.Asient && d.Nrodes == nro)
                             || db.Detmovnoconart.Any(d => d.Numero == v.Asient && d.Nrodes == nro));
        }

        /// <summary>
        /// Header filter of a detail request: the same single-value keys as its line filter, with
        /// the registration left unchosen so ResolverRegistracionAsync applies CONTAPRESU.
        /// </summary>
        private static ConsultaComprobantesFiltrosDTO BuildFiltrosCabeceraDesdeDetalle(ComprobanteDetalleRequestDTO request) => new()
        {
            NumeroCtacteDesde = request.Ctacte,
            NumeroCtacteHasta = request.Ctacte,
            NumeroRegistroDesde = request.Aplica,
            NumeroRegistroHasta = request.Aplica,
            EjercicioIdDesde = request.EjercicioId,
            EjercicioIdHasta = request.EjercicioId,
            Registracion = -1
        };

        /// <summary>
        /// Voucher codes of the settlement use cases (forms frmLiquiConsig / frmLiquiNoConsig):
        /// Compro1 and Compro2 of each, trimmed.
        /// </summary>
        private static async Task<HashSet<string>> CargarCodigosLiquidacionAsync(SabioDbContext.SabioDbContext db)
        {
            var casos = await db.Usecase.AsNoTracking()
                .Where(u => u.Formul != null)
                .Select(u => new { u.Codigo, u.Formul, u.Parame })
                .ToListAsync();
            return casos
                .Where(u => string.Equals(u.Formul.Trim(), LiquiCasoDeUso.FormConsig, StringComparison.OrdinalIgnoreCase)
                         || string.Equals(u.Formul.Trim(), LiquiCasoDeUso.FormNoConsig, StringComparison.OrdinalIgnoreCase))
                .Select(u => LiquiCasoDeUso.Desde(u.Codigo.Trim(), u.Formul.Trim(), u.Parame))
                .SelectMany(c => new[] { c.Compro1, c.Compro2 })
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Select(c => c.Trim())
                .ToHashSet();
        }
    }
}
