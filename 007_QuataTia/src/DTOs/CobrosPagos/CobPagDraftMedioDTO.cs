/*
 * Draft payment entry holding Monto, Pesos and Tasa as decimals, with none of them computed from
 * the others here.
 */
namespace QuataTia.DTOs.CobrosPagos;

public class CobPagDraftMedioDTO
{
    public decimal Monto { get; set; }
    public decimal Pesos { get; set; }
    public decimal Tasa { get; set; }
}
