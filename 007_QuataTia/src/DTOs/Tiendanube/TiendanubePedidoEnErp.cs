/*
 * The explicit values skip 2, so casting the integer 2 yields a value with no named member.
 */
namespace QuataTia.DTOs.Tiendanube;

public enum TiendanubePedidoEnErp
{
    SinEntrar = 0,
    EnErp = 1,
    Facturado = 3,
    ConProblema = 4,
    Anulado = 5
}
