using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Documentos de cuenta corriente por cliente (V ventas, C compras, O otros) con lo cobrado y
    /// acreditado, que lee la consulta de vencimientos.
    /// </summary>
    [Table("CTACTE")]
    [ClavePrimaria("PK_CTACTE")]
    public class CtacteModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Documento")]
        [Column("IDEFACT")]
        public int Idefact { get; set; }

        [MaxLength(1)]
        [Display(Name = "Tipo")]
        [Column("TIPO")]
        public string? Tipo { get; set; }

        [Display(Name = "Cliente")]
        [Column("CODCLIE")]
        public int? Codclie { get; set; }

        [Display(Name = "Emisión")]
        [Column("EMISION")]
        public DateTime Emision { get; set; }

        [Display(Name = "Importe")]
        [Column("IMPORTE")]
        public decimal? Importe { get; set; }

        [Display(Name = "Cobro")]
        [Column("COBRO")]
        public decimal? Cobro { get; set; }

        [Display(Name = "Nota de crédito")]
        [Column("NOTACR")]
        public decimal? Notacr { get; set; }
    }
}
