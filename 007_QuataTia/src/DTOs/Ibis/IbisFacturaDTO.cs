/*
 * Declares a class with no properties or methods.
 */
namespace QuataTia.DTOs.Ibis;

public class IbisFacturaDTO
{

}
