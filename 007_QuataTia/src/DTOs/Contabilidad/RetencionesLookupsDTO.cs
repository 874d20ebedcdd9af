namespace QuataTia.DTOs.Contabilidad;

public class RetencionesLookupsDTO
{
    public string Organismos { get; set; } = string.Empty;
    public string Tipos { get; set; } = string.Empty;
}
