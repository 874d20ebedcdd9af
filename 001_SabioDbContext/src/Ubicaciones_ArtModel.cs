/*
 * Maps UBICACIONES_ART rows to a storage location record keyed by Numero, with a depot reference
 * and optional code, position, size and flag columns.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("UBICACIONES_ART")]
[Descripcion("Maestro de ubicaciones o posiciones donde residen los productos en el almacen. Define un hilo u orden de posicion.")]
[ClavePrimaria("PK_UBICACIONES_ART")]
[ClaveUnica("UNQ1_UBICACIONES_ART", "CODIGO")]
[ClaveForanea("FK_UBICACIONES_ART_DEPOSI", "DEPOSI", "DEPOSITOS", "NUMERO")]
public class Ubicaciones_ArtModel
{
    /// <summary>
    /// Numero is the only property marked IsPrimaryKey.
    /// </summary>
    [IsPrimaryKey]
    [Required]
    [Display(Name = "Número")]
    [Column("NUMERO")]
    public int Numero { get; set; }

    [MaxLength(40)]
    [Display(Name = "Nombre")]
    [Column("NOMBRE")]
    public string? Nombre { get; set; }

    /// <summary>
    /// Codigo is the column named in the ClaveUnica attribute, yet it is nullable and MaxLength
    /// caps it at 20 characters.
    /// </summary>
    [MaxLength(20)]
    [Display(Name = "Código")]
    [Column("CODIGO")]
    public string? Codigo { get; set; }

    /// <summary>
    /// Deposi is a non-nullable short without Required, so an unset value is 0 rather than null.
    /// </summary>
    [Display(Name = "Depósito")]
    [Column("DEPOSI")]
    [IsForeignKey(Tabla = "DEPOSITOS", Campo = "NUMERO")]
    public short Deposi { get; set; }

    [Display(Name = "Orden")]
    [Column("ORDEN")]
    public short? Orden { get; set; }

    /// <summary>
    /// Capaci, Ancho, Alto and Fondo are all nullable decimals that carry the same
    /// Firebird("MONTOS") tag; null means no value is recorded, which is distinct from 0.
    /// </summary>
    [Display(Name = "Capacidad")]
    [Column("CAPACI")]
    [Firebird("MONTOS")]
    [Descripcion("LBL:Capacidad")]
    public decimal? Capaci { get; set; }

    /// <summary>
    /// The Descripcion strings here hold lines separated by a newline and prefixed LBL: or TIP:, in
    /// either order; Manual carries only a TIP line.
    /// </summary>
    [Display(Name = "Para picking")]
    [Column("PICKING")]
    [Descripcion("LBL:Para picking\nTIP:boolean")]
    public bool? Picking { get; set; }

    [Display(Name = "Es Robot")]
    [Column("ROBOT")]
    [Descripcion("TIP:Boolean\nLBL:Es Robot")]
    public bool? Robot { get; set; }

    /// <summary>
    /// Fila, Columna and Altura are free text of up to 10 characters each, so a position such as
    /// row "A" and column "12" is kept as strings, not numbers.
    /// </summary>
    [MaxLength(10)]
    [Display(Name = "Fila")]
    [Column("FILA")]
    public string? Fila { get; set; }

    [MaxLength(10)]
    [Display(Name = "Columna")]
    [Column("COLUMNA")]
    public string? Columna { get; set; }

    [MaxLength(10)]
    [Display(Name = "Altura")]
    [Column("ALTURA")]
    public string? Altura { get; set; }

    [Display(Name = "Hilo")]
    [Column("HILO")]
    public int? Hilo { get; set; }

    [Display(Name = "Ancho")]
    [Column("ANCHO")]
    [Firebird("MONTOS")]
    public decimal? Ancho { get; set; }

    [Display(Name = "Alto")]
    [Column("ALTO")]
    [Firebird("MONTOS")]
    public decimal? Alto { get; set; }

    [Display(Name = "Fondo")]
    [Column("FONDO")]
    [Firebird("MONTOS")]
    public decimal? Fondo { get; set; }

    /// <summary>
    /// Each flag is a nullable bool, so it has three states: true, false, or null when the column
    /// is empty.
    /// </summary>
    [Display(Name = "Sin Control")]
    [Column("SINCTRL")]
    [Descripcion("TIP:Boolean\nLBL:Sin Control")]
    public bool? Sinctrl { get; set; }

    [Display(Name = "No usar.")]
    [Column("SINUSO")]
    [Descripcion("TIP:Boolean\nLBL:No usar.")]
    public bool? Sinuso { get; set; }

    [Display(Name = "Manual")]
    [Column("MANUAL")]
    [Descripcion("TIP:Boolean")]
    public bool? Manual { get; set; }

}
