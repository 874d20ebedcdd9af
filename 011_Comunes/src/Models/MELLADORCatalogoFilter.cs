/*
 * Filter criteria for a catalog query. Rubro, SubRubro and Marca are nullable, so each can be left
 * unset. Cliente and the two bool flags always hold a value, defaulting to 0 and false.
 */
using System.ComponentModel.DataAnnotations;

namespace Comunes.Models;

public class MELLADORCatalogoFilter
{
    [Display(Name = "Cliente")]
    public int Cliente { get; set; }

    [Display(Name = "Rubro")]
    [Finder]
    public int? Rubro { get; set; }

    [Display(Name = "Subrubro")]
    public int? SubRubro { get; set; }

    [Display(Name = "Marca")]
    public int? Marca { get; set; }
    [Display(Name ="En Oferta")]
    public bool EnOferta { get; set; }
    [Display(Name = "En Liquidación")]
    public bool EnLiquidacion { get; set; }
}
