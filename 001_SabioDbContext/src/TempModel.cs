/*
 * Maps the TEMP table as a generic grid. Each row is keyed by the integer Fila and carries twenty
 * nullable text cells, Col1 through Col20, whose meaning comes only from the code that fills them.
 * No column has a type hint or description, and the class has no behaviour of its own. Because
 * Fila is the sole key, any code writing a row must pick a Fila not already in use. Every cell is
 * optional, so a row with only Fila set passes validation.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace SabioDbContext
{
    /// <summary>
    /// Col1 is the only wide cell, allowing 4096 characters, while [MaxLength] caps each of Col2 to
    /// Col20 at 256. For example, a 300-character string passes validation in Col1 but fails in
    /// Col5. Fila is an int, unlike the short keys of the lookup models here, so row numbers can
    /// run up to 2,147,483,647. [Required] on Fila adds no real check, since a non-nullable int is
    /// never null and an unset Fila is simply 0.
    /// </summary>
    [Table(@"TEMP")]
    [ClavePrimaria("PK_TEMP")]

    public class TempModel
    {
        /// <summary>
        /// Fila
        /// PK
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Fila")]
        [Column("FILA")]
        public int Fila { get; set; }

        /// <summary>
        /// Col1
        /// </summary>
        [MaxLength(4096)]
        [Display(Name = "Col1")]
        [Column("COL1")]
        public string? Col1 { get; set; }

        /// <summary>
        /// Col2
        /// </summary>
        [MaxLength(256)]
        [Display(Name = "Col2")]
        [Column("COL2")]
        public string? Col2 { get; set; }

        /// <summary>
        /// Col3
        /// </summary>
        [MaxLength(256)]
        [Display(Name = "Col3")]
        [Column("COL3")]
        public string? Col3 { get; set; }

        /// <summary>
        /// Col4
        /// </summary>
        [MaxLength(256)]
        [Display(Name = "Col4")]
        [Column("COL4")]
        public string? Col4 { get; set; }

        /// <summary>
        /// Col5
        /// </summary>
        [MaxLength(256)]
        [Display(Name = "Col5")]
        [Column("COL5")]
        public string? Col5 { get; set; }

        /// <summary>
        /// Col6
        /// </summary>
        [MaxLength(256)]
        [Display(Name = "Col6")]
        [Column("COL6")]
        public string? Col6 { get; set; }

        /// <summary>
        /// Col7
        /// </summary>
        [MaxLength(256)]
        [Display(Name = "Col7")]
        [Column("COL7")]
        public string? Col7 { get; set; }

        /// <summary>
        /// Col8
        /// </summary>
        [MaxLength(256)]
        [Display(Name = "Col8")]
        [Column("COL8")]
        public string? Col8 { get; set; }

        /// <summary>
        /// Col9
        /// </summary>
        [MaxLength(256)]
        [Display(Name = "Col9")]
        [Column("COL9")]
        public string? Col9 { get; set; }

        /// <summary>
        /// Col10
        /// </summary>
        [MaxLength(256)]
        [Display(Name = "Col10")]
        [Column("COL10")]
        public string? Col10 { get; set; }

        /// <summary>
        /// Col11
        /// </summary>
        [MaxLength(256)]
        [Display(Name = "Col11")]
        [Column("COL11")]
        public string? Col11 { get; set; }

        /// <summary>
        /// Col12
        /// </summary>
        [MaxLength(256)]
        [Display(Name = "Col12")]
        [Column("COL12")]
        public string? Col12 { get; set; }

        /// <summary>
        /// Col13
        /// </summary>
        [MaxLength(256)]
        [Display(Name = "Col13")]
        [Column("COL13")]
        public string? Col13 { get; set; }

        /// <summary>
        /// Col14
        /// </summary>
        [MaxLength(256)]
        [Display(Name = "Col14")]
        [Column("COL14")]
        public string? Col14 { get; set; }

        /// <summary>
        /// Col15
        /// </summary>
        [MaxLength(256)]
        [Display(Name = "Col15")]
        [Column("COL15")]
        public string? Col15 { get; set; }

        /// <summary>
        /// Col16
        /// </summary>
        [MaxLength(256)]
        [Display(Name = "Col16")]
        [Column("COL16")]
        public string? Col16 { get; set; }

        /// <summary>
        /// Col17
        /// </summary>
        [MaxLength(256)]
        [Display(Name = "Col17")]
        [Column("COL17")]
        public string? Col17 { get; set; }

        /// <summary>
        /// Col18
        /// </summary>
        [MaxLength(256)]
        [Display(Name = "Col18")]
        [Column("COL18")]
        public string? Col18 { get; set; }

        /// <summary>
        /// Col19
        /// </summary>
        [MaxLength(256)]
        [Display(Name = "Col19")]
        [Column("COL19")]
        public string? Col19 { get; set; }

        /// <summary>
        /// Col20
        /// </summary>
        [MaxLength(256)]
        [Display(Name = "Col20")]
        [Column("COL20")]
        public string? Col20 { get; set; }
    }
}
