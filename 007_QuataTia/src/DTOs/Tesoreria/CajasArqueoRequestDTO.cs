namespace QuataTia.DTOs.Tesoreria;

public class CajasArqueoRequestDTO
{
    public List<object> Items { get; set; } = new();
}
