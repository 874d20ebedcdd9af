namespace QuataTia.DTOs.CRM
{
    /// <summary>
    /// DTO para la lista del Hub (sin información pesada de conexión)
    /// </summary>
    public class EmpresaHubItemDTO
    {
        /// <summary>
        /// Together with Cuit, identifies the company in the Hub list.
        /// </summary>
        public int Numint { get; set; }
        public string Cuit { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public int NroEstado { get; set; }
        /// <summary>
        /// Falls back to "Sin Estado" when no sales state name is set.
        /// </summary>
        public string EstadoComercial { get; set; } = "Sin Estado";
    }
    
    /// <summary>
    /// Response del Hub con lista y total
    /// </summary>
    public class EmpresasHubResponseDTO
    {
        /// <summary>
        /// When false, Error carries the reason and Empresas may be empty.
        /// </summary>
        public bool Success { get; set; }
        public List<EmpresaHubItemDTO> Empresas { get; set; } = new();
        /// <summary>
        /// Total may be larger than Empresas.Count when the list holds only one page.
        /// </summary>
        public int Total { get; set; }
        public QuataTia.DTOs.DTOModels.ErrorModelDTO? Error { get; set; }
    }
}
