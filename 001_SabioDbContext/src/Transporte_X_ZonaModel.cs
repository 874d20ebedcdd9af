/*
 * Maps each TRANSPORTE_X_ZONA row to one zone, route and transport triple; all three columns
 * together form the key, and each one also points at its own master table.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("TRANSPORTE_X_ZONA")]
[ClavePrimaria("PK_TRANSPORTE_X_ZONA", Columnas = "ZONA,RUTA,TRANSPOR")]
[ClaveForanea("FK_TRANSPORTE_X_ZONA_RUTA", "RUTA", "RUTAS", "NUMERO")]
[ClaveForanea("FK_TRANSPORTE_X_ZONA_TRANSPOR", "TRANSPOR", "TRANSPORTES", "CUENTA")]
[ClaveForanea("FK_TRANSPORTE_X_ZONA_ZONA", "ZONA", "ZONAS", "NUMERO")]
public class Transporte_X_ZonaModel
{
    /// <summary>
    /// The class attribute lists the key as ZONA,RUTA,TRANSPOR, in a different order from these
    /// properties, so renaming a column means changing both its Column name and that list; Zona is
    /// a short while Transpor and Ruta are int.
    /// </summary>
    [IsPrimaryKey]
    [Required]
    [Display(Name = "Zona")]
    [Column("ZONA")]
    [IsForeignKey(Tabla = "ZONAS", Campo = "NUMERO")]
    public short Zona { get; set; }

    [IsPrimaryKey]
    [Required]
    [Display(Name = "Transpor")]
    [Column("TRANSPOR")]
    [IsForeignKey(Tabla = "TRANSPORTES", Campo = "CUENTA")]
    public int Transpor { get; set; }

    [IsPrimaryKey]
    [Required]
    [Display(Name = "Ruta")]
    [Column("RUTA")]
    [IsForeignKey(Tabla = "RUTAS", Campo = "NUMERO")]
    public int Ruta { get; set; }
}
