/*
 * Declares no members, so an instance carries no data.
 */
namespace QuataTia.DTOs.Estadisticas;

public class FiltroDTO
{

}
