/*
 * Ensures that a use case exists for a voucher (comprobante), and lists vouchers whose behavior
 * string carries a given key. CreateIfMissingAsync derives the use-case code from the voucher's
 * table and code. It returns null when the use case already exists or when it was cloned from a
 * template. Otherwise it inserts a bare row and returns a message for the user.
 * ListarPorCaracteristicaAsync reads through a context opened with the JWT branch alias and
 * returns its matches sorted by code.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Configuration;
using SabioDbContext;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace SabioAPI.Services
{
    public sealed partial class ComprobantesAdminService : ServiceErrorBase, IComprobantesAdminService
    {
        private static async Task<string?> CreateIfMissingAsync(ComprobantesModel com, SabioDbContext.SabioDbContext db, CancellationToken cancellationToken = default)
        {
            var codigoUc = UsecaseCodigoForTabla(com.Tabla, com.Codigo);

            // A null return means there is nothing to report, and the existing row is left
            // untouched.
            var ucExists = await db.Usecase.AsNoTracking().AnyAsync(u => u.Codigo == codigoUc, cancellationToken);
            if (ucExists)
            {
                return null;
            }

            // The derived code must be at least seven characters long, because Substring throws on
            // shorter ones.
            var prefijo = codigoUc.Substring(0, 7);
            // Uses the seven-character prefix and the rest of the code as a voucher code. The join
            // picks use cases that belong to other vouchers of the same Tipo, and ordering by code
            // makes the chosen template deterministic.
            var template = await db.Usecase.AsNoTracking()
                .Join(
                    db.Comprobantes.AsNoTracking(),
                    u => u.Codigo.Substring(7),
                    c => c.Codigo,
                    (u, c) => new { u, c })
                .Where(x =>
                    x.u.Codigo.StartsWith(prefijo)
                    && x.u.Codigo != codigoUc
                    && x.c.Tipo == com.Tipo
                    && x.c.Codigo != com.Codigo)
                .OrderBy(x => x.u.Codigo)
                .Select(x => x.u)
                .FirstOrDefaultAsync(cancellationToken);

            if (template == null)
            {
                // The fallback takes any other use case that shares the prefix, whatever its
                // voucher type.
                template = await db.Usecase.AsNoTracking()
                    .Where(u => u.Codigo.StartsWith(prefijo) && u.Codigo != codigoUc)
                    .OrderBy(u => u.Codigo)
                    .FirstOrDefaultAsync(cancellationToken);
            }

            if (template != null)
            {
                // Only the description and label of the copy are overridden. The label falls back
                // to Descri when Titulo is null.
                var row = CloneUsecase(template, codigoUc);
                row.Descri = com.Descri;
                row.Label = com.Titulo ?? com.Descri;
                db.Usecase.Add(row);
                await db.SaveChangesAsync(cancellationToken);
                return null;
            }

            // Without a template the row gets an empty Rama, which is why the returned message
            // asks the user to place it in the menu.
            db.Usecase.Add(new UsecaseModel
            {
                Codigo = codigoUc,
                Descri = com.Descri,
                Rama = "",
                Nodo = codigoUc,
                Label = com.Titulo ?? com.Descri,
                Esnodo = false,
                Bloque = false,
                Formul = FormularioPorTabla(com.Tabla),
                Oculta = false,
            });
            await db.SaveChangesAsync(cancellationToken);
            return "Se creó el caso de uso "
                   + codigoUc
                   + " sin rama del menú: asígnele una ubicación desde Acceso para que aparezca en el árbol.";
        }

        /// <summary>
        /// Lista comprobantes cuyo comportamiento contiene la clave indicada, leídos con el alias de la sucursal del JWT (p. ej. TipoDocFactura / TipoDocNC).
        /// </summary>
        public async Task<List<ComprobantePorComportamientoDTO>> ListarPorCaracteristicaAsync(string clave, CancellationToken cancellationToken = default)
        {
            var alias = TryGetAliasFromJwt();
            // A missing alias or a blank key yields an empty list rather than an error.
            if (string.IsNullOrEmpty(alias) || string.IsNullOrWhiteSpace(clave))
            {
                return new List<ComprobantePorComportamientoDTO>();
            }

            clave = clave.Trim().ToUpperInvariant();
            await using var db = _sabioDbContextFactory.CreateDbContext(alias);
            // Contains is only a coarse database prefilter, and the exact match is decided below.
            var rows = await db.Comprobantes.AsNoTracking()
                .Where(c => c.Compor != null && c.Compor.Contains(clave))
                .Select(c => new { c.Codigo, c.Descri, c.Compor })
                .ToListAsync(cancellationToken);

            var filtrado = new List<ComprobantePorComportamientoDTO>();
            foreach (var r in rows)
            {
                // A row is kept only when LeerValorCompor returns a non-null value for the key.
                var val = LeerValorCompor(r.Compor, clave);
                if (val != null)
                {
                    filtrado.Add(new ComprobantePorComportamientoDTO
                    {
                        Codigo = r.Codigo,
                        Descri = r.Descri,
                        Valor = val,
                    });
                }
            }

            // Sorted in memory, ordinal and case-insensitive, so "a1" and "A1" sort together.
            return filtrado
                .OrderBy(r => r.Codigo, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }
}
