/*
 * Reads one accounting entry (asiento) for viewing or editing through a context opened for the
 * company in the user's alias. The lines are left-joined to the chart of accounts, so a line whose
 * account is missing still appears, with an empty description. Each amount lands in Debe or Haber
 * according to its Tipo. Failures are reported through Success and Error on the response instead
 * of being thrown.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Contabilidad;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Services.Domain;

public partial class ContabilidadConsultasService : ServiceErrorBase, IContabilidadConsultasService
{
    /// <summary>
    /// Cabecera y renglones de un asiento para verlo o editarlo. Un asiento oculto solo lo ve el
    /// supervisor, igual que en la consulta de asientos.
    /// </summary>
    public async Task<AsientoDetalleResponseDTO> ObtenerAsientoAsync(int numero)
    {
        AsientoDetalleResponseDTO response = new AsientoDetalleResponseDTO();
        // Without an alias no context can be opened, so the call stops with an unauthorized error
        // before touching the database.
        string? alias = ObtenerAlias();
        if (string.IsNullOrEmpty(alias))
        {
            response.Success = false;
            response.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
            return response;
        }

        try
        {
            using SabioDbContext.SabioDbContext db = _factory.CreateDbContext(alias);
            SabioDbContext.AsientosModel? cabecera = await db.Asientos.AsNoTracking().FirstOrDefaultAsync(a => a.Numero == numero);
            // A hidden entry asked for by a non-supervisor gets the same not-found response as a
            // number that does not exist. The supervisor check only runs when the entry is hidden.
            if (cabecera == null || (cabecera.Oculta == true && !await _sistemaConfigService.EsUsuarioSupervisorAsync(alias)))
            {
                response.Success = false;
                response.Error = CreateNotFoundError($"No se encontró el asiento {numero}.");
                return response;
            }

            // Tipo "D" fills Debe, Tipo "H" fills Haber, and any other Tipo leaves both at 0. A
            // null Monto counts as 0, so a line with Tipo "H" and Monto 150 yields Debe 0 and
            // Haber 150. Lines are ordered by Reglon.
            List<AsientoRenglonEdicionDTO> renglones = await (from d in db.Detasientos.AsNoTracking()
                                                              where d.Numero == numero
                                                              join p in db.Plancuentas.AsNoTracking() on d.Cuenta equals p.Cuenta into pj
                                                              from p in pj.DefaultIfEmpty()
                                                              orderby d.Reglon
                                                              select new AsientoRenglonEdicionDTO
                                                              {
                                                                  Renglon = d.Reglon,
                                                                  Cuenta = d.Cuenta,
                                                                  Descri = p != null ? p.Descri : string.Empty,
                                                                  Debe = d.Tipo == "D" ? d.Monto ?? 0 : 0,
                                                                  Haber = d.Tipo == "H" ? d.Monto ?? 0 : 0,
                                                                  Cencos = d.Cencos ?? 0,
                                                                  Observ = d.Observ ?? string.Empty,
                                                              }).ToListAsync();
            // The formatted account is filled in memory, after the lines are loaded, using
            // FormatearCuenta.
            renglones.ForEach(r => r.CuentaFormateada = FormatearCuenta(r.Cuenta));

            // TipoNombre costs one more query and falls back to an empty string when the type is
            // missing. TotalDebe and TotalHaber are plain sums of the lines, and nothing here
            // checks that they balance.
            response.Asiento = new AsientoDetalleDTO
            {
                Numero = cabecera.Numero,
                Fecha = cabecera.Fecha,
                Concepto = cabecera.Concep ?? string.Empty,
                Tipo = cabecera.Tipo ?? 0,
                TipoNombre = await db.Tipoasientos.AsNoTracking().Where(t => t.Numero == cabecera.Tipo).Select(t => t.Nombre).FirstOrDefaultAsync() ?? string.Empty,
                Oculta = cabecera.Oculta ?? false,
                Presupuesto = cabecera.Presup ?? false,
                Respon = cabecera.Respon ?? 0,
                UniNeg = cabecera.Unineg ?? 0,
                Renglones = renglones,
                TotalDebe = renglones.Sum(r => r.Debe),
                TotalHaber = renglones.Sum(r => r.Haber),
            };
        }
        catch (Exception ex)
        {
            // Any error while reading is logged and turned into a generic error response. Asiento
            // is left unset in that case.
            Comunes.MyLogger.logger.Error(ex, "ContabilidadConsultasService.ObtenerAsientoAsync");
            response.Success = false;
            response.Error = CreateGenericError("No se pudo leer el asiento.", ex);
        }

        return response;
    }
}
