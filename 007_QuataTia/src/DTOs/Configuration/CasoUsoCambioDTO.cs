/*
 * Extends CasoUsoDTO with a nullable Original of the base type, so one object can carry two sets
 * of CasoUsoDTO values.
 */
namespace QuataTia.DTOs.Configuration;

public class CasoUsoCambioDTO : CasoUsoDTO
{
    public CasoUsoDTO? Original { get; set; }
}
