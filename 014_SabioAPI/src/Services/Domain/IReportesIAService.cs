using QuataTia.DTOs.Exportaciones;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Servicio de negocio que opera sobre los informes (reportes) con asistencia de la
    /// IA: buscar la base (numero o titulo), leer el esquema de la tabla base y publicar
    /// la propuesta. El recibe la alias explícita (request HTTP o task background).
    /// </summary>
    public interface IReportesIAService
    {
        /// <summary>
        /// Finds the base report by number or title from a free-text request; permitirLegal widens
        /// the search to include legal reports.
        /// </summary>
        Task<QuataTia.DTOs.RalbeTia.BuscarInformeBaseResultadoDTO> BuscarInformeBaseAsync(string alias, string pedido, CancellationToken ct, bool permitirLegal = false);
        /// <summary>
        /// Reads the schema of report numero. Alternatives come back with it, so the caller can
        /// choose another candidate when the detail is null.
        /// </summary>
        Task<(ExportacionDetalleDTO? Detalle, IReadOnlyList<QuataTia.DTOs.RalbeTia.InformeBaseCandidatoDTO> Nodos)> LeerEsquemaAsync(string alias, int numero, CancellationToken ct);
        /// <summary>
        /// Returns the adjusted request together with a text reply; permitirLegal has the same
        /// meaning as in BuscarInformeBaseAsync.
        /// </summary>
        Task<(QuataTia.DTOs.RalbeTia.InformePropuestaDTO Propuesta, string Error)> ArmarPropuestaAsync(string alias, QuataTia.DTOs.RalbeTia.InformePropuestaDTO pedido, CancellationToken ct, bool permitirLegal = false);
        /// <summary>
        /// Publishes the proposal in the branch database named by alias.
        /// </summary>
        Task<QuataTia.DTOs.RalbeTia.InformePublicadoDTO> PublicarAsync(string alias, QuataTia.DTOs.RalbeTia.InformePropuestaDTO propuesta, CancellationToken ct);
        Task<InformeEliminado> EliminarAsync(string alias, int numero, CancellationToken ct);
    }
}
