/*
 * Maps the TIPO_PAGO table to a short key and a required name; its description attribute lists the
 * numbered payment types kept in it.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{

    [Table("TIPO_PAGO")]
    [Descripcion("Es el maestro de tipos de pago en cupones de tarjeta:\n1    PosNet\n2    Lapos\n3    MercadoPago")]
    [ClavePrimaria("PK_TIPO_PAGO")]
    public class Tipo_PagoModel
    {
        [Comunes.Models.IsPrimaryKeyAttribute]
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        /// <summary>
        /// Unlike several sibling tables, the name is non-nullable and capped at 20 characters, so
        /// a null or empty value fails Required validation.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.MaxLength(20)]
        [System.ComponentModel.DataAnnotations.Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string Nombre { get; set; }
    }
}
