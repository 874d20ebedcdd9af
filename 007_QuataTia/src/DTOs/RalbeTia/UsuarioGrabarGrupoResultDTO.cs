/*
 * Reports a group save. Agrega, Quita, SinPersona and Miembros are string lists that start empty,
 * EsAlta and the other flags start false, and Numero is a nullable short that stays null when
 * unset.
 */
namespace QuataTia.DTOs.RalbeTia;

public class UsuarioGrabarGrupoResultDTO
{
    public List<string> Agrega { get; set; } = new();
    public bool Aplicado { get; set; }
    public bool EsAlta { get; set; }
    public bool HayBorrador { get; set; }
    public string Mensaje { get; set; } = string.Empty;
    public List<string> Miembros { get; set; } = new();
    public string Nombre { get; set; } = string.Empty;
    public short? Numero { get; set; }
    public List<UsuarioPantallaFilaDTO> Pantallas { get; set; } = new();
    public List<string> Quita { get; set; } = new();
    public List<string> SinPersona { get; set; } = new();
    public bool Success { get; set; }
}
