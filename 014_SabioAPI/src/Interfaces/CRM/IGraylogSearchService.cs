using QuataTia.DTOs.CRM;

namespace SabioAPI.Interfaces.CRM
{
    /// Consulta a Graylog: búsqueda de mensajes y grafo de correlación.
    /// La lectura de la integración vive en la CONFIG de Tallezo y cambia en caliente.
    public interface IGraylogSearchService
    {
        /// False si falta la API key o no hay integración: la interfaz esconde la pestaña.
        bool Habilitado { get; }

        /// Minutos de la ventana inicial, ya en segundos (TallezoCRMDatos:GRAYLOG_VENTANA_MIN).
        int VentanaPorDefectoSegundos { get; }

        /// Página de mensajes. Sin criterio devuelve vacío: la consola también lo exige.
        Task<CrmLogsPaginadoDTO> BuscarAsync(CrmLogFiltroDTO filtro, CancellationToken ct = default);

        /// Un día de mensajes agrupados en transacciones. Filtro igual al de [BuscarAsync].
        Task<CrmLogsGrafoDTO> ObtenerGrafoAsync(CrmLogFiltroDTO filtro, CancellationToken ct = default);
    }
}
