/*
 * Maps the TIPO_TARJETA table to a short key and a required name; the description attribute lists
 * three numbered kinds of card, which differ in whether a batch close applies.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{

    [Table("TIPO_TARJETA")]
    [Descripcion("Maestro de Tipos de Tarjeta:\n1    Credito/Debito con cierre de lote.\n2    Debito bancario sin cierre de lote.\n3    Posnet de Proveedor.")]
    [ClavePrimaria("PK_TIPO_TARJETA")]
    public class Tipo_TarjetaModel
    {
        [Comunes.Models.IsPrimaryKeyAttribute]
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        /// <summary>
        /// Non-nullable and Required, so null or empty names fail validation, and names longer than
        /// 40 characters fail MaxLength.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.MaxLength(40)]
        [System.ComponentModel.DataAnnotations.Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string Nombre { get; set; }
    }
}
