namespace QuataTia.DTOs.Tesoreria;

public class AnularChequePropioRequestDTO
{
    public string Cheque { get; set; } = string.Empty;
    public int? Numero { get; set; }
}
