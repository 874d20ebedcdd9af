/*
 * Lists CRM equipment events for the caller's tenant and looks one up by number, each row joined
 * with its account, branch and service names. Both public methods take the tenant alias from the
 * current HTTP user and open that tenant's context. They then build on the shared Consulta
 * projection, so filters and lookups run against the DTO's fields inside the database query.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Extensions;
using QuataTia.DTOs.CRM;
using SabioDbContext;

namespace SabioAPI.Services.CRM
{
    public partial class CRMEventosService
    {
        /// <summary>
        /// Eventos de CRM_EQUIPOS_EVENTS con el nombre de la empresa (cuenta), de la sucursal y del
        /// servicio; los más recientes primero. Empresa, sucursal y usuario se buscan por parte del
        /// texto; sin alias, lista vacía.
        /// </summary>
        public async Task<List<EventoDTO>> ObtenerEventosAsync(FiltroEventosRequestDTO filtros)
        {
            // With no HTTP context, user or alias claim, the method returns an empty list instead
            // of throwing.
            var alias = _httpContextAccessor.HttpContext?.User.GetAlias();
            if (string.IsNullOrEmpty(alias)) return new List<EventoDTO>();
            // A null filter is replaced by an empty one, so every condition below is skipped and
            // all events come back in date order.
            filtros ??= new FiltroEventosRequestDTO();
            using var db = _dbContextFactory.CreateDbContext(alias);
            var query = Consulta(db);
            if (!string.IsNullOrWhiteSpace(filtros.Empresa))
            {
                // Text filters are trimmed and upper-cased and then compared against the
                // upper-cased column, which makes them case-insensitive substring matches: " acme
                // " finds "ACME SRL". Rows whose name is null never match an active text filter.
                var empresa = filtros.Empresa.Trim().ToUpper();
                query = query.Where(e => e.Empresa != null && e.Empresa.ToUpper().Contains(empresa));
            }
            if (!string.IsNullOrWhiteSpace(filtros.Sucursal))
            {
                var sucursal = filtros.Sucursal.Trim().ToUpper();
                query = query.Where(e => e.NombreSucursal != null && e.NombreSucursal.ToUpper().Contains(sucursal));
            }
            // The filter's Servuccion is a number and is compared with Nroser, the service number.
            // It is not compared with the service name that the projection puts in the DTO's
            // Servuccion.
            if (filtros.Servuccion.HasValue) query = query.Where(e => e.Nroser == filtros.Servuccion.Value);
            if (!string.IsNullOrWhiteSpace(filtros.Usuario))
            {
                var usuario = filtros.Usuario.Trim().ToUpper();
                query = query.Where(e => e.Usuario != null && e.Usuario.ToUpper().Contains(usuario));
            }
            // Both date bounds are inclusive, and either one may be given alone.
            if (filtros.FechaDesde.HasValue) query = query.Where(e => e.Fechahora >= filtros.FechaDesde.Value);
            if (filtros.FechaHasta.HasValue) query = query.Where(e => e.Fechahora <= filtros.FechaHasta.Value);
            if (!string.IsNullOrWhiteSpace(filtros.Version)) query = query.Where(e => e.Version == filtros.Version);
            if (!string.IsNullOrWhiteSpace(filtros.EquipoId)) query = query.Where(e => e.EquipoId == filtros.EquipoId);
            if (filtros.Cuenta.HasValue) query = query.Where(e => e.Cuenta == filtros.Cuenta.Value);
            if (filtros.NroSucursal.HasValue) query = query.Where(e => e.Sucursal == filtros.NroSucursal.Value);
            // Numero breaks ties between events with the same timestamp, so the order is stable
            // and Take always cuts at the same rows.
            query = query.OrderByDescending(e => e.Fechahora).ThenByDescending(e => e.Numero);
            // A null, zero or negative Limite means no limit.
            if (filtros.Limite is > 0) query = query.Take(filtros.Limite.Value);
            return await query.ToListAsync();
        }

        /// <summary>El evento de ese número, o nulo.</summary>
        public async Task<EventoDTO?> ObtenerPorIdAsync(int id)
        {
            var alias = _httpContextAccessor.HttpContext?.User.GetAlias();
            if (string.IsNullOrEmpty(alias)) return null;
            using var db = _dbContextFactory.CreateDbContext(alias);
            // Returns null when there is no alias or no event with that number.
            return await Consulta(db).FirstOrDefaultAsync(e => e.Numero == id);
        }

        /// <summary>
        /// Every join is a left join, so an event with no matching account, branch or service still
        /// appears, with a null name. A branch is matched on the pair of account and branch number,
        /// so equal branch numbers under different accounts stay apart.
        /// </summary>
        private static IQueryable<EventoDTO> Consulta(SabioDbContext.SabioDbContext db)
            => from ev in db.Crm_Equipos_Events.AsNoTracking()
               join c in db.Cuentas.AsNoTracking() on ev.Cuenta equals c.Numint into cs
               from c in cs.DefaultIfEmpty()
               join s in db.Crm_Sucursales.AsNoTracking() on new { Cuenta = ev.Cuenta, Numero = ev.Sucursal } equals new { s.Cuenta, s.Numero } into ss
               from s in ss.DefaultIfEmpty()
               join sv in db.Crm_Servicios.AsNoTracking() on ev.Nroser equals sv.Numero into svs
               from sv in svs.DefaultIfEmpty()
               select new EventoDTO
               {
                   // Null latitude or longitude is projected as 0.
                   Numero = ev.Numero,
                   Fechahora = ev.Fechahora,
                   EquipoId = ev.Equipo_Id,
                   Cuenta = ev.Cuenta,
                   Empresa = c.Nombre,
                   Sucursal = ev.Sucursal,
                   NombreSucursal = s.Nombre,
                   Nroser = ev.Nroser,
                   Servuccion = sv.Nombre,
                   Version = ev.Version,
                   Usuario = ev.Usuario,
                   Base = ev.Base,
                   Ippublica = ev.Ippublica,
                   Latitud = ev.Latitud ?? 0,
                   Longitud = ev.Longitud ?? 0,
                   Urlapi = ev.Urlapi,
                   Urlweb = ev.Urlweb,
               };
    }
}
