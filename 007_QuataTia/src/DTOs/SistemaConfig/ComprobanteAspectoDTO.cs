namespace QuataTia.DTOs.SistemaConfig
{
    /// <summary>Aspecto y rol de un comprobante, para la grilla del flujo.</summary>
    public class ComprobanteAspectoDTO
    {
        /// <summary>
        /// Familia is meant to come from ComprobanteFamilias.De, which works it out from the table
        /// and the type.
        /// </summary>
        public ComprobanteFamilia Familia { get; set; }
        public string Codigo { get; set; } = "";
        public string Descri { get; set; } = "";
        public string Signo { get; set; } = "";
        public short Tipo { get; set; }
        public bool Presupuesto { get; set; }
        public int ColorFormulario { get; set; }
    }
}
