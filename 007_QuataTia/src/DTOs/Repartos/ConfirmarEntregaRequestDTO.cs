/*
 * Raw scanned delivery code text. It defaults to empty rather than null.
 */
namespace QuataTia.DTOs.Repartos;

public class ConfirmarEntregaRequestDTO
{
    public string Codigo { get; set; } = string.Empty;
}
