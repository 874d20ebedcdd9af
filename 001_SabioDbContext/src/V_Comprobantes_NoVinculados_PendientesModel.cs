/*
 * Maps the V_COMPROBANTES_NOVINCULADOS_PENDIENTES view, one row per pending voucher. The entity is
 * keyless, so the rows are only read. Tipo, Facturado, Asient, SaldoOriginal, Salto and Anulado
 * are value types, so a NULL in any of them makes EF Core fail while reading the row. Fecha, Monto
 * and SaldoActual are nullable and may come empty.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext
{
    /// <summary>
    /// Vista de comprobantes pendientes no vinculados; Facturado es el asiento de la factura que los tomó (Tipo 11).
    /// </summary>
    [Keyless]
    [Table("V_COMPROBANTES_NOVINCULADOS_PENDIENTES")]
    public class V_Comprobantes_NoVinculados_PendientesModel
    {
        [Display(Name = "Tipo")]
        [Column("TIPO")]
        public short Tipo { get; set; }

        [Display(Name = "Facturado")]
        [Column("FACTURADO")]
        public int Facturado { get; set; }

        [Display(Name = "Asient")]
        [Column("ASIENT")]
        public int Asient { get; set; }

        [Display(Name = "Tablaorigen")]
        [Column("TABLAORIGEN")]
        public string Tablaorigen { get; set; }

        [Display(Name = "Compro")]
        [Column("COMPRO")]
        public string Compro { get; set; }

        [Display(Name = "Nrocom")]
        [Column("NROCOM")]
        public string Nrocom { get; set; }

        [Display(Name = "Fecha")]
        [Column("FECHA")]
        public DateTime? Fecha { get; set; }

        /// <summary>
        /// SaldoOriginal is always present, while SaldoActual may be null, so code that compares
        /// the two has to handle the null side.
        /// </summary>
        [Display(Name = "SaldoOriginal")]
        [Column("SALDOORIGINAL")]
        public decimal SaldoOriginal { get; set; }

        [Display(Name = "Monto")]
        [Column("MONTO")]
        public decimal? Monto { get; set; }

        [Display(Name = "SaldoActual")]
        [Column("SALDOACTUAL")]
        public decimal? SaldoActual { get; set; }

        [Display(Name = "Salto")]
        [Column("SALTO")]
        public int Salto { get; set; }

        [Display(Name = "Nomcomer")]
        [Column("NOMCOMER")]
        public string Nomcomer { get; set; }

        [Display(Name = "Observ")]
        [Column("OBSERV")]
        public string Observ { get; set; }

        /// <summary>
        /// Anulado is a non-nullable bool, so every row states whether the voucher is voided.
        /// Estado is a separate string column.
        /// </summary>
        [Display(Name = "Anulado")]
        [Column("ANULADO")]
        public bool Anulado { get; set; }

        [Display(Name = "Estado")]
        [Column("ESTADO")]
        public string Estado { get; set; }
    }
}
