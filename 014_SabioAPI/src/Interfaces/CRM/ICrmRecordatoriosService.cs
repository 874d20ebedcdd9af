using QuataTia.DTOs.CRM;

namespace SabioAPI.Interfaces.CRM
{
    /// Orquestación de la agenda del operador en CRM (recordatorios).
    /// Prendido sobre la planilla de OBSERVAC, sin tabla propia (`DOCS_ARCHIVOS.ARCTIPOID=138`).
    public interface ICrmRecordatoriosService
    {
        /// Agenda un recordatorio para el ticket a nombre del usuario del claim `USU`.
        Task<CrmRecordatorioDTO> PosponerAsync(int ticketNumero, DateTime fechaHora, string? motivo);

        /// Borra los recordatorios agendados del ticket por el usuario del claim `USU`.
        Task<int> RetomarAsync(int ticketNumero);

        /// Pendientes del usuario del claim `USU`, con el título del ticket para la campanita.
        Task<List<CrmRecordatorioDTO>> ObtenerMisPendientesAsync();

        /// Las alertas generales del CRM, de cualquier ticket (o sólo las sin un ticket).
        /// `soloMias` limita el resultado a las del operador.
        Task<List<CrmRecordatorioDTO>> ObtenerAlertasAsync(bool soloMias, bool incluirCompletadas);

        /// Crea o modifica una alerta general — el ticket del claim no es su origen.
        Task<CrmRecordatorioDTO> GuardarAlertaAsync(GuardarAlertaRequestDTO dto);

        /// Marca o desmarca una alerta como realizada, sólo su dueño y no siendo de tickets.
        Task<bool> CompletarAlertaAsync(int numero, bool completada);

        /// Quita una alerta, sólo la de su dueño y no siendo de tickets.
        Task<bool> EliminarAlertaAsync(int numero);

        /// Recordatorios vencidos y aún no avisados, para SignalR. El alcance lo decide el
        /// llamador con `CrmAlcance` — siempre de a UN ticket, nunca `IN (...)`.
        Task<List<CrmRecordatorioDTO>> ObtenerVencidosSinNotificarAsync(string alias, CancellationToken ct = default);

        /// Marca un recordatorio como ya avisado (ARCADVERTENCIA<>0, texto intacto).
        /// Tabla y columna vienen validadas de ObtenerVencidosSinNotificarAsync.
        Task MarcarNotificadoAsync(string alias, int recordatorioNumero, CancellationToken ct = default);
    }
}
