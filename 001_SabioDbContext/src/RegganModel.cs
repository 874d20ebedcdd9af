/*
 * Maps a row of the REGGAN table: a short key, a required name of up to 100 characters, and
 * nullable amounts and percentages that the Firebird attribute tags as MONTOS or PORCENTAJES. No
 * rule here ties the minimum, the fixed amount and the rates together, and the class computes
 * nothing with them.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;
namespace SabioDbContext
{
    [Table("REGGAN")]
    [Descripcion("Maestro de regimenes de ganancia.")]
    [ClavePrimaria("PK_REGGAN")]
    public class RegganModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        [Required]
        [MaxLength(100)]
        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string? Nombre { get; set; }

        [Display(Name = "Minimo")]
        [Column("MINIMO")]
        [Firebird("MONTOS")]
        public decimal? Minimo { get; set; }

        [Display(Name = "Alicuota Inscripto")]
        [Column("ALIINS")]
        [Firebird("PORCENTAJES")]
        [Descripcion("LBL:Alicuota Inscripto")]
        public decimal? Aliins { get; set; }

        [Display(Name = "Alicuo.NO Inscrip.")]
        [Column("ALINOI")]
        [Firebird("PORCENTAJES")]
        [Descripcion("LBL:Alicuo.NO Inscrip.")]
        public decimal? Alinoi { get; set; }

        [Display(Name = "Fijo")]
        [Column("FIJO")]
        [Firebird("MONTOS")]
        public decimal? Fijo { get; set; }

        /// <summary>
        /// The Descripcion strings here are newline-separated KEY:value entries, and TIP:Boolean
        /// marks this column as a flag. Being bool?, an unset value stays null, distinct from
        /// false.
        /// </summary>
        [Display(Name = "Lleva Escala.")]
        [Column("ESCALA")]
        [Descripcion("TIP:Boolean\nLBL:Lleva Escala.")]
        public bool? Escala { get; set; }

        [Display(Name = "Tipo Cta.")]
        [Column("TIPCUE")]
        [Descripcion("LBL:Tipo Cta.")]
        public short? Tipcue { get; set; }

        [Display(Name = "Alicuota Percepcion")]
        [Column("ALIPER")]
        [Firebird("PORCENTAJES")]
        [Descripcion("LBL:Alicuota Percepcion")]
        public decimal? Aliper { get; set; }

        [Display(Name = "Minimo Percepcion")]
        [Column("MINPER")]
        [Firebird("MONTOS")]
        [Descripcion("LBL:Minimo Percepcion")]
        public decimal? Minper { get; set; }
    }
}
