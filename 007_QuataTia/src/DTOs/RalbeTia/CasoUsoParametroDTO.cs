namespace QuataTia.DTOs.RalbeTia;

public class CasoUsoParametroDTO
{
    public string? Clave { get; set; }
    public bool Valor { get; set; }
}
