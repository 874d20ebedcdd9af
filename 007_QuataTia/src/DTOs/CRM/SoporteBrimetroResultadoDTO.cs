/*
 * Declares a class with no members, so an instance carries no data of its own.
 */
namespace QuataTia.DTOs.CRM;

public class SoporteBrimetroResultadoDTO
{
}
