/*
 * Declares no members, so each section instance carries no data of its own.
 */
namespace QuataTia.DTOs.Contabilidad;

public class BalanceSeccionDTO
{
}
