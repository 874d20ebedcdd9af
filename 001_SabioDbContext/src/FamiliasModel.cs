/*
 * Maps FAMILIAS rows to a short key plus a name of up to 60 characters.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext
{
    /// <summary>
    /// Maestro de familias de artículos (ARTICULOXFAMILIAS.CODFAM).
    /// </summary>
    [Table("FAMILIAS")]
    [ClavePrimaria("PK_FAMILIAS")]
    public class FamiliasModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        /// <summary>
        /// MaxLength(60) makes DataAnnotations validation fail for a Nombre longer than 60
        /// characters. A null Nombre still passes, because the property is not Required.
        /// </summary>
        [MaxLength(60)]
        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string Nombre { get; set; }
    }
}
