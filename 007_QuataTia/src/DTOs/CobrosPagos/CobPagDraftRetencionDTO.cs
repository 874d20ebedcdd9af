/*
 * Holds only a decimal Total.
 */
namespace QuataTia.DTOs.CobrosPagos;

public class CobPagDraftRetencionDTO
{
    public decimal Total { get; set; }
}
