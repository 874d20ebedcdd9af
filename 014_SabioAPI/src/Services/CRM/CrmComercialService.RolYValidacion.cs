/*
 * Resolves the responsable filter for opportunity searches and validates an opportunity before it
 * is saved. AplicarRolAsync rewrites the filter in place by matching a user's name key to a
 * responsable. ValidarAsync checks each field against catalog tables in a fixed order, throws
 * InvalidOperationException at the first failure, and returns the checked values as DatosValidos.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;
using SabioDbContext;

namespace SabioAPI.Services.CRM
{
    public partial class CrmComercialService : ServiceErrorBase, ICrmComercialService
    {
        /// <summary>
        /// A negative Responsable encodes a user number, so -7 means user 7. That user's name is
        /// matched against the responsables, and the filter gets the matching responsable's number,
        /// or SinResponsable when no name key matches.
        /// </summary>
        private static async Task AplicarRolAsync(
            CrmOportunidadesFiltroDTO f, SabioDbContext.SabioDbContext db, CancellationToken ct)
        {
            // Null, zero, positive values and negatives whose magnitude exceeds SinResponsable
            // leave the filter unchanged, and this bound check comes before the cast to short.
            if (f.Responsable is not < 0 || -f.Responsable.Value > CrmOportunidadesFiltroDTO.SinResponsable) return;

            var numeroUsuario = (short)(-f.Responsable.Value);
            var nombreUsuario = await db.Usuarios.AsNoTracking()
                .Where(u => u.Numero == numeroUsuario).Select(u => u.Nombre)
                .FirstOrDefaultAsync(ct);

            var clave = ClaveNombre(nombreUsuario);
            var responsables = await db.Responsables_Relaciones.AsNoTracking()
                .Select(r => new { r.Numero, r.Nombre })
                .ToListAsync(ct);
            // The responsables are compared in memory through ClaveNombre. An empty key, such as
            // one from an unknown user, skips matching so it cannot pair with a responsable whose
            // key is also empty.
            var encontrado = clave.Length > 0
                ? responsables.FirstOrDefault(r => ClaveNombre(r.Nombre) == clave) : null;

            f.Responsable = encontrado?.Numero ?? CrmOportunidadesFiltroDTO.SinResponsable;
        }

        private static async Task<DatosValidos> ValidarAsync(
            SabioDbContext.SabioDbContext db, CrmOportunidadGuardarDTO dto,
            short? responsableActual, CancellationToken ct)
        {
            // Each id is checked to lie in 1..SinResponsable before its cast to short.
            if (dto.Tipo is <= 0 or > CrmOportunidadesFiltroDTO.SinResponsable)
                throw new InvalidOperationException("Elegí el tipo de relación.");
            var tipo = (short)dto.Tipo;
            var tipoExiste = await db.Tipo_Relaciones.AsNoTracking()
                .AnyAsync(t => t.Numero == tipo, ct);
            if (!tipoExiste)
                throw new InvalidOperationException($"No existe el tipo de relación {dto.Tipo}.");

            if (dto.Cuenta <= 0)
                throw new InvalidOperationException("Elegí la cuenta.");
            var cuentaExiste = await db.Cuentas.AsNoTracking()
                .AnyAsync(c => c.Numint == dto.Cuenta, ct);
            if (!cuentaExiste)
                throw new InvalidOperationException($"No existe la cuenta {dto.Cuenta}.");

            var estado = await ValidarEstadoAsync(db, dto.Estado, ct);

            if (dto.Responsable is <= 0 or > CrmOportunidadesFiltroDTO.SinResponsable)
                throw new InvalidOperationException("Elegí el responsable.");
            var responsable = (short)dto.Responsable;
            var respCat = await db.Responsables_Relaciones.AsNoTracking()
                .Where(r => r.Numero == responsable)
                .Select(r => new { r.Deshab }).FirstOrDefaultAsync(ct)
                ?? throw new InvalidOperationException($"No existe el responsable {dto.Responsable}.");
            // A disabled responsable passes only when it equals responsableActual, so a null
            // responsableActual rejects every disabled one.
            if (respCat.Deshab > 0 && responsableActual != responsable)
                throw new InvalidOperationException("El responsable está deshabilitado: elegí otro.");

            if (dto.Motivo is <= 0 or > CrmOportunidadesFiltroDTO.SinResponsable)
                throw new InvalidOperationException("Elegí el motivo.");
            var motivo = (short)dto.Motivo;
            var motivoExiste = await db.Motivos.AsNoTracking()
                .AnyAsync(m => m.Numero == motivo, ct);
            if (!motivoExiste)
                throw new InvalidOperationException($"No existe el motivo {dto.Motivo}.");

            // Problema must be non-empty after Texto, while Solucion is passed on even when empty.
            var problema = Texto(dto.Problema);
            if (string.IsNullOrEmpty(problema))
                throw new InvalidOperationException("Completá el problema / necesidad.");

            return new DatosValidos(tipo, estado, responsable, motivo, problema, Texto(dto.Solucion));
        }
    }
}
