/*
 * Maps VALORES_ADICIONALES rows keyed by Numint; each row names a required Genart article code,
 * along with optional numeric columns, a code column, a percentage and amounts.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("VALORES_ADICIONALES")]
[Descripcion("Define las reglas de valores adicionales que se suman automaticamente al emitir un comprobante.")]
[ClavePrimaria("PK_VALORES_ADICIONALES")]
[ClaveForanea("FK_VALORES_ADICIONALES_GENART", "GENART", "ARTICULOS", "CODIGO", AlActualizar = "CASCADE")]
public class Valores_AdicionalesModel
{
    [IsPrimaryKey]
    [Required]
    [Display(Name = "Nro.Interno")]
    [Column("NUMINT")]
    public int Numint { get; set; }

    /// <summary>
    /// Priori through Vended, including Codart, are all nullable and carry no IsForeignKey marker;
    /// only Genart is declared as a reference in this class.
    /// </summary>
    [Display(Name = "Priori")]
    [Column("PRIORI")]
    public int? Priori { get; set; }

    [Display(Name = "Subrub")]
    [Column("SUBRUB")]
    public int? Subrub { get; set; }

    [Display(Name = "Modelo")]
    [Column("MODELO")]
    public int? Modelo { get; set; }

    /// <summary>
    /// Codart has the same 20-character limit as Genart, but unlike Genart it is optional.
    /// </summary>
    [MaxLength(20)]
    [Display(Name = "Código")]
    [Column("CODART")]
    public string? Codart { get; set; }

    [Display(Name = "Lispre")]
    [Column("LISPRE")]
    public int? Lispre { get; set; }

    [Display(Name = "Tippro")]
    [Column("TIPPRO")]
    public int? Tippro { get; set; }

    [Display(Name = "Client")]
    [Column("CLIENT")]
    public int? Client { get; set; }

    [Display(Name = "Categoría")]
    [Column("CATEGO")]
    public int? Catego { get; set; }

    [Display(Name = "Zona")]
    [Column("ZONA")]
    public int? Zona { get; set; }

    [Display(Name = "Vended")]
    [Column("VENDED")]
    public int? Vended { get; set; }

    /// <summary>
    /// Required rejects null and empty strings, so every row must name an ARTICULOS code, and the
    /// class declares this foreign key with AlActualizar = "CASCADE".
    /// </summary>
    [Required]
    [MaxLength(20)]
    [Display(Name = "Genart")]
    [Column("GENART")]
    [IsForeignKey(Tabla = "ARTICULOS", Campo = "CODIGO")]
    public string? Genart { get; set; }

    [Display(Name = "Integr")]
    [Column("INTEGR")]
    public short? Integr { get; set; }

    /// <summary>
    /// Porcen is tagged PORCENTAJES, while Valcan and Valkil share the MONTOS tag used for the
    /// amount columns elsewhere; all three are nullable, so null differs from 0.
    /// </summary>
    [Display(Name = "Porcen")]
    [Column("PORCEN")]
    [Firebird("PORCENTAJES")]
    public decimal? Porcen { get; set; }

    [Display(Name = "Valcan")]
    [Column("VALCAN")]
    [Firebird("MONTOS")]
    public decimal? Valcan { get; set; }

    [Display(Name = "Valkil")]
    [Column("VALKIL")]
    [Firebird("MONTOS")]
    public decimal? Valkil { get; set; }

}
