/*
 * Reports an Ok flag and a message. Previa has no initializer and stays null when unset.
 */
namespace QuataTia.DTOs.RalbeTia;

public class ComprobanteBorradorResultDTO
{
    public string Mensaje { get; set; } = string.Empty;
    public bool Ok { get; set; }
    public ComprobantePreviaPropuestaDTO Previa { get; set; }
}
