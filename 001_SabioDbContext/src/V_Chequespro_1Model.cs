/*
 * Maps each row of V_CHEQUESPRO_1 onto a V_Chequespro_1Model for read-only EF Core queries.
 * Attributes on each property give its column binding, its string limit and its UI label. As a
 * keyless type, its rows are read but never tracked or saved.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext
{
    /// <summary>
    /// With no key, EF Core does not merge equal rows, so two identical rows yield two objects.
    /// </summary>
    [Keyless]
    [Table("V_CHEQUESPRO_1")]
    public class V_Chequespro_1Model
    {

        /// <summary>
        /// Cheque is a non-nullable short, so a NULL in CHEQUE throws on read, and values must fit
        /// the range -32768 to 32767.
        /// </summary>
        [Display(Name = "Cheque")]
        [Column("CHEQUE")]
        public short Cheque { get; set; }

        [Display(Name = "Banco")]
        [Column("BANCO")]
        public short Banco { get; set; }

        [MaxLength(40)]
        [Display(Name = "Nomban")]
        [Column("NOMBAN")]
        public string Nomban { get; set; }

        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }

        [Display(Name = "Fecha")]
        [Column("FECHA")]
        public DateTime Fecha { get; set; }

        [Display(Name = "Fecven")]
        [Column("FECVEN")]
        public DateTime? Fecven { get; set; }

        [Display(Name = "Monto")]
        [Column("MONTO")]
        public decimal? Monto { get; set; }

        [Display(Name = "Tipo")]
        [Column("TIPO")]
        public short Tipo { get; set; }

        [MaxLength(40)]
        [Display(Name = "Nomtip")]
        [Column("NOMTIP")]
        public string Nomtip { get; set; }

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

        [Display(Name = "Presup")]
        [Column("PRESUP")]
        public short? Presup { get; set; }

        /// <summary>
        /// This Nromov is nullable, unlike the int Nromov of V_Cheques3_1Model, so code that reads
        /// both must handle a missing value here.
        /// </summary>
        [Display(Name = "Nromov")]
        [Column("NROMOV")]
        public int? Nromov { get; set; }

        [Display(Name = "Noalao")]
        [Column("NOALAO")]
        public short? Noalao { get; set; }

        [Display(Name = "Feccon")]
        [Column("FECCON")]
        public DateTime? Feccon { get; set; }
    }
}
