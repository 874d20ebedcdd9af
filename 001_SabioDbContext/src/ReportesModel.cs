/*
 * Maps a row of the REPORTES table, keyed on a short internal number, with a required Usuari
 * number, a nullable Fecalt date, a description of up to 40 characters and the Report text.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;
namespace SabioDbContext
{
    [Table("REPORTES")]
    [ClavePrimaria("PK_REPORTES")]
    public class ReportesModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nro.Interno")]
        [Column("NUMINT")]
        public short Numint { get; set; }

        [Required]
        [Display(Name = "Usuari")]
        [Column("USUARI")]
        public short Usuari { get; set; }

        [Display(Name = "F.Alta")]
        [Column("FECALT")]
        public DateTime? Fecalt { get; set; }

        [MaxLength(40)]
        [Display(Name = "Descripción")]
        [Column("DESCRI")]
        public string? Descri { get; set; }

        /// <summary>
        /// 2147483647 is int.MaxValue, so this length check puts no practical limit on Report.
        /// </summary>
        [MaxLength(2147483647)]
        [Display(Name = "Report")]
        [Column("REPORT")]
        public string? Report { get; set; }
    }
}
