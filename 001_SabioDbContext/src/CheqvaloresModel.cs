/*
 * Maps CHEQVALORES with one key column, Nroint, and otherwise non-nullable numeric columns and
 * unbounded strings. It has no ClavePrimaria attribute.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Tabla del circuito de valores y cheques que borra la cascada de ComprobantesBorradoCascadaService (columnas de sus consultas).
    /// </summary>
    [Table("CHEQVALORES")]
    public class CheqvaloresModel
    {
        /// <summary>
        /// Nroint is the single key column.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nroint")]
        [Column("NROINT")]
        public int Nroint { get; set; }

        /// <summary>
        /// Asient, Estado, Codemi, Codigo, Nrochq and Codban are non-nullable. Reading a row where
        /// any of them is NULL fails in EF Core, so these columns are expected to hold values in
        /// every row read.
        /// </summary>
        [Display(Name = "Asient")]
        [Column("ASIENT")]
        public int Asient { get; set; }

        [Display(Name = "Estado")]
        [Column("ESTADO")]
        public short Estado { get; set; }

        [Display(Name = "Codemi")]
        [Column("CODEMI")]
        public short Codemi { get; set; }

        [Display(Name = "Codigo")]
        [Column("CODIGO")]
        public int Codigo { get; set; }

        [Display(Name = "Nrochq")]
        [Column("NROCHQ")]
        public int Nrochq { get; set; }

        [Display(Name = "Codban")]
        [Column("CODBAN")]
        public short Codban { get; set; }

        /// <summary>
        /// Codcue, Codlibrado and Nrolibrado are plain strings without length limits.
        /// </summary>
        [Display(Name = "Codcue")]
        [Column("CODCUE")]
        public string Codcue { get; set; }

        [Display(Name = "Codlibrado")]
        [Column("CODLIBRADO")]
        public string Codlibrado { get; set; }

        [Display(Name = "Nrolibrado")]
        [Column("NROLIBRADO")]
        public string Nrolibrado { get; set; }
    }
}
