namespace QuataTia.DTOs.Implementaciones;

public class ImplementacionAccesoDTO
{
    public string Ficha { get; set; } = string.Empty;
    public string Mensaje { get; set; } = string.Empty;
    public bool Success { get; set; }
    public int Usuario { get; set; }
}
