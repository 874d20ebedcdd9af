using QuataTia.DTOs.Faenas.Comunes;
using QuataTia.DTOs.Faenas.Pedidos;

namespace SabioAPI.Services.Faenas
{
    /// <summary>
    /// A generated PDF paired with its file name, as returned for an order.
    /// </summary>
    public record PedidoPdfArchivo
    {
        public byte[] Contenido { get; init; }
        public string NombreArchivo { get; init; }
        public PedidoAccionResponseDTO Respuesta { get; init; } = new();
    }

    /// <summary>
    /// Servicio de pantallas operativas de Pedidos y Cronogramas de Bocas.
    /// Encapsula los accesos SQL legacy detectados en Faenas/Comerciales: consulta de pedido,
    /// configuración global/individual por cliente y cronograma por día/depósito.
    /// </summary>
    public interface IFaenasGestionPedidosService
    {
        /// <summary>
        /// A null week or account means no filter on that value; the same rule applies to the
        /// informe and the PDF generation.
        /// </summary>
        Task<PedidoPantallaResponseDTO> ObtenerPantallaAsync(DateTime? semana, int? cuenta);
        Task<PedidoAccionResponseDTO> GuardarPedidoAsync(PedidoGuardarRequestDTO request);
        Task<PedidoAccionResponseDTO> GuardarBocaAsync(PedidoBocaGuardarRequestDTO request);

        Task<PedidoConfigGlobalResponseDTO> ObtenerGlobalAsync();
        Task<PedidoAccionResponseDTO> GuardarGlobalAsync(PedidoConfigGlobalDTO request);

        Task<PedidoInformeResponseDTO> ObtenerInformeAsync(DateTime? semana);

        Task<CronogramaBocasPantallaResponseDTO> ObtenerCronogramaPantallaAsync();
        Task<CronogramaBocaResponseDTO> ObtenerCronogramaBocaAsync(int cuenta);
        Task<PedidoAccionResponseDTO> GuardarCronogramaBocaAsync(CronogramaBocaGuardarRequestDTO request);
        /// <summary>
        /// Copies an existing mouth schedule according to the request, using the same result type
        /// as the other saves.
        /// </summary>
        Task<PedidoAccionResponseDTO> CopiarCronogramaBocaAsync(CronogramaBocaCopiarRequestDTO request);

        /// <summary>
        /// Produces the order PDF for the same week and account pair that the screen query accepts.
        /// </summary>
        Task<PedidoPdfArchivo> GenerarPdfPedidoAsync(DateTime? semana, int? cuenta);
    }
}
