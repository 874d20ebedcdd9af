using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

/// <summary>
/// Formulas de conversion: el articulo CODART se arma con el componente CODCOMP. Un articulo que
/// figura como CODCOMP es factor de conversion. Lo lee ArticulosService (composicion del ABM).
/// </summary>
[Table("COMPOSICION")]
[ClavePrimaria("PK_COMPOSICION", Columnas = "CODART,CODCOMP")]
public class ComposicionModel
{
    [IsPrimaryKey]
    [Required]
    [MaxLength(20)]
    [Display(Name = "Artículo")]
    [Column("CODART")]
    public string CODART { get; set; }

    [IsPrimaryKey]
    [Required]
    [MaxLength(20)]
    [Display(Name = "Componente")]
    [Column("CODCOMP")]
    public string CODCOMP { get; set; }
}
