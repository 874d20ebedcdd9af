/*
 * Maps the TIPOPLANCUENTA table of account kinds to a short key and a required name; the
 * description numbers them 1 income, 2 expense and 3 not applicable.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{

    [Table("TIPOPLANCUENTA")]
    [Descripcion("Maestro de Tipo de cta. contable:\n1    Ingreso\n2    Egreso\n3    N/A")]
    [ClavePrimaria("PK_TIPOPLANCUENTA")]
    public class TipoplancuentaModel
    {
        [Comunes.Models.IsPrimaryKeyAttribute]
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        /// <summary>
        /// Non-nullable and Required: null or empty fails validation, and more than 40 characters
        /// fails MaxLength.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.MaxLength(40)]
        [System.ComponentModel.DataAnnotations.Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string Nombre { get; set; }
    }
}
