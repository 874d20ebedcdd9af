namespace QuataTia.DTOs.Consola.Estructura;

public class EstructuraEventoDTO
{
    public string Hora { get; set; } = string.Empty;
    public string Mensaje { get; set; } = string.Empty;
    public EstructuraNivel Nivel { get; set; }
    public EstructuraAnalisisResultDTO Resultado { get; set; }
    public int Secuencia { get; set; }
    public EstructuraEventoTipo Tipo { get; set; }
}
