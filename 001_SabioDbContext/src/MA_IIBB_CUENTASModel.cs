/*
 * Maps MA_IIBB_CUENTAS rows to a class in a file-scoped namespace, with upper-case property names
 * that match the column names one to one.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

/// <summary>
/// Inscripciones de Ingresos Brutos por CUIT, como las lee CuentasService (ObtenerPadronIibbPorCuitAsync); IIBBCODIGO apunta a MA_IIBB.
/// </summary>
[Table("MA_IIBB_CUENTAS")]
public class MA_IIBB_CUENTASModel
{
    /// <summary>
    /// CODIGO is key-marked but not Required; as a non-nullable int it can never be null anyway.
    /// </summary>
    [IsPrimaryKey][Display(Name = "Código")][Column("CODIGO")]
    public int CODIGO { get; set; }

    [Display(Name = "CUIT")][Column("CUIT")]
    public string? CUIT { get; set; }

    [Display(Name = "Nro. convenio")][Column("NROCONVENIO")]
    public int NROCONVENIO { get; set; }

    /// <summary>
    /// ALIC is a non-nullable decimal, so a NULL in the column cannot be read into this type.
    /// COEFDIST carries the tag TASAS instead of PORCENTAJES.
    /// </summary>
    [Display(Name = "Alícuota")][Column("ALIC")]
    [Firebird("PORCENTAJES")]
    public decimal ALIC { get; set; }

    [Display(Name = "Vigencia convenio")][Column("FECCOVIG")]
    public DateTime FECCOVIG { get; set; }

    [Display(Name = "Nro. lote")][Column("NROLOTE")]
    public int NROLOTE { get; set; }

    [Display(Name = "Coef. distribución")][Column("COEFDIST")]
    [Firebird("TASAS")]
    public decimal COEFDIST { get; set; }

    /// <summary>
    /// IIBBCODIGO is the only nullable number here, so a row may hold no value in it.
    /// </summary>
    [Display(Name = "Tipo IIBB")][Column("IIBBCODIGO")]
    public int? IIBBCODIGO { get; set; }
}
