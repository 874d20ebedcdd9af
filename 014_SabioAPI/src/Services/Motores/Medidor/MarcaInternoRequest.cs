using System.Text.Json;

namespace SabioAPI.Services.Motores.Medidor;

/// <summary>Una marca del marcer interno: qué elemento de qué sesión, con su código, lo que tardó y la vuelta.</summary>
public class MarcaInternoRequest
{
    public string Sesion { get; set; } = string.Empty;

    public string Elemento { get; set; } = string.Empty;

    public string? Codigo { get; set; }

    public double? DuracionSegundos { get; set; }

    public JsonElement? Round { get; set; }
}
