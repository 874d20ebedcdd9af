using QuataTia.DTOs.Faenas.Comunes;
using QuataTia.DTOs.Faenas.Costeo;

namespace SabioAPI.Services.Faenas
{
    /// <summary>
    /// Servicio de lectura y mantenimiento del tab Auditoría (Subfaena3.Page2 /
    /// CalculosSub_acces). Lee FACTURAS_COMPRAS_FAENA joined con FACTURAS_COMPRAS
    /// (mixtos por prorrateo) y permite guardar/eliminar facturas vinculadas.
    /// </summary>
    public interface IFaenasAuditoriaService
    {
        /// <summary>Lee el detalle de facturas vinculadas a la faena, ordenado por fecha de factura.</summary>
        Task<FaenaAuditoriaResponseDTO> ObtenerAsync(int faena);

        /// <summary>
        /// Vincula (factura, faena) con el cálculo VFP de supercido/monto/prorrateo.
        /// </summary>
        Task<FaenaAccionResponseDTO> GuardarFacturaAsync(FacturaGuardarRequestDTO request);

        /// <summary>
        /// Delete-by-factura de FACTURAS_COMPRAS_FAENA (equivalente VFP botAceptar2
        /// Subfaena3.Page2.TBotonBorrarCampo.Click).
        /// </summary>
        Task<FaenaAccionResponseDTO> EliminarFacturaAsync(int factura);
    }
}
