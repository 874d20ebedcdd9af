/*
 * Resolves the accounting-plan description, release and unit for each article code when loading an
 * invoice. A fixed account comes from the first Autoasiento row of the voucher code, and when
 * EsCuentaImputable accepts it, it overrides per-article lookups. Otherwise each article's
 * movement type supplies an account, which is then looked up in Plan. All queries are read-only
 * with no change tracking.
 */
using Microsoft.EntityFrameworkCore;
using RalbeTia.Sdk;
using SabioAPI.Services.Domain;
using SabioDbContext;
using System.Text.Json;


namespace SabioAPI.Services.Domain
{
    public sealed partial class CargaFacturaIAService : ServiceErrorBase, ICargaFacturaIAService
    {
        /// <summary>
        /// Takes the lowest-Orden Autoasiento row for the voucher code in business unit 1 and
        /// returns its trimmed account only if EsCuentaImputable accepts it; a blank code, no row
        /// or a rejected account gives null.
        /// </summary>
        private static async Task<string?> CuentaFijaAutoasientoAsync(
    SabioDbContext.SabioDbContext db,
    string? compro,
    bool esCompras,
    CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(compro))
                return null;

            // Purchases filter on Codimp 1, anything else on Codimp 4.
            var codimp = (short)(esCompras ? 1 : 4);

            var una = await db.Autoasiento
                .AsNoTracking()
                .Where(a => a.Compro == compro && a.Unineg == 1 && a.Codimp == codimp)
                .OrderBy(a => a.Orden)
                .Select(a => new { a.Cuenta, a.Orden })
                .FirstOrDefaultAsync(ct);

            if (una == null)
                return null;

            var raw = (una.Cuenta ?? string.Empty).Trim();
            return EsCuentaImputable(raw) ? raw : null;
        }

        private static async Task<Dictionary<string, (string descplan, string release, string unineg)>> ObtenerMetadataPlanAsync(
    IReadOnlyCollection<string> codarts,
    SabioDbContext.SabioDbContext db,
    string? codigoComprobante,
    CancellationToken ct)
        {
            var meta = new Dictionary<string, (string, string, string)>(StringComparer.OrdinalIgnoreCase);
            if (codarts.Count == 0)
                return meta;

            // Example: [" A1", "a1", " "] becomes ["A1"], because blanks are dropped and
            // duplicates are compared ignoring case after trimming.
            var lista = codarts
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Select(c => c.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (lista.Count == 0)
                return meta;

            // Always queried as a purchase, whatever the caller's document type.
            var metaFija = await CuentaFijaAutoasientoAsync(db, codigoComprobante, esCompras: true, ct);

            (string descplan, string release, string unineg)? metaPlanFija = null;
            // If the fixed account has no Plan row, metaPlanFija stays null and the per-article
            // path below runs instead.
            if (metaFija is not null)
                metaPlanFija = await DescribirPlanAsync(db, metaFija, ct);

            // An article without a matching Tipomov row drops out of this join.
            var rows = await (
                from a in db.Articulos.AsNoTracking()
                join t in db.Tipomov.AsNoTracking() on a.Tipmov equals t.Numero
                where lista.Contains(a.Codigo)
                select new { a.Codigo, t.Ctaegr, t.Ctaing }
            ).ToListAsync(ct);

            var porCodart = new Dictionary<string, (string descplan, string release, string unineg)>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in rows)
            {
                var codart = (r.Codigo ?? string.Empty).Trim();
                // Only the first row per code counts, matched ignoring case.
                if (codart.Length == 0 || porCodart.ContainsKey(codart))
                    continue;

                if (metaPlanFija is not null)
                {
                    porCodart[codart] = metaPlanFija.Value;
                    continue;
                }

                // A code whose account, chosen by PrimeroImputable from Ctaegr and Ctaing, has no
                // Plan row gets no entry.
                var cuenta = PrimeroImputable(r.Ctaegr, r.Ctaing);
                var desc = await DescribirPlanAsync(db, cuenta, ct);
                if (desc is not null)
                    porCodart[codart] = desc.Value;
            }

            // With a fixed account, codes missing from Articulos or Tipomov still receive it, so
            // every requested code gets an entry.
            if (metaPlanFija is not null)
            {
                foreach (var c in lista)
                {
                    if (!porCodart.ContainsKey(c))
                        porCodart[c] = metaPlanFija.Value;
                }
            }

            return porCodart;
        }

        private static async Task<(string descplan, string release, string unineg)?> DescribirPlanAsync(
    SabioDbContext.SabioDbContext db,
    string cuenta,
    CancellationToken ct)
        {
            var p = await db.Plan.AsNoTracking()
                .Where(x => x.Cuenta == cuenta)
                .Select(x => new { x.Dens, x.Release, x.Unineg })
                .FirstOrDefaultAsync(ct);

            // Null when no Plan row has exactly this account; otherwise the first row's Dens
            // becomes descplan.
            return p == null ? null : (p.Dens, p.Release, p.Unineg);
        }
    }
}
