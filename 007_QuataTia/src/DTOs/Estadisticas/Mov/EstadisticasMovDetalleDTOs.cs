/*
 * Lists detail entries for a movement statistic. Each item carries an entry number, date, document
 * type and code, plus an optional number, name and table, and an amount. The response adds a
 * title, and its Success starts false.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Estadisticas.Mov
{
    public class EstadisticasMovDetalleItemDTO
    {
        public int Asient { get; set; }
        public DateTime Fecha { get; set; }
        public short Tipcom { get; set; }
        public string CodCom { get; set; } = string.Empty;
        public string? NroCom { get; set; }
        public string? Nombre { get; set; }
        public string? Tabla { get; set; }
        public decimal Total { get; set; }
    }

    public class EstadisticasMovDetalleResponseDTO
    {
        public bool Success { get; set; }
        public ErrorModelDTO? Error { get; set; }
        public List<EstadisticasMovDetalleItemDTO> Items { get; set; } = new();
        public string? Titulo { get; set; }
    }
}
