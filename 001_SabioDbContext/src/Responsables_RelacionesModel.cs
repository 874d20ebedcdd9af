/*
 * Maps a row of RESPONSABLES_RELACIONES keyed on the short Numero, with an optional name, a
 * nullable Deshab value and a Clave column.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;
namespace SabioDbContext
{
    [Table("RESPONSABLES_RELACIONES")]
    [ClavePrimaria("PK_RESPONSABLES_RELACIONES")]
    public class Responsables_RelacionesModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        /// <summary>
        /// Neither Nombre nor Clave is Required, so a row passes validation without either; Clave
        /// below keeps the same 40-character limit.
        /// </summary>
        [MaxLength(40)]
        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string? Nombre { get; set; }

        [Display(Name = "Deshab")]
        [Column("DESHAB")]
        public short? Deshab { get; set; }

        /// <summary>El nombre normalizado (sin tildes, en mayúsculas), para no dar de alta dos veces al mismo.</summary>
        [MaxLength(40)]
        [Display(Name = "Clave")]
        [Column("CLAVE")]
        public string? Clave { get; set; }
    }
}
