namespace QuataTia.DTOs.Escritorio;

public class EscritorioFilasResponse
{
    public List<Dictionary<string, object?>> Filas { get; set; } = new();
}
