/*
 * Response whose rows join a numero, client id, comprobante and bultos count with the document
 * number and delivery-person fields, all marked Required.
 */
using QuataTia.DTOs.DTOModels;
using System.ComponentModel.DataAnnotations;

namespace QuataTia.DTOs.Brarilin
{
    public class ObtenerSelectSql3ResponseDTO : ResponseModelDTO
    {
        public List<SelectSql3ModelDTO> selectsql3 { get; set; } = new List<SelectSql3ModelDTO>();
    }

    public class SelectSql3ModelDTO
    {
        /// <summary>
        /// Required only tests for null, so on these non-nullable ints a default of 0 still passes.
        /// </summary>
        [Required(ErrorMessage = "el campo 'numero' es requerido")]
        public int numero { get; set; }
        [Required(ErrorMessage = "el campo 'idcliente' es requerido")]
        public int idcliente { get; set; }
        [Required(ErrorMessage = "el campo 'comprobante' es requerido")]
        public int comprobante { get; set; }
        [Required(ErrorMessage = "el campo 'bultos' es requerido")]
        public long bultos { get; set; }
        /// <summary>
        /// Required rejects null and, for strings, empty or whitespace text; the nullable
        /// annotation only affects compiler warnings.
        /// </summary>
        [Required(ErrorMessage = "el campo 'nrocomprobante' es requerido")]
        public string? nrocomprobante { get; set; }
        [Required(ErrorMessage = "el campo 'id_repart' es requerido")]
        public string? id_repart { get; set; }
        [Required(ErrorMessage = "el campo 'repartidor' es requerido")]
        public string? repartidor { get; set; }
    }
}
