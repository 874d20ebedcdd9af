namespace QuataTia.DTOs.RalbeTia;

/// <summary>
/// What one company of this server spent through the server's key in the period.
/// </summary>
public class ConsumoServidorEmpresaDTO
{
    public string Alias { get; set; } = string.Empty;

    public string Nombre { get; set; } = string.Empty;

    public decimal Costo { get; set; }

    public int Consultas { get; set; }

    /// <summary>One value per entry of the matching Dias list.</summary>
    public List<decimal> PorDia { get; set; } = new();
}
