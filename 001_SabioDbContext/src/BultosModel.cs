/*
 * Maps BULTOS, a package header keyed by Numint alone. It has an optional date, time and weight,
 * and an observation of up to 100 characters.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

[Table("BULTOS")]
[Descripcion("Es la cabecera de un bulto de articulos preparados para despachar.")]
[ClavePrimaria("PK_BULTOS")]
[ClaveForanea("FK_BULTOS_RESPON", "RESPON", "USUARIOS", "NUMERO")]
public class BultosModel
{
    [IsPrimaryKey, Required]
    [Display(Name = "Nro.Interno")]
    [Column("NUMINT")]
    public int Numint { get; set; }

    [Display(Name = "Fecha")]
    [Column("FECHA")]
    public DateTime? Fecha { get; set; }

    [Display(Name = "Hora")]
    [Column("HORA")]
    public TimeSpan? Hora { get; set; }

    /// <summary>
    /// Unlike the other key columns, Respon has no Required marker. As a non-nullable short it
    /// always carries a value, which is 0 when never assigned.
    /// </summary>
    [Display(Name = "Respon")]
    [Column("RESPON")] [IsForeignKey(Tabla = "USUARIOS", Campo = "NUMERO")]
    public short Respon { get; set; }

    [Display(Name = "Peso")]
    [Column("PESO")] [Firebird("MONTOS")]
    public decimal? Peso { get; set; }

    [MaxLength(100)]
    [Display(Name = "Observación")]
    [Column("OBSERV")]
    public string? Observ { get; set; }
}
