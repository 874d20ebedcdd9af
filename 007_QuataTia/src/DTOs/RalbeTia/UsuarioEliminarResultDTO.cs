/*
 * Reports an outcome with separate Success, Aplicado, HayBorrador and SugerirDeshabilitar flags,
 * all defaulting to false, next to the login, name and number.
 */
namespace QuataTia.DTOs.RalbeTia;

public class UsuarioEliminarResultDTO
{
    public bool Aplicado { get; set; }
    public bool HayBorrador { get; set; }
    public string Login { get; set; } = string.Empty;
    public string Mensaje { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public int Numero { get; set; }
    public bool Success { get; set; }
    public bool SugerirDeshabilitar { get; set; }
}
