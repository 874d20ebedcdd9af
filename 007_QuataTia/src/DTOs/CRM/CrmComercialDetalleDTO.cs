/*
 * Type with no members; instances carry no data.
 */
namespace QuataTia.DTOs.CRM;

public class CrmComercialDetalleDTO
{
}
