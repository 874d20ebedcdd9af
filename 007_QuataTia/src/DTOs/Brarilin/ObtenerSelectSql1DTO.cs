/*
 * Response that extends ResponseModelDTO with a list of rows, each pairing a client id with a long
 * bultos count.
 */
using QuataTia.DTOs.DTOModels;
using System.ComponentModel.DataAnnotations;

namespace QuataTia.DTOs.Brarilin
{
    public class ObtenerSelectSql1ResponseDTO : ResponseModelDTO
    {
        /// <summary>
        /// Starts as an empty list, so a response with no rows holds an empty list, not null.
        /// </summary>
        public List<SelectSql1ModelDTO> selectsql1 { get; set; } = new List<SelectSql1ModelDTO>();
    }

    public class SelectSql1ModelDTO
    {
        [Required(ErrorMessage = "el campo 'idcliente' es requerido")]
        public int idcliente { get; set; }
        [Required(ErrorMessage = "el campo 'bultos' es requerido")]
        public long bultos { get; set; }
    }
}
