/*
 * Declares no members, so its instances carry no data.
 */
namespace QuataTia.DTOs.NoCon;

public class GrabarNoConDatoItemDTO
{
}
