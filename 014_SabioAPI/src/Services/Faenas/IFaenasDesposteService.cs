using QuataTia.DTOs.Faenas.Comunes;
using QuataTia.DTOs.Faenas.Costeo;

namespace SabioAPI.Services.Faenas
{
    /// <summary>
    /// Servicio de lectura y mantenimiento del tab "Despostada"
    /// (Subfaena3.Page3 / sp_Faenas_ConsultaDespostada + Sub_DespostadaGestion).
    /// Lee la fila cabecera en FAENA_DESPOSTADA_FAENA y los detalles en
    /// FAENA_DESPOSTADA_DETALLE; el guardar es replace-set (delete + reinsert).
    /// </summary>
    public interface IFaenasDesposteService
    {
        /// <summary>Lee la cabecera y los detalles del parte de despostada de la faena.</summary>
        Task<FaenaDesposteResponseDTO> ObtenerAsync(int faena);

        /// <summary>
        /// Mantenimiento del parte (Soft Delete + INSERT REPLACE). La reapertura del tab
        /// (VFP <c>Reload</c> + <c>refreshData</c>) queda a cargo del cliente: la response
        /// solo confirma el guardado.
        /// </summary>
        Task<FaenaAccionResponseDTO> GuardarAsync(FaenaDesposteGuardarRequestDTO request);
    }
}
