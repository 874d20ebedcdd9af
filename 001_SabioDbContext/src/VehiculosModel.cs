/*
 * Maps the VEHICULOS master table, keyed by the short Numero. Unlike the keyless models, it has a
 * key, so EF Core can track, insert and update these rows.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Maestro de vehiculos.
    /// </summary>
    [Table("VEHICULOS")]
    [ClavePrimaria("PK_VEHICULOS")]
    public class VehiculosModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        [Display(Name = "Descripción")]
        [Column("DESCRI")]
        public string Descri { get; set; }

        [Display(Name = "Patcha")]
        [Column("PATCHA")]
        public string Patcha { get; set; }

        /// <summary>
        /// Pestot and Voltot are nullable decimals with the same Firebird MONTOS attribute, so a
        /// vehicle may have neither value set.
        /// </summary>
        [Display(Name = "Peso total")]
        [Column("PESTOT")]
        [Firebird("MONTOS")]
        public decimal? Pestot { get; set; }

        [Display(Name = "Volumen total")]
        [Column("VOLTOT")]
        [Firebird("MONTOS")]
        public decimal? Voltot { get; set; }
    }
}
