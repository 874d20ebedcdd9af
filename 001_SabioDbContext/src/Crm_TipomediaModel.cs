/*
 * Maps CRM_TIPOMEDIA, the list of multimedia kinds such as image, video or link, onto a numeric
 * key and a name.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Only the primary key is declared. Nombre is Required with a 40-character cap.
    /// </summary>
    [Table("CRM_TIPOMEDIA")]
    [Descripcion("Modulo CRM. define los tipos de multimedia, ejemplo imagen, video, link, texto, excel, word, etc...")]
    [ClavePrimaria("PK_CRM_TIPOMEDIA")]
    public class Crm_TipomediaModel
    {
        /// <summary>
        /// primary key
        /// </summary>
        [Comunes.Models.IsPrimaryKey, Required]
        [Display(Name = "Número"), Column("NUMERO")]
        public int Numero { get; set; }
        /// <summary>
        /// nombre del tipo de multimedia
        /// </summary>
        [Required, MaxLength(40)]
        [Display(Name = "Nombre"), Column("NOMBRE")]
        public string Nombre { get; set; }
    }
}
