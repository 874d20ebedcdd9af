#nullable disable
using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

/// <summary>
/// Portales bancarios: la cuenta (CtaWeb) con la que se entra a cada portal en vivo.
/// </summary>
[Table("PORTALES_BANCARIOS")]
[ClavePrimaria("PK_PORTALES_BANCARIOS")]
public class PortalesBancariosModel
{
    [Required]
    [Display(Name = "Id")]
    [Column("PB_ID")]
    [IsPrimaryKey]
    public int PbId { get; set; }

    [Display(Name = "Cuenta web")]
    [Column("CTA_WEB")]
    public string CtaWeb { get; set; }

    [Display(Name = "Nº Interno")]
    [Column("NUMINT")]
    public int? Numint { get; set; }
}
