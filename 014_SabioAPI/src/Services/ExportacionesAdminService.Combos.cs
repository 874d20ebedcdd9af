/*
 * Builds option lists for the account and accounting-entry selection combos, and finds export
 * numbers whose detail SQL matches a search text. Each combo method composes an EF Core query in
 * steps: an optional filter, then either an exact key lookup or a free-text search, then ordering,
 * a row limit and a projection to a few columns, before building SelectOption labels in memory.
 * The two combo methods use a context supplied by the caller, while BuscarEnSqlAsync creates and
 * disposes its own.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia;
using SabioDbContext;

namespace SabioAPI.Services {
    public partial class ExportacionesAdminService : IExportacionesAdminService {

        /// <summary>Opciones para el combo de cuentas, filtradas según la plantilla.</summary>
        /// <remarks>Con plantilla cliente o proveedor filtra por tipo de cuenta deudora o no;
        /// la etiqueta lleva el número de cuenta entre paréntesis</remarks>
        public async Task<List<SelectOption>> CuentasParaExportar(SabioDbContext.SabioDbContext db, string? texto, string? clave, string? plantilla, int tope) {
            IQueryable<SabioDbContext.CuentasModel> query = db.Cuentas.AsNoTracking();

            // The template filter applies only when no key is given, so a key lookup can return an
            // account of any type.
            if (clave is null && string.Equals(plantilla, "cliente", StringComparison.OrdinalIgnoreCase)) {
                query = query.Where(c => db.Tipocuenta.Any(t => t.Numero == c.Tipo && t.Esdeud == true));
            } else if (clave is null && string.Equals(plantilla, "proveedor", StringComparison.OrdinalIgnoreCase)) {
                query = query.Where(c => db.Tipocuenta.Any(t => t.Numero == c.Tipo && t.Esdeud != true));
            }

            if (clave is not null) {
                // A key that does not parse as an integer gives an always-empty query instead of
                // an error; "12" matches Numint 12, "abc" returns nothing.
                query = int.TryParse(clave, out int numint) ? query.Where(c => c.Numint == numint) : query.Where(_ => false);
            } else if (texto.Length > 0) {
                // Numeric text also matches the account number exactly, so "305" finds Numero 305
                // plus names or CUITs containing "305". The name is upper-cased and compared
                // against texto exactly as passed in.
                query = int.TryParse(texto, out int nro) ? query.Where(c => c.Numero == nro || c.Nombre.ToUpper().Contains(texto) || (c.Cuit != null && c.Cuit.Contains(texto))) : query.Where(c => c.Nombre.ToUpper().Contains(texto) || (c.Cuit != null && c.Cuit.Contains(texto)));
            }

            // Only three columns are read from the database; trimming and the "NAME (305)" label
            // are built after ToListAsync.
            var lista = await query.OrderBy(c => c.Nombre).Take(tope).Select(c => new { c.Numint, c.Numero, c.Nombre }).ToListAsync();
            return lista.Select(c => new SelectOption(c.Numint.ToString(), $"{c.Nombre.Trim()} ({c.Numero})")).ToList();
        }

        /// <summary>Números de exportación cuyo SQL de detalle coincide con el texto buscado.</summary>
        public async Task<List<int>> BuscarEnSqlAsync(string texto) {
            string buscado = (texto ?? string.Empty).Trim();
            if (buscado.Length == 0) return new List<int>();
            using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(GetAlias());
            // Every non-null detail SQL is loaded, and RCompatible filters the rows in memory.
            // Distinct collapses exports that have several matching detail rows.
            var sqls = await db.Detexportaciones.AsNoTracking().Where(d => d.Sql != null).Select(d => new { d.Numexp, d.Sql }).ToListAsync();
            return sqls.Where(c => RCompatible(c.Sql, buscado)).Select(c => c.Numexp).Distinct().ToList();
        }

        /// <summary>Opciones para el combo: movimientos no anulados, opcionalmente solo recibos.</summary>
        public async Task<List<SelectOption>> MovimientosParaExportar(string? texto, SabioDbContext.SabioDbContext db, bool soloRecibos, string? clave) {
            IQueryable<SabioDbContext.MovcontablesModel> query = db.Movcontables.AsNoTracking().Where(m => m.Fecanu == null);
            if (soloRecibos) {
                // The receipt codes stay a subquery, so Contains is part of the same database
                // query.
                IQueryable<string> recibos = db.Comprobantes.AsNoTracking().Where(c => c.Tipo == 4).Select(c => c.Codigo);
                query = query.Where(m => recibos.Contains(m.Compro));
            }

            if (clave is not null) {
                // As with accounts, a non-integer key yields an empty result.
                query = int.TryParse(clave, out int asiento) ? query.Where(m => m.Asient == asiento) : query.Where(_ => false);
            } else if (texto.Length > 0) {
                query = int.TryParse(texto, out int asi) ? query.Where(m => m.Asient == asi || m.Nrocom.Contains(texto)) : query.Where(m => m.Compro.ToUpper().Contains(texto) || m.Nrocom.Contains(texto) || (m.Observ != null && m.Observ.ToUpper().Contains(texto)));
            }

            // Newest entries come first, capped by TopeBuscador rather than by a parameter.
            var lista = await query.OrderByDescending(m => m.Asient).Take(TopeBuscador).Select(m => new { m.Asient, m.Compro, m.Nrocom, m.Observ }).ToListAsync();
            return lista.Select(m => {
                int asiento = m.Asient;
                string valor = asiento.ToString();
                // The final Trim drops the trailing space left when Observ is null.
                return new SelectOption(valor, $"{m.Compro.Trim()} {NroComprobante(m.Nrocom)} {m.Observ?.Trim()}".Trim());
            }).ToList();
        }
    }
}
