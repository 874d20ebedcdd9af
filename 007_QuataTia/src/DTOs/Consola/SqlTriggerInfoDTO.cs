/*
 * Trigger details: Name, Evento, an int Posicion and an Activo flag.
 */
namespace QuataTia.DTOs.Consola;

public class SqlTriggerInfoDTO
{
    public bool Activo { get; set; }
    public string Evento { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int Posicion { get; set; }
}
