/*
 * Gathers the choice lists for the movement-statistics filters, with one list of
 * EstadisticasMovOpcionDTO items per filter kind and a separate flag. Every list is created empty
 * at construction, and Success starts false, so a response whose lists are never filled still
 * serialises as empty arrays rather than nulls.
 */
namespace QuataTia.DTOs.Estadisticas.Mov
{
    public class EstadisticasMovOpcionesDTO
    {
        public bool Success { get; set; }
        public List<EstadisticasMovOpcionDTO> TiposComprobante { get; set; } = new();
        public List<EstadisticasMovOpcionDTO> Comprobantes { get; set; } = new();
        public List<EstadisticasMovOpcionDTO> Rubros { get; set; } = new();
        public List<EstadisticasMovOpcionDTO> SubRubros { get; set; } = new();
        public List<EstadisticasMovOpcionDTO> Categorias { get; set; } = new();
        public List<EstadisticasMovOpcionDTO> Marcas { get; set; } = new();
        public List<EstadisticasMovOpcionDTO> Modelos { get; set; } = new();
        public List<EstadisticasMovOpcionDTO> CentrosCosto { get; set; } = new();
        public List<EstadisticasMovOpcionDTO> UnidadesNegocio { get; set; } = new();
        public List<EstadisticasMovOpcionDTO> Localidades { get; set; } = new();
        public List<EstadisticasMovOpcionDTO> TiposMovimiento { get; set; } = new();
        public List<EstadisticasMovOpcionDTO> Depositos { get; set; } = new();
        public List<EstadisticasMovOpcionDTO> Actividades { get; set; } = new();
        public List<EstadisticasMovOpcionDTO> Vendedores { get; set; } = new();
        public List<EstadisticasMovOpcionDTO> Zonas { get; set; } = new();
        public List<EstadisticasMovOpcionDTO> TiposProducto { get; set; } = new();
        public List<EstadisticasMovOpcionDTO> Provincias { get; set; } = new();
        public List<EstadisticasMovOpcionDTO> Cajas { get; set; } = new();
        public List<EstadisticasMovOpcionDTO> Turnos { get; set; } = new();
        public List<EstadisticasMovOpcionDTO> Sucursales { get; set; } = new();
        /// <summary>
        /// A standalone flag sent with the lists. No list in this class depends on it, and it is
        /// distinct from the request's OfiPresup.
        /// </summary>
        public bool ContaPresu { get; set; }
    }
}
