using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces.CRM;

namespace SabioAPI.Services.CRM
{
    public partial class CRMTicketsService : ICRMTicketsService
    {
        private static readonly FileExtensionContentTypeProvider TiposMime = new();

        /// <summary>Números de los estados que, según la configuración de la cuenta, cierran un ticket.</summary>
        private static async Task<List<int>> ObtenerEstadosCerradosAsync(SabioDbContext.SabioDbContext db, string? alias)
        {
            var estados = await db.Crm_Estados.AsNoTracking()
                .Select(e => new { e.Numero, e.Nombre }).ToListAsync();
            return estados.Where(e => CrmServicioConfig.EsCierre(alias, e.Numero, e.Nombre))
                .Select(e => e.Numero).ToList();
        }

        /// <summary>Los tickets más nuevos (por número), hasta <paramref name="cantidad"/>, para el tablero.</summary>
        private Task<List<QuataTia.DTOs.CRM.TicketResumenDTO>> ObtenerTicketsRecientesInternoAsync(SabioDbContext.SabioDbContext db, int cantidad)
            => ObtenerTodosInternoAsync(db, ObtenerAgenteIAId(),
                db.Crm_Relaciones.AsNoTracking().OrderByDescending(r => r.Numero).Take(cantidad));

        /// <summary>El estado actual del ticket, para el movimiento nuevo; 0 si no está.</summary>
        private static async Task<int> ResolverEstadoMovimientoAsync(SabioDbContext.SabioDbContext db, int ticketNumero)
            => await db.Crm_Relaciones.AsNoTracking().Where(r => r.Numero == ticketNumero)
                .Select(r => r.Estado).FirstOrDefaultAsync();

        /// <summary>El número de CRM_TIPOMEDIA con ese nombre (sin distinguir mayúsculas); 1 (texto) si no está.</summary>
        private static async Task<int> ResolverTipomediaAsync(SabioDbContext.SabioDbContext db, string? tipomediaNombre)
        {
            if (string.IsNullOrWhiteSpace(tipomediaNombre))
                return 1;
            var nombre = tipomediaNombre.Trim().ToUpper();
            var numero = await db.Crm_Tipomedia.AsNoTracking()
                .Where(t => t.Nombre != null && t.Nombre.Trim().ToUpper() == nombre)
                .Select(t => (int?)t.Numero).FirstOrDefaultAsync();
            return numero ?? 1;
        }

        /// <summary>El canal con que se abrió el ticket.</summary>
        private static async Task<string?> CanalDelTicketAsync(SabioDbContext.SabioDbContext db, int ticketNumero)
            => await db.Crm_Relaciones.AsNoTracking().Where(r => r.Numero == ticketNumero)
                .Select(r => r.Canal).FirstOrDefaultAsync();

        private static string ResolverMimeType(string? extension)
            => TiposMime.TryGetContentType("x." + (extension ?? "").TrimStart('.'), out var tipo) ? tipo : "application/octet-stream";

        /// <summary>Borra el archivo que quedó sin detalle después de un rollback.</summary>
        private static void BorrarArchivoHuerfano(string? ruta)
        {
            if (string.IsNullOrEmpty(ruta))
                return;
            try
            {
                if (File.Exists(ruta))
                    File.Delete(ruta);
            }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Warning(ex, "CRM: no se pudo borrar el archivo huérfano {Ruta}", ruta);
            }
        }
    }
}
