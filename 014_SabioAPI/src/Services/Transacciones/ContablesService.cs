using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.CobrosPagos;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Transacciones;
using SabioAPI.Interfaces;
using SabioAPI.Interfaces.Transacciones;
using SabioAPI.Services.Domain;

namespace SabioAPI.Services.Transacciones
{
    /// <summary>
    /// Movimientos contables de /contable/*: el alta graba el comprobante contable con el motor de
    /// comprobantes (IComprobantesContablesService); la baja y la anulación son las acciones de la
    /// consulta de comprobantes sobre MOVCONTABLES, con sus permisos, validaciones, cascada y log.
    /// </summary>
    public class ContablesService : ServiceErrorBase, IContablesService
    {
        private const string TablaContables = "MOVCONTABLES";

        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ISabioDbContextFactory _sabioDbContextFactory;
        private readonly IComprobantesContablesService _comprobantesContablesService;
        private readonly IConsultaComprobantesAccionesService _accionesService;

        public ContablesService(IHttpContextAccessor httpContextAccessor, ISabioDbContextFactory sabioDbContextFactory,
            IComprobantesContablesService comprobantesContablesService, IConsultaComprobantesAccionesService accionesService)
        {
            _httpContextAccessor = httpContextAccessor;
            _sabioDbContextFactory = sabioDbContextFactory;
            _comprobantesContablesService = comprobantesContablesService;
            _accionesService = accionesService;
        }

        /// <summary>
        /// El dataset trae el comprobante contable en JSON (cabecera y líneas, como
        /// ComprobanteContableRequestDTO), y se graba entero o no se graba.
        /// </summary>
        public ResponseModelDTO InsertarMovimientoContable(TransacContableDTO dto)
        {
            ComprobanteContableRequestDTO? comprobante;
            try
            {
                comprobante = string.IsNullOrWhiteSpace(dto?.dataset) ? null
                    : JsonSerializer.Deserialize<ComprobanteContableRequestDTO>(dto.dataset, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch (JsonException)
            {
                comprobante = null;
            }
            if (comprobante == null)
                return new ResponseModelDTO { Success = false, Error = CreateParameterError("Falta el movimiento contable a grabar.") };

            return _comprobantesContablesService.GrabarComprobanteContableAsync(comprobante).GetAwaiter().GetResult();
        }

        public ResponseModelDTO EliminarMovimientoContable(string r)
            => Accion(r, asient => _accionesService.EliminarAsync(new ConsultaComprobanteAccionRequestDTO { Asient = asient, Tabla = TablaContables }));

        public ResponseModelDTO AnularMovimientoContable(string r)
            => Accion(r, asient => _accionesService.AnularRecuperarAsync(new ConsultaComprobanteAccionRequestDTO { Anular = true, Asient = asient, Tabla = TablaContables }));

        /// <summary>
        /// El asiento llega como texto; uno que no es un número positivo no se busca. Tiene que ser
        /// de MOVCONTABLES: las acciones de la consulta resuelven el número entre todos los orígenes
        /// y, sin uno contable, operarían sobre el comprobante de otra tabla con ese número.
        /// </summary>
        private ResponseModelDTO Accion(string r, Func<int, Task<ConsultaComprobanteAccionResponseDTO>> accion)
        {
            if (!int.TryParse(r?.Trim(), out int asient) || asient <= 0)
                return new ResponseModelDTO { Success = false, Error = CreateParameterError($"El asiento '{r}' no es válido.") };

            string? alias = _httpContextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant();
            if (string.IsNullOrEmpty(alias))
                return new ResponseModelDTO { Success = false, Error = CreateUnauthorizedError("No se pudo identificar la empresa.") };
            using (var db = _sabioDbContextFactory.CreateDbContext(alias))
            {
                if (!db.Movcontables.AsNoTracking().Any(m => m.Asient == asient))
                    return new ResponseModelDTO { Success = false, Error = CreateNotFoundError($"No existe el movimiento contable {asient}.") };
            }
            return accion(asient).GetAwaiter().GetResult();
        }
    }
}
