/*
 * Maps the DomiciliosFO table with property names that match their uppercase column names, and
 * with one-line attribute lists. Apart from DOMCODIGO, every column is a nullable string, so a
 * missing part of an address reads as null.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

/// <summary>
/// Domicilios de facturación de origen, como los lee CuentasService (ObtenerLookupsABMAsync).
/// </summary>
[Table("DomiciliosFO")]
public class DomiciliosFOModel
{
    /// <summary>
    /// DOMCODIGO is the only key and has no [Required], but as an int it always holds a value.
    /// </summary>
    [IsPrimaryKey][Display(Name = "Código")][Column("DOMCODIGO")]
    public int DOMCODIGO { get; set; }

    [Display(Name = "Calle")][Column("DOMCALLE")]
    public string? DOMCALLE { get; set; }

    [Display(Name = "Número")][Column("DOMENUMERO")]
    public string? DOMENUMERO { get; set; }

    [Display(Name = "Provincia")][Column("DOMPROVINOMBRE")]
    public string? DOMPROVINOMBRE { get; set; }

    [Display(Name = "Localidad")][Column("DOMLOCALIDAD")]
    public string? DOMLOCALIDAD { get; set; }

    [Display(Name = "Código postal")][Column("DOMCODPOSTAL")]
    public string? DOMCODPOSTAL { get; set; }

    [Display(Name = "País")][Column("DOMPAISNOMBRE")]
    public string? DOMPAISNOMBRE { get; set; }
}
