/*
 * Identifies the deposit to void by a single Numint value.
 */
namespace QuataTia.DTOs.Tesoreria;

public class AnularDepositoRequestDTO
{
    public int Numint { get; set; }
}
