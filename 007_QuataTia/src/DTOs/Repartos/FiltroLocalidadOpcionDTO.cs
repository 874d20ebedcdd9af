/*
 * Adds the short Provincia code to a FiltroOpcionDTO option.
 */
using QuataTia.DTOs.Configuration;

namespace QuataTia.DTOs.Repartos;

public class FiltroLocalidadOpcionDTO : FiltroOpcionDTO
{
    public short Provincia { get; set; }
}
