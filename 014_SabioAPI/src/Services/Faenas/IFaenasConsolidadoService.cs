using QuataTia.DTOs.Faenas.Comunes;
using QuataTia.DTOs.Faenas.Planificacion;

namespace SabioAPI.Services.Faenas
{
    /// <summary>
    /// Servicio de lectura + cierre manual de semana del tab "Consolidado"
    /// (cierre-semana + listado consolidado por cliente).
    /// </summary>
    public interface IFaenasConsolidadoService
    {
        /// <summary>
        /// Lista los clientes (cuentas) que participan del consolidado de la semana
        /// `semana` (CLAVESEMANA × NROCUENTA de PEDIDOS_HAC). El comportamiento fino
        /// del SP sp_liberar_datos_trazabilidad depende del legacy SqlExpress y queda
        /// pendiente de verificación contra BD.
        /// </summary>
        Task<ConsolidadoResponseDTO> ObtenerAsync(int semana);

        /// <summary>
        /// Cierre manual de la semana (P130 sqlBClose). Costeo y ajustes usan una transacción
        /// explícita; asientos aplica `CerrarLoteSemanaAsync` (libera CA) y acumula en
        /// `OperacionesAsientosResultado`. Todo antes de la confirmación — ver
        /// `Faenas.md` §5.5 (riesgo "TRANSACCIÓN DE CIERRE").
        /// </summary>
        Task<FaenaAccionResponseDTO> CerrarSemanaAsync(ConsolidadoCerrarSemanaRequestDTO request);
    }
}
