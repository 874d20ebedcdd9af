using System.Text.Json;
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

        private readonly IComprobantesContablesService _comprobantesContablesService;
        private readonly IConsultaComprobantesAccionesService _accionesService;

        public ContablesService(IComprobantesContablesService comprobantesContablesService, IConsultaComprobantesAccionesService accionesService)
        {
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

        /// <summary>El asiento llega como texto; uno que no es un número positivo no se busca.</summary>
        private static ResponseModelDTO Accion(string r, Func<int, Task<ConsultaComprobanteAccionResponseDTO>> accion)
        {
            if (!int.TryParse(r?.Trim(), out int asient) || asient <= 0)
                return new ResponseModelDTO { Success = false, Error = CreateParameterError($"El asiento '{r}' no es válido.") };
            return accion(asient).GetAwaiter().GetResult();
        }
    }
}
