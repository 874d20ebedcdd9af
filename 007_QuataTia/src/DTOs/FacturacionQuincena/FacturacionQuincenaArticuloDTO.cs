/*
 * Declares no members, so an instance carries no data.
 */
namespace QuataTia.DTOs.FacturacionQuincena;

public class FacturacionQuincenaArticuloDTO
{

}
