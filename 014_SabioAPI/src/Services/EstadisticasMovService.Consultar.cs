/*
 * Answers a statistics query over movement rows. It takes the tenant alias from the caller's
 * "Alias" claim and fills in a missing request or filter object with defaults. It then opens a
 * context for that tenant and narrows the view with the request filters, loading the matching rows
 * into memory in one query. From those rows it builds either the monthly response or a totalized
 * one with totals and optional percentages. Validation failures and exceptions come back as error
 * responses rather than thrown exceptions.
 */
using System.Linq.Expressions;
using Comunes;
using DocumentFormat.OpenXml;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs;
using QuataTia.DTOs.Estadisticas.Mov;
using SabioDbContext;

namespace SabioAPI.Services;

public partial class EstadisticasMovService : ServiceErrorBase, IEstadisticasMovService
{
    public async Task<EstadisticasMovConsultaResponseDTO> ConsultarAsync(EstadisticasMovConsultaRequestDTO? request)
    {
        // Lower-cased alias from the caller's claims; it stays null when there is no HTTP context,
        // no user or no "Alias" claim.
        var empresa = _contextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
        // Filling in defaults here lets the filtering and subtitle helpers dereference Filtros
        // without null checks.
        request ??= new EstadisticasMovConsultaRequestDTO();
        request.Filtros ??= new EstadisticasMovFiltrosDTO();
        // The row count matters only for the Primeros and Ultimos modes and must then be positive.
        // This check runs before the tenant check, so a bad count is reported even when the caller
        // cannot be identified.
        if ((request.ModoFilas == EstadisticasMovModoFilas.Primeros || request.ModoFilas == EstadisticasMovModoFilas.Ultimos)
            && request.CantidadFilas <= 0)
        {
            return ErrorConsulta("La cantidad de filas debe ser mayor a 0.");
        }
        // A missing alias is flagged as unauthorized, unlike the other errors.
        if (string.IsNullOrEmpty(empresa))
            return ErrorConsulta("No se pudo identificar la empresa.", unauthorized: true);
        try
        {
            // The context is disposed when the try block exits, including on the early monthly
            // return and on exceptions.
            using var ctx = _sabioDbContextFactory.CreateDbContext(empresa);

            // The filters and the non-null-name condition stay composed as an IQueryable.
            // ToListAsync runs them as a single query that fetches only the projected columns, and
            // all grouping after that is done in memory.
            var query = AplicarFiltros(ctx, ctx.V_Estadismov_1.AsNoTracking(), request.Filtros);
            query = AplicarFiltroNombreNoNulo(query, request.Dimension);
            var movs = await query
                .Select(v => new MovProjection
                {
                    Numcta = v.Numcta,
                    Nomcta = v.Nomcta,
                    Numcat = v.Numcat,
                    Nomcat = v.Nomcat,
                    Numloc = v.Numloc,
                    Nomloc = v.Nomloc,
                    Numpro = v.Numpro,
                    Nompro = v.Nompro,
                    Numzon = v.Numzon,
                    Nomzon = v.Nomzon,
                    Numact = v.Numact,
                    Nomact = v.Nomact,
                    Numfor = v.Numfor,
                    Nomfor = v.Nomfor,
                    Nummon = v.Nummon,
                    Nommon = v.Nommon,
                    Numven = v.Numven,
                    Nomven = v.Nomven,
                    Numvpe = v.Numvpe,
                    Nomvpe = v.Nomvpe,
                    Codart = v.Codart,
                    Desart = v.Desart,
                    Numrub = v.Numrub,
                    Nomrub = v.Nomrub,
                    Numsub = v.Numsub,
                    Nomsub = v.Nomsub,
                    Numtim = v.Numtim,
                    Nomtim = v.Nomtim,
                    Numres = v.Numres,
                    Nomres = v.Nomres,
                    Codcom = v.Codcom,
                    Descom = v.Descom,
                    Numsuc = v.Numsuc,
                    Nomsuc = v.Nomsuc,
                    Numdep = v.Numdep,
                    Nomdep = v.Nomdep,
                    Nummar = v.Nummar,
                    Nommar = v.Nommar,
                    Nummod = v.Nummod,
                    Nommod = v.Nommod,
                    Asient = v.Asient,
                    Cantid = v.Cantid,
                    Neto = v.Neto,
                    Total = v.Total,
                    Monto = v.Monto,
                    Totcos = v.Totcos,
                    Fecha = v.Fecha
                })
                .ToListAsync();

            // Computed before the branch so both response shapes carry the same subtitle.
            var subtitulo = ArmarSubtitulo(request.Filtros);

            // True only for the Movimientos metric combined with the Clientes or Comprobante
            // dimension.
            var conMovimientos = request.ValorMetrica == EstadisticasMovValorMetrica.Movimientos
                && (request.Dimension == EstadisticasMovDimension.Clientes
                    || request.Dimension == EstadisticasMovDimension.Comprobante);

            // The monthly mode returns here, so the totals and percentages below apply only to the
            // totalized response.
            if (request.ModoColumnas == EstadisticasMovModoColumnas.Mensualizado)
            {
                return ConstruirRespuestaMensualizado(request, movs, subtitulo);
            }

            var filas = AgruparTotalizado(movs, request.Dimension, request.ValorMetrica, conMovimientos);
            filas = OrdenarYLimitar(filas, request.ModoFilas, request.CantidadFilas);

            // Totals are summed over the rows left after ordering and limiting. With Primeros or
            // Ultimos they cover only the kept rows, so percentages are shares of that subtotal.
            var totales = new EstadisticasMovTotalesDTO
            {
                CantidadComprobantes = filas.Sum(f => f.CanCom),
                CantidadArticulos = filas.Sum(f => f.CanArt),
                MontoTotal = filas.Sum(f => f.Total)
            };

            // The zero check prevents a DivideByZeroException; when it is false, Porcen keeps
            // whatever the grouping set.
            if (request.MostrarPorcentaje && totales.MontoTotal != 0)
            {
                foreach (var fila in filas)
                {
                    // Example: a row Total of 250 against a MontoTotal of 1000 gives 25.00.
                    // Math.Round here rounds midpoints to even.
                    fila.Porcen = Math.Round(fila.Total * 100m / totales.MontoTotal, 2);
                }
            }

            return new EstadisticasMovConsultaResponseDTO
            {
                Success = true,
                FilasTotalizado = filas,
                Totales = totales,
                Subtitulo = subtitulo
            };
        }
        catch (Exception ex)
        {
            // Any failure is logged with the method name and the caller gets a generic message.
            MyLogger.logger.Error(ex, "EstadisticasMovService.ConsultarAsync");
            return ErrorConsulta("Error al consultar estadísticas de movimientos.");
        }
    }
}
