/*
 * Maps each row of the database object V_CHEQUES3_1 onto one V_Cheques3_1Model instance for
 * read-only Entity Framework Core queries. The Column attributes bind each property to its column
 * by name. MaxLength caps string sizes in the model and in annotation validation, and Display
 * supplies the label a UI shows. Because the type is keyless, EF Core reads its rows but neither
 * tracks nor saves them.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext
{
    /// <summary>
    /// With no key, EF Core does no identity resolution: two identical rows come back as two
    /// separate objects, and none can be inserted, updated or deleted through SaveChanges.
    /// </summary>
    [Keyless]
    [Table("V_CHEQUES3_1")]
    public class V_Cheques3_1Model
    {

        /// <summary>
        /// A NULL in NUMINT makes materialization throw, because int cannot hold null; the same
        /// holds for every non-nullable value-type property in this class.
        /// </summary>
        [Display(Name = "Nro.Interno")]
        [Column("NUMINT")]
        public int Numint { get; set; }

        [Display(Name = "Banco")]
        [Column("BANCO")]
        public short Banco { get; set; }

        /// <summary>
        /// A 41-character value fails MaxLength(40) when the object is validated, but EF Core does
        /// not check values it reads from the database against this limit.
        /// </summary>
        [MaxLength(40)]
        [Display(Name = "Nomban")]
        [Column("NOMBAN")]
        public string Nomban { get; set; }

        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }

        /// <summary>
        /// Fecha is a non-nullable DateTime while Fecven, Fecest and Feccon accept NULL, so only
        /// Fecha must be present in every row.
        /// </summary>
        [Display(Name = "Fecha")]
        [Column("FECHA")]
        public DateTime Fecha { get; set; }

        [Display(Name = "Fecven")]
        [Column("FECVEN")]
        public DateTime? Fecven { get; set; }

        [Display(Name = "Monto")]
        [Column("MONTO")]
        public decimal? Monto { get; set; }

        [Display(Name = "Moneda")]
        [Column("MONEDA")]
        public short Moneda { get; set; }

        [MaxLength(40)]
        [Display(Name = "Nommon")]
        [Column("NOMMON")]
        public string Nommon { get; set; }

        [Display(Name = "Tasa")]
        [Column("TASA")]
        public decimal? Tasa { get; set; }

        [MaxLength(50)]
        [Display(Name = "Titula")]
        [Column("TITULA")]
        public string Titula { get; set; }

        [Display(Name = "Numest")]
        [Column("NUMEST")]
        public short Numest { get; set; }

        [MaxLength(40)]
        [Display(Name = "Estado")]
        [Column("ESTADO")]
        public string Estado { get; set; }

        [Display(Name = "Asiento")]
        [Column("ASIENT")]
        public int Asient { get; set; }

        [Display(Name = "Renglón")]
        [Column("REGLON")]
        public short Reglon { get; set; }

        [Display(Name = "Fecest")]
        [Column("FECEST")]
        public DateTime? Fecest { get; set; }

        [Display(Name = "Espres")]
        [Column("ESPRES")]
        public short? Espres { get; set; }

        [Display(Name = "Noalao")]
        [Column("NOALAO")]
        public short? Noalao { get; set; }

        [MaxLength(40)]
        [Display(Name = "Nomcaj")]
        [Column("NOMCAJ")]
        public string Nomcaj { get; set; }

        [Display(Name = "Nromov")]
        [Column("NROMOV")]
        public int Nromov { get; set; }

        [Display(Name = "Tercer")]
        [Column("TERCER")]
        public short? Tercer { get; set; }

        [MaxLength(12)]
        [Display(Name = "Cuenta")]
        [Column("CUENTA")]
        public string Cuenta { get; set; }

        [Display(Name = "Docume")]
        [Column("DOCUME")]
        public short? Docume { get; set; }

        [Display(Name = "E_Cheq")]
        [Column("E_CHEQ")]
        public short? E_Cheq { get; set; }

        [Display(Name = "Numcaj")]
        [Column("NUMCAJ")]
        public short? Numcaj { get; set; }

        [Display(Name = "Feccon")]
        [Column("FECCON")]
        public DateTime? Feccon { get; set; }

        /// <summary>
        /// MaxLength(250) makes Destin the widest string in this class; the other strings allow
        /// between 12 and 50 characters.
        /// </summary>
        [MaxLength(250)]
        [Display(Name = "Destin")]
        [Column("DESTIN")]
        public string Destin { get; set; }

        [Display(Name = "Cencos")]
        [Column("CENCOS")]
        public short Cencos { get; set; }

        [Display(Name = "Presup")]
        [Column("PRESUP")]
        public short? Presup { get; set; }

        [Display(Name = "Numsuc")]
        [Column("NUMSUC")]
        public short Numsuc { get; set; }
    }
}
