/*
 * Maps the TIPOMONEDAS table, which defines the bills and coins used in a cash count: each row
 * links a currency from MONEDAS and a type from TIPMON to a face value. Both links are declared
 * twice, once as class-level foreign keys that name the constraint and once on the property
 * itself.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{

    [Descripcion("Definicion de tipos de billetes y monedas para el arqueo de caja.")]
    [Table("TIPOMONEDAS")]
    [ClavePrimaria("PK_TIPOMONEDAS")]
    [ClaveForanea("FK_TIPOMONEDAS_NUMMON", "NUMMON", "MONEDAS", "NUMERO")]
    [ClaveForanea("FK_TIPOMONEDAS_TIPO", "TIPO", "TIPMON", "NUMERO")]
    public class TipomonedasModel
    {
        [Comunes.Models.IsPrimaryKeyAttribute]
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Display(Name = "Moneda")]
        [Column("NUMMON")]
        [IsForeignKeyAttribute(Tabla = "MONEDAS", Campo = "NUMERO")]
        public short Nummon { get; set; }

        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Display(Name = "Tipo")]
        [Column("TIPO")]
        [IsForeignKeyAttribute(Tabla = "TIPMON", Campo = "NUMERO")]
        public short Tipo { get; set; }

        /// <summary>
        /// Decimal holds the face value exactly, so 0.10 stays 0.10 rather than a nearby binary
        /// fraction.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Display(Name = "Valor")]
        [Column("VALOR")]
        [Firebird("MONTOS")]
        public decimal Valor { get; set; }
    }
}
