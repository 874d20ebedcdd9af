/*
 * Maps CAMPOSIMP. Each row is tied to a DETIMPORTACIONES entry through Detimp and pairs a Campo
 * name with a Campdb name, plus optional type, formula and format texts.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

[Table("CAMPOSIMP")]
[Descripcion("Son los campos a importar a una importacion.")]
[ClavePrimaria("PK_CAMPOSIMP")]
[ClaveForanea("FK_CAMPOSIMP_DETIMP", "DETIMP", "DETIMPORTACIONES", "NUMERO")]
public class CamposimpModel
{
    [IsPrimaryKey, Required]
    [Display(Name = "Número")]
    [Column("NUMERO")]
    public int Numero { get; set; }

    [Required, MaxLength(50)]
    [Display(Name = "Campo")]
    [Column("CAMPO")]
    public string Campo { get; set; } = null!;

    [Required, MaxLength(50)]
    [Display(Name = "Campdb")]
    [Column("CAMPDB")]
    public string Campdb { get; set; } = null!;

    [MaxLength(50)]
    [Display(Name = "Tipdat")]
    [Column("TIPDAT")]
    public string? Tipdat { get; set; }

    /// <summary>
    /// Detimp is required, yet its foreign key sets no delete or update action, unlike the
    /// cascading links in other tables here.
    /// </summary>
    [Required]
    [Display(Name = "Detimp")]
    [Column("DETIMP")] [IsForeignKey(Tabla = "DETIMPORTACIONES", Campo = "NUMERO")]
    public int Detimp { get; set; }

    [MaxLength(250)]
    [Display(Name = "Fórmula")]
    [Column("FORMUL")]
    public string? Formul { get; set; }

    [MaxLength(50)]
    [Display(Name = "Format")]
    [Column("FORMAT")]
    public string? Format { get; set; }

    /// <summary>
    /// Espk and Escons are short columns whose Defecto is the quoted text '0'. Espk is required and
    /// non-nullable. Escons is nullable, so besides its default it can also hold null.
    /// </summary>
    [Required]
    [Display(Name = "Espk")]
    [Column("ESPK")] [Defecto("'0'")]
    public short Espk { get; set; }

    [Display(Name = "Escons")]
    [Column("ESCONS")] [Defecto("'0'")]
    public short? Escons { get; set; }
}
