/*
 * Maps the TIPOS_DESCUENTOS table of discount kinds, such as offers or clearance, to a key, a
 * name, a long description, a color string and four optional flags. The flags are nullable bools,
 * so each can be true, false or unset, and their Descripcion attributes carry TIP and LBL lines
 * next to the Display label.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{

    [Table("TIPOS_DESCUENTOS")]
    [Descripcion("Maestro de tipos de descuentos, ejemplo oferta, liquidacion, promocion marca, etc.")]
    [ClavePrimaria("PK_TIPOS_DESCUENTOS")]
    public class Tipos_DescuentosModel
    {
        [Comunes.Models.IsPrimaryKeyAttribute]
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        /// <summary>
        /// Required rejects null or empty names at validation even though the property type allows
        /// null.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.MaxLength(40)]
        [System.ComponentModel.DataAnnotations.Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string? Nombre { get; set; }

        [System.ComponentModel.DataAnnotations.MaxLength(4096)]
        [System.ComponentModel.DataAnnotations.Display(Name = "Descripción")]
        [Column("DESCRI")]
        public string? Descri { get; set; }

        /// <summary>
        /// Color is kept as text of at most 10 characters; nothing here constrains its format.
        /// </summary>
        [System.ComponentModel.DataAnnotations.MaxLength(10)]
        [System.ComponentModel.DataAnnotations.Display(Name = "Color")]
        [Column("COLOR")]
        public string? Color { get; set; }

        [System.ComponentModel.DataAnnotations.Display(Name = "Desactivado")]
        [Column("DESACT")]
        [Descripcion("TIP:BOOLEAN\nLBL:Desactivado")]
        public bool? Desact { get; set; }

        [System.ComponentModel.DataAnnotations.Display(Name = "Agrupado")]
        [Column("ENGRUPO")]
        [Descripcion("TIP:BOOLEAN\nLBL:Agrupado")]
        public bool? Engrupo { get; set; }

        [System.ComponentModel.DataAnnotations.Display(Name = "Controla Vigencia")]
        [Column("CTRVIG")]
        [Descripcion("TIP:Boolean\nLBL:Controla Vigencia")]
        public bool? Ctrvig { get; set; }

        /// <summary>
        /// Shown as Suma Pago Termino; null means the flag was never set, which differs from false.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Display(Name = "Suma Pago Termino")]
        [Column("SUMCOB")]
        [Descripcion("TIP:Boolean\nLBL:Suma Pago Termino")]
        public bool? Sumcob { get; set; }
    }
}
