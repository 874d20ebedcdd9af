using QuataTia.DTOs.CRM;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Interfaces.CRM
{
    /// Soporte remoto (Rust / SabioAsistencia) sobre Postgres — invocado por las
    /// tools del agente CRM. Rust es el dueño de la verdad de los activos: este
    /// servicio nunca asume el estado, sólo reporta lo que la DB dice.
    public interface ISoporteRemotoService
    {
        /// <summary>
        /// Takes the caller's IP with the notice data. ConsultarClienteAsync describes itself as
        /// the same upsert without city, name or phone, so changes here should stay in step with
        /// it.
        /// </summary>
        Task<SoporteAvisoRespuestaDTO> AvisarAsync(SoporteAvisoDTO datos, string ip);

        /// El mismo upsert de AvisarAsync, pero sin ciudad/nombre/teléfono: el que la
        /// página no recoge. Marca el evento `EVN_CLIENTE`, de donde Analyzer levanta el
        /// registro de la aplicación y rellena él los datos del cliente.
        Task<SoporteAvisoRespuestaDTO> ConsultarClienteAsync(string cuit, string ip);

        /// <summary>
        /// Both filters are optional. Deregistered equipment is returned only when incluirBajas is
        /// true.
        /// </summary>
        Task<List<SoporteEquipoDTO>> ListarAsync(
            int? cuenta, string? buscar, bool incluirBajas);

        /// <summary>
        /// Options are looked up by CUIT, the same key that ConsultarClienteAsync receives.
        /// </summary>
        Task<SoporteOpcionesDTO> OpcionesAsync(string cuit);

        /// <summary>
        /// Failures come back in the returned ErrorModelDTO rather than as an exception type on the
        /// signature.
        /// </summary>
        Task<ErrorModelDTO> ModificarAsync(
            string rustId, SoporteModificarRequestDTO pedido);
    }
}
