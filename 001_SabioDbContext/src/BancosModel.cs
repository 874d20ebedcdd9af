/*
 * Maps BANCOS, the bank master: a short number as key, a required name of up to 40 characters, and
 * Cuenta, a required link to a CUENTAS row through its NUMINT.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    [Table("BANCOS")]
    [Descripcion("Maestros de bancos del sistema")]
    [ClavePrimaria("PK_BANCOS")]
    [ClaveForanea("FK_BANCOS_CUENTA", "CUENTA", "CUENTAS", "NUMINT")]
    public class BancosModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        [Required]
        [MaxLength(40)]
        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string Nombre { get; set; }

        [Required]
        [Display(Name = "Cuenta")]
        [Column("CUENTA")]
        [IsForeignKey(Tabla = "CUENTAS", Campo = "NUMINT")]
        public int Cuenta { get; set; }
    }
}
