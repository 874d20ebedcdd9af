/*
 * Maps MOVTRANSPORTE rows to properties through Column attributes, keyed by Numint. Every link
 * column is nullable, so a row may be stored with none of them set.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Transporte, vehiculo y chofer de un movimiento.
    /// </summary>
    [Table("MOVTRANSPORTE")]
    [ClavePrimaria("PK_MOVTRANSPORTE")]
    [SabioPkGenerator("GEN_MTR")]
    public class MovtransporteModel
    {
        /// <summary>
        /// Required cannot fail on a non-nullable int, so an unset Numint stays 0 instead of
        /// failing validation.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nº Interno")]
        [Column("NUMINT")]
        public int Numint { get; set; }

        [Display(Name = "Numtra")]
        [Column("NUMTRA")]
        public int? Numtra { get; set; }

        [Display(Name = "Numveh")]
        [Column("NUMVEH")]
        public short? Numveh { get; set; }

        [Display(Name = "Numcho")]
        [Column("NUMCHO")]
        public short? Numcho { get; set; }

        [Display(Name = "Nummov")]
        [Column("NUMMOV")]
        public int? Nummov { get; set; }

        /// <summary>
        /// TimeSpan? holds a time of day only, with no date part in this row.
        /// </summary>
        [Display(Name = "Horcar")]
        [Column("HORCAR")]
        public TimeSpan? Horcar { get; set; }
    }
}
