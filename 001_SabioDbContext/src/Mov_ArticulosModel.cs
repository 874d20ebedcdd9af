using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Movimientos de articulos entre depositos.
    /// </summary>
    [Table("MOV_ARTICULOS")]
    [ClavePrimaria("PK_MOV_ARTICULOS")]
    public class Mov_ArticulosModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nroint")]
        [Column("NROINT")]
        public int Nroint { get; set; }

        [Display(Name = "Comprobante")]
        [Column("COMPRO")]
        public string Compro { get; set; }

        [Display(Name = "Nº Comprobante")]
        [Column("NROCOM")]
        public string Nrocom { get; set; }

        [Display(Name = "Fecha")]
        [Column("FECHA")]
        public DateTime? Fecha { get; set; }

        [Required]
        [Display(Name = "Depósito")]
        [Column("DEPOSI")]
        public short Deposi { get; set; }

        [Display(Name = "Nrodep")]
        [Column("NRODEP")]
        public int? Nrodep { get; set; }

        [Display(Name = "Intdep")]
        [Column("INTDEP")]
        public int? Intdep { get; set; }

        [Display(Name = "Nrocon")]
        [Column("NROCON")]
        public int? Nrocon { get; set; }

        [Display(Name = "Observaciones")]
        [Column("OBSERV")]
        public string Observ { get; set; }

        [Display(Name = "Respon")]
        [Column("RESPON")]
        public short? Respon { get; set; }

        [Display(Name = "Fecmod")]
        [Column("FECMOD")]
        public DateTime? Fecmod { get; set; }

        [Display(Name = "Hormod")]
        [Column("HORMOD")]
        public TimeSpan? Hormod { get; set; }

        [Required]
        [Display(Name = "Usuario")]
        [Column("USUARIO")]
        public short Usuario { get; set; }
    }
}
