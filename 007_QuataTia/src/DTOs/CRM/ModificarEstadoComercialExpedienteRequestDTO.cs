namespace QuataTia.DTOs.CRM
{
    /// <summary>
    /// DTO para modificar el estado comercial de una empresa desde el Expediente Digital.
    /// </summary>
    public class ModificarEstadoComercialExpedienteRequestDTO
    {
        /// <summary>
        /// Número de estado comercial (CrmEstado.numero)
        /// </summary>
        public int Estado { get; set; }
        
        /// <summary>
        /// Número de cuenta (COD_CLI MySQL)
        /// </summary>
        public int Cuenta { get; set; }
        
        /// <summary>
        /// Descripción opcional del cambio de estado
        /// </summary>
        public string? Descripcion { get; set; }
    }
}
