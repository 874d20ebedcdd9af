/*
 * Builds the cash-count reconciliation for a register shift in one currency, both as data and as a
 * PDF. ConsultarBilletesAsync reads each denomination with its counted quantity from the database.
 * ImprimirBilletesAsync takes rows the caller sends back and renders them as a tabular report.
 * Both methods resolve the company alias and check a general permission before opening a context.
 * Both then find the register behind the shift number and check permission on that register.
 * Failures come back in the DTO, not as exceptions.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Reportes;
using QuataTia.DTOs.Tesoreria;
using SabioDbContext;
using System.IO.Compression;
using System.Text.Json;

namespace SabioAPI.Services.Domain
{
    public partial class CajasService : ServiceErrorBase, ICajasService
    {
        /// <summary>
        /// Conciliación de billetes del turno en una moneda: cada billete o moneda de TIPOMONEDAS
        /// (con el nombre de su tipo en TIPMON) y la cantidad grabada en BILLETES para el turno.
        /// </summary>
        public async Task<CajasBilletesDTO> ConsultarBilletesAsync(CajasBilletesRequestDTO request)
        {
            CajasBilletesDTO response = new CajasBilletesDTO { Success = true };
            string alias = GetAlias();
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = "No se pudo identificar la empresa.";
                return response;
            }
            // Consulting needs PermisoConcil; printing checks the separate PermisoImprConcil.
            if (!await _sistemaConfigService.TienePermisoAsync(alias, PermisoConcil))
            {
                response.Success = false;
                response.Error = "No tiene permiso para conciliar cajas.";
                return response;
            }
            try
            {
                using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);
                // The shift number maps to its register through Movcajas. If no movement matches,
                // FirstOrDefaultAsync yields 0, so a missing shift and register 0 both end in the
                // permission error below.
                short nroCaja = await db.Movcajas.AsNoTracking()
                    .Where(m => m.Nromov == request.NroTurno)
                    .Select(m => m.Nrocaj)
                    .FirstOrDefaultAsync();
                if (nroCaja == 0 || !await _sistemaConfigService.TienePermisoCajaAsync(alias, nroCaja))
                {
                    response.Success = false;
                    response.Error = "No tiene permiso para dicha caja.";
                    return response;
                }
                // In Billetes, the Caja column is compared with the shift number, not the
                // register, so counts are stored per shift.
                var contados = await db.Billetes.AsNoTracking().Where(b => b.Caja == request.NroTurno).ToListAsync();
                // The left join keeps denominations whose type has no Tipmon row; they get a null
                // name, which becomes an empty string below. Rows are sorted by type and then by
                // value descending, so larger notes come first within each type.
                var tipos = await (from t in db.Tipomonedas.AsNoTracking()
                                   where t.Nummon == request.Moneda
                                   join n in db.Tipmon.AsNoTracking() on t.Tipo equals n.Numero into nj
                                   from n in nj.DefaultIfEmpty()
                                   orderby t.Tipo, t.Valor descending
                                   select new { t.Numero, NomTip = n != null ? n.Nombre : null, t.Valor }).ToListAsync();
                response.Filas = tipos.Select(t => new CajasBilleteFilaDTO
                {
                    Numero = t.Numero,
                    NomTip = (t.NomTip ?? string.Empty).Trim(),
                    Valor = t.Valor,
                    Cantid = contados.Where(b => b.Tipo == t.Numero).Select(b => b.Cantid).FirstOrDefault(),
                }).ToList();
                return response;
            }
            catch (Exception ex)
            {
                // The turn number is logged with the exception; the caller only receives a generic
                // message.
                Comunes.MyLogger.logger.Error(ex, "CajasService.ConsultarBilletesAsync turno {Turno}", request.NroTurno);
                response.Success = false;
                response.Error = "No se pudo consultar la conciliación de billetes.";
                return response;
            }
        }

        /// <summary>
        /// Genera en PDF la conciliación de billetes de un turno de caja.
        /// </summary>
        public async Task<QuataTia.DTOs.Reportes.ReporteArchivoDTO> ImprimirBilletesAsync(CajasBilletesRequestDTO request)
        {
            QuataTia.DTOs.Reportes.ReporteArchivoDTO resultado = new QuataTia.DTOs.Reportes.ReporteArchivoDTO();
            // The file name is set before any check, so error results also carry it.
            resultado.NombreArchivo = "conciliacion-caja";

            string alias = GetAlias();
            if (string.IsNullOrEmpty(alias))
            {
                resultado.Success = false;
                resultado.Error = ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa.");
                return resultado;
            }

            bool permiso = await _sistemaConfigService.TienePermisoAsync(alias, PermisoImprConcil);
            if (!permiso)
            {
                resultado.Success = false;
                resultado.Error = ServiceErrorBase.CreateUnauthorizedError("No tiene permiso para imprimir la conciliación.");
                return resultado;
            }

            try
            {
                using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);
                // The inner join on Cajas means a shift whose register has no Cajas row is
                // reported as not found.
                var datos = await (from mc in db.Movcajas.AsNoTracking()
                                   join c in db.Cajas.AsNoTracking() on mc.Nrocaj equals c.Numero
                                   where mc.Nromov == request.NroTurno
                                   select new
                                   {
                                       Nrocaj = mc.Nrocaj,
                                       Fecape = mc.Fecape,
                                       Horape = mc.Horape,
                                       Feccie = mc.Feccie,
                                       Horcie = mc.Horcie,
                                       NomCaj = c.Nombre ?? string.Empty
                                   }).FirstOrDefaultAsync();
                if (datos == null)
                {
                    resultado.Success = false;
                    resultado.Error = ServiceErrorBase.CreateNotFoundError("No se encontró el turno de caja.");
                    return resultado;
                }

                // Permission on the register can only be checked after the shift row gives its
                // number.
                bool permisoCaja = await _sistemaConfigService.TienePermisoCajaAsync(alias, datos.Nrocaj);
                if (!permisoCaja)
                {
                    resultado.Success = false;
                    resultado.Error = ServiceErrorBase.CreateUnauthorizedError("No tiene permiso para dicha caja.");
                    return resultado;
                }

                // An unknown currency leaves the name empty rather than failing the report.
                string nomMon = await db.Monedas.AsNoTracking().Where(m => m.Numero == (int)request.Moneda).Select(m => (string?)m.Nombre).FirstOrDefaultAsync() ?? string.Empty;

                System.Data.DataTable dt = new System.Data.DataTable("dt");
                dt.Columns.Add("NOMTIP", typeof(string));
                dt.Columns.Add("VALOR", typeof(decimal));
                dt.Columns.Add("CANTID", typeof(decimal));
                dt.Columns.Add("SUBTOT", typeof(decimal));
                // The printed rows come from request.Filas as sent, not from the database. A null
                // list gives a table with no rows.
                foreach (CajasBilleteFilaDTO f in request.Filas ?? new List<CajasBilleteFilaDTO>())
                {
                    // SUBTOT is computed here. For example, Cantid 3 and Valor 100 give 300.
                    dt.Rows.Add(f.NomTip, f.Valor, f.Cantid, (decimal)f.Cantid * f.Valor);
                }

                // Each Nombre must match a DataTable column added above. VALOR and CANTID are
                // flagged NoSumar, while SUBTOT is not.
                List<ColumnaReporteTabular> columnas = new List<ColumnaReporteTabular>
                {
                    new ColumnaReporteTabular { Nombre = "NOMTIP", Etiqueta = "Tipo", Ancho = 20 },
                    new ColumnaReporteTabular { Nombre = "VALOR", Etiqueta = "Valor", Ancho = 40, Formato = "c", NoSumar = true },
                    new ColumnaReporteTabular { Nombre = "CANTID", Etiqueta = "Cantidad", Ancho = 20, NoSumar = true },
                    new ColumnaReporteTabular { Nombre = "SUBTOT", Etiqueta = "Subtotal", Ancho = 20, Formato = "c" },
                };
                OpcionesReporteTabular opciones = new OpcionesReporteTabular
                {
                    Titulo = "Conciliación de Caja " + datos.NomCaj.Trim(),
                    Subtitulo = "Abierta " + FormatearFechaHora(datos.Fecape, datos.Horape) + " Cerrada " + FormatearFechaHora(datos.Feccie, datos.Horcie),
                    Filtros = new List<KeyValuePair<string, string>>
                    {
                        new KeyValuePair<string, string>("Moneda", (nomMon ?? string.Empty).Trim()),
                    },
                };
                // On success, the renderer's result is returned in place of resultado, with its
                // own file name argument.
                return await _reportesSistemaService.RenderizarTabularAsync(dt, columnas, opciones, "pdf", "conciliacion-caja");
            }
            catch (Exception ex)
            {
                // Any failure in the query or the rendering ends here with a generic error. The
                // shift number is kept only in the log.
                Comunes.MyLogger.logger.Error(ex, "CajasService.ImprimirBilletesAsync turno {Turno}", request.NroTurno);
                resultado.Success = false;
                resultado.Error = ServiceErrorBase.CreateGenericError("No se pudo imprimir la conciliación.");
                return resultado;
            }
        }
    }
}
