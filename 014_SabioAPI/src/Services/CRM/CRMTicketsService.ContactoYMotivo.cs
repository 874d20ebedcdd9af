using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;
using QuataTia;
using SabioDbContext;

namespace SabioAPI.Services.CRM
{
    public partial class CRMTicketsService : ICRMTicketsService
    {
        /// <summary>Cuenta y contacto de la relación de una cuenta. Sin relación, la crea con la cuenta como su propio contacto y el rol por defecto.</summary>
        public static async Task<(int cuentaId, int contactoId)> ResolverAsync(SabioDbContext.SabioDbContext db, int cuentaId)
        {
            // The match is on either column, so an account already linked as someone's contact
            // reuses that link instead of getting a second row.
            var relacion = await db.Crm_Contactos.Where(c => c.Cuenta == cuentaId || c.Contacto == cuentaId).Select(c => new { c.Cuenta, c.Contacto }).FirstOrDefaultAsync();
            if (relacion != null)
            {
                return (relacion.Cuenta, relacion.Contacto);
            }
            var rol = await RolPorDefectoAsync(db);
            // If no role is marked default, the role stored is the int default, zero.
            db.Crm_Contactos.Add(new SabioDbContext.Crm_ContactosModel { Cuenta = cuentaId, Contacto = cuentaId, Rol = rol });
            await db.SaveChangesAsync();
            return (cuentaId, cuentaId);
        }
        /// <summary>Motivo y tipo de relación de un ticket según su clasificación: el motivo sugerido con su tipo. Sin él, el motivo sin asignar y el tipo de soporte, o el que nombre "venta" si la clasificación o el origen lo indican.</summary>
        public async Task<(int tipoRelacion, int motivo)> TipoYMotivoDeChatAsync(SabioDbContext.SabioDbContext db, QuataTia.DTOs.CRM.CrmTriageDTO? clasificacion, string origen)
        {
            // A suggested reason only counts when its row exists with a positive relationship
            // type; otherwise the fallback below runs.
            if (clasificacion?.MotivoNumero is int sugerido && await db.Crm_Motivos.AsNoTracking().Where(m => m.Numero == sugerido).Select(m => m.Tiporelacion).FirstOrDefaultAsync() is int tipo && tipo > 0)
            {
                return (tipo, sugerido);
            }
            await AsegurarBaseDelCrmAsync(db);
            var tipos = await db.Crm_Tipo_Relaciones.AsNoTracking().Select(t => new { t.Numero, t.Nombre }).ToListAsync();
            // Prefers the lowest-numbered type whose name contains "soporte"; failing that, 2 when
            // the table is empty or type 2 is not a sales type, else the lowest number.
            var tipoRelacion = tipos.Where(t => (t.Nombre ?? "").Contains("soporte", StringComparison.OrdinalIgnoreCase)).OrderBy(t => t.Numero).Select(t => (int?)t.Numero).FirstOrDefault()
                ?? (tipos.Count == 0 ? 2 : tipos.Any(t => t.Numero == 2 && !CrmVenta.EsTipoVentas(t.Nombre)) ? 2 : tipos.Min(t => t.Numero));
            // With no classification, any non-blank origin counts as a sale; the override applies
            // only when a type named with "venta" exists.
            if ((clasificacion?.EsVenta ?? !string.IsNullOrWhiteSpace(origen)) && tipos.Where(t => (t.Nombre ?? "").Contains("venta", StringComparison.OrdinalIgnoreCase)).OrderBy(t => t.Numero).Select(t => t.Numero).FirstOrDefault() is int venta && venta > 0)
            {
                tipoRelacion = venta;
            }
            // The unassigned reason is tied to the chosen relationship type, so the override must
            // happen before this call.
            return (tipoRelacion, await AsegurarMotivoSinAsignarAsync(db, tipoRelacion));
        }
    }
}
