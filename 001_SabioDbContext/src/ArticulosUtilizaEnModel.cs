using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

/// <summary>
/// Accesorios: el articulo CODART se utiliza en CODCOMP, que es un codigo de articulo o
/// "*FAM*" + rubro para toda una familia. Lo lee ArticulosService (datos generales del ABM).
/// </summary>
[Table("ARTICULOS_UTILIZAEN")]
[ClavePrimaria("PK_ARTICULOS_UTILIZAEN", Columnas = "CODART,CODCOMP")]
public class ArticulosUtilizaEnModel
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
    [Display(Name = "Utilizado en")]
    [Column("CODCOMP")]
    public string CODCOMP { get; set; }
}
