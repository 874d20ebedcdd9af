/*
 * Maps the TIPO_PRODUCTO table of product types to a short key, an optional name and two optional
 * codes; column names come from Column and on-screen labels from Display.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{

    [Table("TIPO_PRODUCTO")]
    [Descripcion("Maestro de Tipos de Productos para los Articulos. son definiciones globales, Ejemplo Servicios, Manofactura, Compra/Venta, Proveedor Especial, Importados, etc.")]
    [ClavePrimaria("PK_TIPO_PRODUCTO")]
    public class Tipo_ProductoModel
    {
        [Comunes.Models.IsPrimaryKeyAttribute]
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        [System.ComponentModel.DataAnnotations.MaxLength(40)]
        [System.ComponentModel.DataAnnotations.Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string? Nombre { get; set; }

        /// <summary>
        /// Optional print code of up to 10 characters, stored in column CODIGO though the property
        /// is labelled Cod.Impresion.
        /// </summary>
        [System.ComponentModel.DataAnnotations.MaxLength(10)]
        [System.ComponentModel.DataAnnotations.Display(Name = "Cod.Impresion")]
        [Column("CODIGO")]
        [Descripcion("LBL:Cod.Impresion")]
        public string? Codigo { get; set; }

        /// <summary>
        /// Nullable short, so a type without this code keeps the column empty instead of zero.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Display(Name = "Cod.AFIP")]
        [Column("CODAFI")]
        [Descripcion("LBL:Cod.AFIP")]
        public short? Codafi { get; set; }
    }
}
