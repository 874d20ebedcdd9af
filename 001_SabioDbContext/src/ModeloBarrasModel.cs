using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

/// <summary>
/// Codigos de barra de cada articulo: tipo 0 es barras estandar (con su GTIN), los otros son
/// codigos propietarios; Habilitado "S" marca los que se aceptan al escanear. Lo lee
/// ArticulosService.BuscarArticuloCatalogoPorCodigoAsync.
/// </summary>
[Table("MODELOBARRAS")]
[ClavePrimaria("PK_MODELOBARRAS")]
public class ModeloBarrasModel
{
    [IsPrimaryKey]
    [Required]
    [Display(Name = "Id")]
    [Column("ID")]
    public int Id { get; set; }

    [Display(Name = "Artículo")]
    [Column("CODART")]
    public string? CodArt { get; set; }

    [Display(Name = "Tipo")]
    [Column("TIPO")]
    public short Tipo { get; set; }

    [Display(Name = "Gtin")]
    [Column("GTIN")]
    public string? Gtin { get; set; }

    [Display(Name = "Barras")]
    [Column("BARRAS")]
    public string? Barras { get; set; }

    [MaxLength(1)]
    [Display(Name = "Habilitado")]
    [Column("HABILITADO")]
    public string? Habilitado { get; set; }
}
