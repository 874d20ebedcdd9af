/*
 * Ticket counts for the dashboard: one total plus one count for each status group.
 */
namespace QuataTia.DTOs.CRM
{
    public class CrmDashboardStatsDTO
    {
        public int TotalTickets { get; set; }

        public int TicketsNuevos { get; set; }

        public int TicketsEnProceso { get; set; }

        public int TicketsFinalizados { get; set; }

        public int TicketsEnEspera { get; set; }
    }
}
