/*
 * Maps PERFILES rows: a short key Numero and a Nombre.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Maestro de perfiles.
    /// </summary>
    [Table("PERFILES")]
    [ClavePrimaria("PK_PERFILES")]
    public class PerfilesModel
    {
        /// <summary>
        /// Required cannot reject a short, so an unset Numero stays 0.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string Nombre { get; set; }
    }
}
