/*
 * Maps CARRITO, a B2B shop cart line keyed by client, session id and article code. The same client
 * can hold the same article in several sessions, each with its own quantity.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

[Table("CARRITO")]
[Descripcion("Es el carrito de compra activo de los clientes en la Tienda B2B.")]
[ClavePrimaria("PK_CARRITO")]
[ClaveForanea("FK_CARRITO_CODART", "CODART", "ARTICULOS", "CODIGO")]
[ClaveForanea("FK_CARRITO_CUENTAS", "CLIENTE", "CUENTAS", "NUMINT")]
public class CarritoModel
{
    [IsPrimaryKey, Required]
    [Display(Name = "Cliente")]
    [Column("CLIENTE")] [IsForeignKey(Tabla = "CUENTAS", Campo = "NUMINT")]
    public int Cliente { get; set; }

    /// <summary>
    /// Idsession is part of the key and limited to 40 characters. A longer session id fails
    /// MaxLength validation.
    /// </summary>
    [IsPrimaryKey, Required, MaxLength(40)]
    [Display(Name = "Idsession")]
    [Column("IDSESSION")]
    public string Idsession { get; set; } = null!;

    [IsPrimaryKey, Required, MaxLength(20)]
    [Display(Name = "Código")]
    [Column("CODART")] [IsForeignKey(Tabla = "ARTICULOS", Campo = "CODIGO")]
    public string Codart { get; set; } = null!;

    /// <summary>
    /// Cantid is a decimal, so fractional quantities are representable.
    /// </summary>
    [Display(Name = "Cantidad")]
    [Column("CANTID")] [Firebird("MONTOS")]
    public decimal? Cantid { get; set; }

    [Display(Name = "Fecha")]
    [Column("FECHA")]
    public DateTime? Fecha { get; set; }

    [Display(Name = "Hora")]
    [Column("HORA")]
    public TimeSpan? Hora { get; set; }
}
