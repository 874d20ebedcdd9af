/*
 * Maps MOVCAJAS rows to MovcajasModel, keyed by Nromov, with generator GEN_NROCAJ. The opening and
 * the closing are each split into a date and a TimeSpan time: Fecape with Horape, and Feccie with
 * Horcie. Amounts are nullable decimals tagged MONTOS, and every column except Nromov and Nrocaj
 * may be null.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Turnos de caja: apertura, cierre y arqueo.
    /// </summary>
    [Table("MOVCAJAS")]
    [ClavePrimaria("PK_MOVCAJAS")]
    [SabioPkGenerator("GEN_NROCAJ")]
    public class MovcajasModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nromov")]
        [Column("NROMOV")]
        public int Nromov { get; set; }

        /// <summary>
        /// Nrocaj is a plain short without Required, so a new instance writes 0 unless it is set.
        /// </summary>
        [Display(Name = "Nrocaj")]
        [Column("NROCAJ")]
        public short Nrocaj { get; set; }

        [Display(Name = "Tipcaj")]
        [Column("TIPCAJ")]
        public short? Tipcaj { get; set; }

        [Display(Name = "Usuario")]
        [Column("USUARI")]
        public short? Usuari { get; set; }

        [Display(Name = "Fecha")]
        [Column("FECHA")]
        public DateTime? Fecha { get; set; }

        /// <summary>
        /// Fecape and Horape are independent nullable fields. A full opening moment is
        /// Fecape.Value.Date plus Horape.Value; for example, a date at midnight plus 08:30:00 gives
        /// 08:30 on that day.
        /// </summary>
        [Display(Name = "Fecape")]
        [Column("FECAPE")]
        public DateTime? Fecape { get; set; }

        [Display(Name = "Horape")]
        [Column("HORAPE")]
        public TimeSpan? Horape { get; set; }

        /// <summary>
        /// Null in Feccie or Horcie means no value is stored for that part of the closing, so test
        /// both before combining them.
        /// </summary>
        [Display(Name = "Feccie")]
        [Column("FECCIE")]
        public DateTime? Feccie { get; set; }

        [Display(Name = "Horcie")]
        [Column("HORCIE")]
        public TimeSpan? Horcie { get; set; }

        [Display(Name = "Arqueo")]
        [Column("ARQUEO")]
        public int? Arqueo { get; set; }

        [Display(Name = "Critario")]
        [Column("CRITARIO")]
        public short? Critario { get; set; }

        /// <summary>
        /// Importe and ImportePesos are two separate amounts. MonedaCaj is an int?, while
        /// MonedasModel keys its rows with a short.
        /// </summary>
        [Display(Name = "Importe")]
        [Column("IMPORTE")]
        [Firebird("MONTOS")]
        public decimal? Importe { get; set; }

        [Display(Name = "ImportePesos")]
        [Column("IMPORTEPESOS")]
        [Firebird("MONTOS")]
        public decimal? ImportePesos { get; set; }

        [Display(Name = "MonedaCaj")]
        [Column("MONEDACAJ")]
        public int? MonedaCaj { get; set; }

        [Display(Name = "Codcaja")]
        [Column("CODCAJA")]
        public string Codcaja { get; set; }

        [Display(Name = "Detalle")]
        [Column("DETALLE")]
        public string Detalle { get; set; }

        [Display(Name = "RefAuxiliar1")]
        [Column("REFAUXILIAR1")]
        public string RefAuxiliar1 { get; set; }

        /// <summary>
        /// Cmone1, Cmone2, their x2 forms, Cotras and Cotrasx2 are six independent nullable MONTOS
        /// decimals, and nothing in this class keeps them consistent with one another.
        /// </summary>
        [Display(Name = "Cmone1")]
        [Column("CMONE1")]
        [Firebird("MONTOS")]
        public decimal? Cmone1 { get; set; }

        [Display(Name = "Cmone2")]
        [Column("CMONE2")]
        [Firebird("MONTOS")]
        public decimal? Cmone2 { get; set; }

        [Display(Name = "Cmone1x2")]
        [Column("CMONE1X2")]
        [Firebird("MONTOS")]
        public decimal? Cmone1x2 { get; set; }

        [Display(Name = "Cmone2x2")]
        [Column("CMONE2X2")]
        [Firebird("MONTOS")]
        public decimal? Cmone2x2 { get; set; }

        [Display(Name = "Cotras")]
        [Column("COTRAS")]
        [Firebird("MONTOS")]
        public decimal? Cotras { get; set; }

        [Display(Name = "Cotrasx2")]
        [Column("COTRASX2")]
        [Firebird("MONTOS")]
        public decimal? Cotrasx2 { get; set; }

        /// <summary>Hoja de ruta (número de caja de cierre) del turno, que heredan sus movimientos.</summary>
        [Display(Name = "Hojaruta")]
        [Column("HOJARUTA")]
        public int? Hojaruta { get; set; }
    }
}
