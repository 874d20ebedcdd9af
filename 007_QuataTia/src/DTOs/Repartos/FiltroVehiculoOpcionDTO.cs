/*
 * Adds nullable Pestot and Voltot decimals to a FiltroOpcionDTO option.
 */
using QuataTia.DTOs.Configuration;

namespace QuataTia.DTOs.Repartos;

public class FiltroVehiculoOpcionDTO : FiltroOpcionDTO
{
    public decimal? Pestot { get; set; }
    public decimal? Voltot { get; set; }
}
