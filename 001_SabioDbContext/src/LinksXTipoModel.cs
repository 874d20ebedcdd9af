using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

/// <summary>
/// Links de la empresa por tipo de uso (un caracter: 'I' es el link base de las imagenes del
/// catalogo). Lo lee ArticulosService.ObtenerCatalogoAsync.
/// </summary>
[Table("LINKSXTIPO")]
[ClavePrimaria("PK_LINKSXTIPO")]
public class LinksXTipoModel
{
    [IsPrimaryKey]
    [Required]
    [Display(Name = "Tipo")]
    [Column("TIPO")]
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    [Firebird("CHAR(1)")]
    public char Tipo { get; set; }

    [Display(Name = "Link")]
    [Column("LINK")]
    public string? Link { get; set; }
}
