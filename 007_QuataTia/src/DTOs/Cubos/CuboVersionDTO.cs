namespace QuataTia.DTOs.Cubos;

// Una versión anterior del SQL de un cubo: quién y cuándo la guardó.
public class CuboVersionDTO
{
    public DateTime Fecha { get; set; }
    public string Usuario { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Sql { get; set; } = string.Empty;
}
