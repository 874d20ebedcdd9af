/*
 * One company row in a dashboard ranking. The same shape serves several lists, so what Valor
 * measures depends on the list that holds it.
 */
namespace QuataTia.DTOs.CRM
{
    public class CrmDashboardRankingItemDTO
    {
        public int CuentaNumint { get; set; }

        public string Nombre { get; set; } = string.Empty;

        public string? Cuit { get; set; }

        public string? EstadoComercial { get; set; }

        public int NroEstado { get; set; }

        public decimal Valor { get; set; }

        public decimal? ValorSecundario { get; set; }
    }
}
