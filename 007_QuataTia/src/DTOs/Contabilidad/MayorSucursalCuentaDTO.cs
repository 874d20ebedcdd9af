/*
 * Pairs a SucursalId with its SaldoFinal.
 */
namespace QuataTia.DTOs.Contabilidad;

public class MayorSucursalCuentaDTO
{
    public decimal SaldoFinal { get; set; }
    public int SucursalId { get; set; }
}
