namespace QuataTia.DTOs.Impuestos;

public class ImpuestosArbaCredencialesDTO
{
    /// <summary>Clave de identificación tributaria de ARBA.</summary>
    public string? Cit { get; set; }
}
