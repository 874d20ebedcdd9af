/*
 * Builds the detail DTO for a quick account creation from the request, the name, VAT regime, ID
 * type and CUIT passed in by the caller, and lookups against the database. Every table read uses
 * AsNoTracking, and the DTO is only returned, not saved. When the request has no usable locality
 * or postal code, values from the company with the lowest number are used. Most reference fields
 * go through ValorOPrimeroAsync together with the numbers of their table.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Helpers;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Cuentas.ABM;

namespace SabioAPI.Services
{
    // parte de CuentasService: armado del detalle ABM para el alta rápida
    public partial class CuentasService : ServiceErrorBase, ICuentasService
    {
        /// <summary>
        /// All lookups run one after another on the db context passed in. The alias is only used
        /// for the MODILIMITE permission check.
        /// </summary>
        private async Task<CuentaABMDetalleDTO> ConstruirDetalleAltaRapidaAsync(
            CuentaAltaRapidaRequestDTO r,
            SabioDbContext.SabioDbContext db,
            string alias,
            string nombre,
            short regiva,
            short identi,
            string cuit)
        {
            // 1) Parámetros ABM del tipo (categoría por defecto y numeradores)
            var (tipo, num1Max, num2Max) = await ParametrosAbmDelTipoAsync(db, r.Tipo);
            // The numerators stay int? until the DTO is built, where they are narrowed to short?.
            // A null maximum stays null.
            int? numer1 = num1Max, numer2 = num2Max;

            // 2) Empresa (primera por número): Locali/Codpos de fallback
            var empresa = await db.Empresas.AsNoTracking()
                            .OrderBy(e => e.Numero)
                            .Select(e => new { e.Locali, e.Codpos })
                            .FirstOrDefaultAsync();

            // A request locality counts only if it is positive and exists in Localidades. A Locali
            // of 0 skips the query entirely.
            bool localiValida = r.Locali > 0 &&
                await db.Localidades.AsNoTracking().AnyAsync(l => l.Numero == r.Locali);
            // Example: Locali 57 not found falls back to the first company's locality, or to 0
            // when there are no companies.
            int locali = localiValida ? r.Locali : (empresa?.Locali ?? 0);

            // 3) CodPos: prioridad CODPOS explícito (CuentaAltaRapidaRequestDTO) >
            //    Localidades.Codpos del Locali resuelto > fallback Empresas.Codpos.
            string? codpos = !string.IsNullOrWhiteSpace(r.CodPos)
                ? r.CodPos.Trim()
                : (await db.Localidades.AsNoTracking()
                      .Where(l => l.Numero == locali)
                      .Select(l => l.Codpos)
                      .FirstOrDefaultAsync()
                   ?? empresa?.Codpos);

            // 4) Resolver FKs con fallback
            short catego = await ValorOPrimeroAsync(r.Catego > 0 ? r.Catego : tipo,
                                    db.Categorias.AsNoTracking().Select(x => x.Numero));
            // Unlike Catego, which uses the type's default category when not positive, Zona and
            // the following fields are passed exactly as the request sent them.
            short zona = await ValorOPrimeroAsync(r.Zona,
                                    db.Zonas.AsNoTracking().Select(x => x.Numero));
            short activi = await ValorOPrimeroAsync(r.Activi,
                                    db.Actividades.AsNoTracking().Select(x => x.Numero));
            short regIbr = await ValorOPrimeroAsync(r.RegIbr,
                                    db.Regibr.AsNoTracking().Select(x => x.Numero));
            short regGan = await ValorOPrimeroAsync(r.RegGan,
                                    db.Reggan.AsNoTracking().Select(x => x.Numero));
            short conGan = await ValorOPrimeroAsync(r.ConGan,
                                    db.Congan.AsNoTracking().Select(x => x.Numero));
            short vended = await ValorOPrimeroAsync(r.Vended,
                                    db.Vendedores.AsNoTracking().Select(x => x.Numero));
            // The request carries no currency, so the literal 0 is passed as the requested value.
            short moneda = await ValorOPrimeroAsync((short)0,
                                    db.Monedas.AsNoTracking().Select(x => x.Numero));

            // Chooses the request aliquot if it is positive and exists, otherwise number 1 if
            // present, otherwise the lowest number, or 0 for an empty table. Example: AliIbr 5
            // with rows {3, 7} gives 3.
            int aliIbr = (r.AliIbr > 0 &&
                await db.Alicuotas_Ibr.AsNoTracking().AnyAsync(a => a.Numero == r.AliIbr))
                ? r.AliIbr
                : (await db.Alicuotas_Ibr.AsNoTracking().AnyAsync(a => a.Numero == 1)
                    ? 1
                    : (await db.Alicuotas_Ibr.AsNoTracking().OrderBy(a => a.Numero).Select(a => a.Numero).FirstOrDefaultAsync()));

            // 5) LimCta: si no trae valor o el operador no tiene MODILIMITE → 0
            decimal? limCta = (r.LimCta is > 0 && await _sistemaConfigService.TienePermisoAsync(alias, "MODILIMITE"))
                ? r.LimCta
                : 0m;

            // Fields not taken from the request are fixed here: the account starts disabled, the
            // high date is today, the birth date is set 18 years back, and CUENTA is a constant
            // string.
            return new CuentaABMDetalleDTO
            {
                TIPO   = r.Tipo,
                NOMBRE = nombre,
                DENOMI = Norm(r.Denomi, 100),
                CATEGO = catego,
                ACTIVI = activi,
                DOMICI = Norm(r.Domici, 100),
                ZONA   = zona,
                LOCALI = locali,
                CODPOS = Norm(codpos, 10),
                TELEFO = Norm(r.Telefo, 40),
                MOVIL  = Norm(r.Movil, 40),
                MAIL   = Norm(r.Mail, 250),
                REGIVA = regiva,
                IDENTI = identi,
                CUIT   = cuit,
                INGBRU = Norm(r.IngBru, 20),
                REGIBR = regIbr,
                ALIIBR = aliIbr,
                CONGAN = conGan,
                REGGAN = regGan,
                FECALT = DateTime.Today,
                FECNAC = DateTime.Today.AddYears(-18),
                CUENTA = "100000000000",
                LIMCTA = limCta,
                HABILI = false,
                MONEDA = moneda,
                VENDED = vended,
                PERMISO = -101,
                NUMER1  = (short?)numer1,
                NUMER2  = (short?)numer2,
                OBSERV = Norm(r.Observ, 1024),
            };
        }
    }
}
