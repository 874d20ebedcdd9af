/*
 * Targets a design by Numero, with an optional name and an AccesoDirecto flag.
 */
namespace QuataTia.DTOs.Cubos;

public class CuboDisenoAccionRequestDTO
{
    public bool AccesoDirecto { get; set; }
    public string? Nombre { get; set; }
    public int Numero { get; set; }
}
