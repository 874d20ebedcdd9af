/*
 * Wraps statistics data of any type with success, error and run metadata, repeating
 * ResponseModelDTO's two fields instead of inheriting them.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Estadisticas
{
    public class EstadisticasResponseDTO<T>
    {
        public bool Success { get; set; } = true;
        public T? Data { get; set; }
        public MetadataEstadisticasDTO? Metadata { get; set; }
        public ErrorModelDTO? Error { get; set; }
    }

    public class MetadataEstadisticasDTO
    {
        /// <summary>
        /// Set from the local clock when the object is constructed.
        /// </summary>
        public DateTime FechaGeneracion { get; set; } = DateTime.Now;
        public long TiempoEjecucionMs { get; set; }
        public bool DesdeCahe { get; set; }
        public int CantidadRegistros { get; set; }
        public string? UsuarioSolicita { get; set; }
    }
}
