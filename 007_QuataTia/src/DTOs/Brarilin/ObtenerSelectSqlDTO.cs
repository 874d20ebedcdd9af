/*
 * Response carrying a single client record in selectsql, which may be null, rather than a list
 * like the numbered variants.
 */
using QuataTia.DTOs.DTOModels;
using System.ComponentModel.DataAnnotations;

namespace QuataTia.DTOs.Brarilin
{
    public class ObtenerSelectSqlResponseDTO : ResponseModelDTO
    {
        public SelectSqlModelDTO? selectsql { get; set; }
    }

    public class SelectSqlModelDTO
    {
        [Required(ErrorMessage = "el campo 'idcliente' es requerido")]
        public int idcliente { get; set; }
        [Required(ErrorMessage = "el campo 'razonsocial' es requerido")]
        public string? razonsocial { get; set; }
        [Required(ErrorMessage = "el campo 'cuit' es requerido")]
        public string? cuit { get; set; }
        /// <summary>
        /// direccion, telefono and mail carry no Required, so they may stay null while validation
        /// still succeeds.
        /// </summary>
        public string? direccion { get; set; }
        public string? telefono { get; set; }
        public string? mail { get; set; }
    }
}
