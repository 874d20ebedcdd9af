/*
 * Type with no members; it carries no data.
 */
namespace QuataTia.DTOs.CRM;

public class AccesoRemotoDTO
{

}
