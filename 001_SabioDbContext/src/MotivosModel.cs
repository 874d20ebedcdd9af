/*
 * Maps MOTIVOS rows to a short Numero key and an optional Nombre.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Motivos de las relaciones.
    /// </summary>
    [Table("MOTIVOS")]
    [ClavePrimaria("PK_MOTIVOS")]
    public class MotivosModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        /// <summary>
        /// Nombre is neither Required nor length-limited, so both null and empty names pass
        /// validation.
        /// </summary>
        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string Nombre { get; set; }
    }
}
