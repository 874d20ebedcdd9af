/*
 * Holds overall totals: the document count, article quantity and amount, all starting at zero.
 */
namespace QuataTia.DTOs.Estadisticas.Mov
{
    public class EstadisticasMovTotalesDTO
    {
        public int CantidadComprobantes { get; set; }
        public decimal CantidadArticulos { get; set; }
        public decimal MontoTotal { get; set; }
    }
}
