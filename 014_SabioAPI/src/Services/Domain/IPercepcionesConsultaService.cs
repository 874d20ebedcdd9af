using QuataTia.DTOs.Contabilidad;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Servicio de dominio para el informe de Percepciones Sufridas (CONPERC).
    /// </summary>
    public interface IPercepcionesConsultaService
    {
        /// <summary>Consulta percepciones sufridas por período, opcionalmente agregadas.</summary>
        Task<PercepcionesResponseDTO> ConsultarAsync(PercepcionesFiltrosDTO filtros);

        /// <summary>Obtiene los catálogos para filtros y configuración (provincias).</summary>
        Task<PercepcionesLookupsDTO> ObtenerLookupsAsync(short tipo);
    }
}
