/*
 * Maps MOVCOMPROC to a keyless EF Core type that can only be queried. EF Core never tracks,
 * inserts, updates or deletes these rows, and duplicates come back as separate objects.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext
{
    /// <summary>
    /// Cabeceras de comprobantes que lee el historial de aplicaciones (ConsultaComprobantesAccionesService): Cabid une el detalle MOVCOMPRO, Nint/Nint1 son los números internos por los que se vinculan.
    /// </summary>
    [Keyless]
    [Table("MOVCOMPROC")]
    public class MovcomprocModel
    {
        /// <summary>
        /// Every numeric, date and bool column here is non-nullable, so a row with NULL in Cabid,
        /// Numint, Nint, Nint1, Fecha, Monto, Saldo, Salto or Anulado fails when it is read.
        /// </summary>
        [Display(Name = "Cabid")]
        [Column("CABID")]
        public int Cabid { get; set; }

        [Display(Name = "Numint")]
        [Column("NUMINT")]
        public int Numint { get; set; }

        [Display(Name = "Nint")]
        [Column("NINT")]
        public int Nint { get; set; }

        [Display(Name = "Nint1")]
        [Column("NINT1")]
        public int Nint1 { get; set; }

        [Display(Name = "Compro")]
        [Column("COMPRO")]
        public string Compro { get; set; }

        [Display(Name = "Nrocom")]
        [Column("NROCOM")]
        public string Nrocom { get; set; }

        [Display(Name = "Fecha")]
        [Column("FECHA")]
        public DateTime Fecha { get; set; }

        /// <summary>
        /// Monto and Saldo carry no Firebird tag, unlike the MONTOS amounts of the keyed tables.
        /// </summary>
        [Display(Name = "Monto")]
        [Column("MONTO")]
        public decimal Monto { get; set; }

        [Display(Name = "Saldo")]
        [Column("SALDO")]
        public decimal Saldo { get; set; }

        [Display(Name = "Salto")]
        [Column("SALTO")]
        public int Salto { get; set; }

        /// <summary>
        /// Estado is text here but a short in the cheque tables, and Anulado is a bool, unlike the
        /// text Anulad of Mov_ArticulosModel.
        /// </summary>
        [Display(Name = "Estado")]
        [Column("ESTADO")]
        public string Estado { get; set; }

        [Display(Name = "Anulado")]
        [Column("ANULADO")]
        public bool Anulado { get; set; }

        [Display(Name = "Observ")]
        [Column("OBSERV")]
        public string Observ { get; set; }

        [Display(Name = "Nomcomer")]
        [Column("NOMCOMER")]
        public string Nomcomer { get; set; }
    }
}
