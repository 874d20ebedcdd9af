/*
 * Sends the trozado Items to save for the faena numbered Faena.
 */
namespace QuataTia.DTOs.Faenas.Costeo;

public class FaenaTrozadoGuardarRequestDTO
{
    public int Faena { get; set; }
    public List<FaenaTrozadoItemDTO> Items { get; set; } = new();
}
