/*
 * Maps MOV_ARTICULOS rows to Mov_ArticulosModel, keyed by the int Nroint, whose generator is named
 * GEN_NUM_MOV_ARTICULOS. Only Nroint, Deposi and Usuario are non-nullable, so every other column
 * may come back as null. Dates, times and flags use several forms side by side: DateTime? for
 * FECHA, FECMOD and ULT_MODIF; TimeSpan? for HORMOD; text for HORA; and both text and short for
 * the confirmation columns.
 */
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
    [SabioPkGenerator("GEN_NUM_MOV_ARTICULOS")]
    public class Mov_ArticulosModel
    {
        /// <summary>
        /// Nroint is the sole key-marked property. Nroint4, further down, is a separate nullable
        /// int and takes no part in the key.
        /// </summary>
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

        /// <summary>
        /// Deposi is a required short, while Nrodep and Intdep are optional ints, so only Deposi
        /// can be relied on in every row.
        /// </summary>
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

        /// <summary>
        /// Fecmod holds the date and Hormod the time of day, as separate nullable fields. A full
        /// moment needs both, and either may be null on its own.
        /// </summary>
        [Display(Name = "Fecmod")]
        [Column("FECMOD")]
        public DateTime? Fecmod { get; set; }

        [Display(Name = "Hormod")]
        [Column("HORMOD")]
        public TimeSpan? Hormod { get; set; }

        /// <summary>
        /// Usuario is a required, non-nullable short, so a new instance writes 0 unless it is set.
        /// </summary>
        [Required]
        [Display(Name = "Usuario")]
        [Column("USUARIO")]
        public short Usuario { get; set; }

        [Display(Name = "Idlocal")]
        [Column("IDLOCAL")]
        public int? Idlocal { get; set; }

        [Display(Name = "Ubicacion")]
        [Column("UBICACION")]
        public string Ubicacion { get; set; }

        [Display(Name = "Letra")]
        [Column("LETRA")]
        public string Letra { get; set; }

        [Display(Name = "Numero")]
        [Column("NUMERO")]
        public int? Numero { get; set; }

        [Display(Name = "Compax")]
        [Column("COMPAX")]
        public string Compax { get; set; }

        [Display(Name = "Alfa")]
        [Column("ALFA")]
        public string Alfa { get; set; }

        /// <summary>
        /// Hora is text, unlike Hormod, so it is never parsed into a TimeSpan and its format is
        /// whatever the column holds.
        /// </summary>
        [Display(Name = "Hora")]
        [Column("HORA")]
        public string Hora { get; set; }

        /// <summary>
        /// Confir is text while Confirma, further down, is a nullable short, so callers must check
        /// whichever of the two their data actually fills.
        /// </summary>
        [Display(Name = "Confir")]
        [Column("CONFIR")]
        public string Confir { get; set; }

        [Display(Name = "Articu")]
        [Column("ARTICU")]
        public string Articu { get; set; }

        /// <summary>
        /// Cantid carries the same MONTOS tag as the money columns of MovcajasModel and
        /// MovbancosModel. It is nullable, so a missing quantity reads as null, not 0.
        /// </summary>
        [Display(Name = "Cantid")]
        [Column("CANTID")]
        [Firebird("MONTOS")]
        public decimal? Cantid { get; set; }

        [Display(Name = "Nroint4")]
        [Column("NROINT4")]
        public int? Nroint4 { get; set; }

        [Display(Name = "Numdes")]
        [Column("NUMDES")]
        public int? Numdes { get; set; }

        [Display(Name = "Comenta")]
        [Column("COMENTA")]
        public string Comenta { get; set; }

        [Display(Name = "Entsal")]
        [Column("ENTSAL")]
        public short? Entsal { get; set; }

        [Display(Name = "Empred")]
        [Column("EMPRED")]
        public short? Empred { get; set; }

        [Display(Name = "Proyec")]
        [Column("PROYEC")]
        public int? Proyec { get; set; }

        [Display(Name = "Localidad")]
        [Column("LOCALIDAD")]
        public int? Localidad { get; set; }

        [Display(Name = "Nrovale")]
        [Column("NROVALE")]
        public int? Nrovale { get; set; }

        [Display(Name = "Confirma")]
        [Column("CONFIRMA")]
        public short? Confirma { get; set; }

        [Display(Name = "Stkpen")]
        [Column("STKPEN")]
        public short? Stkpen { get; set; }

        /// <summary>
        /// Anulad is kept as text rather than as a bool or a date, so any check on it compares
        /// strings.
        /// </summary>
        [Display(Name = "Anulad")]
        [Column("ANULAD")]
        public string Anulad { get; set; }

        [Display(Name = "UltModif")]
        [Column("ULT_MODIF")]
        public DateTime? UltModif { get; set; }

        [Display(Name = "Txtgall")]
        [Column("TXTGALL")]
        public string Txtgall { get; set; }
    }
}
