/*
 * Maps the VST_RETENCIONES view, one row per recorded withholding with its payment, holder and
 * certificate data. It is keyless, so EF Core reads the rows untracked and does not merge rows
 * that share Numint or Asient. Nullable annotations are off, so every string column may be null
 * without warnings.
 */
#nullable disable
using System;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

/// <summary>
/// Representa la vista VST_RETENCIONES: cada retención contabilizada con su pago, el titular y el
/// comprobante de retención (columnas según la consulta de retenciones que la lee).
/// </summary>
[Keyless]
[Table("VST_RETENCIONES")]
public class VstRetencionesModel
{
    [Display(Name = "Nro.Interno")]
    [Column("NUMINT")]
    public int Numint { get; set; }

    [Display(Name = "Asiento")]
    [Column("ASIENT")]
    public int Asient { get; set; }

    /// <summary>
    /// Coachi, Coanit, Coaidi and Coaidg are non-nullable numbers, so a NULL in any of them makes
    /// reading the row fail.
    /// </summary>
    [Display(Name = "Coachi")]
    [Column("COACHI")]
    public short Coachi { get; set; }

    [Display(Name = "Coanit")]
    [Column("COANIT")]
    public int Coanit { get; set; }

    [Display(Name = "Coaidi")]
    [Column("COAIDI")]
    public int Coaidi { get; set; }

    [Display(Name = "Coaidg")]
    [Column("COAIDG")]
    public int Coaidg { get; set; }

    [Display(Name = "Comprobante")]
    [Column("COMPRO")]
    public string Compro { get; set; }

    [Display(Name = "Número")]
    [Column("NROCOM")]
    public string Nrocom { get; set; }

    /// <summary>
    /// Fecha is a non-nullable DateTime here, unlike the nullable dates of the other views. Monto
    /// and Total are non-nullable decimals as well.
    /// </summary>
    [Display(Name = "Fecha")]
    [Column("FECHA")]
    public DateTime Fecha { get; set; }

    [Display(Name = "Monto")]
    [Column("MONTO")]
    public decimal Monto { get; set; }

    /// <summary>
    /// Convin, Convri and Convno are the strings shown as the withholding voucher, the withholding
    /// and the certificate.
    /// </summary>
    [Display(Name = "Comprobante retención")]
    [Column("CONVIN")]
    public string Convin { get; set; }

    [Display(Name = "Retención")]
    [Column("CONVRI")]
    public string Convri { get; set; }

    [Display(Name = "Constancia")]
    [Column("CONVNO")]
    public string Convno { get; set; }

    [Display(Name = "Nro.Titular")]
    [Column("NUMTIT")]
    public int Numtit { get; set; }

    [Display(Name = "Titular")]
    [Column("TITULA")]
    public string Titula { get; set; }

    [Display(Name = "CUIT")]
    [Column("CUIT")]
    public string Cuit { get; set; }

    [Display(Name = "Total")]
    [Column("TOTAL")]
    public decimal Total { get; set; }

    [Display(Name = "Domicilio")]
    [Column("DOMICI")]
    public string Domici { get; set; }

    [Display(Name = "Localidad")]
    [Column("LOCALIDA")]
    public string Localida { get; set; }

    /// <summary>
    /// Reggan, Congan and Ingbru are plain strings with no length limit declared.
    /// </summary>
    [Display(Name = "Régimen Ganancias")]
    [Column("REGGAN")]
    public string Reggan { get; set; }

    [Display(Name = "Condición Ganancias")]
    [Column("CONGAN")]
    public string Congan { get; set; }

    [Display(Name = "Ingresos Brutos")]
    [Column("INGBRU")]
    public string Ingbru { get; set; }
}
