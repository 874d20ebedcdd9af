/*
 * Maps each row of V_COMPROBANTES_BASE onto a V_Comprobantes_BaseModel for read-only EF Core
 * queries. Column attributes bind each property to its column by name, MaxLength sets string
 * limits for the model and for annotation validation, and Display gives the UI labels. Every
 * value-type property in this class is nullable, unlike in the other keyless models, so any column
 * here can be NULL without making a read throw.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext
{
    /// <summary>
    /// With no key, EF Core returns identical rows as separate objects and refuses to insert,
    /// update or delete them through SaveChanges.
    /// </summary>
    [Keyless]
    [Table("V_COMPROBANTES_BASE")]
    public class V_Comprobantes_BaseModel
    {

        /// <summary>
        /// Asient is an int? here, whereas V_Cheques3_1Model reads ASIENT into a non-nullable int,
        /// so the same column name can hold null in this model only.
        /// </summary>
        [Display(Name = "Asiento")]
        [Column("ASIENT")]
        public int? Asient { get; set; }

        [Display(Name = "Fecha")]
        [Column("FECHA")]
        public DateTime? Fecha { get; set; }

        [Display(Name = "Fecanu")]
        [Column("FECANU")]
        public DateTime? Fecanu { get; set; }

        /// <summary>
        /// Compro allows at most 3 characters and Signo at most 1, the tightest limits in this
        /// model.
        /// </summary>
        [MaxLength(3)]
        [Display(Name = "Comprobante")]
        [Column("COMPRO")]
        public string Compro { get; set; }

        [MaxLength(15)]
        [Display(Name = "Nrocom")]
        [Column("NROCOM")]
        public string Nrocom { get; set; }

        [Display(Name = "Contra")]
        [Column("CONTRA")]
        public int? Contra { get; set; }

        [Display(Name = "Cta.Cte.")]
        [Column("CTACTE")]
        public int? Ctacte { get; set; }

        [MaxLength(100)]
        [Display(Name = "Nomcta")]
        [Column("NOMCTA")]
        public string Nomcta { get; set; }

        [MaxLength(1)]
        [Display(Name = "Signo")]
        [Column("SIGNO")]
        public string Signo { get; set; }

        [Display(Name = "Total")]
        [Column("TOTAL")]
        public decimal? Total { get; set; }

        [Display(Name = "Saldo")]
        [Column("SALDO")]
        public decimal? Saldo { get; set; }

        [Display(Name = "Forpag")]
        [Column("FORPAG")]
        public short? Forpag { get; set; }

        /// <summary>
        /// MaxLength(10240) is by far the widest limit here, so a string of 10241 characters fails
        /// validation.
        /// </summary>
        [MaxLength(10240)]
        [Display(Name = "Observación")]
        [Column("OBSERV")]
        public string Observ { get; set; }

        [MaxLength(40)]
        [Display(Name = "Respon")]
        [Column("RESPON")]
        public string Respon { get; set; }

        [MaxLength(40)]
        [Display(Name = "Depósito")]
        [Column("DEPOSI")]
        public string Deposi { get; set; }

        [MaxLength(20)]
        [Display(Name = "Tabla")]
        [Column("TABLA")]
        public string Tabla { get; set; }

        [Display(Name = "Presup")]
        [Column("PRESUP")]
        public short? Presup { get; set; }

        [Display(Name = "Aplica")]
        [Column("APLICA")]
        public int? Aplica { get; set; }

        [Display(Name = "Totcos")]
        [Column("TOTCOS")]
        public decimal? Totcos { get; set; }

        [Display(Name = "Totvta")]
        [Column("TOTVTA")]
        public decimal? Totvta { get; set; }

        [Display(Name = "Rentab")]
        [Column("RENTAB")]
        public decimal? Rentab { get; set; }

        [Display(Name = "Numest")]
        [Column("NUMEST")]
        public short? Numest { get; set; }

        [MaxLength(40)]
        [Display(Name = "Nomest")]
        [Column("NOMEST")]
        public string Nomest { get; set; }

        [Display(Name = "Fecven")]
        [Column("FECVEN")]
        public DateTime? Fecven { get; set; }

        /// <summary>
        /// Nrocae allows up to 512 characters, second only to Observ among the strings in this
        /// model.
        /// </summary>
        [MaxLength(512)]
        [Display(Name = "Nrocae")]
        [Column("NROCAE")]
        public string Nrocae { get; set; }

        [Display(Name = "Tasa")]
        [Column("TASA")]
        public decimal? Tasa { get; set; }

        [Display(Name = "Cencos")]
        [Column("CENCOS")]
        public short? Cencos { get; set; }

        [MaxLength(40)]
        [Display(Name = "Descen")]
        [Column("DESCEN")]
        public string Descen { get; set; }

        [Display(Name = "Fecing")]
        [Column("FECING")]
        public DateTime? Fecing { get; set; }

        /// <summary>
        /// Horing is a TimeSpan?, so this time value is read apart from the Fecing date rather than
        /// combined with it into one DateTime.
        /// </summary>
        [Display(Name = "Horing")]
        [Column("HORING")]
        public TimeSpan? Horing { get; set; }

        [Display(Name = "Tipcom")]
        [Column("TIPCOM")]
        public short? Tipcom { get; set; }

        [Display(Name = "U.Negocio")]
        [Column("UNINEG")]
        public short? Unineg { get; set; }

        [Display(Name = "Moneda")]
        [Column("MONEDA")]
        public short? Moneda { get; set; }

        [Display(Name = "Numtit")]
        [Column("NUMTIT")]
        public int? Numtit { get; set; }

        [Display(Name = "Oculta")]
        [Column("OCULTA")]
        public short? Oculta { get; set; }

        [Display(Name = "Numsuc")]
        [Column("NUMSUC")]
        public short? Numsuc { get; set; }

        [Display(Name = "Provincia")]
        [Column("PROVIN")]
        public short? Provin { get; set; }

        [Display(Name = "Actividad")]
        [Column("ACTIVI")]
        public short? Activi { get; set; }

        [Display(Name = "Categoría")]
        [Column("CATEGO")]
        public short? Catego { get; set; }

        /// <summary>
        /// Efecti, Tarcre, Tardeb, Cheque, Tranfe and Descue are separate nullable decimals. A NULL
        /// in one comes back as null, not 0, so sums over them must handle null. Cheque here is a
        /// decimal?, unlike the short Cheque of V_Chequespro_1Model.
        /// </summary>
        [Display(Name = "Efecti")]
        [Column("EFECTI")]
        public decimal? Efecti { get; set; }

        [Display(Name = "Tarcre")]
        [Column("TARCRE")]
        public decimal? Tarcre { get; set; }

        [Display(Name = "Tardeb")]
        [Column("TARDEB")]
        public decimal? Tardeb { get; set; }

        [Display(Name = "Cheque")]
        [Column("CHEQUE")]
        public decimal? Cheque { get; set; }

        [Display(Name = "Tranfe")]
        [Column("TRANFE")]
        public decimal? Tranfe { get; set; }

        [Display(Name = "Descue")]
        [Column("DESCUE")]
        public decimal? Descue { get; set; }

        [Display(Name = "Regiva")]
        [Column("REGIVA")]
        public short? Regiva { get; set; }

        [Display(Name = "Nven")]
        [Column("NVEN")]
        public short? Nven { get; set; }

        [Display(Name = "Transporte")]
        [Column("NUMTRA")]
        public int? Numtra { get; set; }

        [Display(Name = "Chofer")]
        [Column("NUMCHO")]
        public short? Numcho { get; set; }

        [Display(Name = "Vehículo")]
        [Column("NUMVEH")]
        public short? Numveh { get; set; }

        /// <summary>
        /// Respon_Num is a short? bound to RESPON_NUM, separate from the 40-character Respon string
        /// bound to RESPON.
        /// </summary>
        [Display(Name = "Respon_Num")]
        [Column("RESPON_NUM")]
        public short? Respon_Num { get; set; }
    }
}
