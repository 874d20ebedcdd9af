/*
 * Two string lists, Agregar and Quitar, both starting empty.
 */
namespace QuataTia.DTOs.RalbeTia;

public class ComprobanteTramosRequestDTO
{
    public List<string> Agregar { get; set; } = new();
    public List<string> Quitar { get; set; } = new();
}
