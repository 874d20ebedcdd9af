/*
 * Holds one row: a number, name and detail, an EsSupervisor flag, group names, and an Estado
 * dictionary mapping strings to strings. Every collection starts empty.
 */
namespace QuataTia.DTOs.RalbeTia;

public class IaPermisosFilaDTO
{
    public string Detalle { get; set; } = string.Empty;
    public bool EsSupervisor { get; set; }
    public Dictionary<string, string> Estado { get; set; } = new();
    public List<string> Grupos { get; set; } = new();
    public string Nombre { get; set; } = string.Empty;
    public int Numero { get; set; }
}
