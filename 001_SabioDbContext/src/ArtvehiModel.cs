/*
 * Maps ARTVEHI, a small catalog with an integer key and a description of up to 100 characters.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext
{
    /// <summary>
    /// Catálogo de vehículos de las aplicaciones de artículos (ARTAPL.DATVEHI).
    /// </summary>
    [Table("ARTVEHI")]
    [ClavePrimaria("PK_ARTVEHI")]
    public class ArtvehiModel
    {
        /// <summary>
        /// Numero is the single key column.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }

        [MaxLength(100)]
        [Display(Name = "Descripción")]
        [Column("DESCRIPCION")]
        public string Descripcion { get; set; }
    }
}
