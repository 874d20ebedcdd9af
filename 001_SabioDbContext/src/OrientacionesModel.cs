/*
 * Maps ORIENTACIONES rows, each a short key Numero with an optional Nombre.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Orientaciones.
    /// </summary>
    [Table("ORIENTACIONES")]
    [ClavePrimaria("PK_ORIENTACIONES")]
    public class OrientacionesModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        /// <summary>
        /// Declared string?, so any caller reading Nombre must expect null.
        /// </summary>
        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string? Nombre { get; set; }
    }
}
