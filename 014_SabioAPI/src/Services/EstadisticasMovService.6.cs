using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Estadisticas.Mov;
using QuataTia.Options;
using SabioDbContext;
using System.Security.Claims;

namespace SabioAPI.Services
{
    public partial class EstadisticasMovService : ServiceErrorBase, IEstadisticasMovService
    {
        /// <summary>
        /// Builds the filter options for the current tenant. Returns Success=false with an
        /// unauthorized error when the caller has no "Alias" claim, and a generic error if any
        /// lookup throws.
        /// </summary>
        public async Task<EstadisticasMovOpcionesDTO> ObtenerOpcionesAsync()
        {
            var httpContext = _contextAccessor.HttpContext;
            // The tenant database name is the caller's "Alias" claim, lower-cased. A missing
            // HttpContext, user or claim all end up as null and take the unauthorized branch
            // below.
            var dbName = httpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

            if (string.IsNullOrEmpty(dbName))
            {
                return new EstadisticasMovOpcionesDTO { Success = false, Error = CreateUnauthorizedError() };
            }

            try
            {
                using SabioDbContext.SabioDbContext context = _sabioDbContextFactory.CreateDbContext(dbName);

                // A TopeTurnos of zero is treated as unset and replaced by 40000. This same limit
                // is passed to every lookup below that takes one.
                var limiteFecha = TopeTurnos == 0 ? 40000 : TopeTurnos;

                var tipTurnos = await ObtenerTiposTurnoAsync(context);
                var tipPacientes = await ObtenerTiposPacienteAutoDistinctAsync(context, limiteFecha);
                var estadosDisponibles = await ObtenerEstadosDisponiblesAsync(context, limiteFecha);
                var codigosAdministrativos = await ObtenerCodigosAdministrativosAsync(context, limiteFecha);
                var errores = await ObtenerErroresAsync(context, limiteFecha);
                var profesionales = await ObtenerProfesionalesAsync(context, limiteFecha);
                var periodos = await ObtenerPeriodosAsync(context);

                // EstadoActualTurno is offered only when at least one state exists to filter on.
                // MovilidadPaciente is always offered.
                var dimensionesDisponibles = estadosDisponibles.Any()
                    ? new List<EstadisticasMovDimension>
                    {
                        EstadisticasMovDimension.MovilidadPaciente,
                        EstadisticasMovDimension.EstadoActualTurno
                    }
                    : new List<EstadisticasMovDimension>
                    {
                        EstadisticasMovDimension.MovilidadPaciente
                    };

                // The two system types get different dimension sets. Alux drops Error and adds
                // Estado plus the code and user dimensions. Every other type drops Estado and adds
                // Error.
                if (TipoSistema == Comunes.Bibliotecas.TipoSistema.Alux)
                {
                    dimensionesDisponibles = dimensionesDisponibles
                        .Where(d => d != EstadisticasMovDimension.Error)
                        .Concat(new[] {
                            EstadisticasMovDimension.Estado,
                            EstadisticasMovDimension.CodigoAdministrativo,
                            EstadisticasMovDimension.CampoUsuario,
                            EstadisticasMovDimension.CodigoOrigen,
                            EstadisticasMovDimension.CodigoDestino,
                            EstadisticasMovDimension.UsuarioOrigen,
                            EstadisticasMovDimension.UsuarioDestino
                        })
                        .ToList();
                }
                else
                {
                    dimensionesDisponibles = dimensionesDisponibles
                        .Where(d => d != EstadisticasMovDimension.Estado)
                        .Concat(new[] { EstadisticasMovDimension.Error })
                        .ToList();
                }

                // Distinct guards against a dimension being added twice. The list is then ordered
                // by enum name in descending order, not by enum value. For example,
                // "UsuarioOrigen" comes before "Estado".
                dimensionesDisponibles = dimensionesDisponibles.Distinct().OrderByDescending(d => d.ToString()).ToList();

                return new EstadisticasMovOpcionesDTO
                {
                    Success = true,
                    DimensionesDisponibles = dimensionesDisponibles,
                    TipTurnos = tipTurnos,
                    TipPacientesAuto = tipPacientes,
                    EstadosDisponibles = estadosDisponibles,
                    CodigosAdministrativosDisponibles = codigosAdministrativos,
                    ErroresDisponibles = errores,
                    Profesionales = profesionales,
                    PeriodosDisponibles = periodos
                };
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "EstadisticasMovService.ObtenerOpcionesAsync");
                return new EstadisticasMovOpcionesDTO { Success = false, Error = CreateGenericError("Error al obtener opciones de filtros.", ex, TopeTurnos) };
            }
        }

        /// <summary>
        /// Returns every movement that passes the filters, plus sums of quantity, net amount and
        /// total. A null request or a null Filtros is treated as "no filters" rather than rejected.
        /// </summary>
        public async Task<EstadisticasMovConsultaResponseDTO> ConsultarAsync(EstadisticasMovConsultaRequestDTO request)
        {
            var httpContext = _contextAccessor.HttpContext;
            var dbName = httpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

            if (string.IsNullOrEmpty(dbName))
            {
                return new EstadisticasMovConsultaResponseDTO { Success = false, Error = CreateUnauthorizedError() };
            }

            try
            {
                using SabioDbContext.SabioDbContext context = _sabioDbContextFactory.CreateDbContext(dbName);

                request ??= new EstadisticasMovConsultaRequestDTO();
                request.Filtros ??= new EstadisticasMovFiltrosDTO();



                // AsNoTracking is used because the rows are only projected and read, never saved.
                IQueryable<V_Estadismov_1Model> query = context.V_Estadismov_1.AsNoTracking();
                query = AplicarFiltros(context, query, request.Filtros);

                var items = await query
                    .Select(v => new EstadisticasMovItemDTO
                    {
                        Asient = v.Asient,
                        Fecha = v.Fecha,
                        CodCom = v.Codcom,
                        NroCom = v.Nrocom,
                        Tabla = v.Tabla == "R1" ? "Atenciones" : v.Tabla,

                    })
                    .ToListAsync();

                // The totals are summed in memory over the loaded list, so they always match the
                // returned items exactly. An empty result gives totals of 0.
                decimal totalCantid = items.Sum(x => x.Cantidad);
                decimal totalNeto = items.Sum(x => x.ImpNeto);
                decimal totalTotal = items.Sum(x => x.Total);

                return new EstadisticasMovConsultaResponseDTO
                {
                    Success = true,
                    Titulo = "Detalle de Movimientos",
                    Items = items,
                    TotalCantidad = totalCantid,
                    TotalNeto = totalNeto,
                    Total = totalTotal,
                };
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "EstadisticasMovService.ConsultarAsync");
                return new EstadisticasMovConsultaResponseDTO { Success = false, Error = CreateGenericError("Error al consultar movimientos.", ex, TopeTurnos) };
            }
        }

        /// <summary>
        /// Lists the rows behind one dimension value (Dimension plus Id), after the general filters
        /// have been applied.
        /// </summary>
        public async Task<EstadisticasMovDetalleResponseDTO> ConsultarDetalleAsync(EstadisticasMovDetalleRequestDTO request)
        {
            var httpContext = _contextAccessor.HttpContext;
            var dbName = httpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

            if (string.IsNullOrEmpty(dbName))
            {
                return new EstadisticasMovDetalleResponseDTO { Success = false, Error = CreateUnauthorizedError() };
            }

            try
            {
                using SabioDbContext.SabioDbContext context = _sabioDbContextFactory.CreateDbContext(dbName);

                request ??= new EstadisticasMovDetalleRequestDTO();
                request.Filtros ??= new EstadisticasMovFiltrosDTO();

                IQueryable<V_Estadismov_1Model> query = context.V_Estadismov_1.AsNoTracking();
                query = AplicarFiltros(context, query, request.Filtros);
                query = AplicarFiltroDimensionId(query, request.Dimension, request.Id);

                // The month filter applies only when both Mes and Anio are positive. If either is
                // zero or negative, all months are included.
                if (request.Mes > 0 && request.Anio > 0)
                {
                    query = query.Where(v => v.Fecha.Year == request.Anio && v.Fecha.Month == request.Mes);
                }

                var items = await query.OrderByDescending(v => v.Fecha)
                    .Select(v => new EstadisticasMovDetalleItemDTO
                    {
                        Asient = v.Asient,
                        Fecha = v.Fecha,
                        CodCom = v.Codcom,
                        NroCom = v.Nrocom,
                        Nombre = ObtenerNombreDetalle(v, request.Dimension),
                        Total = ValorMetrica((decimal)(v.Cantid ?? 0), (decimal)(v.Neto ?? 0), (decimal)(v.Total ?? 0), request.ValorMetrica),
                        Tipcom = v.Tipcom,
                        Tabla = v.Tabla == "R1" ? "Atenciones" : v.Tabla,
                    })
                    .ToListAsync();

                // A sample title for Id "X", Nombre "Y", Mes 3 and Anio 2024 is "Detalle de X -> Y
                // Período: 3/2024". Without a month filter, the period part is left out.
                string filtroMes = request.Mes > 0 && request.Anio > 0 ? $" Período: {request.Mes}/{request.Anio}" : string.Empty;
                string titulo = $"Detalle de {request.Id} -> {request.Nombre}{filtroMes}";

                return new EstadisticasMovDetalleResponseDTO
                {
                    Success = true,
                    Titulo = titulo,
                    Items = items
                };
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "EstadisticasMovService.ConsultarDetalleAsync");
                return new EstadisticasMovDetalleResponseDTO { Success = false, Error = CreateGenericError("Error al consultar el detalle.", ex, TopeTurnos) };
            }
        }

    }
}
