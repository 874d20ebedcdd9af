/*
 * Maps BENEFICIO_X_MARCA, the margin a client account sets per brand for its B2B store quotes,
 * with one row per account and brand pair. Both references cascade on delete and on update, so
 * removing an account or a brand also removes its margin rows.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    [Table("BENEFICIO_X_MARCA")]
    [Descripcion("Es el beneficio o rentabilidad por marca que quieran tener nuestros clientes en la Tienda web B2B en sus presupuestos.")]
    [ClavePrimaria("PK_BENEFICIO_X_MARCA")]
    [ClaveForanea("FK_BENEFICIO_X_MARCA_CUENTA", "CUENTA", "CUENTAS", "NUMINT", AlBorrar = "CASCADE", AlActualizar = "CASCADE")]
    [ClaveForanea("FK_BENEFICIO_X_MARCA_MARCA", "MARCA", "MARCA", "NUMERO", AlBorrar = "CASCADE", AlActualizar = "CASCADE")]
    public class Beneficio_X_MarcaModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Cuenta")]
        [Column("CUENTA")]
        [IsForeignKey(Tabla = "CUENTAS", Campo = "NUMINT")]
        public int Cuenta { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Marca")]
        [Column("MARCA")]
        [IsForeignKey(Tabla = "MARCA", Campo = "NUMERO")]
        public int Marca { get; set; }

        /// <summary>
        /// Typed by the Firebird type name MONTOS rather than an explicit NUMERIC size, and
        /// nullable.
        /// </summary>
        [Display(Name = "Benefi")]
        [Column("BENEFI")]
        [Firebird("MONTOS")]
        public decimal? Benefi { get; set; }
    }
}
