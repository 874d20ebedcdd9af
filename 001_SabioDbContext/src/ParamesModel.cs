using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

/// <summary>
/// Parámetros por categoría y clave (la categoría "N" guarda los del puesto, p. ej. PCATALOGOFORZADO
/// con "CATALOGO=true|POSICION=10"). Lo lee ArticulosService.
/// </summary>
[Table("PARAMES")]
[ClavePrimaria("PK_PARAMES", Columnas = "CATEGORIA,CLAVE")]
public class ParamesModel
{
    [IsPrimaryKey]
    [Required]
    [MaxLength(40)]
    [Display(Name = "Categoría")]
    [Column("CATEGORIA")]
    public string Categoria { get; set; }

    [IsPrimaryKey]
    [Required]
    [MaxLength(40)]
    [Display(Name = "Clave")]
    [Column("CLAVE")]
    public string Clave { get; set; }

    [Display(Name = "Valor")]
    [Column("VALOR")]
    public string? Valor { get; set; }
}
