/*
 * Maps TALONARIOS rows keyed by a short Numero. A row holds Nombre, Compro and Letra, four
 * required short settings, a set of numbering columns and many optional bool flags. Desde, Hasta,
 * Ultnum and Ultimit are plain nullable ints, and the class enforces no relation among them.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Talonarios de comprobantes.
    /// </summary>
    [Table("TALONARIOS")]
    [ClavePrimaria("PK_TALONARIOS")]
    public class TalonariosModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string Nombre { get; set; }

        [Display(Name = "Comprobante")]
        [Column("COMPRO")]
        public string Compro { get; set; }

        /// <summary>
        /// MaxLength(1) allows at most one character; Letra is not Required, so null or empty also
        /// pass validation.
        /// </summary>
        [MaxLength(1)]
        [Display(Name = "Letra")]
        [Column("LETRA")]
        public string Letra { get; set; }

        /// <summary>
        /// Boca, Unineg, Estilo and Tipimp are non-nullable shorts, so Required can never fail for
        /// them and an unset value is saved as 0.
        /// </summary>
        [Required]
        [Display(Name = "Boca")]
        [Column("BOCA")]
        public short Boca { get; set; }

        [Required]
        [Display(Name = "Unineg")]
        [Column("UNINEG")]
        public short Unineg { get; set; }

        [Required]
        [Display(Name = "Estilo")]
        [Column("ESTILO")]
        public short Estilo { get; set; }

        [Required]
        [Display(Name = "Tipimp")]
        [Column("TIPIMP")]
        public short Tipimp { get; set; }

        /// <summary>
        /// Desde and Hasta are both nullable, so either end may be missing. This class accepts
        /// Desde 1, Hasta 500 and Ultnum 37, and it equally accepts Ultnum 600, so any range check
        /// must happen in the code that uses it.
        /// </summary>
        [Display(Name = "Desde")]
        [Column("DESDE")]
        public int? Desde { get; set; }

        [Display(Name = "Hasta")]
        [Column("HASTA")]
        public int? Hasta { get; set; }

        [Display(Name = "Ultnum")]
        [Column("ULTNUM")]
        public int? Ultnum { get; set; }

        [Display(Name = "Numtal")]
        [Column("NUMTAL")]
        public int? Numtal { get; set; }

        [Display(Name = "Nrorep")]
        [Column("NROREP")]
        public int? Nrorep { get; set; }

        [Display(Name = "Copias")]
        [Column("COPIAS")]
        public short? Copias { get; set; }

        [Display(Name = "Diacai")]
        [Column("DIACAI")]
        public short? Diacai { get; set; }

        /// <summary>
        /// Feccai is a nullable date stored beside the short Diacai; this class does not derive one
        /// from the other.
        /// </summary>
        [Display(Name = "Feccai")]
        [Column("FECCAI")]
        public DateTime? Feccai { get; set; }

        [Display(Name = "Puerto")]
        [Column("PUERTO")]
        public string Puerto { get; set; }

        [Display(Name = "Puerep")]
        [Column("PUEREP")]
        public string Puerep { get; set; }

        [Display(Name = "Ultimit")]
        [Column("ULTIMIT")]
        public int? Ultimit { get; set; }

        /// <summary>
        /// The bool? flags from Concae to Activoafip are three-state, so code that reads them must
        /// handle null apart from false.
        /// </summary>
        [Display(Name = "Concae")]
        [Column("CONCAE")]
        public bool? Concae { get; set; }

        [Display(Name = "Escaea")]
        [Column("ESCAEA")]
        public bool? Escaea { get; set; }

        [Display(Name = "Eslocal")]
        [Column("ESLOCAL")]
        public bool? Eslocal { get; set; }

        [Display(Name = "Eliimp")]
        [Column("ELIIMP")]
        public bool? Eliimp { get; set; }

        [Display(Name = "Imprim")]
        [Column("IMPRIM")]
        public bool? Imprim { get; set; }

        [Display(Name = "Nopcop")]
        [Column("NOPCOP")]
        public bool? Nopcop { get; set; }

        [Display(Name = "Pregun")]
        [Column("PREGUN")]
        public bool? Pregun { get; set; }

        [Display(Name = "Pregu_Rep")]
        [Column("PREGU_REP")]
        public bool? Pregu_Rep { get; set; }

        [Display(Name = "Vispre")]
        [Column("VISPRE")]
        public bool? Vispre { get; set; }

        [Display(Name = "Activoafip")]
        [Column("ACTIVOAFIP")]
        public bool? Activoafip { get; set; }
    }
}
