/*
 * Declares no members, so an instance carries no data.
 */
namespace QuataTia.DTOs.Exportaciones;

public class UbicacionInformeDTO
{

}
