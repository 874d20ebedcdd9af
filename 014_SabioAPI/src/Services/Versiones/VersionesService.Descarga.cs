/*
 * Serves an attachment of a version for download and looks up descriptions for coded groups
 * against the live database. The download gets the database alias, opens a context for it, and
 * reads the attachment only when the version number passes the visibility filter for the current
 * view. Descriptions go into one dictionary keyed by table and key: articles, accounts and sellers
 * come from bulk queries, and any group still missing is resolved one by one through its table's
 * entity.
 */
using SabioAPI.Helpers;
using SabioAPI.Interfaces;
using SabioDbContext;
using Microsoft.EntityFrameworkCore;
using System.Globalization;

namespace SabioAPI.Services.Versiones
{
    public sealed partial class VersionesService : ServiceErrorBase, IVersionesService
    {
        /// <summary>
        /// Un archivo adjunto de una versión visible (en VERSIONES_ARC), con su nombre y su
        /// tipo de contenido, para servirlo en la descarga.
        /// </summary>
        public async Task<(string Nombre, string Mime, byte[] Bytes)?> DescargarAsync(int numero, short orden, CancellationToken cancellationToken = default)
        {
            var alias = Alias();
            // With no alias there is no database to open, so the download yields nothing.
            if (string.IsNullOrEmpty(alias))
            {
                return null;
            }

            await using var db = _dbFactory.CreateDbContext(alias);
            var v = await VistaAsync(alias);
            // The visibility check runs first; a version hidden from this view yields null even if
            // an attachment with that number and order exists.
            var a = await Visibles(db.Versiones.AsNoTracking(), v).AnyAsync(x => x.Numero == numero, cancellationToken)
                ? await db.Versiones_Arc.AsNoTracking()
                    .Where(x => x.Numver == numero && x.Orden == orden)
                    .Select(x => new { x.Nombre, x.Tipo, x.Data })
                    .FirstOrDefaultAsync(cancellationToken)
                : null;
            // A missing row, null data or zero-length data all mean no download; a null name falls
            // back to "archivo".
            return a?.Data == null || a.Data.Length == 0
                ? null
                : ((a.Nombre ?? "archivo").Trim(), TipoContenido(a.Tipo, a.Nombre), a.Data);
        }

        /// <summary>
        /// Descripción de cada codificado de un grupo, contra la base viva. Los artículos y las
        /// cuentas se buscan por su clave en lotes de TopeListado; los vendedores, de una vez.
        /// </summary>
        private async Task<Dictionary<(string Tabla, string Clave), string>> ResolverDescripcionesAsync(List<VersionesService.Grupo> grupos, SabioDbContext.SabioDbContext db, CancellationToken ct)
        {
            var desc = new Dictionary<(string Tabla, string Clave), string>();

            var articulos = grupos.Where(g => g.Tabla == "ARTICULOS").Select(g => g.Clave).Distinct().ToList();
            // Batching keeps each IN list at TopeListado keys; for example, 1,200 keys with a
            // batch size of 500 give three queries of 500, 500 and 200.
            for (var i = 0; i < articulos.Count; i += TopeListado)
            {
                var lote = articulos.Skip(i).Take(TopeListado).ToList();
                foreach (var a in await db.Articulos.AsNoTracking().Where(a => lote.Contains(a.Codigo)).Select(a => new { a.Codigo, a.Descri }).ToListAsync(ct))
                {
                    desc[("ARTICULOS", a.Codigo.Trim())] = (a.Descri ?? "").Trim();
                }
            }

            // Keys that do not parse as an int, or parse to zero or less, are dropped here and are
            // left to the per-group lookup below.
            var cuentas = grupos.Where(g => g.Tabla == "CUENTAS").Select(g => int.TryParse(g.Clave, out var n) ? n : 0).Where(n => n > 0).Distinct().ToList();
            for (var i = 0; i < cuentas.Count; i += TopeListado)
            {
                var lote = cuentas.Skip(i).Take(TopeListado).ToList();
                foreach (var c in await db.Cuentas.AsNoTracking().Where(c => lote.Contains(c.Numint)).Select(c => new { c.Numint, c.Nombre }).ToListAsync(ct))
                {
                    // The key is rebuilt from the number in invariant form, so a group key such as
                    // "007" does not match "7" here.
                    desc[("CUENTAS", c.Numint.ToString(CultureInfo.InvariantCulture))] = (c.Nombre ?? "").Trim();
                }
            }

            // Seller keys go in a single query without batching.
            var vendedores = grupos.Where(g => g.Tabla == "VENDEDORES").Select(g => short.TryParse(g.Clave, out var n) ? n : (short)0).Where(n => n > 0).Distinct().ToList();
            if (vendedores.Count > 0)
            {
                foreach (var v in await db.Vendedores.AsNoTracking().Where(v => vendedores.Contains(v.Numero)).Select(v => new { v.Numero, v.Nombre }).ToListAsync(ct))
                {
                    desc[("VENDEDORES", v.Numero.ToString(CultureInfo.InvariantCulture))] = (v.Nombre ?? "").Trim();
                }
            }

            // El resto, por la tabla de cada grupo.
            foreach (var g in grupos)
            {
                // Only groups the bulk queries did not fill reach the per-table lookup, which
                // avoids a query per article, account or seller.
                if (!desc.ContainsKey((g.Tabla, g.Clave)))
                {
                    var d = Descripcion(VersionesModelo.Entidad(db, g.Tabla), g);
                    // A null description leaves the group out, so callers must handle a missing
                    // key.
                    if (d != null)
                    {
                        desc[(g.Tabla, g.Clave)] = d;
                    }
                }
            }
            return desc;
        }
    }
}
