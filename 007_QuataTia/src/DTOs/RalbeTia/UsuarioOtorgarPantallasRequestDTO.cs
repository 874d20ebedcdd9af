/*
 * Request shape with a nullable Numero, a Quien text, two string lists that start empty, and
 * ConfirmarMasivo and Quitar flags that default to false.
 */
namespace QuataTia.DTOs.RalbeTia;

public class UsuarioOtorgarPantallasRequestDTO
{
    public bool ConfirmarMasivo { get; set; }
    public short? Numero { get; set; }
    public List<string> PantallasEtiquetas { get; set; } = new();
    public List<string> Pistas { get; set; } = new();
    public string Quien { get; set; } = string.Empty;
    public bool Quitar { get; set; }
}
