/*
 * Maps PARAMETROS rows, settings keyed per company by the pair Empres and Codigo. Beside Descri,
 * Tipo and Config, each row offers two generic slots of each kind: text, memo, decimal, date and
 * boolean. The class does not say which slot a given Codigo fills, so code that reads a parameter
 * must know which slot holds its value.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Parametros del sistema por empresa, identificados por codigo.
    /// </summary>
    [Table("PARAMETROS")]
    [ClavePrimaria("PK_PARAMETROS")]
    public class ParametrosModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Empres")]
        [Column("EMPRES")]
        public short Empres { get; set; }

        /// <summary>
        /// MaxLength limits Codigo to 10 characters, and Required rejects null, empty or
        /// whitespace-only codes, so within one Empres every parameter needs a non-blank code.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [MaxLength(10)]
        [Display(Name = "Código")]
        [Column("CODIGO")]
        public string Codigo { get; set; }

        [Display(Name = "Descripción")]
        [Column("DESCRI")]
        public string Descri { get; set; }

        [Display(Name = "Tipo")]
        [Column("TIPO")]
        public string Tipo { get; set; }

        [Display(Name = "Config")]
        [Column("CONFIG")]
        public string Config { get; set; }

        [Display(Name = "Texto1")]
        [Column("TEXTO1")]
        public string Texto1 { get; set; }

        [Display(Name = "Texto2")]
        [Column("TEXTO2")]
        public string Texto2 { get; set; }

        [Display(Name = "Memo1")]
        [Column("MEMO1")]
        public string Memo1 { get; set; }

        [Display(Name = "Memo2")]
        [Column("MEMO2")]
        public string Memo2 { get; set; }

        /// <summary>
        /// Numer1 and Numer2 carry Firebird("MONTOS"), the same tag as the other decimal amounts in
        /// these models.
        /// </summary>
        [Display(Name = "Numer1")]
        [Column("NUMER1")]
        [Firebird("MONTOS")]
        public decimal? Numer1 { get; set; }

        [Display(Name = "Numer2")]
        [Column("NUMER2")]
        [Firebird("MONTOS")]
        public decimal? Numer2 { get; set; }

        [Display(Name = "Fecha1")]
        [Column("FECHA1")]
        public DateTime? Fecha1 { get; set; }

        [Display(Name = "Fecha2")]
        [Column("FECHA2")]
        public DateTime? Fecha2 { get; set; }

        [Display(Name = "Boole1")]
        [Column("BOOLE1")]
        public bool? Boole1 { get; set; }

        [Display(Name = "Boole2")]
        [Column("BOOLE2")]
        public bool? Boole2 { get; set; }
    }
}
