namespace QuataTia.DTOs.Balanza;

/// <summary>Opción de los buscadores y selectores de la balanza.</summary>
public class BalanzaOpcionDTO
{
    public int Id { get; set; }
    public int Numero { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string Detalle { get; set; } = string.Empty;
}
