/*
 * Declares no members, so its instances carry no data.
 */
namespace QuataTia.DTOs.Liquidaciones;

public class LiquiConsigApplicationDTO
{
}
