namespace QuataTia.DTOs.CRM
{
    /// <summary>
    /// Líneas de facturación agrupadas por Ctacte (MySQL) con sumas calculadas por la API.
    /// </summary>
    public class PlanFacAgregadoCuentaDTO
    {
        /// <summary>
        /// One row per account.
        /// </summary>
        public int Cuenta { get; set; }
        public int CantidadActivos { get; set; }
        public int CantidadTotal { get; set; }
        /// <summary>
        /// Suma de Monto*Cantid de las líneas activas de la cuenta (calculado por la API).
        /// </summary>
        public decimal TotalMensual { get; set; }
    }
}
