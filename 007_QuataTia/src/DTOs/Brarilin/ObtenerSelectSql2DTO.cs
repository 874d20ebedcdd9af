/*
 * Same shape as the idcliente variant, but each row keys its long bultos count by an int numero
 * instead.
 */
using QuataTia.DTOs.DTOModels;
using System.ComponentModel.DataAnnotations;

namespace QuataTia.DTOs.Brarilin
{
    public class ObtenerSelectSql2ResponseDTO : ResponseModelDTO
    {
        /// <summary>
        /// Initialized empty, so rows can be added without a null check.
        /// </summary>
        public List<SelectSql2ModelDTO> selectsql2 { get; set; } = new List<SelectSql2ModelDTO>();
    }

    public class SelectSql2ModelDTO
    {
        [Required(ErrorMessage = "el campo 'numero' es requerido")]
        public int numero { get; set; }
        [Required(ErrorMessage = "el campo 'bultos' es requerido")]
        public long bultos { get; set; }
    }
}
