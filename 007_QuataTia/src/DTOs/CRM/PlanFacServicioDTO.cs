namespace QuataTia.DTOs.CRM
{
    /// <summary>
    /// DTO para Plan de Facturación de una cuenta.
    /// Corresponde al Stored Procedure sp_aaTraerPlanFacturacion.
    /// </summary>
    public class PlanFacServicioDTO
    {
        /// <summary>
        /// A billing line. Cantid and Monto may be null, and a null value adds nothing to a total.
        /// </summary>
        public int Ctacte { get; set; }
        public string Codart { get; set; } = string.Empty;
        public string Concep { get; set; } = string.Empty;
        public string? DescriArticulo { get; set; }
        public decimal? Cantid { get; set; }
        public decimal? Monto { get; set; }
        public short? Parado { get; set; }
        public DateTime? Fecven { get; set; }
    }
}
