/*
 * Carries company search filters plus paging; each filter is nullable so it may be omitted.
 */
namespace QuataTia.DTOs.CRM
{
    public class FiltroEmpresasRequestDTO
    {
        public string? Nombre { get; set; }
        public string? Cuit { get; set; }
        public int? Numint { get; set; }
        public int? Estado { get; set; }
        public bool? Test { get; set; }
        public bool? Inactivos { get; set; }
        /// <summary>
        /// Paging defaults: page 1, 50 rows.
        /// </summary>
        public int Pagina { get; set; } = 1;
        public int Registros { get; set; } = 50;
    }
}
