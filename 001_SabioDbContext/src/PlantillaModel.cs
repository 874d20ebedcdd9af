/*
 * Maps the PLANTILLA table, which has a short numeric key and a required name of up to 40
 * characters.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Comunes.Models;

namespace SabioDbContext
{
    [Table("PLANTILLA")]
    [ClavePrimaria("PK_PLANTILLA")]
    public class PlantillaModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        /// <summary>
        /// Together, Required and MaxLength reject a null, empty or over-40-character name under
        /// DataAnnotations validation.
        /// </summary>
        [Required]
        [MaxLength(40)]
        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string Nombre { get; set; }

    }
}
