namespace QuataTia.DTOs.Cubos;

public class CuboEnvioRespuestaDTO
{
    public string AvisoMail { get; set; } = string.Empty;
    public CuboEnvioDTO Envio { get; set; }
    public string Mensaje { get; set; } = string.Empty;
    public bool PuedeEditar { get; set; }
    public bool Success { get; set; }
}
