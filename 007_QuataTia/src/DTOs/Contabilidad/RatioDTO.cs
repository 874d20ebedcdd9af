/*
 * Declares no members, so each ratio instance carries no data of its own.
 */
namespace QuataTia.DTOs.Contabilidad;

public class RatioDTO
{
}
