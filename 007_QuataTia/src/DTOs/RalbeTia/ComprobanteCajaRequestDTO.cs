/*
 * Request shape carrying an action text, two string lists that start empty, and two short numbers
 * that default to zero.
 */
namespace QuataTia.DTOs.RalbeTia;

public class ComprobanteCajaRequestDTO
{
    public string Accion { get; set; } = string.Empty;
    public List<string> Cuentas { get; set; } = new();
    public List<string> Nombres { get; set; } = new();
    public short Numero { get; set; }
    public short Unineg { get; set; }
}
