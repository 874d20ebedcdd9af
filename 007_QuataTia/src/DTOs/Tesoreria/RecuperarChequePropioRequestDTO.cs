namespace QuataTia.DTOs.Tesoreria;

public class RecuperarChequePropioRequestDTO
{
    public string Cheque { get; set; } = string.Empty;
    public int? Numero { get; set; }
}
