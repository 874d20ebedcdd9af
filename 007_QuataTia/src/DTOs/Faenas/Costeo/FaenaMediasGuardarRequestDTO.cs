/*
 * Sends a Medias list of FaenaMediaGuardarDTO for the faena numbered Faena.
 */
namespace QuataTia.DTOs.Faenas.Costeo;

public class FaenaMediasGuardarRequestDTO
{
    public int Faena { get; set; }
    public List<FaenaMediaGuardarDTO> Medias { get; set; } = new();
}
