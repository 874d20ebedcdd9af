/*
 * Maps COMPROXTAL rows, which join a comprobante code to a talonario number and give the letter to
 * use. Both Compro and Talona are marked IsPrimaryKey, forming a composite key, so a code appears
 * at most once per talonario. Deleting the parent COMPROBANTES row cascades to these rows, while
 * the TALONARIOS foreign key declares no delete action.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    [Table("COMPROXTAL")]
    [Descripcion("Asocia talonario y letra para cada comprobante que tiene numerador generado.")]
    [ClavePrimaria("PK_COMPROXTAL")]
    [ClaveForanea("FK_COMPROXT_REFERENCE_COMPROBA", "COMPRO", "COMPROBANTES", "CODIGO", AlBorrar = "CASCADE")]
    [ClaveForanea("FK_COMPROXT_REFERENCE_TALONARI", "TALONA", "TALONARIOS", "NUMERO")]
    public class ComproxtalModel
    {
        [IsPrimaryKey]
        [Required(AllowEmptyStrings = false)]
        [MaxLength(3)]
        [Display(Name = "Comprobante")]
        [Column("COMPRO"), Firebird("CHAR(3)")]
        [IsForeignKey(Tabla = "COMPROBANTES", Campo = "CODIGO")]
        public string Compro { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Talona")]
        [Column("TALONA")]
        [IsForeignKey(Tabla = "TALONARIOS", Campo = "NUMERO")]
        public short Talona { get; set; }

        [Required(AllowEmptyStrings = false)]
        [MaxLength(1)]
        [Display(Name = "Letra")]
        [Column("LETRA"), Firebird("CHAR(1)")]
        public string Letra { get; set; }

        /// <summary>
        /// FormatoFiscal has no MaxLength or Required, so validation places no limit on it.
        /// </summary>
        [Display(Name = "Formato fiscal")]
        [Column("FORMATOFISCAL")]
        public string FormatoFiscal { get; set; }

        [Display(Name = "Cohabilitada")]
        [Column("COHABILITADA")]
        public bool? Cohabilitada { get; set; }
    }
}
