namespace QuataTia.DTOs.Importaciones;

public class MovPreciosRevertirDTO
{
    public string Mensaje { get; set; } = string.Empty;
    public int Numero { get; set; }
    public bool Ok { get; set; }
    public string Omitidos { get; set; } = string.Empty;
    public string Revertidos { get; set; } = string.Empty;
}
