/*
 * Holds a Letra string, an int count Clientes and a Categorias list that starts empty.
 */
namespace QuataTia.DTOs.RalbeTia;

public class ComprobanteLetraNecesariaDTO
{
    public List<string> Categorias { get; set; } = new();
    public int Clientes { get; set; }
    public string Letra { get; set; } = string.Empty;
}
