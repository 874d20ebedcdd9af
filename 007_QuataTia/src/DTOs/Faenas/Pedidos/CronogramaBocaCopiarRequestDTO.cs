/*
 * Holds two plain account integers, CuentaOrigen and CuentaDestino. Each is 0 when omitted.
 */
namespace QuataTia.DTOs.Faenas.Pedidos;

public class CronogramaBocaCopiarRequestDTO
{
    public int CuentaDestino { get; set; }
    public int CuentaOrigen { get; set; }
}
