/*
 * Pairs a code with a string list Apagar and a string-to-string dictionary Prender, both starting
 * empty.
 */
namespace QuataTia.DTOs.RalbeTia;

public class ComprobanteComportamientosRequestDTO
{
    public List<string> Apagar { get; set; } = new();
    public string Codigo { get; set; } = string.Empty;
    public Dictionary<string, string> Prender { get; set; } = new();
}
