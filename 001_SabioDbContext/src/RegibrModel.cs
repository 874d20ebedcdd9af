/*
 * Maps a row of REGIBR, laid out like the REGGAN model: a short key, a required 100-character
 * name, and nullable MONTOS and PORCENTAJES values. Here there is a single Alicuo rate, plus a
 * separate percepcion rate and minimum.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;
namespace SabioDbContext
{
    [Table("REGIBR")]
    [Descripcion("Maestro de Regimenes de ingresos brutos.")]
    [ClavePrimaria("PK_REGIBR")]
    public class RegibrModel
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

        [Display(Name = "Alícuota")]
        [Column("ALICUO")]
        [Firebird("PORCENTAJES")]
        public decimal? Alicuo { get; set; }

        /// <summary>
        /// Uses the same TIP:Boolean and LBL: Descripcion layout as the other flags; as a nullable
        /// bool, an unset value stays null rather than false.
        /// </summary>
        [Display(Name = "Calcula Neto")]
        [Column("CALNET")]
        [Descripcion("TIP:Boolean\nLBL:Calcula Neto")]
        public bool? Calnet { get; set; }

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
