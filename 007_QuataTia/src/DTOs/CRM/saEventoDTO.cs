/*
 * Describes events recorded per machine and account, and the filters for searching them. EventoDTO
 * is the listing row, with its position as Latitud and Longitud; FiltroEventosRequestDTO holds
 * optional criteria, and every one of its fields is nullable so a search can combine any subset.
 */
namespace QuataTia.DTOs.CRM
{
    /// <summary>
    /// DTO para búsqueda y listado de eventos.
    /// Tabla: CrmEvento
    /// </summary>
    public class EventoDTO
    {
        public int Numero { get; set; }
        public DateTime? Fechahora { get; set; }
        public string? EquipoId { get; set; }
        public int Cuenta { get; set; }
        public string? Empresa { get; set; }
        public int Sucursal { get; set; }
        public string? NombreSucursal { get; set; }
        public int Nroser { get; set; }
        public string? Servuccion { get; set; }
        public string? Version { get; set; }
        public string? Usuario { get; set; }
        public string? Base { get; set; }
        public string? Ippublica { get; set; }
        /// <summary>
        /// Latitud and Longitud are non-nullable doubles, so an unset position reads as 0.
        /// </summary>
        public double Latitud { get; set; }
        public double Longitud { get; set; }
        public string? Urlapi { get; set; }
        public string? Urlweb { get; set; }
    }
    
    /// <summary>
    /// Filtros para búsqueda avanzada de eventos
    /// </summary>
    public class FiltroEventosRequestDTO
    {
        public string? Empresa { get; set; }
        public string? Sucursal { get; set; }
        public int? Servuccion { get; set; }
        public string? Usuario { get; set; }
        public DateTime? FechaDesde { get; set; }
        public DateTime? FechaHasta { get; set; }
        public string? Version { get; set; }
        public string? EquipoId { get; set; }
        /// <summary>
        /// Cuenta and NroSucursal take numeric keys, next to the text criteria Empresa and
        /// Sucursal.
        /// </summary>
        public int? Cuenta { get; set; }
        public int? NroSucursal { get; set; }
        public int? Limite { get; set; }
    }
}
