/*
 * Type with no members, so an instance holds nothing.
 */
namespace QuataTia.DTOs.CRM;

public class CrmComercialFilaDTO
{
}
