using QuataTia.DTOs.Faenas.Costeo;

namespace SabioAPI.Services.Faenas
{
    /// <summary>
    /// Servicio del panel <c>frmfaenas</c> — tab "Faenas". Encapsula la panel list
    /// (sp_Faena_Consulta_General), batch de entregas (sp_conyent + fechas_envio) y
    /// los flags visuales.
    /// </summary>
    public interface IFaenasPanelService
    {
        /// <summary>
        /// Lista de faenas filtrada por estado (cerradas/abiertas + control AS400) +
        /// rango de fecha (<c>visualizaPor</c> = "faena" restringe a la fecha exacta).
        /// </summary>
        Task<FaenasPanelResponseDTO> ObtenerAsync(FaenasPanelFiltrosDTO filtros);
    }
}
