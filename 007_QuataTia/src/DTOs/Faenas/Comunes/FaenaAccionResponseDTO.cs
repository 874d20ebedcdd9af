/*
 * Extends ResponseModelDTO with the outcome of a faena action: Exito, Mensaje, FaenaId and Numero,
 * plus Advertencias, Pasos and pending FaenaOrigenHuecoDTO entries.
 */
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Faenas.Pedidos;

namespace QuataTia.DTOs.Faenas.Comunes;

public class FaenaAccionResponseDTO : ResponseModelDTO
{
    public List<string> Advertencias { get; set; } = new();
    public bool Exito { get; set; }
    public int FaenaId { get; set; }
    public string Mensaje { get; set; } = string.Empty;
    public int Numero { get; set; }
    public List<FaenaOrigenHuecoDTO> OrigenesPendientes { get; set; } = new();
    public List<string> Pasos { get; set; } = new();
}
