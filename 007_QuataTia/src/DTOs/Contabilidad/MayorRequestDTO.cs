/*
 * Requests a ledger with an integer Cuenta, two nullable dates Fchas and Fhas, and an
 * ActualizarVistaMat string.
 */
namespace QuataTia.DTOs.Contabilidad;

public class MayorRequestDTO
{
    public string ActualizarVistaMat { get; set; } = string.Empty;
    public int Cuenta { get; set; }
    public DateTime? Fchas { get; set; }
    public DateTime? Fhas { get; set; }
}
