/*
 * Gathers the dashboard figures into one object: company totals, ticket counts by status and three
 * company rankings that share one item shape. The lists start empty, so a reader gets no null
 * unless one is set.
 */
using System.Collections.Generic;

namespace QuataTia.DTOs.CRM
{
    public class CrmDashboardOverviewDTO
    {
        public List<CrmDashboardRankingItemDTO> TopPorPlanMensual { get; set; } = new();

        public decimal TotalMensualPlanFac { get; set; }

        public int TotalEmpresas { get; set; }

        public int EmpresasVencidas { get; set; }

        public int EmpresasSinServicio { get; set; }

        public CrmDashboardStatsDTO Tickets { get; set; } = new();

        public List<CrmDashboardRankingItemDTO> EmpresasConAtencion { get; set; } = new();

        public List<CrmDashboardRankingItemDTO> TopPorAccesos { get; set; } = new();

        public List<TicketResumenDTO> TicketsRecientes { get; set; } = new();
    }
}
