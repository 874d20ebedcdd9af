/*
 * Maps the FALLAS master: an Int16 key under PK_FALLAS and an optional name of up to 40
 * characters, with no foreign keys or generator declared.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Maestro de fallas.
    /// </summary>
    [Table("FALLAS")]
    [ClavePrimaria("PK_FALLAS")]
    public class FallasModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public Int16 Numero { get; set; }

        [MaxLength(40)]
        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public String Nombre { get; set; }
    }
}
