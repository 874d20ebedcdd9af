using QuataTia.DTOs.Faenas.Comunes;
using QuataTia.DTOs.Faenas.Costeo;

namespace SabioAPI.Services.Faenas
{
    /// <summary>
    /// Servicio de lectura + mantenimiento del tab "Logística". Lee los tres
    /// grupos de rubros logísticos digitados (CARNICERO / FACTURADO / PROPIO)
    /// y, en modo escritura, hace replace-set por grupo de `FAENAS_RUBROS_LOGISTICA`
    /// + recalcula costo de faena + invalida cache.
    /// </summary>
    public interface IFaenasLogisticaService
    {
        /// <summary>Lee cabecera + rubros de la faena + conteos de mixtos vigentes.</summary>
        Task<LogisticaResponseDTO> ObtenerAsync(int faena);

        /// <summary>
        /// Mantenimiento de rubros logísticos (Soft Delete + INSERT REPLACE,
        /// equivalente API del botAceptar VFP Sub_LogisticaGestion.TBotonAceptar.Click).
        /// El orquestador recalcula el total en cabecera con el detalle
        /// efectivamente guardado (uniforme al patrón Hacienda) y, cuando hay
        /// grupos a guardar, invalida la cache de costeo de la faena.
        /// </summary>
        Task<FaenaAccionResponseDTO> GuardarAsync(LogisticaGuardarRequestDTO request);
    }
}
