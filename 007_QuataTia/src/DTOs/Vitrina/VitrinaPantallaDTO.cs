namespace QuataTia.DTOs.Vitrina;

/// <summary>
/// Una pantalla de una pieza: su caso de uso y cómo lo nombra la base de la demo.
/// </summary>
public class VitrinaPantallaDTO
{
    public string Codigo { get; set; } = string.Empty;
    public string? Nombre { get; set; }
}
