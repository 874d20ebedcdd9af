/*
 * Reads and updates CRM equipment records through a database context opened per request with the
 * caller's alias, which comes from the current HTTP user. Each method fetches that alias first
 * and, when it is missing, returns an empty or false result (an empty DTO list in
 * ConEscritorioAsync) instead of querying. ObtenerAsync filters the equipment view and pages it by
 * distinct CUIT in memory. ConEscritorioAsync turns those rows into view DTOs and adds
 * desktop-support data when it can. ModificarAsync applies partial updates and saves them in one
 * batch.
 */
using SabioDbContext;
using QuataTia.DTOs.CRM;
using System.Text.Json;
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Extensions;

namespace SabioAPI.Services.CRM
{
    public class CRMVEquiposService : ICRMVEquiposService
    {
        private readonly ISabioDbContextFactory _dbContextFactory;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public CRMVEquiposService(ISabioDbContextFactory dbContextFactory, IHttpContextAccessor httpContextAccessor)
        {
            _dbContextFactory = dbContextFactory;
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// A page is made of CUITs, not rows. totalCuits counts distinct CUITs, and the list holds
        /// every row whose CUIT falls in the requested page, so it can have more than registros
        /// rows. Any error is logged and yields an empty list with zero.
        /// </summary>
        public async Task<(List<V_Crm_EquiposModel> equipos, int totalCuits)> ObtenerAsync(
            string? nombre = null, string? cuit = null, int? nrosuc = null, int? estado = null,
            bool? test = null, bool? interno = null, bool? inactivos = null,
            int pagina = 1, int registros = 50)
        {
            try
            {
                var aliasString = _httpContextAccessor.HttpContext?.User.GetAlias();
                if (string.IsNullOrEmpty(aliasString))
                {
                    MyLogger.logger.Warning("No se pudo obtener el alias del usuario autenticado");
                    return (new List<V_Crm_EquiposModel>(), 0);
                }

                using var context = _dbContextFactory.CreateDbContext(aliasString);

                IQueryable<V_Crm_EquiposModel> query = context.V_Crm_Equipos.AsNoTracking();

                if (!string.IsNullOrEmpty(nombre))
                {
                    var nombreUpper = nombre.ToUpper();
                    // Upper-casing both sides makes this a case-insensitive substring match.
                    query = query.Where(e => e.Nombre != null && e.Nombre.ToUpper().Contains(nombreUpper));
                }
                if (!string.IsNullOrEmpty(cuit))
                {
                    var cuitUpper = cuit.Trim().ToUpper();
                    // Matching either the trimmed text or its digits only lets input
                    // "20-12345678-9" find both "20-12345678-9" and "20123456789". The length
                    // check matters because an input with no digits gives an empty string, which
                    // Contains would match on every row.
                    var cuitDigitos = new string(cuitUpper.Where(char.IsDigit).ToArray());
                    query = query.Where(e =>
                        e.Cuit != null &&
                        (e.Cuit.ToUpper().Contains(cuitUpper) ||
                         (cuitDigitos.Length > 0 && e.Cuit.ToUpper().Contains(cuitDigitos))));
                }
                if (nrosuc.HasValue)
                {
                    query = query.Where(e => e.Nrosuc == nrosuc.Value);
                }
                if (estado.HasValue)
                {
                    query = query.Where(e => e.Nro_Estado == estado.Value);
                }
                if (test.HasValue)
                {
                    // true maps to 1 and false to 0, so rows with a null Test are excluded
                    // whenever this filter is given.
                    query = query.Where(e => e.Test == (short?)(test.Value ? 1 : 0));
                }
                if (interno == true)
                {
                    query = query.Where(e => e.Interno == 1);
                }
                else if (interno == false)
                {
                    // false keeps every row whose Interno is null or anything other than 1.
                    query = query.Where(e => e.Interno != 1);
                }
                if (inactivos == true)
                {
                    query = query.Where(e => e.Estado_Equipo == 1);
                }
                else if (inactivos == false)
                {
                    // false treats a null Estado_Equipo as active, the same as 0.
                    query = query.Where(e => e.Estado_Equipo == null || e.Estado_Equipo == 0);
                }

                // Rows without a CUIT or name are dropped here, then the whole filtered set is
                // loaded, because the paging below runs in memory.
                var allResults = await query
                    .Where(e => e.Cuit != null && e.Cuit != "" && e.Nombre != null && e.Nombre != "")
                    .ToListAsync();

                // Ordinal ordering keeps page boundaries the same between calls.
                var distinctCuits = allResults.Select(e => e.Cuit).Distinct().OrderBy(c => c, StringComparer.Ordinal).ToList();
                int totalCuits = distinctCuits.Count;

                // With pagina 3 and registros 50 this skips 100 CUITs and takes CUITs 101 to 150.
                // A pagina of zero or less is treated as page one.
                int toSkip = pagina > 0 ? (pagina - 1) * registros : 0;
                var cuitsPaginados = distinctCuits
                    .Skip(toSkip)
                    .Take(registros)
                    .ToHashSet();

                var equipos = allResults
                    .Where(e => cuitsPaginados.Contains(e.Cuit))
                    .ToList();

                return (equipos, totalCuits);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al obtener V_Crm_Equipos");
                return (new List<V_Crm_EquiposModel>(), 0);
            }
        }

        /// <summary>
        /// Rows are copied into DTOs by serializing them to camelCase JSON and reading it back
        /// case-insensitively, so only properties with matching names carry over. Support lookup
        /// failures are logged and never reach the caller.
        /// </summary>
        public async Task<List<VCrmEquipoViewDTO>> ConEscritorioAsync(List<V_Crm_EquiposModel> equipos)
        {
            var json = JsonSerializer.Serialize(
                equipos,
                new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });

            List<VCrmEquipoViewDTO> vistas = JsonSerializer.Deserialize<List<VCrmEquipoViewDTO>>(
                json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [];

            // Ids are deduplicated case-insensitively and blanks are skipped. With no ids, the
            // DTOs come back without support data.
            var ids = vistas
                .Select(e => e.Id_Equipo)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (ids.Count == 0)
                return vistas;

            var aliasString = _httpContextAccessor.HttpContext?.User.GetAlias();
            if (string.IsNullOrEmpty(aliasString))
                return vistas;

            // Dependencia opcional: aporta Soporte y Escritorio por equipo. Si la base no lee o la
            // tabla no existe, la columna queda sin datos — nunca rompe la respuesta.
            try
            {
                using var soporteContext = _dbContextFactory.CreateDbContext(aliasString);
                // Only support rows with a non-null, nonzero Estado that point at one of the
                // requested equipment ids are read.
                var soportes = await soporteContext.Crm_Soporte
                    .AsNoTracking()
                    .Where(s => s.Estado != null && s.Estado != 0
                                && s.Equipo_Id != null
                                && ids.Contains(s.Equipo_Id))
                    .Select(s => new
                    {
                        Equipo_Id = s.Equipo_Id!,
                        s.Rustid,
                        s.Nombre,
                        s.Ultaviso
                    })
                    .ToListAsync();

                // When several support rows share an equipment id, the one with the latest
                // Ultaviso wins. Descending order puts null dates after real ones.
                var porEquipo = soportes
                    .GroupBy(s => s.Equipo_Id, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.OrderByDescending(s => s.Ultaviso).First(),
                        StringComparer.OrdinalIgnoreCase);

                // A desktop counts as online when last seen within VentanaEnLinea of local time.
                // With a five-minute window at 10:00, a sighting at 9:56 is online and one at 9:54
                // is not.
                var ventanaDesde = DateTime.Now - SoporteRemotoService.VentanaEnLinea;
                foreach (var equipo in vistas)
                {
                    if (string.IsNullOrWhiteSpace(equipo.Id_Equipo)
                        || !porEquipo.TryGetValue(equipo.Id_Equipo, out var soporte))
                        continue;
                    equipo.Anydes = soporte.Rustid;
                    equipo.SoporteNombre = soporte.Nombre;
                    equipo.EscritorioVisto = soporte.Ultaviso;
                    equipo.EscritorioEnLinea = soporte.Ultaviso.HasValue && soporte.Ultaviso.Value >= ventanaDesde;
                }
            }
            catch (Exception ex)
            {
                // The DTOs are still returned, with support fields left empty for equipment that
                // was not filled in before the error.
                MyLogger.logger.Error(ex, "No se pudo leer el estado de MelvaZa Soporte");
            }

            return vistas;
        }

        /// <summary>
        /// Only the fields a DTO sets are changed, and unknown ids are logged and skipped. Returns
        /// true only when SaveChanges reports rows written, and false when there is no alias,
        /// nothing matched, or nothing changed. Unlike the read methods, it rethrows exceptions
        /// after logging them.
        /// </summary>
        public async Task<bool> ModificarAsync(List<EquipoUpdateDTO> equipos)
        {
            try
            {
                var aliasString = _httpContextAccessor.HttpContext?.User.GetAlias();
                if (string.IsNullOrEmpty(aliasString))
                {
                    MyLogger.logger.Warning("No se pudo obtener el alias del usuario autenticado");
                    return false;
                }

                using var context = _dbContextFactory.CreateDbContext(aliasString);
                int equiposActualizados = 0;

                foreach (var equipoDto in equipos)
                {
                    // One query runs per DTO. The entities stay tracked by this context, so the
                    // single SaveChangesAsync below writes every edit.
                    var equipo = await context.Crm_Equipos.FirstOrDefaultAsync(e => e.Id == equipoDto.Id);
                    if (equipo is null)
                    {
                        MyLogger.logger.Warning("Equipo no encontrado: Id={Id}", equipoDto.Id);
                        continue;
                    }
                    // Booleans become 1 or 0. The DTO's Interno is written to the entity's Intern
                    // column.
                    if (equipoDto.Estado.HasValue) equipo.Estado = (short)(equipoDto.Estado.Value ? 1 : 0);
                    if (equipoDto.Interno.HasValue) equipo.Intern = (short)(equipoDto.Interno.Value ? 1 : 0);
                    if (equipoDto.AnyDes is not null) equipo.Anydes = equipoDto.AnyDes;

                    equiposActualizados++;
                }
                // The counter counts equipment found, not values changed, so a save can still
                // report zero rows and return false.
                if (equiposActualizados > 0)
                {
                    int registrosAfectados = await context.SaveChangesAsync();
                    if (registrosAfectados > 0)
                        return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al modificar equipos");
                throw;
            }
        }
    }
}
