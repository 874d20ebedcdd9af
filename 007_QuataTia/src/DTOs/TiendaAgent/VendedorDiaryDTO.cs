/*
 * Declares an empty class, so its instances carry no data.
 */
namespace QuataTia.DTOs.TiendaAgent;

public class VendedorDiaryDTO
{
}
