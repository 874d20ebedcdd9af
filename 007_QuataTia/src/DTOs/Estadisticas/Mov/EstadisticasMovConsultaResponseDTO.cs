/*
 * Carries a movement-statistics result in one of two layouts. One has rows with single totals; the
 * other has rows split by month, with month column keys and per-month totals. Both share overall
 * totals and a subtitle. Success starts false here, unlike ResponseModelDTO.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Estadisticas.Mov
{
    public class EstadisticasMovConsultaResponseDTO
    {
        public bool Success { get; set; }
        public ErrorModelDTO? Error { get; set; }
        public List<EstadisticasMovFilaDTO> FilasTotalizado { get; set; } = new();
        public List<EstadisticasMovMensualFilaDTO> FilasMensualizado { get; set; } = new();
        public Dictionary<string, decimal> TotalesPorMes { get; set; } = new();
        public List<string> ColumnasMes { get; set; } = new();
        public EstadisticasMovTotalesDTO Totales { get; set; } = new();
        public string? Subtitulo { get; set; }
    }

    public class EstadisticasMovFilaDTO
    {
        public string Numero { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public int CanCom { get; set; }
        public decimal CanArt { get; set; }
        public decimal Total { get; set; }
        /// <summary>
        /// Cost, profitability and percentage are nullable, unlike the counts and the total above
        /// them.
        /// </summary>
        public decimal? TotCos { get; set; }
        public decimal? Rentab { get; set; }
        public decimal? Porcen { get; set; }
    }
}
