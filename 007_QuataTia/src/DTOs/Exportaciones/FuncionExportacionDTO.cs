namespace QuataTia.DTOs.Exportaciones
{
    /// <summary>
    /// Función asociada a un esquema de exportación (tabla dbo.ZEXFUN).
    /// </summary>
    public class FuncionExportacionDTO
    {
        /// <summary>
        /// Numero identifies the function within its schema. Nombre defaults to empty.
        /// </summary>
        public int Numero { get; set; }
        public string Nombre { get; set; } = string.Empty;
    }
}
