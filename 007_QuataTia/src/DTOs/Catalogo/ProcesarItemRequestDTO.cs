/*
 * Request for one item by Codigo, Cantidad and NroCuenta, with a nullable single Deposito and a
 * nullable Depositos list; both can be null, and nothing here decides which one applies.
 */
namespace QuataTia.DTOs.Catalogo;

public class ProcesarItemRequestDTO
{
    public int Cantidad { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public short? Deposito { get; set; }
    public List<short>? Depositos { get; set; }
    public int NroCuenta { get; set; }
}
