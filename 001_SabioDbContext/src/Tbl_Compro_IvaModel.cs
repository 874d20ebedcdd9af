using Comunes.Models;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace SabioDbContext
{
    /// <summary>
    /// Tabla equivalencias con codigos de comprobantes de ARCA (ex Afip)
    /// </summary>
    [Table(@"TBL_COMPRO_IVA")]
    [Descripcion(@"Tabla equivalencias con codigos de comprobantes de ARCA (ex Afip)")]
    [ClavePrimaria("PK_TBL_COMPRO_IVA")]

    public class Tbl_Compro_IvaModel
    {
        /// <summary>
        /// Comprobante
        /// PK
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [MaxLength(3)]
        [Display(Name = "Comprobante")]
        [Column("CODCOM")]
        [Firebird(@"CHAR(3)")]
        public string Codcom { get; set; }

        /// <summary>
        /// Letra
        /// PK
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [MaxLength(1)]
        [Display(Name = "Letra")]
        [Column("LETRA")]
        [Firebird(@"CHAR(1)")]
        public string Letra { get; set; }

        /// <summary>
        /// Código
        /// </summary>
        [Required]
        [Display(Name = "Código")]
        [Column("CODIGO")]
        public short Codigo { get; set; }

        /// <summary>
        /// Reempafip
        /// </summary>
        [Display(Name = "Reempafip")]
        [Column("REEMPAFIP")]
        public short? Reempafip { get; set; }
    }
}
