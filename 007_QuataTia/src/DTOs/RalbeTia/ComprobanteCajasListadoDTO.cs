/*
 * Lists CajaListDTO entries next to an alias and a list of warnings, and every member starts
 * non-null.
 */
using QuataTia.DTOs.Configuration;

namespace QuataTia.DTOs.RalbeTia;

public class ComprobanteCajasListadoDTO
{
    public string Alias { get; set; } = string.Empty;
    public List<string> Avisos { get; set; } = new();
    public List<CajaListDTO> Cajas { get; set; } = new();
}
