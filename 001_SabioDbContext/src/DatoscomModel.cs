using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

/// <summary>
/// Datos de la competencia por artículo: el competidor, su precio y la fecha del relevamiento.
/// Lo lee ArticulosService (competidores del detalle ABM); ninguna consulta del árbol da sus columnas.
/// </summary>
[Table("DATOSCOM")]
[ClavePrimaria("PK_DATOSCOM", Columnas = "CODART,COMPET")]
public class DatoscomModel
{
    [IsPrimaryKey]
    [Required]
    [MaxLength(20)]
    [Display(Name = "Artículo")]
    [Column("CODART")]
    public string Codart { get; set; }

    [IsPrimaryKey]
    [Required]
    [MaxLength(40)]
    [Display(Name = "Competidor")]
    [Column("COMPET")]
    public string Compet { get; set; }

    [Display(Name = "Precio")]
    [Column("PRECIO")]
    [Firebird("MONTOS")]
    public decimal? Precio { get; set; }

    [Display(Name = "Fecha")]
    [Column("FECHA")]
    public DateTime? Fecha { get; set; }
}
