/*
 * Request that pairs a Manda string with a list of MercadoLibreVinculoDTO entries.
 */
namespace QuataTia.DTOs.MercadoLibre;

public class MercadoLibreVincularRequest
{
    public string Manda { get; set; } = string.Empty;
    public List<MercadoLibreVinculoDTO> Vinculos { get; set; } = new();
}
